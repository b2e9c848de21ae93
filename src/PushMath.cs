using System;
using System.Collections.Generic;

namespace SnowDay
{
    internal static class PushMath
    {
        internal const string ClonePrefix = "sylero_sd_push_";
        internal static readonly PushFrom[] Sources = {
            PushFrom.Walking, PushFrom.Landing, PushFrom.Attacks,
            PushFrom.Creatures, PushFrom.Other
        };
        internal const float MaxGain = 0.25f;      // 25 cm at most per cell
        internal const float Cap = 1.0f;           // 1 m overall
        internal const float SideFloor = 0.15f;    // sides still push a little when the motion is square on
        internal const int FillPasses = 8;
        internal const PushFrom All =
            PushFrom.Walking | PushFrom.Landing | PushFrom.Attacks | PushFrom.Creatures | PushFrom.Other;

        internal const string ShovelOp = "snow_walk";
        internal const float ShovelBehind = -0.2f;

        internal static string Tag(PushFrom s) {
            switch (s) {
                case PushFrom.Walking: return "walk";
                case PushFrom.Landing: return "land";
                case PushFrom.Attacks: return "attack";
                case PushFrom.Creatures: return "creature";
                case PushFrom.Other: return "other";
                default: return "none";
            }
        }

        internal static string CloneName(PushFrom s, string baseName) { return ClonePrefix + Tag(s) + "_" + baseName; }

        internal static bool PushBase(string name) {
            if (string.IsNullOrEmpty(name) || !name.StartsWith("snow_", StringComparison.Ordinal)) return false;
            return !name.StartsWith("snow_fire", StringComparison.Ordinal)
                && !name.StartsWith("snow_decrease_firepit", StringComparison.Ordinal)
                && !name.StartsWith("snow_increase", StringComparison.Ordinal);
        }

        // Where a push comes from: walking or landing for the player, anything else for a creature.
        internal static PushFrom SourceOf(PushContext ctx, bool isPlayer, bool shovelCollects) {
            if (ctx == PushContext.None) return PushFrom.Other;
            if (!isPlayer) return PushFrom.Creatures;
            if (ctx == PushContext.Walk) return PushFrom.Walking;
            if (ctx == PushContext.Land) return PushFrom.Landing;
            return shovelCollects ? PushFrom.None : PushFrom.Attacks;
        }

        // The filter gate: the source must be enabled and the edit a kind pushing may touch.
        internal static PushFrom Decide(bool on, string baseName, PushFrom source, PushFrom enabled) {
            if (!on || source == PushFrom.None || (enabled & source) == 0 || !PushBase(baseName)) return PushFrom.None;
            else return source;
        }

        // Every source a setting names. "all" turns them all on; nothing named is none.
        internal static PushFrom Parse(string text, List<string> unknown) {
            PushFrom mask = PushFrom.None;
            string[] parts = (text ?? "").Split(new char[] { ',', ';' });
            for (int i = 0; i < parts.Length; i++) {
                string t = parts[i].Trim().ToLowerInvariant();
                if (t.Length == 0 || t == "none") continue;
                if (t == "all") mask |= All;
                else if (t == "walking" || t == "walk") mask |= PushFrom.Walking;
                else if (t == "landing" || t == "land") mask |= PushFrom.Landing;
                else if (t == "attacks" || t == "attack") mask |= PushFrom.Attacks;
                else if (t == "creatures" || t == "creature") mask |= PushFrom.Creatures;
                else if (t == "other") mask |= PushFrom.Other;
                else if (unknown != null) unknown.Add(parts[i].Trim());
            }
            return mask;
        }

        // The height snow lost between the two readings, over the counted cells.
        internal static float Removed(float[] before, float[] after, bool[] counted, int n) {
            double sum = 0;
            for (int i = 0; i < n; i++) if (counted == null || counted[i]) sum += before[i] - after[i];
            return (float)sum;
        }

        // SideFloor where the motion headed straight for a cell, up to 1 + SideFloor at a right angle;
        // 1 with sides off or no heading to compare to.
        internal static float Weight(float dx, float dz, float fx, float fz, bool sides) {
            if (!sides) return 1f;
            double pm = Math.Sqrt(dx * dx + dz * dz);
            double pf = Math.Sqrt(fx * fx + fz * fz);
            if (pm < 1e-4 || pf < 1e-4) return 1f;
            double c = (dx * fx + dz * fz) / (pm * pf);
            return SideFloor + (float)(1.0 - Math.Abs(c));
        }

        // Spread `amount` by repeated weighted shares the cells still have room for. When `level` is false only
        // the first pass runs. Returns what could not be placed.
        internal static float Fill(float[] g, float[] w, float[] added, int n, float amount,
            float maxGain, float cap, bool level = true) {
            float left = amount;
            int passes = level ? FillPasses : 1;
            for (int pass = 0; pass < passes && left > 1e-6f; pass++) {
                double total = 0;
                for (int i = 0; i < n; i++) if (w[i] > 0 && Room(g[i], added[i], maxGain, cap) > 1e-6f) total += w[i];
                if (total <= 0) break;
                float moved = 0;
                for (int i = 0; i < n; i++) {
                    if (w[i] <= 0) continue;
                    float room = Room(g[i], added[i], maxGain, cap);
                    if (room <= 1e-6f) continue;
                    float give = Math.Min((float)(left * w[i] / total), room);
                    g[i] += give; added[i] += give; moved += give;
                }
                left -= moved;
                if (moved <= 1e-7f) break;
            }
            return left < 0 ? 0 : left;
        }

        internal static float Room(float g, float added, float maxGain, float cap) {
            return Math.Max(0f, Math.Min(cap - g, maxGain - added));
        }

        // The first ring fills, then whatever it could not take fills the second ring.
        // What neither ring can take is reported as lost.
        internal static void Distribute(float amount, float[] g1, float[] w1, float[] add1, int n1,
            float[] g2, float[] w2, float[] add2, int n2, float maxGain, float cap,
            out float inRing, out float spilled, out float lost, bool level = true) {
            inRing = spilled = lost = 0;
            if (amount <= 0) return;
            float spill = Fill(g1, w1, add1, n1, amount, maxGain, cap, level);
            inRing = amount - spill;
            float left = spill > 1e-6f ? Fill(g2, w2, add2, n2, spill, maxGain, cap, level) : spill;
            spilled = spill - left;
            lost = left;
        }

        internal static BankSave BankDue(float now, float firstPending, float interval, bool revisionChanged) {
            if (revisionChanged) return BankSave.Carried;
            else if (now - firstPending >= interval) return BankSave.Now;
            else return BankSave.Wait;
        }

        internal static float CubicMetres(float g, float scale) { return g * 2f * scale * scale; }

        // Whether a push is the shovel's own attack.
        internal static bool ShovelPush(PushFrom source, string baseName) {
            return source == PushFrom.Attacks && baseName == ShovelOp;
        }

        // The touched cell's weight for the shovel: zero where the walk heads back against the
        // motion, one elsewhere. A zero heading leaves the full weight.
        internal static float ShovelWeight(float dx, float dz, float fx, float fz) {
            double pm = Math.Sqrt(dx * dx + dz * dz);
            double pf = Math.Sqrt(fx * fx + fz * fz);
            if (pm < 1e-4 || pf < 1e-4) return 1f;
            return (dx * fx + dz * fz) / (pm * pf) < ShovelBehind ? 0f : 1f;
        }
    }
}
