/*
 * Detects enemy attacks on the player that miss. Harmony patches forward projectile setup, return
 * to pool and disable, volley resolution, damage contact checks, melee collider toggles, AI action
 * ends and target changes into Incoming. Each attack becomes an Attempt held in dictionaries keyed
 * by projectile, damage dealer or volley, and the contacts map lets a collider touch on the
 * targeted player mark Contact. When a shot, volley or melee window ends, Finish rechecks the
 * player and records a miss at most once through MissResult.Complete. Prune drops entries that
 * went inactive or grew too old.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ScavlandCombatHUD
{
    [HarmonyPatch(typeof(Projectile), "SetUp")]
    internal static class IncomingShotStartPatch
    {
        /// <summary>
        /// Runs after SetUp and reads the private damageDealer field through Harmony's
        /// triple-underscore injection. As in every patch here, errors are caught and reported so
        /// they do not propagate into the game method.
        /// </summary>
        private static void Postfix(Projectile __instance, ProjectileDamageDealer ___damageDealer, GameObject instigator)
        { try { Incoming.ShotStarted(__instance, ___damageDealer, instigator); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch(typeof(Projectile), "ReturnToPool")]
    internal static class IncomingShotEndPatch
    {
        /// <summary>
        /// The prefix removes the shot from tracking before the original runs and hands its Attempt
        /// to the postfix through __state, which finishes it afterwards. Pellets of a volley hand
        /// over null, so their Finish does nothing here.
        /// </summary>
        private static void Prefix(Projectile __instance, out Incoming.Attempt __state)
        { __state = null; try { __state = Incoming.ShotFinished(__instance); } catch (System.Exception error) { Plugin.ReportError(error); } }
        private static void Postfix(Incoming.Attempt __state)
        { try { Incoming.Finish(__state, false); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch(typeof(Projectile), "OnDisable")]
    internal static class IncomingShotCancelPatch
    {
        /// <summary>
        /// Only a shot still tracked is affected; one already removed by ShotFinished is not found.
        /// </summary>
        private static void Prefix(Projectile __instance)
        { try { Incoming.ShotDisabled(__instance); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch(typeof(PelletVolley), "Resolve")]
    internal static class IncomingVolleyPatch
    {
        /// <summary>
        /// Four underscores inject the private _unresolvedPellets field.
        /// </summary>
        private static void Postfix(PelletVolley __instance, int ____unresolvedPellets)
        { try { Incoming.VolleyFinished(__instance, ____unresolvedPellets); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch]
    internal static class IncomingContactPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Selects the TryDealDamage overload taking (Collider2D, float, ref bool); __0 in
            // Prefix is that collider.
            return AccessTools.DeclaredMethod(typeof(DamageDealer), "TryDealDamage", new[] { typeof(Collider2D), typeof(float), typeof(bool).MakeByRefType() });
        }
        private static void Prefix(DamageDealer __instance, Collider2D __0)
        { try { Incoming.Touch(__instance, __0); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch(typeof(DamageDealer), "SetColliderEnabled")]
    internal static class IncomingMeleeWindowPatch
    {
        /// <summary>
        /// As a postfix, MeleeWindow sees the hitbox state that SetColliderEnabled left.
        /// </summary>
        private static void Postfix(DamageDealer __instance, bool newEnabled)
        { try { Incoming.MeleeWindow(__instance, newEnabled); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    [HarmonyPatch]
    internal static class IncomingMeleeCancelPatch
    {
        /// <summary>
        /// ___AI is the action's AI field. Only a true argument cancels that AI's melee attempts.
        /// </summary>
        private static void Prefix(SimpleAI ___AI, bool __0)
        { try { if (__0) Incoming.Cancel(___AI); } catch (System.Exception error) { Plugin.ReportError(error); } }
        /// <summary>
        /// Yields every End(bool) declared and non-abstract on a concrete type assignable to
        /// AIAction in that assembly, so each override is patched separately.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (System.Type type in typeof(AIAction).Assembly.GetTypes())
            {
                if (type.ContainsGenericParameters || !typeof(AIAction).IsAssignableFrom(type)) continue;
                var method = AccessTools.DeclaredMethod(type, "End", new[] { typeof(bool) });
                if (method != null && !method.IsAbstract) yield return method;
            }
        }
    }

    [HarmonyPatch(typeof(AIAssSuckerMeeleAttack), "OnTargetChanged")]
    internal static class IncomingTargetCancelPatch
    {
        private static void Prefix(SimpleAI ___AI)
        { try { Incoming.Cancel(___AI); } catch (System.Exception error) { Plugin.ReportError(error); } }
    }

    internal static class Incoming
    {
        /// <summary>
        /// Started holds Time.time, which Prune uses for the age limits. Player is the target fixed
        /// when the attempt began.
        /// </summary>
        internal sealed class Attempt
        {
            internal PlayerHealth Player;
            internal SimpleAI AI;
            internal DamageDealer Dealer;
            internal float Started;
            internal readonly MissResult Result = new MissResult();
        }

        private static readonly Dictionary<Projectile, Attempt> shots = new Dictionary<Projectile, Attempt>();
        private static readonly Dictionary<DamageDealer, Attempt> contacts = new Dictionary<DamageDealer, Attempt>();
        private static readonly Dictionary<DamageDealer, Attempt> melee = new Dictionary<DamageDealer, Attempt>();
        private static readonly Dictionary<PelletVolley, Attempt> volleys = new Dictionary<PelletVolley, Attempt>();
        /// <summary>
        /// These reusable lists collect stale keys during Prune, because a dictionary cannot be
        /// modified while it is enumerated.
        /// </summary>
        private static readonly List<Projectile> staleShots = new List<Projectile>();
        private static readonly List<DamageDealer> staleMelee = new List<DamageDealer>();
        private static readonly List<PelletVolley> staleVolleys = new List<PelletVolley>();

        /// <summary>
        /// Drops every attempt without finishing it, so none of them records a miss.
        /// </summary>
        internal static void Clear() { shots.Clear(); contacts.Clear(); melee.Clear(); volleys.Clear(); }

        private static PlayerHealth Target(SimpleAI ai)
        {
            // Returns null unless the AI is alive and its current target is the player. The player
            // is found by walking up from the target to a PlayerController, and a Health that is
            // not PlayerHealth also gives null.
            if (ai == null || ai.Health == null || ai.Health.IsDead || ai.TargetHandler == null || !ai.TargetHandler.IsCurrentTargetPlayer || ai.TargetHandler.CurrentTarget == null) return null;
            PlayerController controller = ai.TargetHandler.CurrentTarget.GetComponentInParent<PlayerController>();
            return controller != null ? controller.Health as PlayerHealth : null;
        }

        private static bool Valid(PlayerHealth player) { return Plugin.Instance != null && !GameManager.IsLoadingGame && player != null && player.gameObject.activeInHierarchy && !player.IsDead; }

        /// <summary>
        /// Only a non-projectile dealer falls back to its own parents for the SimpleAI, so a shot
        /// whose owner has no SimpleAI above it goes untracked.
        /// </summary>
        private static Attempt Begin(DamageDealer dealer, GameObject owner)
        {
            if (dealer == null || owner == null || GameManager.IsLoadingGame) return null;
            SimpleAI ai = owner.GetComponentInParent<SimpleAI>();
            if (ai == null && !(dealer is ProjectileDamageDealer)) ai = dealer.GetComponentInParent<SimpleAI>();
            PlayerHealth player = Target(ai);
            if (!Valid(player)) return null;
            return new Attempt { Player = player, AI = ai, Dealer = dealer, Started = Time.time };
        }

        internal static void ShotStarted(Projectile shot, DamageDealer dealer, GameObject owner)
        {
            // Calling ShotDisabled first clears any leftover entry for this pooled projectile and
            // its contact link. From 512 tracked shots on, new shots are ignored.
            ShotDisabled(shot); if (shots.Count >= 512) return;
            Attempt attempt = Begin(dealer, owner); if (attempt == null) return;
            // The dealer key lets Touch find the attempt; a newer attempt on the same dealer
            // overwrites the link.
            shots[shot] = attempt; contacts[dealer] = attempt;
            Plugin.Instance.TraceHit("incoming-shot-started");
        }

        private static void RemoveContact(Attempt attempt)
        { Attempt current; if (contacts.TryGetValue(attempt.Dealer, out current) && object.ReferenceEquals(current, attempt)) contacts.Remove(attempt.Dealer); }

        internal static void ShotDisabled(Projectile shot)
        {
            Attempt attempt; if (!shots.TryGetValue(shot, out attempt)) return;
            shots.Remove(shot); RemoveContact(attempt);
            // Disabling a single pellet cancels its whole volley. A pellet disabled before any other
            // ended stands for its volley, as in ShotFinished; a shot that SetUp starts again is
            // still active, and its new volley is left alone.
            Attempt volley = null;
            // TryGetValue fills volley when the group already exists; a new entry is created only
            // for an inactive shot while fewer than 128 volleys are tracked.
            if (shot.Volley != null && !volleys.TryGetValue(shot.Volley, out volley) && !shot.gameObject.activeInHierarchy && volleys.Count < 128)
                volleys[shot.Volley] = volley = attempt;
            if (volley != null) volley.Result.Cancelled = true;
        }

        internal static Attempt ShotFinished(Projectile shot)
        {
            // A lone shot returns its attempt for Finish. For pellets, the first finished pellet's
            // attempt becomes the group and later pellets merge their flags into it, with a
            // different target player cancelling the group. Every pellet returns null, so only
            // VolleyFinished finishes the group, and a new group is dropped once 128 volleys are
            // tracked.
            Attempt attempt; if (!shots.TryGetValue(shot, out attempt)) return null;
            shots.Remove(shot); RemoveContact(attempt);
            if (shot.Volley == null) return attempt;
            Attempt group;
            if (!volleys.TryGetValue(shot.Volley, out group))
            { if (volleys.Count >= 128) return null; group = attempt; volleys[shot.Volley] = group; }
            else { group.Result.Merge(attempt.Result); if (group.Player != attempt.Player) group.Result.Cancelled = true; }
            return null;
        }

        internal static void VolleyFinished(PelletVolley volley, int unresolved)
        {
            // Nothing happens while any pellet is unresolved; the first call at zero removes and
            // finishes the group.
            Attempt attempt; if (unresolved > 0 || !volleys.TryGetValue(volley, out attempt)) return;
            volleys.Remove(volley); Finish(attempt, false);
        }

        internal static void Touch(DamageDealer dealer, Collider2D collider)
        {
            // Colliders without an attached Rigidbody2D are ignored, and only an IDamageable whose
            // Health is the attempt's player sets Contact.
            Attempt attempt; if (!contacts.TryGetValue(dealer, out attempt) || collider == null || collider.attachedRigidbody == null) return;
            IDamageable target = collider.attachedRigidbody.GetComponent<IDamageable>();
            if (target != null && target.Health == attempt.Player) attempt.Result.Contact = true;
        }

        internal static void MeleeWindow(DamageDealer dealer, bool enabled)
        {
            // Projectile dealers are skipped because shots are tracked through the Projectile
            // patches.
            if (dealer is ProjectileDamageDealer) return;
            Attempt attempt;
            if (enabled)
            {
                // A window opens only when none is open for this dealer, fewer than 128 are
                // tracked and the hitbox is actually enabled.
                if (melee.ContainsKey(dealer) || melee.Count >= 128 || dealer.DamageHitBox == null || !dealer.DamageHitBox.enabled) return;
                attempt = Begin(dealer, dealer.Owner); if (attempt == null) return;
                melee[dealer] = attempt; contacts[dealer] = attempt;
                Plugin.Instance.TraceHit("incoming-melee-started");
            }
            else if (melee.TryGetValue(dealer, out attempt))
            { melee.Remove(dealer); RemoveContact(attempt); Finish(attempt, true); }
        }

        internal static void Cancel(SimpleAI ai)
        { foreach (Attempt attempt in melee.Values) if (attempt.AI == ai) attempt.Result.Cancelled = true; }

        internal static void Finish(Attempt attempt, bool isMelee)
        {
            if (attempt == null) return;
            // A melee attempt also needs the AI to still target the same player at the end.
            bool valid = Valid(attempt.Player) && (!isMelee || Target(attempt.AI) == attempt.Player);
            if (Plugin.Instance != null)
            {
                // These traces are diagnostic only; contact is reported ahead of cancellation.
                if (attempt.Result.Contact) Plugin.Instance.TraceHit("incoming-contact");
                else if (attempt.Result.Cancelled || !valid) Plugin.Instance.TraceHit("incoming-cancelled");
            }
            // Complete can only return true when valid is true, and Valid requires
            // Plugin.Instance, so RecordMiss has an instance.
            if (attempt.Result.Complete(valid)) Plugin.Instance.RecordMiss(attempt.Player);
        }

        internal static void Prune()
        {
            staleShots.Clear(); staleMelee.Clear(); staleVolleys.Clear();
            // A shot is stale when destroyed, inactive or older than 30 s; passing it to
            // ShotDisabled also cancels its volley.
            foreach (var entry in shots) if (entry.Key == null || !entry.Key.gameObject.activeInHierarchy || Time.time - entry.Value.Started > 30f) staleShots.Add(entry.Key);
            foreach (Projectile shot in staleShots) ShotDisabled(shot);
            // A melee window is stale when its dealer is gone or inactive, its player is no longer
            // valid, or it is older than 15 s. It is removed without Finish, so no miss is
            // recorded.
            foreach (var entry in melee) if (entry.Key == null || !entry.Key.gameObject.activeInHierarchy || !Valid(entry.Value.Player) || Time.time - entry.Value.Started > 15f) staleMelee.Add(entry.Key);
            foreach (DamageDealer dealer in staleMelee) { RemoveContact(melee[dealer]); melee.Remove(dealer); }
            // Volleys older than 30 s are dropped unfinished.
            foreach (var entry in volleys) if (Time.time - entry.Value.Started > 30f) staleVolleys.Add(entry.Key);
            foreach (PelletVolley volley in staleVolleys) volleys.Remove(volley);
        }
    }
}
