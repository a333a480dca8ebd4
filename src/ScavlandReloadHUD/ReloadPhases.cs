/*
 * Splits a reload into named phases and turns a ReloadSample into what the HUD shows. Magazine
 * cuts the Reload clip into spans from its event times, and At finds the span a normalized time
 * falls in. Current chooses a phase for every tracked stage, and Display turns that into remaining
 * seconds and the two bar progress values. A remaining value of -1 from an earlier step propagates
 * as a hidden countdown.
 */
using System;
using System.Collections.Generic;

namespace ScavlandReloadHUD;

internal struct PhaseEvent
        {
            internal string Name;
            internal double Time;
        }

/// <summary>
/// A named part of the Reload clip, in seconds from its start; spans from Magazine are contiguous.
/// </summary>
internal struct PhaseSpan
        {
            internal string Name;
            internal double Start, End;
        }

internal struct PhaseSample
        {
            internal string Name;
            internal int Index, Count;
            internal double Remaining, Progress;
        }

internal struct ReloadDisplay
        {
            internal bool Loading;
            internal double Remaining, ReloadProgress, LoadProgress;
        }

internal static class ReloadPhases
        {
            internal static ReloadDisplay Display(ReloadSample s, PhaseSpan[] magazine)
            {
                PhaseSample phase = Current(s, magazine);
                // A null or empty span array in the Reload stage gives -1 here, so the loop below
                // never sees null.
                if (phase.Remaining < 0d) return new ReloadDisplay { Remaining = -1d };
                double remaining = s.Stage == "Cycle" ? phase.Remaining : ReloadMath.Remaining(s);
                if (remaining < 0d) return new ReloadDisplay { Remaining = -1d };
                if (s.Stage == "Reload")
                {
                    // Loading starts at the first Chamber, Close or Finish span; without one it
                    // starts at the clip end, so the right half stays empty. For example, a 2 s
                    // clip with loadStart 1.5 at progress 0.5 has played 1.0 s, giving
                    // ReloadProgress 0.67 and LoadProgress 0.
                    double loadStart = s.Clip;
                    foreach (PhaseSpan part in magazine)
                        if (part.Name == "Chamber" || part.Name == "Close" || part.Name == "Finish")
                        {
                            loadStart = part.Start;
                            break;
                        }
                    double loaded = Unit(s.Progress) * s.Clip;
                    return new ReloadDisplay
                    {
                        Remaining = remaining,
                        Loading = loadStart < s.Clip && loaded >= loadStart,
                        ReloadProgress = loadStart <= 0d ? 1d : Unit(loaded / loadStart),
                        LoadProgress = loadStart >= s.Clip ? 0d : Unit((loaded - loadStart) / (s.Clip - loadStart))
                    };
                }
                // Outside the Reload clip, the Cycle stage and the closing phases count as
                // loading, with the left half full. Earlier stages fill the left half by ammo
                // fraction.
                bool complete = s.Stage == "Cycle" || phase.Name == "Chamber" || phase.Name == "Close" || phase.Name == "Finish";
                return new ReloadDisplay
                {
                    Remaining = remaining,
                    Loading = complete,
                    ReloadProgress = complete ? 1d : ReloadMath.Fraction(s.Capacity, s.Ammo),
                    LoadProgress = complete ? Unit(s.Progress) : 0d
                };
            }
            static double Unit(double value) => Math.Max(0d, Math.Min(1d, value));

            internal static PhaseSpan[] Magazine(double length, PhaseEvent[] events)
            {
                // Each event keeps its last matching time, except rack sounds, which keep the
                // latest. A value of -1 means not found, and events outside the clip are ignored.
                double removed = -1d, barrel = -1d, ready = -1d, reloadReady = -1d, rack = -1d;
                foreach (PhaseEvent ev in events)
                {
                    if (ev.Time < 0d || ev.Time > length) continue;
                    if (ev.Name == "ReloadFullMagazine") removed = ev.Time;
                    if (ev.Name == "DetachBarrel" || ev.Name == "DetachBeltHoldingPawl") barrel = ev.Time;
                    if (ev.Name == "AttachBarrel" || ev.Name == "AttachBeltHoldingPawl") ready = ev.Time;
                    if (ev.Name == "ReloadReady") reloadReady = ev.Time;
                    if (ev.Name == "PlayRackOutSound" || ev.Name == "PlayRackInSound") rack = Math.Max(rack, ev.Time);
                }
                var phases = new List<PhaseSpan>();
                double start = 0d;
                if (removed <= 0d) { Add(phases, ref start, length, "Reload"); return phases.ToArray(); }
                if (barrel > 0d && barrel < removed) Add(phases, ref start, barrel, "Open");
                // For example, a 3 s clip with DetachBarrel at 0.4, ReloadFullMagazine at 1.5,
                // AttachBarrel at 2.0, a rack sound at 2.4 and ReloadReady at 2.6 gives Open
                // 0-0.4, Reload 0.4-1.5, Close 1.5-2.0, Chamber 2.0-2.6 and Finish 2.6-3.
                Add(phases, ref start, removed, "Reload");
                if (ready > removed) Add(phases, ref start, ready, "Close");
                if (rack > removed && reloadReady > start && reloadReady < length) { Add(phases, ref start, reloadReady, "Chamber"); Add(phases, ref start, length, "Finish"); }
                else Add(phases, ref start, length, rack > removed ? "Chamber" : "Finish");
                return phases.ToArray();
            }

            static void Add(List<PhaseSpan> phases, ref double start, double end, string name)
            {
                // Spans of 0.0001 s or less are dropped and start is left unchanged, so the next
                // span begins where the dropped one would have.
                if (end <= start + 0.0001) return;
                phases.Add(new PhaseSpan { Name = name, Start = start, End = end });
                start = end;
            }

            internal static PhaseSample At(PhaseSpan[] phases, double normalized, double length, double rate)
            {
                if (phases == null || phases.Length == 0 || rate <= 0d || double.IsNaN(normalized))
                    return new PhaseSample { Remaining = -1d };
                // Times past 1 count as the clip end, and the last span absorbs any time beyond
                // the others.
                double at = Math.Max(0d, Math.Min(1d, normalized)) * length;
                int index = 0;
                while (index < phases.Length - 1 && at >= phases[index].End - 0.000001) index++;
                PhaseSpan part = phases[index];
                return new PhaseSample
                {
                    Name = part.Name,
                    Index = index,
                    Count = phases.Length,
                    Remaining = Math.Max(0d, part.End - at) / rate,
                    Progress = Math.Max(0d, Math.Min(1d, (at - part.Start) / (part.End - part.Start)))
                };
            }

            /// <summary>
            /// Outside the Reload clip the phase slots are fixed: bolt guns have Open, Load and
            /// Close, and pump guns have Load and a closing phase.
            /// </summary>
            internal static PhaseSample Current(ReloadSample s, PhaseSpan[] magazine)
            {
                if (s.Stage == "Reload") return At(magazine, s.Progress, s.Clip, s.Rate);
                if (s.Stage == "Cycle") return new PhaseSample
                {
                    Name = "Chamber", Index = 0, Count = 1,
                    Remaining = s.Rate <= 0d ? -1d : Math.Max(0d, 1d - s.Progress) * s.Clip / s.Rate,
                    Progress = Math.Max(0d, Math.Min(1d, s.Progress))
                };
                double remaining = ReloadMath.Remaining(s);
                if (remaining < 0d) return new PhaseSample { Remaining = -1d };
                bool opening = s.Stage == "BoltRackOut";
                bool closing = s.Stage == "BoltRackIn" || s.Stage == "CycleAfterReload" || s.Stage == "MoveHandsToRestPosition";
                int index = s.Pump ? (closing ? 1 : 0) : opening ? 0 : closing ? 2 : 1;
                // The opening stage counts only its own clip. Loading stages subtract the closing
                // clip from the full estimate, so the phase ends when loading does.
                if (opening) remaining = Math.Max(0d, 1d - s.Progress) * s.Clip / s.Rate;
                else if (!closing) remaining = Math.Max(0d, remaining - s.Close / (s.Pump && s.NeedsRacking ? s.AnimatorRate : s.ReloadRate));
                return new PhaseSample
                {
                    Name = opening ? "Open" : closing ? (s.Pump && s.NeedsRacking ? "Chamber" : s.Pump ? "Finish" : "Close") : "Load",
                    Index = index,
                    Count = s.Pump ? 2 : 3,
                    Remaining = remaining,
                    Progress = opening || closing ? Math.Max(0d, Math.Min(1d, s.Progress)) : ReloadMath.Fraction(s.Capacity, s.Ammo)
                };
            }
        }
