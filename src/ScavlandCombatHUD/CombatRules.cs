/*
 * Pure rules for a combat HUD. They validate a health change before and after a hit, choose
 * between an elimination label, a damage label or no label, clamp a popup inside its bounds, and
 * format numbers with the invariant culture. MissResult combines contact and cancel flags from one
 * or more attempts and gives a single miss verdict. HitDiagnostics counts reasons and drains them
 * into one summary line. HealthLabel rebuilds its "current / maximum" text only when the values
 * change.
 */
using System;
using System.Globalization;

namespace ScavlandCombatHUD
{
    internal static class CombatRules
    {
        internal const string EliminationLabel = "hud-label.example";

        /// <summary>
        /// Succeeds only when health falls from a positive value to a lower, non-negative one, and
        /// the damage is the difference: 50 → 35 gives 15. A rise, no change, NaN or infinity
        /// returns false with damage 0.
        /// </summary>
        internal static bool TryIncomingDamage(float before, float after, out float damage)
        {
            damage = 0f;
            if (!Finite(before) || !Finite(after) || before <= 0f || after < 0f || after >= before) return false;
            damage = before - after;
            return true;
        }

        /// <summary>
        /// Visible while under 2 seconds have passed since the last hit: with lastHit 9, now 10.5
        /// shows and now 11 hides. A lastHit later than now also hides.
        /// </summary>
        internal static bool PlayerHpVisible(float now, float lastHit) { return Finite(now) && Finite(lastHit) && now >= lastHit && now - lastHit < 2f; }
        /// <summary>
        /// Stays visible only if it already was and the new hit passes TryMeasure; the measured
        /// damage itself is discarded.
        /// </summary>
        internal static bool KeepVisibleHit(bool visibleBefore, float before, float after, float reported)
        {
            float damage;
            return visibleBefore && TryMeasure(before, after, reported, out damage);
        }
        /// <summary>
        /// The upper bound is maximum − size, raised to minimum when the popup is wider than the
        /// range. With origin 95, size 20 and range 0–100 the result is 80. With size 120 the bound
        /// becomes 0, so the popup pins to 0.
        /// </summary>
        internal static float ClampPopupOrigin(float origin, float size, float minimum, float maximum)
        {
            return Math.Max(minimum, Math.Min(origin, Math.Max(minimum, maximum - size)));
        }

        /// <summary>
        /// Health must drop from a positive finite value to exactly zero, and the hit must be a
        /// lethal stealth kill.
        /// </summary>
        internal static bool IsSuccessfulElimination(float before, float after, bool isStealthKill, bool lethal)
        {
            return isStealthKill && lethal && Finite(before) && Finite(after) && before > 0f && after == 0f;
        }

        /// <summary>
        /// An elimination takes precedence. A stealth kill that is not a successful elimination
        /// yields no label at all rather than a damage number. Otherwise the reported damage is
        /// formatted, with a CRIT line above it when critical.
        /// </summary>
        internal static bool TryCreateLabel(float before, float after, float reported, bool isStealthKill, bool lethal, bool critical, out string label)
        {
            label = null;
            if (IsSuccessfulElimination(before, after, isStealthKill, lethal)) { label = EliminationLabel; return true; }
            if (isStealthKill) return false;
            float damage;
            if (!TryMeasure(before, after, reported, out damage)) return false;
            label = (critical ? "CRIT\n" : "") + FormatDamage(damage);
            return true;
        }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Uses the same health-transition checks as TryIncomingDamage and also requires a positive
        /// finite reported amount. The result is the reported value, not before − after: 50 → 45
        /// with 12 reported gives 12.
        /// </summary>
        internal static bool TryMeasure(float before, float after, float reported, out float damage)
        {
            damage = 0f;
            if (!Finite(before) || !Finite(after) || !Finite(reported) || before <= 0f || after < 0f || after >= before || reported <= 0f) return false;
            damage = reported; return true;
        }

        /// <summary>
        /// Invalid input or a non-positive maximum gives 0, and the ratio is clamped: 150/100 gives
        /// 1 and −5/100 gives 0.
        /// </summary>
        internal static float Fraction(float current, float maximum)
        {
            if (!Finite(current) || !Finite(maximum) || maximum <= 0f) return 0f;
            return Math.Max(0f, Math.Min(1f, current / maximum));
        }

        /// <summary>
        /// Values between 0 and 0.01 show "&lt;0.01". Values below 1 keep up to two decimals, so
        /// 0.25 gives "0.25" and 0 gives "0". Values of 1 or more round half away from zero, so 2.5
        /// gives "3". Negatives fall into the second branch.
        /// </summary>
        internal static string FormatDamage(float value)
        {
            if (value > 0f && value < 0.01f) return "<0.01";
            if (value < 1f) return value.ToString("0.##", CultureInfo.InvariantCulture);
            return Math.Round(value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Contact is set when the attack touched its target player, and Cancelled when the attempt was
    /// interrupted; either one stops it from counting as a miss.
    /// </summary>
    internal sealed class MissResult
    {
        internal bool Contact;
        internal bool Cancelled;
        private bool completed;
        /// <summary>
        /// Flags are OR-combined, so contact or cancellation on any merged attempt spoils the whole
        /// group. The other attempt's completed state is not copied.
        /// </summary>
        internal void Merge(MissResult other)
        {
            Contact = Contact || other.Contact;
            Cancelled = Cancelled || other.Cancelled;
        }
        /// <summary>
        /// Only the first call can return true, and only when the attempt is valid with neither
        /// flag set. Every later call returns false, so a miss is reported at most once.
        /// </summary>
        internal bool Complete(bool valid)
        {
            if (completed) return false;
            completed = true;
            return valid && !Contact && !Cancelled;
        }
    }

    internal sealed class HitDiagnostics
    {
        private readonly System.Collections.Generic.Dictionary<string, int> counts =
            new System.Collections.Generic.Dictionary<string, int>();
        internal void Add(string reason)
        {
            int current; counts.TryGetValue(reason, out current);
            // Each count saturates at 1,000,000, so a reason logged endlessly cannot overflow int.
            counts[reason] = Math.Min(1000000, current + 1);
        }
        /// <summary>
        /// Returns null when nothing was recorded. Otherwise it returns one line such as "HUD hit
        /// summary: a=3 b=1" in dictionary order and clears the counts, so each summary covers only
        /// the period since the last drain.
        /// </summary>
        internal string Drain()
        {
            if (counts.Count == 0) return null;
            var message = new System.Text.StringBuilder("HUD hit summary:");
            foreach (var entry in counts) message.Append(' ').Append(entry.Key).Append('=').Append(entry.Value);
            counts.Clear();
            return message.ToString();
        }
    }

    internal sealed class HealthLabel
    {
        private int current;
        private int maximum;
        internal string Text { get; private set; }
        internal bool Update(int nextCurrent, int nextMaximum)
        {
            // A null Text forces the first build even when the values equal the 0/0 defaults.
            // After that, unchanged values return false so the caller can skip a redraw.
            if (Text != null && nextCurrent == current && nextMaximum == maximum) return false;
            current = nextCurrent; maximum = nextMaximum;
            Text = current.ToString(CultureInfo.InvariantCulture) + " / " + maximum.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
}
