/*
 * Pins the pure rules behind the reload HUD: fill share and lamp colour, on-screen placement,
 * remaining reload time, magazine clip spans and the two-part bar. Each expected value below is a
 * worked trace of those rules on plain numbers or a ReloadSample.
 */
using System.Linq;
using ScavlandReloadHUD;
using Xunit;

namespace Tests;

public class ReloadRulesTests {
    [Theory]
    [InlineData(20, 7, 0.35)]
    [InlineData(0, 7, 0)]
    [InlineData(20, 25, 1)]
    [InlineData(20, -3, 0)]
    public void FractionIsTheFilledShareClamped(int capacity, int ammo, double expected) {
        // 7 / 20 = 0.35; zero capacity yields 0 rather than dividing by zero, and ammo outside 0
        // to capacity clamps to 0 or 1.
        Assert.Equal(expected, ReloadMath.Fraction(capacity, ammo), 9);
    }

    [Theory]
    [InlineData(20, 7, MagazineLamp.Red)]
    [InlineData(20, 8, MagazineLamp.Yellow)]
    [InlineData(20, 20, MagazineLamp.Green)]
    [InlineData(0, 0, MagazineLamp.Hidden)]
    [InlineData(20, -1, MagazineLamp.Hidden)]
    [InlineData(int.MaxValue, int.MaxValue - 1, MagazineLamp.Yellow)]
    public void LampIsGreenWhenFullYellowAbove35PercentElseRed(int capacity, int ammo, object expected) {
        // Exactly 35 % is still red and green needs a completely full magazine, so int.MaxValue −
        // 1 of int.MaxValue stays yellow; zero capacity or negative ammo hide the lamp.
        Assert.Equal(expected, ReloadMath.Lamp(capacity, ammo));
    }

    [Fact]
    public void PlaceKeepsMarginsAndFlipsTheHeadOffset() {
        // Cursor placement adds the horizontal offset, 500 + 48 = 548; head placement at scale 2
        // subtracts the vertical one, 500 − 2 × 40 = 420.
        HudPosition cursor = ReloadMath.Place(500, 500, 1920, 1080, 1, true, 48, 40, 16);
        Assert.Equal((548d, 540d), (cursor.X, cursor.Y));
        HudPosition head = ReloadMath.Place(500, 500, 1920, 1080, 2, false, 0, 40, 16);
        Assert.Equal(420d, head.Y);
        HudPosition corner = ReloadMath.Place(0, 0, 1920, 1080, 1, true, 0, 0, 16);
        // Points beyond either corner are clamped inward, to 52, 32 and to 1868, 1076, keeping the
        // item on screen inside its margin.
        Assert.Equal((52d, 32d), (corner.X, corner.Y));
        HudPosition far = ReloadMath.Place(5000, 5000, 1920, 1080, 1, true, 0, 0, 16);
        Assert.Equal((1868d, 1076d), (far.X, far.Y));
    }

    static ReloadSample Sample(string stage, double progress) => new ReloadSample {
        Stage = stage, Progress = progress, Clip = 2, Rate = 1, ReloadRate = 1, AnimatorRate = 1,
        Get = 0.5, Insert = 0.75, Close = 0.5, InsertEvent = 0.5, Capacity = 5, Ammo = 2, Available = 10 };

    [Fact]
    public void RemainingAddsTheInsertsAndCloseStillToCome() {
        Assert.Equal(1.5, ReloadMath.Remaining(Sample("Reload", 0.25)));
        // At 0.5, three more inserts follow: 1 s of clip + 3 × 0.75 + 0.5 close; at 0.125, before
        // the insert's event, only two follow after 1.75 s of clip.
        Assert.Equal(1 + 3 * 0.75 + 0.5, ReloadMath.Remaining(Sample("BoltInsertCartridge", 0.5)));
        Assert.Equal(1.75 + 2 * 0.75 + 0.5, ReloadMath.Remaining(Sample("BoltInsertCartridge", 0.125)));
        Assert.Equal(1 + 3 * 0.75 + 0.5 + 0.5, ReloadMath.Remaining(Sample("BoltRackOut", 0.5)));
        var pump = Sample("PumpGetCartridge", 0.5);
        pump.Pump = pump.NeedsRacking = true;
        pump.AnimatorRate = 0.5;
        Assert.Equal((0.7457627058029175 - 0.5) * 2 + 3 * 0.75 + 1, ReloadMath.Remaining(pump), 9);
        var stop = Sample("BoltInsertCartridge", 0.5);
        stop.StopAfterInsert = true;
        // Stopping after this insert keeps only the clip's 1 s and the 0.5 s close.
        Assert.Equal(1.5, ReloadMath.Remaining(stop));
        Assert.Equal(-1, ReloadMath.Remaining(Sample("Idle", 0.5)));
        var stalled = Sample("Reload", 0.5);
        stalled.ReloadRate = 0;
        Assert.Equal(-1, ReloadMath.Remaining(stalled));
    }

    static string Spans(double length, params (string Name, double Time)[] events) =>
        string.Join(" ", ReloadPhases.Magazine(length, events.Select(e => new PhaseEvent { Name = e.Name, Time = e.Time }).ToArray())
            .Select(p => $"{p.Name} {p.Start}-{p.End}"));

    [Fact]
    public void MagazineSpansFollowTheClipEvents() {
        Assert.Equal("Reload 0-4", Spans(4, ("ReloadReady", 1)));
        Assert.Equal("Reload 0-4", Spans(4, ("ReloadFullMagazine", 5)));
        Assert.Equal("Reload 0-1.5 Close 1.5-2.5 Finish 2.5-4", Spans(4, ("ReloadFullMagazine", 1.5), ("AttachBarrel", 2.5)));
        Assert.Equal("Open 0-0.5 Reload 0.5-1.5 Chamber 1.5-3 Finish 3-4",
            Spans(4, ("DetachBarrel", 0.5), ("ReloadFullMagazine", 1.5), ("PlayRackOutSound", 2), ("PlayRackInSound", 2.5), ("ReloadReady", 3)));
        Assert.Equal("Reload 0-1.5 Chamber 1.5-4", Spans(4, ("ReloadFullMagazine", 1.5), ("PlayRackInSound", 2)));
        // A remainder of 0.00001 after the event yields no Finish span.
        Assert.Equal("Reload 0-3.99999", Spans(4, ("ReloadFullMagazine", 3.99999)));
    }

    [Fact]
    public void AtFindsTheSpanAndItsTimeLeftAtTheRate() {
        var spans = ReloadPhases.Magazine(4, new[] { new PhaseEvent { Name = "ReloadFullMagazine", Time = 1 } });
        // Spans are Reload 0–1 and Finish 1–4; progress 0.5 is 2 s in, Finish has 2 s left, halved
        // by rate 2 to 1, and is one third done.
        PhaseSample at = ReloadPhases.At(spans, 0.5, 4, 2);
        Assert.Equal(("Finish", 1, 2, 1d, 1d / 3), (at.Name, at.Index, at.Count, at.Remaining, at.Progress));
        // Progress 1.5 lies past the clip, so the last span is reported with 0 left.
        Assert.Equal(("Finish", 0d), (ReloadPhases.At(spans, 1.5, 4, 1).Name, ReloadPhases.At(spans, 1.5, 4, 1).Remaining));
        Assert.Equal(-1, ReloadPhases.At(spans, 0.5, 4, 0).Remaining);
        Assert.Equal(-1, ReloadPhases.At(new PhaseSpan[0], 0.5, 4, 1).Remaining);
    }

    [Fact]
    public void CurrentNamesTheSingleRoundPhases() {
        var bolt = ReloadPhases.Current(Sample("BoltRackOut", 0.5), null);
        Assert.Equal(("Open", 0, 3, 1d), (bolt.Name, bolt.Index, bolt.Count, bolt.Remaining));
        var load = ReloadPhases.Current(Sample("BoltInsertCartridge", 0.5), null);
        // Load counts 1 s of clip plus 3 inserts, 3.25 s, without the close, and its progress is
        // the 2-of-5 fill.
        Assert.Equal(("Load", 1, 3.25, 0.4), (load.Name, load.Index, load.Remaining, load.Progress));
        var pump = Sample("CycleAfterReload", 0.5);
        pump.Pump = pump.NeedsRacking = true;
        var closing = ReloadPhases.Current(pump, null);
        Assert.Equal(("Chamber", 1, 2), (closing.Name, closing.Index, closing.Count));
        var cycle = ReloadPhases.Current(Sample("Cycle", 0.75), null);
        Assert.Equal(("Chamber", 0.5, 0.75), (cycle.Name, cycle.Remaining, cycle.Progress));
    }

    [Fact]
    public void DisplaySplitsTheBarAtTheLoadStep() {
        var spans = new[] { new PhaseSpan { Name = "Reload", Start = 0, End = 2 }, new PhaseSpan { Name = "Finish", Start = 2, End = 3 } };
        var reload = Sample("Reload", 0.5);
        reload.Clip = 3;
        ReloadDisplay early = ReloadPhases.Display(reload, spans);
        // Clip 3 at 0.5 is 1.5 s in, three quarters through the 2 s Reload span, with 1.5 s of
        // clip left.
        Assert.Equal((false, 1.5, 0.75, 0d), (early.Loading, early.Remaining, early.ReloadProgress, early.LoadProgress));
        reload.Progress = 5d / 6;
        ReloadDisplay late = ReloadPhases.Display(reload, spans);
        // At 5/6, 2.5 s in, the Finish span is half done, so the bar switches to its load part
        // with the reload part full.
        Assert.Equal((true, 1d), (late.Loading, late.ReloadProgress));
        Assert.Equal(0.5, late.LoadProgress, 9);
        ReloadDisplay load = ReloadPhases.Display(Sample("BoltInsertCartridge", 0.5), null);
        Assert.Equal((false, 0.4, 0d), (load.Loading, load.ReloadProgress, load.LoadProgress));
        Assert.Equal(-1, ReloadPhases.Display(Sample("Idle", 0.5), null).Remaining);
    }
}
