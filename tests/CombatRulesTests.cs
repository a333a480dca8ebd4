/*
 * Checks the plugin's rules one by one, without a game loop. The tests cover which hits earn a
 * label and what it reads, and how damage to the player is measured. They also cover how long the
 * player's bar lasts, where popups are clamped and how numbers are formatted. The rest check when
 * a miss counts and how the summary counts, health text and hit scopes behave; only the
 * partial-cover test builds a Stage, because it casts rays against colliders.
 */
using ScavlandCombatHUD;
using UnityEngine;
using Xunit;
using static Tests.Stage;

namespace Tests;

public class CombatRulesTests {
    [Theory]
    [InlineData(50f, 35f, 12f, false, false, false, "12")]
    [InlineData(50f, 35f, 12f, false, false, true, "CRIT\n12")]
    [InlineData(50f, 50f, 12f, false, false, false, null)]
    [InlineData(50f, 35f, 0f, false, false, false, null)]
    [InlineData(0f, 0f, 12f, false, false, false, null)]
    [InlineData(float.NaN, 35f, 12f, false, false, false, null)]
    [InlineData(50f, 0f, 50f, true, true, false, CombatRules.EliminationLabel)]
    [InlineData(50f, 10f, 40f, true, true, false, null)]
    [InlineData(50f, 0f, 50f, true, false, false, null)]
    public void LabelShowsReportedDamageOnlyWhenHealthDrops(float before, float after, float reported, bool stealth, bool lethal, bool critical, string expected) {
        // The label carries the reported damage, not the drop: going from 50 to 35 with 12
        // reported reads 12. There is no label without a drop, with zero damage, from zero or NaN
        // health, or for a stealth hit that does not kill.
        Assert.Equal(expected != null, CombatRules.TryCreateLabel(before, after, reported, stealth, lethal, critical, out string label));
        Assert.Equal(expected, label);
    }

    [Theory]
    [InlineData(50f, 35f, true)]
    [InlineData(50f, 60f, false)]
    [InlineData(0f, 0f, false)]
    [InlineData(50f, -1f, false)]
    [InlineData(float.PositiveInfinity, 35f, false)]
    public void IncomingDamageNeedsAStrictDropFromPositiveHealth(float before, float after, bool measured) {
        // Damage counts only when health falls from a finite positive value to one not below zero.
        // Otherwise the result is false and damage is 0.
        Assert.Equal(measured, CombatRules.TryIncomingDamage(before, after, out float damage));
        Assert.Equal(measured ? before - after : 0f, damage);
    }

    [Fact]
    public void PlayerHpIsVisibleForUnderTwoSecondsAfterTheHit() {
        // The bar shows from the hit time up to, but not including, two seconds later, and never
        // for a time before the hit.
        Assert.True(CombatRules.PlayerHpVisible(11.99f, 10f));
        Assert.False(CombatRules.PlayerHpVisible(12f, 10f));
        Assert.False(CombatRules.PlayerHpVisible(9f, 10f));
    }

    [Theory]
    [InlineData(900f, 200f, 0f, 1000f, 800f)]
    [InlineData(-50f, 200f, 0f, 1000f, 0f)]
    [InlineData(100f, 300f, 0f, 200f, 0f)]
    public void PopupOriginStaysInsideTheRange(float origin, float size, float min, float max, float expected) {
        // An origin of 900 with size 200 would overrun 1000, so it moves to 800. When the size
        // exceeds the range, the minimum wins.
        Assert.Equal(expected, CombatRules.ClampPopupOrigin(origin, size, min, max));
    }

    [Theory]
    [InlineData(0.004f, "<0.01")]
    [InlineData(0.456f, "0.46")]
    [InlineData(2.5f, "3")]
    [InlineData(3.5f, "4")]
    [InlineData(1234.4f, "1234")]
    public void DamageIsFormattedRoundingMidpointsAwayFromZero(float value, string expected) {
        // 2.5 gives 3, where banker's rounding would give 2. 0.456 keeps two decimals, and
        // anything below 0.01 reads <0.01.
        Assert.Equal(expected, CombatRules.FormatDamage(value));
    }

    [Theory]
    [InlineData(50f, 100f, 0.5f)]
    [InlineData(150f, 100f, 1f)]
    [InlineData(-5f, 100f, 0f)]
    [InlineData(50f, 0f, 0f)]
    public void HpFractionIsClamped(float current, float max, float expected) {
        // A zero maximum gives 0 rather than dividing by zero.
        Assert.Equal(expected, CombatRules.Fraction(current, max));
    }

    [Fact]
    public void MissCompletesOnceAndOnlyWithoutContactOrCancel() {
        var miss = new MissResult();
        // A miss completes only once. Contact merged in from another result, a cancel, or
        // completing with false each keep it from counting.
        Assert.True(miss.Complete(true));
        Assert.False(miss.Complete(true));
        var volley = new MissResult();
        volley.Merge(new MissResult { Contact = true });
        Assert.False(volley.Complete(true));
        Assert.False(new MissResult { Cancelled = true }.Complete(true));
        Assert.False(new MissResult().Complete(false));
    }

    [Fact]
    public void DiagnosticsDrainTheirCountsSaturatingAtAMillion() {
        var diagnostics = new HitDiagnostics();
        Assert.Null(diagnostics.Drain());
        // 1,000,001 damage adds stop at 1,000,000. Draining empties the counts, so a second Drain
        // gives null.
        for (int i = 0; i <= 1000000; i++) diagnostics.Add("damage");
        diagnostics.Add("crit");
        Assert.Equal("HUD hit summary: damage=1000000 crit=1", diagnostics.Drain());
        Assert.Null(diagnostics.Drain());
    }

    [Fact]
    public void HealthLabelIsRebuiltOnlyWhenAValueChanges() {
        var label = new HealthLabel();
        // The first Update returns true even for 0 / 0, so a new label always builds its text
        // once.
        Assert.True(label.Update(0, 0));
        Assert.Equal("0 / 0", label.Text);
        Assert.False(label.Update(0, 0));
        Assert.True(label.Update(0, 100));
        Assert.Equal("0 / 100", label.Text);
    }

    [Fact]
    public void HitScopesNestAndOnlyTheInnermostRestores() {
        var outer = new HitScope<string, string>("a", "p", false);
        var inner = new HitScope<string, string>("b", "p", true);
        // Disposing the outer scope while the inner one is current leaves the inner in place. The
        // inner's Dispose then restores the outer, and the outer's second Dispose clears Current.
        outer.Dispose();
        Assert.Same(inner, HitScope<string, string>.Current);
        inner.Dispose();
        Assert.Same(outer, HitScope<string, string>.Current);
        outer.Dispose();
        Assert.Null(HitScope<string, string>.Current);
    }

    [Fact]
    public void PartialCoverNeedsAFreshSourceAndTheTargetStruckFirst() {
        using var stage = new Stage();
        var target = stage.Enemy().healthCollider;
        var vision = stage.Player.gameObject.AddComponent<PlayerOcclusionVisonHandler>();
        Assert.False(PartialCover.HasClearSample(target));
        PartialCover.Observe(vision, new LayerMask { value = 2 });
        Assert.True(PartialCover.HasClearSample(target));
        var wall = new GameObject("Wall") { layer = 1 };
        wall.transform.position = new Vector3(2f, 0f);
        wall.AddComponent<Collider2D>().size = new Vector2(0.2f, 5f);
        // The wall added after Observe already makes the answer false, so the check depends on the
        // colliders as they are now.
        Assert.False(PartialCover.HasClearSample(target));
        Object.Destroy(wall);
        // Even with the wall gone, a sample taken 0.2 seconds earlier no longer counts as fresh.
        Frame(0.2f);
        Assert.False(PartialCover.HasClearSample(target));
    }
}
