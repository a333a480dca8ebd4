/*
 * A BepInEx plugin that first checks the game's main assembly against a fixed SHA-256 digest, then
 * installs Harmony patches and draws floating damage numbers, MISS labels and small health bars.
 * The HealthPatch prefix snapshots a Health before TakeDamage runs, and its postfix turns the
 * measured change into calls to Record or RecordIncoming. Those calls append to the bounded bars
 * and popups lists. Update prunes dead or expired entries, and OnGUI projects what remains into
 * screen space on Repaint. ProjectilePatch keeps a HitScope open around TryDealDamage so the
 * health prefix can tell whether the current hit is a headshot, and every list is cleared on scene
 * unload, while loading and on destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Unity.Mono;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ScavlandCombatHUD {

[BepInPlugin("com.brivolor.combathud", "Scavland Combat HUD", "0.2.1")]
[BepInProcess("Scavland.exe")]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Also used as the Harmony id, so UnpatchAll(harmony.Id) removes only this plugin's patches.
    /// </summary>
    public const string PluginId = "com.brivolor.combathud";
    /// <summary>
    /// Lowercase hex digest that Awake compares against; any other assembly leaves ready false and
    /// installs no hooks.
    /// </summary>
    const string SupportedAssembly = "059a9d4a801b4de2b1659a6d98a0bd24651cd8b5ef57c8ca034eaceca9db0ec5";
    /// <summary>
    /// When a list reaches its cap, the oldest entry (index 0) is evicted before a new one is
    /// added.
    /// </summary>
    const int MaxBars = 128;
    const int MaxPopups = 96;
    /// <summary>
    /// Seconds a popup lives; Update uses it for pruning and OnGUI uses it to normalise age to
    /// 0..1.
    /// </summary>
    const float PopupLifetime = 1.1f;
    /// <summary>
    /// Static handle the Harmony patches use to reach the live plugin; null before Awake and after
    /// OnDestroy.
    /// </summary>
    internal static Plugin Instance;
    Harmony harmony;
    /// <summary>
    /// Gates every entry point; set only after hashing, patching and overlay setup have all
    /// succeeded.
    /// </summary>
    bool ready;
    ScavlandReloadHUD.ReloadOverlay reloadOverlay;
    bool errorReported;
    /// <summary>
    /// Drives the popup lane: (sequence % 5 - 2) * 11 cycles through -22, -11, 0, 11, 22, so quick
    /// successive popups fan out sideways.
    /// </summary>
    int sequence;
    GUIStyle numberStyle;
    GUIStyle critStyle;
    GUIStyle hpStyle;
    /// <summary>
    /// Font size the cached styles were built for; EnsureStyles rebuilds them only when this
    /// changes.
    /// </summary>
    int styleSize;
    /// <summary>
    /// Both timers start at zero, so the first Update flushes diagnostics and prunes Incoming at
    /// once.
    /// </summary>
    float nextDiagnostic;
    float nextIncomingPrune;

    void Awake() {
        Instance = this;
        // No GUILayout calls are made, so the layout pass is turned off.
        useGUILayout = false;
        try {
            string assembly = Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll");
            string hash;
            // BitConverter yields "AB-CD-..." form; removing dashes and lowercasing matches the
            // constant's format.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(assembly))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (hash != SupportedAssembly) {
                Logger.LogError("Combat HUD 0.2.1 supports the checked Scavland 0.8.17 build only. Assembly hash differs; no hooks installed.");
                return;
            }
            harmony = new Harmony(PluginId);
            // Patches every [HarmonyPatch] class in this assembly, including the three below.
            harmony.PatchAll(typeof(Plugin).Assembly);
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            // The reload overlay lives on the same GameObject and is destroyed explicitly in
            // OnDestroy.
            reloadOverlay = gameObject.AddComponent<ScavlandReloadHUD.ReloadOverlay>();
            reloadOverlay.Initialize(Config, Logger);
            // Set last, so an exception at any earlier step leaves the plugin inert.
            ready = true;
            Logger.LogInfo("Combat HUD 0.2.1 + Reload enabled: native cursor magazine/phase indicator; incoming damage + player HP for 2s; MISS after completed incoming attacks. Enemy visible-hit receipts/CRIT remain 1.1s. BepInEx 6 / checked 0.8.17.");
        } catch (Exception error) {
            // Rolls back patches that may already be applied when a later setup step throws.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Logger.LogError("Combat HUD could not start: " + error);
        }
    }

    void OnDestroy() {
        if (reloadOverlay != null) Destroy(reloadOverlay);
        // Logs pending hit traces before the plugin goes away.
        FlushDiagnostics();
        ready = false;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        // Unpatching stops static patch code from calling into this instance after teardown.
        if (harmony != null) harmony.UnpatchAll(harmony.Id);
        bars.Clear();
        popups.Clear();
        PartialCover.Clear();
        Incoming.Clear();
        // Cleared only if it still points here, so a newer instance is not orphaned.
        if (Instance == this) Instance = null;
    }
    void OnSceneUnloaded(Scene scene) {
        // A scene change releases every per-owner baseline.
        bars.Clear();
        popups.Clear();
        PartialCover.Clear();
        Incoming.Clear();
    }

    /// <summary>
    /// True when the attacker or any of its parents carries a PlayerController; a null attacker is
    /// never a player attack.
    /// </summary>
    internal static bool IsPlayerAttack(GameObject attacker) {
        return attacker != null && attacker.GetComponentInParent<PlayerController>() != null;
    }

    /// <summary>
    /// Logs only the first exception for the plugin's lifetime, so a fault hit every frame cannot
    /// flood the log.
    /// </summary>
    internal static void ReportError(Exception ex) {
        if (Instance == null || Instance.errorReported) return;
        Instance.errorReported = true;
        Instance.Logger.LogError("Combat HUD display error (further repeats suppressed): " + ex);
    }

    /// <summary>
    /// With collider bounds centred at (2, 1, 0) and max.y 1.5, the anchor is (2, 1.65, 0); a
    /// missing or disabled collider falls back to 0.7 above the transform.
    /// </summary>
    internal static Vector3 Anchor(Health health) {
        // Read live geometry at the damage event.
        Collider2D col = health.healthCollider;
        if (col != null && col.enabled) {
            var bounds = col.bounds;
            return new Vector3(bounds.center.x, bounds.max.y + 0.15f, bounds.center.z);
        }
        return health.transform.position + Vector3.up * 0.7f;
    }

    readonly List<Bar> bars = new List<Bar>();
    readonly List<Popup> popups = new List<Popup>();

    /// <summary>
    /// LocalAnchor is stored in Target's local space, so TransformPoint makes the bar follow a
    /// moving target. Player bars have no Visibility and are shown by LastHit timing instead.
    /// </summary>
    class Bar {
        internal Health Health;
        internal Transform Target;
        internal Vector3 LocalAnchor;
        internal TargetVisibility Visibility;
        internal bool Player;
        internal float LastHit;
        internal readonly HealthLabel Label = new HealthLabel();
        internal readonly GUIContent Content = new GUIContent();
    }
    /// <summary>
    /// Only eliminations and player popups set Target; other popups stay at the world Position
    /// where the hit landed. ProjectionChecked makes the projected/offscreen trace fire once per
    /// popup.
    /// </summary>
    class Popup {
        internal Transform Target;
        internal Vector3 Position;
        internal Vector3 LocalAnchor;
        internal GUIContent Content;
        internal bool Critical;
        internal bool Elimination;
        internal bool IncomingDamage;
        internal bool Miss;
        internal bool ProjectionChecked;
        internal float Start;
        internal float Lane;
    }

    /// <summary>
    /// Linear search for the first bar bound to this Health; its partial cover is refreshed before
    /// reuse, otherwise a fresh binding is made for the target.
    /// </summary>
    internal TargetVisibility VisibilityFor(Health health, Transform target) {
        // An already-shown bar reuses its bound visibility.
        for (int i = 0; i < bars.Count; i++) {
            if (bars[i].Health == health) {
                bars[i].Visibility.RefreshPartialCover();
                return bars[i].Visibility;
            }
        }
        return TargetVisibility.Bind(target);
    }

    /// <summary>
    /// Refreshes partial cover only for the first bar whose visibility belongs to this AI, then
    /// stops.
    /// </summary>
    internal void RefreshVisibility(SimpleAI ai) {
        if (!ready || ai == null || GameManager.IsLoadingGame) return;
        for (int i = 0; i < bars.Count; i++) {
            var visibility = bars[i].Visibility;
            if (visibility == null || visibility.AI != ai) continue;
            visibility.RefreshPartialCover();
            break;
        }
    }

    /// <summary>
    /// Accumulates trace reasons; Update drains it into the log every 10 unscaled seconds.
    /// </summary>
    readonly HitDiagnostics diagnostics = new HitDiagnostics();
    internal void TraceHit(string reason) { diagnostics.Add(reason); }

    internal void RecordMiss(PlayerHealth health) {
        // A dead player or a loading game produces no MISS.
        if (!ready || health == null || health.IsDead || GameManager.IsLoadingGame) return;
        PlayerPopup(health, "MISS", true);
        TraceHit("incoming-miss");
    }
    void PlayerPopup(Health health, string label, bool miss) {
        // Anchored to the owner's transform when there is one, so the popup tracks the player as
        // they move.
        Transform t = health.Owner != null ? health.Owner.transform : health.transform;
        Vector3 anchor = Anchor(health);
        if (popups.Count >= MaxPopups) popups.RemoveAt(0);
        // miss chooses between the grey MISS style and the red incoming-damage style in OnGUI.
        popups.Add(new Popup { Target = t, Position = anchor, LocalAnchor = t.InverseTransformPoint(anchor),
                               Content = new GUIContent(label), IncomingDamage = !miss, Miss = miss,
                               Start = Time.time, Lane = ((sequence++ % 5) - 2) * 11f });
    }
    /// <summary>
    /// before is the HP the prefix captured; the popup is added before the death check, so a lethal
    /// hit still shows its number.
    /// </summary>
    internal void RecordIncoming(Health health, float before) {
        if (!ready || GameManager.IsLoadingGame) return;
        // No measurement means no popup or stale bar.
        float amount;
        if (!CombatRules.TryIncomingDamage(before, health.CurrentValue, out amount)) return;
        PlayerPopup(health, "-" + CombatRules.FormatDamage(amount), false);
        TraceHit("incoming-damage");
        // A dead or zero-HP player gets no bar.
        if (health.IsDead || health.CurrentValue <= 0f) return;
        Bar bar = null;
        // Player bars are matched on both Player and Health, so one bar exists per player Health.
        for (int i = 0; i < bars.Count; i++) if (bars[i].Player && bars[i].Health == health) { bar = bars[i]; break; }
        if (bar == null) {
            if (bars.Count >= MaxBars) bars.RemoveAt(0);
            Transform t = health.Owner != null ? health.Owner.transform : health.transform;
            bar = new Bar { Health = health, Target = t, Player = true, LocalAnchor = t.InverseTransformPoint(Anchor(health)) };
            bars.Add(bar);
        }
        // Refreshing LastHit extends the window in which PlayerHpVisible keeps the player's bar
        // drawn.
        bar.LastHit = Time.time;
    }
    void FlushDiagnostics() {
        string summary = diagnostics.Drain();
        // A null summary means nothing was traced, and nothing is logged.
        if (summary != null) Logger.LogInfo(summary);
    }

    internal void Record(Health health, Transform target, Vector3 position, string label, bool critical,
                         TargetVisibility visibility, bool elimination, bool confirmedVisibleHit) {
        // Only eliminations or hits the postfix judged visible produce anything.
        if (!ready || (!elimination && !confirmedVisibleHit)) return;

        // A bar is added only for a living, active, currently showable target and never for an
        // elimination; an existing bar for the same Health is kept.
        if (!elimination && health != null && !health.IsDead && health.CurrentValue > 0f &&
            health.gameObject.activeInHierarchy && visibility != null && visibility.CanShow()) {
            bool bound = false;
            for (int i = 0; i < bars.Count; i++) if (bars[i].Health == health) { bound = true; break; }
            // A bar keeps the stable target Transform.
            if (!bound) {
                if (bars.Count >= MaxBars) bars.RemoveAt(0);
                bars.Add(new Bar { Health = health, Target = target, Visibility = visibility,
                                   LocalAnchor = target != null ? target.InverseTransformPoint(position) : Vector3.zero });
            }
        }

        if (popups.Count >= MaxPopups) popups.RemoveAt(0);
        // Elimination popups follow the target's transform; ordinary hits stay frozen at the hit
        // position.
        popups.Add(new Popup { Target = elimination ? target : null, Position = position,
                               LocalAnchor = elimination && target != null ? target.InverseTransformPoint(position) : Vector3.zero,
                               Content = new GUIContent(label),
                               Critical = critical, Elimination = elimination, Start = Time.time,
                               Lane = ((sequence++ % 5) - 2) * 11f });
        TraceHit(elimination ? "elimination" : (critical ? "crit" : "damage"));
    }

    void Update() {
        if (!ready) return;
        // Uses unscaled time so diagnostics still flush while paused or when timeScale is zero.
        if (Time.unscaledTime >= nextDiagnostic) { nextDiagnostic = Time.unscaledTime + 10f; FlushDiagnostics(); }
        // Loading drops every bar, popup and cached cover state, so nothing from the old world is
        // drawn.
        if (GameManager.IsLoadingGame) { bars.Clear(); popups.Clear(); PartialCover.Clear(); Incoming.Clear(); return; }
        if (Time.time >= nextIncomingPrune) { nextIncomingPrune = Time.time + 1f; Incoming.Prune(); }
        // Iterates backwards so RemoveAt does not skip the following entry.
        for (int i = bars.Count - 1; i >= 0; i--) {
            Health h = bars[i].Health;
            if (h == null || h.IsDead || !h.gameObject.activeInHierarchy || bars[i].Target == null ||
                (bars[i].Player && !CombatRules.PlayerHpVisible(Time.time, bars[i].LastHit))) bars.RemoveAt(i);
        }
        // A popup is removed once its age reaches PopupLifetime (1.1 s).
        for (int i = popups.Count - 1; i >= 0; i--) if (Time.time - popups[i].Start >= PopupLifetime) popups.RemoveAt(i);
    }

    /// <summary>
    /// Called only from OnGUI, where GUI.skin is valid. At scale 1.5 the sizes are 33 for numbers,
    /// 48 for crits and 18 for HP text.
    /// </summary>
    void EnsureStyles(float scale) {
        int size = Mathf.RoundToInt(22f * scale);
        if (numberStyle != null && size == styleSize) return;
        styleSize = size;
        numberStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                                                     fontStyle = FontStyle.Bold, fontSize = size,
                                                     wordWrap = false, richText = false,
                                                     padding = new RectOffset(0, 0, 0, 0) };
        critStyle = new GUIStyle(numberStyle) { fontSize = Mathf.RoundToInt(32f * scale) };
        hpStyle = new GUIStyle(numberStyle) { fontSize = Mathf.RoundToInt(12f * scale) };
        numberStyle.normal.textColor = Color.white;
        critStyle.normal.textColor = Color.white;
        hpStyle.normal.textColor = Color.white;
    }

    /// <summary>
    /// z &lt;= 0 means the point is behind the camera. With Screen.height 1080 and screen.y 200,
    /// the GUI y becomes 880.
    /// </summary>
    static bool Project(Camera camera, Vector3 world, out Vector2 point) {
        Vector3 screen = camera.WorldToScreenPoint(world);
        point = Vector2.zero;
        // pixelRect uses bottom-left screen coordinates; GUI space is top-left.
        if (screen.z <= 0f || !camera.pixelRect.Contains(new Vector2(screen.x, screen.y))) return false;
        point = new Vector2(screen.x, Screen.height - screen.y);
        return true;
    }
    /// <summary>
    /// Leaves GUI.color changed; OnGUI restores the original colour in its finally block.
    /// </summary>
    static void Fill(Rect rect, Color color) {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
    }

    /// <summary>
    /// The shadow is drawn first, offset 1.5 px times scale, with the text's alpha so it fades
    /// along with the text.
    /// </summary>
    static void TextWithShadow(Rect rect, GUIContent content, GUIStyle style, Color color, float scale) {
        GUI.color = new Color(0f, 0f, 0f, color.a);
        GUI.Label(new Rect(rect.x + 1.5f * scale, rect.y + 1.5f * scale, rect.width, rect.height), content, style);
        GUI.color = color;
        GUI.Label(rect, content, style);
    }

    void OnGUI() {
        // Drawing happens only on Repaint and only while the game is running unpaused with
        // something to show.
        if (!ready || ScavlandReloadHUD.ReloadOverlay.UiBlocked()) return;
        if (Event.current.type != EventType.Repaint || GameManager.IsGamePaused ||
            GameManager.IsLoadingGame || Time.timeScale <= 0f || (bars.Count == 0 && popups.Count == 0)) return;
        Camera camera = CameraManager.MainCamera;
        if (camera == null) camera = Camera.main;
        if (camera == null || !camera.isActiveAndEnabled) return;
        Color oldColor = GUI.color;
        int oldDepth = GUI.depth;
        Matrix4x4 oldMatrix = GUI.matrix;
        try {
            GUI.depth = -50;
            GUI.matrix = Matrix4x4.identity;
            // A 720-pixel screen gives 0.667, clamped up to 0.75; 2160 gives 2.0, the upper clamp.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.0f);
            EnsureStyles(scale);
            foreach (var bar in bars) {
                Health h = bar.Health;
                // The same liveness and visibility rules as in Update are checked again, because
                // state can change between Update and OnGUI.
                if (h == null || h.IsDead || h.CurrentValue <= 0f || !h.gameObject.activeInHierarchy ||
                    bar.Target == null ||
                    (bar.Player ? !CombatRules.PlayerHpVisible(Time.time, bar.LastHit)
                                : (bar.Visibility == null || !bar.Visibility.CanShow()))) continue;
                Vector2 top;
                if (!Project(camera, bar.Target.TransformPoint(bar.LocalAnchor), out top)) continue;
                float hp = h.CurrentValue, max = h.MaxValue, fraction = CombatRules.Fraction(hp, max);
                float barWidth = 80f * scale, barHeight = 8f * scale;
                Rect rect = new Rect(top.x - barWidth / 2f, top.y - 12f * scale, barWidth, barHeight);
                // A 1-pixel (times scale) black border, then a dark track, then the fill.
                Fill(new Rect(rect.x - scale, rect.y - scale, rect.width + 2f * scale, rect.height + 2f * scale), new Color(0f, 0f, 0f, 0.9f));
                Fill(rect, new Color(0.16f, 0.16f, 0.16f, 0.95f));
                // Fill width is fraction times bar width, and its colour runs from red at 0 to
                // green at 1.
                Fill(new Rect(rect.x, rect.y, rect.width * fraction, rect.height),
                     Color.Lerp(new Color(0.95f, 0.22f, 0.16f), new Color(0.39f, 0.85f, 0.35f), fraction));
                // GUIContent text is reassigned only when the label reports a changed value.
                if (bar.Label.Update(Mathf.CeilToInt(hp), Mathf.CeilToInt(max))) bar.Content.text = bar.Label.Text;
                TextWithShadow(new Rect(top.x - 60f * scale, rect.y - 17f * scale, 120f * scale, 16f * scale), bar.Content, hpStyle, Color.white, scale);
            }
            foreach (var item in popups) {
                // Popups that follow a target are dropped while that target is gone or inactive;
                // frozen popups still draw.
                if ((item.Elimination || item.IncomingDamage || item.Miss) &&
                    (item.Target == null || !item.Target.gameObject.activeInHierarchy)) continue;
                if (item.Target != null && item.Target.gameObject.activeInHierarchy) item.Position = item.Target.TransformPoint(item.LocalAnchor);
                Vector2 point;
                bool visible = Project(camera, item.Position, out point);
                if (!item.ProjectionChecked) { TraceHit(visible ? "projected" : "offscreen"); item.ProjectionChecked = true; }
                if (!visible) continue;
                float age = Mathf.Clamp01((Time.time - item.Start) / PopupLifetime);
                // Fully opaque until half its life, then linear to zero; at age 0.75 fade is 0.5.
                float fade = 1f - Mathf.InverseLerp(0.5f, 1f, age);
                // Rises from 15 to 63 pixels (times scale) over the popup's life.
                float rise = (15f + 48f * age) * scale;
                float height = (item.Critical ? 88 : 40) * scale;
                float width = (item.Elimination ? 340 : 200) * scale;
                Rect screen = new Rect(point.x - width / 2f + item.Lane * scale, point.y - rise - height - 22f * scale, width, height);
                Rect safe = camera.pixelRect;
                screen.x = CombatRules.ClampPopupOrigin(screen.x, screen.width, safe.xMin, safe.xMax);
                // pixelRect is bottom-left based, so its y bounds are flipped into GUI space
                // before clamping.
                screen.y = CombatRules.ClampPopupOrigin(screen.y, screen.height,
                                                        Screen.height - safe.yMax, Screen.height - safe.yMin);
                Color color = item.IncomingDamage ? new Color(1f, 0.30f, 0.24f, fade)
                            : (item.Miss ? new Color(0.85f, 0.85f, 0.85f, fade)
                            : (item.Critical ? new Color(1f, 0.72f, 0.18f, fade) : new Color(1f, 1f, 1f, fade)));
                TextWithShadow(screen, item.Content, item.Critical ? critStyle : numberStyle, color, scale);
            }
        } catch (Exception error) {
            // Any drawing failure is reported once; the finally block still restores GUI state.
            ReportError(error);
        } finally {
            GUI.color = oldColor;
            GUI.depth = oldDepth;
            GUI.matrix = oldMatrix;
        }
    }
}

// Records the projectile's target, owner and headshot flag for the duration
// of TryDealDamage.
[HarmonyPatch]
static class ProjectilePatch {
    /// <summary>
    /// The third parameter is a by-ref bool, which selects this exact TryDealDamage overload.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod() {
        return AccessTools.DeclaredMethod(typeof(ProjectileDamageDealer), "TryDealDamage",
            new[] { typeof(Collider2D), typeof(bool), typeof(bool).MakeByRefType() });
    }
    static void Prefix(ProjectileDamageDealer __instance, Collider2D col, bool isHeadshot,
                       out HitScope<Health, GameObject> __state) {
        __state = null;
        try {
            Health target = null;
            // The target Health is found through the collider's attached rigidbody; without one,
            // the scope still opens with a null target.
            if (col != null && col.attachedRigidbody != null) {
                var damageable = col.attachedRigidbody.GetComponent<IDamageable>();
                if (damageable != null) target = damageable.Health;
            }
            __state = new HitScope<Health, GameObject>(target, ((DamageDealer)__instance).Owner, isHeadshot);
        } catch (Exception error) { Plugin.ReportError(error); }
    }
    /// <summary>
    /// Harmony finalizers run whether or not the original method throws, so the scope is always
    /// disposed.
    /// </summary>
    static void Finalizer(HitScope<Health, GameObject> __state) { if (__state != null) __state.Dispose(); }
}

[HarmonyPatch(typeof(PlayerOcclusionVisonHandler), "CheckAisForObstacles")]
static class PartialCoverPatch {
    /// <summary>
    /// __0 is the method's first argument (the AI being checked); ___checkMask is the private
    /// checkMask field, injected by Harmony.
    /// </summary>
    static void Postfix(PlayerOcclusionVisonHandler __instance, SimpleAI __0, LayerMask ___checkMask) {
        try {
            PartialCover.Observe(__instance, ___checkMask);
            if (Plugin.Instance != null) Plugin.Instance.RefreshVisibility(__0);
        } catch (Exception error) {
            // Drop proxies so ordinary hull visibility remains conservative.
            PartialCover.Clear();
            Plugin.ReportError(error);
        }
    }
}

[HarmonyPatch(typeof(Health), "TakeDamage")]
static class HealthPatch {
    /// <summary>
    /// Passed from Prefix to Postfix through Harmony's __state; the default, with Eligible false,
    /// makes the postfix do nothing.
    /// </summary>
    struct Snapshot {
        internal bool Eligible, Incoming, Critical, VisibleBefore;
        internal float Before;
        internal Vector3 Position;
        internal Transform Target;
        internal TargetVisibility Visibility;
    }
    static void Prefix(Health __instance, GameObject attacker, bool isStealthKill, out Snapshot __state) {
        __state = default(Snapshot);
        try {
            if (Plugin.Instance == null || __instance == null || GameManager.IsLoadingGame || __instance.IsDead) return;
            // Any damage to the player counts as incoming, whoever the attacker is.
            if (__instance is PlayerHealth || __instance.isPlayer) {
                __state.Incoming = true; __state.Eligible = true; __state.Before = __instance.CurrentValue;
                return;
            }
            // Invincible or god-mode targets and non-player attacks are ignored.
            if (__instance.IsInvincible || __instance.IsGodMode || !Plugin.IsPlayerAttack(attacker)) return;
            HitScope<Health, GameObject> scope = HitScope<Health, GameObject>.Current;
            if (isStealthKill) {
                // A stealth kill is anchored at the attacking PlayerController.
                var player = attacker.GetComponentInParent<PlayerController>();
                // The target is the attacker's PlayerController transform, and the popup sits 0.7
                // above it.
                __state.Target = player.Transform;
                if (__state.Target == null) return;
                __state.Before = __instance.CurrentValue;
                __state.Position = __state.Target.position + Vector3.up * 0.7f;
                __state.Eligible = true;
                return;
            }
            __state.Target = __instance.Owner != null ? __instance.Owner.transform : __instance.transform;
            __state.Visibility = Plugin.Instance.VisibilityFor(__instance, __state.Target);
            if (__state.Visibility == null) { Plugin.Instance.TraceHit("missing-visibility"); return; }
            // Judge visibility before damage is applied.
            if (!__state.Visibility.CanShow()) {
                Plugin.Instance.TraceHit("hidden-before-hit");
                return;
            }
            __state.VisibleBefore = true;
            __state.Before = __instance.CurrentValue;
            __state.Position = Plugin.Anchor(__instance);
            // Crit only when the open projectile scope matches this exact target and attacker and
            // was a headshot, so unrelated damage taken during that call is not labelled crit.
            __state.Critical = scope != null && scope.Target == __instance && scope.Attacker == attacker && scope.IsHeadshot;
            __state.Eligible = true;
        } catch (Exception error) { Plugin.ReportError(error); }
    }
    static void Postfix(Health __instance, bool isStealthKill, bool __result, Snapshot __state) {
        if (!__state.Eligible || Plugin.Instance == null) return;
        try {
            // Player damage goes straight to the incoming path with the captured pre-damage HP.
            if (__state.Incoming) { Plugin.Instance.RecordIncoming(__instance, __state.Before); return; }
            bool kill = CombatRules.IsSuccessfulElimination(__state.Before, __instance.CurrentValue, isStealthKill, __result);
            // A stealth kill that did not kill shows nothing.
            if (isStealthKill && !kill) return;
            bool receiptObserved = CombatRules.KeepVisibleHit(__state.VisibleBefore, __state.Before,
                __instance.CurrentValue, __instance.LastDamageAmount);
            string label;
            // With no measurable label the hit is only traced; kills are never drawn as crits.
            if (CombatRules.TryCreateLabel(__state.Before, __instance.CurrentValue, __instance.LastDamageAmount,
                                           isStealthKill, __result, __state.Critical, out label))
                Plugin.Instance.Record(__instance, __state.Target, __state.Position, label,
                                       !kill && __state.Critical, __state.Visibility, kill, receiptObserved);
            else Plugin.Instance.TraceHit("no-measured-damage");
        } catch (Exception error) { Plugin.ReportError(error); }
    }
}
}
