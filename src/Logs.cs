/*
 * Rate-limits log lines per key: each key keeps a counter of lines shown and lines held back, and
 * Allow decides per call from that counter and the realtime clock. Info, Warn and Once pass
 * through it, and Due asks the same question without recording anything. Tick must be called
 * regularly to print and reset the held-back totals.
 */
using System.Linq;

namespace SnowDay
{
    /// <summary>
    /// Log-spam cap for Snow Day. A keyed line is written the
    /// first <see cref="First"/> times it fires, then at most once every <see cref="Every"/>
    /// seconds for that key; the held-back lines are totalled every 60 seconds as one
    /// "(N repeated lines held back)" summary. <see cref="Enabled"/> off silences the info lines.
    /// </summary>
    internal static class Logs
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        internal const int First = 5;
        internal const float Every = 10f;
        internal const float SummaryEvery = 60f;

        private static float s_nextSummary;

        /// <summary>
        /// A missing Enabled entry counts as on, so lines written before binding still appear.
        /// </summary>
        private static bool On => Enabled == null || Enabled.Value;

        /// <summary>
        /// Bypasses both the Enabled switch and rate-limiting.
        /// </summary>
        internal static void Always(string text)
        {
            SnowDayPlugin.Log?.LogInfo(text);
        }

        internal static void Once(string key, string text)
        {
            // With logging off the key isn't recorded, so the line can still appear once logging
            // is turned on.
            if (!On || !s_once.Add(key)) return;
            SnowDayPlugin.Log?.LogInfo(text);
        }

        internal static void Info(string key, string text, float every = Every)
        {
            if (!On) return;
            if (Allow(key, every)) SnowDayPlugin.Log?.LogInfo(text);
        }

        internal static bool Due(string key, float every = Every)
        {
            if (!On) return false;
            // An unseen key is always due; nothing is recorded either way.
            if (!s_keys.TryGetValue(key, out Counter c)) return true;
            return c.Shown < First || UnityEngine.Time.realtimeSinceStartup - c.Last >= every;
        }

        internal static void Warn(string key, string text, float every = Every)
        {
            // Warnings ignore Enabled and are only rate-limited.
            if (Allow(key, every)) SnowDayPlugin.Log?.LogWarning(text);
        }

        private static bool Allow(string key, float every)
        {
            if (!s_keys.TryGetValue(key, out Counter c)) s_keys[key] = c = new Counter();
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The first five calls always pass; after that, one per every seconds. With every =
            // 10, a sixth call 3 s after the fifth is held back, and one 10 s later is shown.
            if (c.Shown < First || now - c.Last >= every)
            {
                c.Shown++;
                c.Last = now;
                return true;
            }
            c.Held++;
            return false;
        }

        /// <summary>Writes the per-minute held-back summary.</summary>
        internal static void Tick()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // s_nextSummary starts at zero, so the first Tick runs at once.
            if (now < s_nextSummary) return;
            s_nextSummary = now + SummaryEvery;
            var hot = System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(s_keys, kv => kv.Value.Held > 0), kv => kv.Value.Held)
                .ToList();
            if (hot.Count == 0) return;
            int total = hot.Sum(kv => kv.Value.Held);
            // Names at most the eight keys with the most held-back lines, though the total covers
            // all of them.
            SnowDayPlugin.Log?.LogInfo("Logs: " + total + " repeated lines held back in the last minute ("
                + string.Join(", ", hot.Take(8).Select(kv => kv.Key + " " + kv.Value.Held).ToArray()) + ").");
            // Only Held is reset; Shown and Last keep limiting later lines.
            foreach (var kv in hot) kv.Value.Held = 0;
        }

        private sealed class Counter
        {
            internal int Shown;
            internal int Held;
            /// <summary>
            /// Far in the past, so the time test already passes on a key's first call.
            /// </summary>
            internal float Last = -1000f;
        }

        private static readonly System.Collections.Generic.Dictionary<string, Counter> s_keys = new System.Collections.Generic.Dictionary<string, Counter>();
        private static readonly System.Collections.Generic.HashSet<string> s_once = new System.Collections.Generic.HashSet<string>();
    }
}
