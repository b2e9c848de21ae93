using System;

namespace SnowDay
{
    internal static class RefillMath
    {
        internal const int SkipCount = 10;
        // Below this share of a full refill no step is taken.
        internal const float MinStep = 0.025f;
        // The most one step lifts.
        internal const float MaxStep = 0.1f;
        // The most of a full refill a zone may be owed.
        internal const float MaxOwed = 0.2f;
        // Seconds a zone waits between writes.
        internal const float ZoneEvery = 30f;
        internal const float PaintLimit = 0.1f;
        // A target under this is bare ground - nowhere for snow to come back to.
        internal const float NoSnowBelow = 0.02f;
        // Tolerance for a square already at its target.
        internal const float Eps = 0.002f;
        // The most days a catch-up looks at one by one before it samples.
        internal const int CatchSpells = 256;
        internal const float CatchPerMinute = 20f;

        // Seconds of snow for a full refill: `days` game days (at least 0.01), with 1800 seconds
        // when the day length cannot be read.
        internal static float FullSeconds(float days, float dayLengthSec) {
            return Math.Max(0.01f, days) * (dayLengthSec >= 60f ? dayLengthSec : 1800f);
        }

        // The step a stretch of snow makes: its share of a full refill, zero under MinStep, never above MaxStep.
        internal static float Step(float snowSeconds, float fullSeconds) {
            if (fullSeconds <= 0f || snowSeconds <= 0f) return 0f;
            float full = snowSeconds / fullSeconds;
            if (full < MinStep - 1e-6f) return 0f;
            return Math.Min(full, MaxStep);
        }

        // The square follows its target part of the way, never past it and never down.
        internal static float Raise(float g, float target, float step) {
            if (step <= 0f || g >= target) return g;
            return Math.Min(target, g + target * step);
        }

        internal static float ClampOwed(float zoneClock, float clock, float fullSeconds) {
            return Math.Max(zoneClock, clock - MaxOwed * fullSeconds);
        }

        internal static float AfterWrite(float zoneClock, float clock, float step, float fullSeconds) {
            return Math.Min(clock, zoneClock + step * fullSeconds);
        }

        internal static bool Due(float owedSeconds, float fullSeconds, float sinceLastWrite, float idleLeft) {
            return idleLeft <= 0f && sinceLastWrite >= ZoneEvery && Step(owedSeconds, fullSeconds) > 0f;
        }

        // Why a square is not refilled, in the order the reasons are tested; None when it may be.
        internal static RefillSkip Classify(bool modified, bool deepNorth, float g, float target,
            float dr, float db, bool keepPaths, RefillSkip area, float age, float delay) {
            if (!modified) return RefillSkip.Full;
            if (!deepNorth || target < NoSnowBelow) return RefillSkip.NoSnowHere;
            if (g >= target - Eps) return RefillSkip.Full;
            if (keepPaths && (dr > PaintLimit || db > PaintLimit)) return RefillSkip.Path;
            if (area != RefillSkip.None) return area;
            if (age < delay) return RefillSkip.Waiting;
            return RefillSkip.None;
        }

        // Which reasons keep a spot clear.
        internal static bool KeptClear(RefillSkip s) {
            return s == RefillSkip.Path || s == RefillSkip.Building || s == RefillSkip.Fire
                || s == RefillSkip.Location || s == RefillSkip.Player || s == RefillSkip.Roof;
        }

        // When reasons meet, higher wins: Fire > Location > Player > Roof > Building; any other value is 0.
        internal static int Priority(RefillSkip s) {
            switch (s) {
                case RefillSkip.Fire: return 5;
                case RefillSkip.Location: return 4;
                case RefillSkip.Player: return 3;
                case RefillSkip.Roof: return 2;
                case RefillSkip.Building: return 1;
                default: return 0;
            }
        }

        // The world position of grid point i.
        internal static float PointWorld(int i, float origin, float scale, int w) {
            return origin + (i - w / 2 - 0.5f) * scale;
        }

        // The grid points inside [lo, hi], clamped to the grid.
        internal static void Span(float lo, float hi, float origin, float scale, int w,
            out int i0, out int i1) {
            float center = w / 2 + 0.5f;
            i0 = (int)Math.Ceiling((lo - origin) / scale + center - 1e-4f);
            i1 = (int)Math.Floor((hi - origin) / scale + center + 1e-4f);
            if (i0 < 0) i0 = 0;
            if (i1 > w) i1 = w;
        }

        // -1 at the first edge point, 1 at the last one, else 0.
        internal static int Side(int i, int w) {
            if (i == 0) return -1;
            else if (i == w) return 1;
            else return 0;
        }

        // The index across the seam from i.
        internal static int Across(int i, int side, int w) {
            return i - side * w;
        }

        // Seconds to milliseconds in a long, with "never" as 0.
        internal static long ToStamp(double seconds) {
            if (seconds <= 0) return 0L;
            else return (long)Math.Round(seconds * 1000.0);
        }

        internal static double FromStamp(long ms) {
            if (ms <= 0) return -1.0;
            else return ms / 1000.0;
        }

        // The latest of the known stamps, never past now; with none, the session start (when it is
        // before now) and `unstamped` set.
        internal static double GivenFrom(double filled, double changed, double remembered,
            double now, double sessionStart, out bool unstamped) {
            unstamped = filled < 0 && changed < 0 && remembered < 0;
            if (unstamped) {
                return sessionStart >= 0 && sessionStart < now ? sessionStart : now;
            }
            return Math.Min(Math.Max(filled, Math.Max(changed, remembered)), now);
        }

        // An edit is due `delay` after it was made; without one the given instant stands.
        internal static double CatchStart(double given, double changed, float delaySeconds) {
            return changed >= 0 ? Math.Max(given, changed + Math.Max(0f, delaySeconds)) : given;
        }

        // The last edit, else the fill stamp, else now - never in the future.
        internal static double WaitFrom(double changed, double filled, double now) {
            double w = changed >= 0 ? changed : (filled >= 0 ? filled : now);
            return Math.Min(w, now);
        }

        // The seconds of snow between `from` and `to`, asking `snows` day by day from the latest back,
        // sampling every `every` days when there are more than CatchSpells, and stopping at `cap`.
        internal static double SnowSince(double from, double to, long period,
            Func<long, bool> snows, double cap, out int looked, out int every) {
            looked = 0; every = 1;
            if (to <= from || period <= 0 || snows == null) return 0;
            long day0 = (long)Math.Floor(from / (double)period);
            long day1 = (long)Math.Ceiling(to / (double)period) - 1;
            long days = day1 - day0 + 1;
            if (days > RefillMath.CatchSpells) every = (int)Math.Min(int.MaxValue,
                (days + RefillMath.CatchSpells - 1) / RefillMath.CatchSpells);
            double snow = 0;
            for (long day = day1; day >= day0; day -= every) {
                double lo = Math.Max(from, (day - every + 1) * (double)period);
                double hi = Math.Min(to, (day + 1) * (double)period);
                looked++;
                if (hi > lo && snows(day)) snow += hi - lo;
                if (cap > 0 && snow >= cap) return cap;
            }
            return snow;
        }

        // One wake's catch-up for a shape. Returns the seconds of snowfall asked this wake.
        internal static double Look(RefillMath.Catch c, int scan, double now, bool present, double editLive,
            float delaySeconds, float fullSeconds, Func<double, double, double> snowfall) {
            bool fresh = c.LastLook != scan - 1;
            double asked = 0;
            if (fresh || (!present && !c.WasPresent)) {
                double from = fresh ? CatchStart(c.CatchT, c.EditKnown, delaySeconds) : c.CatchT;
                if (now > from && c.Step < 1f && snowfall != null) {
                    asked = snowfall(from, now);
                    if (asked > 0) {
                        c.Step = RefillMath.CatchStep(c.Step, asked, fullSeconds);
                        c.SnowSeconds += asked;
                    }
                }
                if (now > c.CatchT) c.AwaySeconds += now - c.CatchT;
                c.Looks++;
            }
            if (now > c.CatchT) c.CatchT = now;
            if (c.Step <= 0f) c.GivenT = c.CatchT;
            c.EditKnown = Math.Max(c.EditKnown, editLive);
            c.LastLook = scan;
            c.WasPresent = present;
            return asked;
        }

        // The pending step plus the snow's share of a full refill, at most 1.
        internal static float CatchStep(float pending, double snowSeconds, float fullSeconds) {
            double got = Math.Max(0f, pending) + (fullSeconds > 0 && snowSeconds > 0
                ? snowSeconds / fullSeconds : 0.0);
            return got >= 1.0 ? 1f : (float)got;
        }

        // A token bucket refilled over real seconds and never past one token.
        internal sealed class Throttle
        {
            internal float Tokens = 1f;

            internal void Add(float dt, float perMinute) {
                if (perMinute < 1f) perMinute = 1f;
                Tokens = Math.Min(1f,
                    Tokens + Math.Max(0f, dt) * perMinute / 60f);
            }

            internal bool Ready { get { return Tokens >= 0.99999f; } }

            internal void Take(int n) { Tokens -= Math.Max(1, n); }

            internal float SecondsToNext(float perMinute) {
                if (Ready) return 0f;
                return (1f - Tokens) * 60f / Math.Max(1f, perMinute);
            }
        }

        // One shape's catch-up, carried across wakes. CatchT is the instant asks are answered up to,
        // AwaySeconds and SnowSeconds the totals so far, Looks the spells asked.
        internal sealed class Catch
        {
            public Catch() {}

            internal float Step;
            internal double CatchT = -1, GivenT = -1, EditKnown = -1;
            internal int LastLook = int.MinValue;
            internal bool WasPresent;
            internal double AwaySeconds, SnowSeconds;
            internal int Looks;

            internal void Start(double given, double editKnown) {
                CatchT = GivenT = given; EditKnown = editKnown;
                Step = 0f; WasPresent = false;
                LastLook = int.MinValue;
                AwaySeconds = SnowSeconds = 0; Looks = 0;
            }

            internal void Given() {
                Step = 0f; GivenT = CatchT;
                AwaySeconds = SnowSeconds = 0; Looks = 0;
            }
        }
    }
}
