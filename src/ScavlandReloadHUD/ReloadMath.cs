/*
 * Pure arithmetic for the reload HUD. A ReloadSample holds one frame's gun and animator readings.
 * The static helpers turn counts and positions into a clamped fill fraction, an ammo lamp colour,
 * an on-screen anchor kept inside margins, and the seconds a reload still needs.
 */
using System;

namespace ScavlandReloadHUD {
internal sealed class ReloadSample {
    internal string Stage; internal double Progress, Clip, Rate, ReloadRate, AnimatorRate, Get, Insert, Close, InsertEvent;
    internal int Capacity, Ammo, Available; internal bool Pump, NeedsRacking, StopAfterInsert;
}

internal static class ReloadMath {
    internal static double Fraction(int capacity, int ammo) {
        // Capacity of zero or less gives 0, so 12 of 30 gives 0.4 and 40 of 30 is clamped to 1.
        return capacity <= 0 ? 0 : Math.Max(0, Math.Min(1, (double)ammo / capacity));
    }
    internal static HudPosition Place(double x, double y, double width, double height, double scale, bool cursor,
        double offsetX, double offsetY, double textHeight) {
        double margin=52*scale;
        return new HudPosition {
            X=Math.Max(margin,Math.Min(width-margin,x+offsetX*scale)),
            Y=Math.Max(textHeight+16*scale,Math.Min(height-4*scale,y+(cursor?offsetY:-offsetY)*scale))
        };
    }
    internal static MagazineLamp Lamp(int capacity, int ammo) {
        if(capacity<=0||ammo<0) return MagazineLamp.Hidden;
        if(ammo>=capacity) return MagazineLamp.Green;
        // The comparison is done in long to avoid overflow, and anything above 35 percent is
        // yellow. With capacity 30, 11 rounds (1100 > 1050) is yellow and 10 is red.
        if(ammo*100L>capacity*35L) return MagazineLamp.Yellow;
        return MagazineLamp.Red;
    }
    internal static double Remaining(ReloadSample s) {
        if(s==null||s.Rate<=0||s.ReloadRate<=0||s.AnimatorRate<=0||s.Clip<=0||double.IsNaN(s.Progress)) return -1;
        bool insert=s.Stage=="BoltInsertCartridge"||s.Stage=="PumpInsertCartridge";
        // PumpGetCartridge counts as finished at a fixed fraction of its clip rather than at 1.
        double end=s.Stage=="PumpGetCartridge"?0.7457627058029175:1.0;
        double current=Math.Max(0,end-Math.Max(0,s.Progress))*s.Clip/s.Rate;
        if(s.Stage=="Reload"||s.Stage=="BoltRackIn"||s.Stage=="CycleAfterReload"||s.Stage=="MoveHandsToRestPosition") return current;
        // These are the slots left to fill, capped by inventory ammo. Until the insert event
        // fires, the round being inserted is still inside current, so it is dropped here.
        int inserts=Math.Max(0,Math.Min(Math.Max(0,s.Capacity-s.Ammo),s.Available));
        if(insert&&s.Progress*s.Clip<s.InsertEvent) inserts=Math.Max(0,inserts-1);
        if(s.StopAfterInsert) inserts=0;
        double closeRate=s.Pump&&s.NeedsRacking?s.AnimatorRate:s.ReloadRate;
        double locked=inserts*s.Insert/s.ReloadRate+s.Close/closeRate;
        if(s.Stage=="BoltRackOut") locked+=s.Get/s.ReloadRate;
        // Stages other than inserting, opening or fetching a cartridge give -1, meaning no
        // estimate.
        return insert||s.Stage=="BoltRackOut"||s.Stage=="BoltGetCartridge"||s.Stage=="PumpGetCartridge"?current+locked:-1;
    }
}
}
