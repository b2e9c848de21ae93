using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SnowDay
{
    // The face and arms - stored on the snowman's own ZDO and laid out by
    // every copy. The owner checks the snow behind the face and arms every
    // 3 s; once an anchor has been out of the snow for two checks in a row
    // the parts fall off and drop what they cost. The hammer takes them off
    // and gives the cost back.
    internal sealed class SnowmanFace : MonoBehaviour, Hoverable, IRemoved
    {
        internal ZNetView m_nview;
        Piece m_piece;                     // carries the resources - game code drops them
        bool m_square;
        bool m_laidOut;
        bool m_gone;
        string m_paid = "";

        float m_headUp, m_head, m_middle;

        float m_nextCheck;
        int m_misses;                      // checks in a row with an anchor out of the snow

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }
            m_nextCheck = Time.time + SnowmanFaces.FirstCheckAfter + UnityEngine.Random.Range(0f, 1f);
            SnowmanFaces.Loaded.Add(this);
            Apply();
        }

        void OnDestroy() => SnowmanFaces.Loaded.Remove(this);

        // Lay the parts out from the ZDO. False until the ZDO holds a shape.
        internal bool Apply()
        {
            ZDO z = m_nview != null ? m_nview.GetZDO() : null;
            if (z == null) return false;
            int shape = z.GetInt("sylero_sd_fshape", 0);
            if (shape == 0) return false;
            Vector3 size = z.GetVec3("sylero_sd_fsize", Vector3.zero);
            m_square = shape == 2;
            m_headUp = size.x; m_head = Mathf.Max(0.1f, size.y); m_middle = Mathf.Max(0.1f, size.z);
            m_paid = z.GetString("sylero_sd_fpaid", "");

            foreach (var p in SnowmanMath.Layout(m_square, m_headUp, m_head, m_middle))
            {
                Transform part = transform.Find(p.Name);
                if (part == null) continue;
                part.localPosition = p.At;
                part.localRotation = Mathf.Abs(p.Dir.y) > 0.99f
                    ? Quaternion.LookRotation(p.Dir, Vector3.forward)      // straight up/down: keep it sensible
                    : Quaternion.LookRotation(p.Dir, Vector3.up);
                part.localScale = Vector3.one * p.Size;
            }
            if (m_piece != null) m_piece.m_resources = SnowmanFaces.Requirements(m_paid);
            m_laidOut = true;
            return true;
        }

        void Update()
        {
            float now = Time.time;
            if (now < m_nextCheck) return;
            m_nextCheck = now + SnowmanFaces.CheckEvery;
            if (!m_laidOut && !Apply()) return;                          // the ZDO hasn't arrived; try next tick
            // Only the owner judges; a lost owner just starts the count over.
            if (m_gone || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) { m_misses = 0; return; }
            try { CheckSnow(); }
            catch (Exception e) { Logs.Warn("face-check-fail", "Snowmen: checking the snow under a face and arms failed: " + e.GetType().Name + ": " + e.Message, 60f); }
        }

        // The anchors, one in the head and one behind each arm; an anchor
        // whose area isn't loaded is not counted.
        void CheckSnow()
        {
            Vector3[] anchors = SnowmanMath.Anchors(m_headUp, m_head, m_middle);
            float[] density = new float[anchors.Length];
            bool[] loaded = new bool[anchors.Length];
            for (int i = 0; i < anchors.Length; i++)
            {
                Vector3 at = transform.TransformPoint(anchors[i]);
                loaded[i] = SolidSnow.AreaLoaded(at);
                density[i] = loaded[i] ? SolidSnow.DensityAt(at) : 0f;
            }
            int off = SnowmanMath.OutOfSnow(density, loaded);
            m_misses = SnowmanMath.NextMisses(m_misses, off);
            if (off < 0) return;
            if (m_misses < SnowmanMath.Misses)
            {
                Logs.Info("face-wait",
                    "Snowmen: the snow " + AnchorName(off) + " of the face at " + Snow.Pos(transform.position) + " looks gone (density " + Snow.F(density[off], "0") + ", the surface is " + Snow.F(127.5f, "0.#") + "); checked again in " + Snow.F(SnowmanFaces.CheckEvery, "0") + " s before it falls off.", 30f);
                return;
            }
            FallOff("the snow " + AnchorName(off) + " is gone (dug away or melted; density " + Snow.F(density[off], "0") + ")");
        }

        static string AnchorName(int i)
        {
            if (i == 0) return "in its head behind the eyes and nose";
            return "in its middle behind its " + (i == 1 ? "left" : "right") + " arm";
        }

        Vector3 DropSpot => transform.TransformPoint(SnowmanMath.DropSpot(m_middle));

        // The snow behind a part is gone: the parts drop their cost in front
        // of the snowman and the piece is destroyed.
        void FallOff(string why)
        {
            m_gone = true;
            Vector3 at = transform.position;
            transform.position = DropSpot;
            var cost = SnowmanMath.ParseCost(m_paid, null);
            try { if (m_piece != null) m_piece.DropResources(null); }
            catch (Exception e) { Logs.Warn("face-drop-fail", "Snowmen: dropping a fallen face's items failed: " + e.GetType().Name + ": " + e.Message, 60f); }
            SnowmanFaces.FellOff++;
            Logs.Info("face-fell", "Snowmen: the face and arms at " + Snow.Pos(at) + ", height " + Snow.M(at.y) + " fell off: " + why + "; dropped " + SnowmanMath.CostText(cost, SnowmanFaces.Shown) + " at " + Snow.Pos(transform.position) + ".", 10f);
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        // Hammered off by a player: the resources drop at the drop spot.
        public void OnRemoved()
        {
            m_gone = true;
            Vector3 at = transform.position;
            transform.position = DropSpot;
            var cost = SnowmanMath.ParseCost(m_paid, null);
            SnowmanFaces.TakenOff++;
            Logs.Info("face-removed", "Snowmen: the face and arms at " + Snow.Pos(at) + ", height " + Snow.M(at.y) + " taken off with the hammer; gives back " + SnowmanMath.CostText(cost, SnowmanFaces.Shown) + ".", 10f);
        }

        public string GetHoverName() => "Snowman face and arms";
        public string GetHoverText()
        {
            var cost = SnowmanMath.ParseCost(m_paid, null);
            return "Snowman face and arms" + "\n" +
                "<size=80%><color=#a9b6c2>The hammer takes them off" +
                (cost.Count > 0 ? " and gives back " + SnowmanMath.CostText(cost, SnowmanFaces.Shown) : "") +
                ".</color></size>";
        }
        public float GetHoverOffset() => 0f;
    }

    // The snowman's shape, placement and face math, dependency-free.
    internal static class SnowmanMath
    {
        internal static readonly string[] FaceNames = { "eye_l", "eye_r", "nose", "arm_l", "arm_r" };
        internal struct FacePart { internal string Name; internal Vector3 At, Dir; internal float Size; }
        internal const int Parts = 3;
        internal const float MiddleShare = 0.7f;  // each part a bit smaller than the one it stands on
        internal const float HeadShare = 0.5f;
        internal const float SmallestPart = 0.5f;
        internal const float BallStack = 0.85f;
        internal const float BallSink = 0.2f;
        internal const float BlockSink = 0.05f;
        internal const float StandsOn = 0.5f;
        internal const float EyeApart = 0.38f;
        internal const float EyeUp = 0.3f;
        internal const float EyeSize = 0.22f;
        internal const float NoseIn = 0.8f;
        internal const float NoseLength = 0.8f;   // of the head's size
        internal const float ArmIn = 0.5f;
        internal const float ArmUp = 0.1f;
        internal const float ArmLength = 1.55f;   // of the middle's size
        internal const float AnchorDepth = 0.45f; // each anchor counted in off its surface by this much
        internal const int Misses = 2;            // checks in a row out of the snow before the face falls off

        // The three sizes from the bottom part's radius, none below SmallestPart.
        internal static float[] Sizes(float r)
        {
            return new[] { r, Math.Max(SmallestPart, r * MiddleShare), Math.Max(SmallestPart, r * HeadShare) };
        }

        // The distance between the centres of two parts stacked one on the other.
        internal static float Gap(bool square, float lower, float upper) => square ? lower + upper - BlockSink : BallStack * (lower + upper);

        internal static Vector3[] Stack(bool square, Vector3 bottom, float[] s)
        {
            var c = new Vector3[Parts];
            c[0] = bottom;
            for (int i = 1; i < Parts; i++) c[i] = c[i - 1] + new Vector3(0f, Gap(square, s[i - 1], s[i]), 0f);
            return c;
        }

        // How far the top of the stack reaches above the bottom part's centre.
        internal static float Above(bool square, float[] s) => Gap(square, s[0], s[1]) + Gap(square, s[1], s[2]) + s[2];

        // The whole thing's height from the bottom of the body to the top of the head.
        internal static float Height(bool square, float[] s) => s[0] + Above(square, s);

        // The width of the ring where two overlapping balls meet; 0 when they don't.
        internal static float Neck(float lower, float upper, float apart)
        {
            if (apart <= 0f || apart >= lower + upper) return 0f;
            float x = (apart * apart - lower * lower + upper * upper) / (2f * apart);
            float y = upper * upper - x * x;
            return y > 0f ? 2f * (float)Math.Sqrt(y) : 0f;
        }

        // Where the round snowman's bottom ball goes: on top of what was hit,
        // under a ceiling, or out from a wall along the hit's face.
        internal static Vector3 RoundBottom(Vector3 aim, Vector3 n, bool free, bool onPiece, float[] s)
        {
            float r = s[0];
            if (free) return aim;
            n = ShapingMath.Unit(n);
            if (n.y >= 0.5f) return aim + new Vector3(0f, onPiece ? r + BlockSink : r * 0.8f, 0f);
            if (n.y <= -0.5f) return aim - new Vector3(0f, Above(false, s) + BlockSink, 0f);
            var flat = ShapingMath.Unit(new Vector3(n.x, 0f, n.z));
            return aim + flat * (r + BlockSink);
        }

        // Where the square's bottom part goes: the aim, or lowered so the
        // whole stack fits under a ceiling.
        internal static Vector3 SquareBottom(Vector3 placed, bool underCeiling, float[] s) =>
            underCeiling ? placed - new Vector3(0f, Above(true, s) - s[0], 0f) : placed;

        // How far inside the snowman's own volume a point is - the union's best part.
        internal static float Inside(bool square, Vector3 p, Vector3[] c, float[] s, Vector3 f)
        {
            var op = square ? VolumeOp.AddBox : VolumeOp.Add;
            float best = float.NegativeInfinity;
            for (int i = 0; i < c.Length; i++) best = Math.Max(best, ShapingMath.Inside(op, p, c[i], s[i], f));
            return best;
        }

        // The span of the snowman over one column: the union's lowest and
        // highest point on it. False where the column is outside every part.
        internal static bool ColumnSpan(bool square, Vector3[] c, float[] s, Vector3 f,
            float x, float z, out float lo, out float hi)
        {
            var op = square ? VolumeOp.AddBox : VolumeOp.Add;
            lo = float.PositiveInfinity; hi = float.NegativeInfinity;
            for (int i = 0; i < c.Length; i++)
            {
                if (!ShapingMath.ColumnSpan(op, x - c[i].x, z - c[i].z, s[i], f, out float plo, out float phi)) continue;
                lo = Math.Min(lo, c[i].y + plo);
                hi = Math.Max(hi, c[i].y + phi);
            }
            return lo <= hi;
        }

        // How far a snowman falls: every 0.5 m column under the stack is
        // asked what supports it, and the whole thing falls by the least
        // fall among them (at most 64 m). Onto counts what catches the
        // columns that decide it.
        internal static ShapingMath.FallPlan PlanFall(bool square, Vector3[] c, float[] s, Vector3 f, ShapingMath.SupportFn support)
        {
            var plan = new ShapingMath.FallPlan { Whole = true };
            var op = square ? VolumeOp.AddBox : VolumeOp.Add;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < c.Length; i++)
            {
                float girth, fx, fz;
                SnowVoxel.Extent(op, s[i], out girth, out fx, out fz);
                minX = Math.Min(minX, c[i].x - girth); maxX = Math.Max(maxX, c[i].x + girth);
                minZ = Math.Min(minZ, c[i].z - girth); maxZ = Math.Max(maxZ, c[i].z + girth);
            }
            int cx0 = (int)Math.Ceiling(minX / 0.5f), cx1 = (int)Math.Floor(maxX / 0.5f);
            int cz0 = (int)Math.Ceiling(minZ / 0.5f), cz1 = (int)Math.Floor(maxZ / 0.5f);
            var raw = new Dictionary<long, float>();
            var caughtBy = new Dictionary<long, string>();   // what catches each column
            float lowest = float.MaxValue;
            for (int vi = cz0; vi <= cz1; vi++) for (int vj = cx0; vj <= cx1; vj++)
            {
                float x = vj * 0.5f, z = vi * 0.5f;
                if (!ColumnSpan(square, c, s, f, x, z, out float lo, out float hi)) continue;
                string blame;
                float g = support(x, z, lo, hi, out blame);
                float fall = float.IsNaN(g) ? 0f : Math.Max(0f, Math.Min(64f, lo - g));
                long k = ShapingMath.ColKey(vj, vi);
                raw[k] = fall; caughtBy[k] = blame;
                plan.Columns++;
                lowest = Math.Min(lowest, fall);
            }
            if (plan.Columns == 0) return plan;                  // over nothing at all - nothing to settle
            foreach (var kv in raw) if (kv.Value - lowest < 0.0001f)
            {
                string name = string.IsNullOrEmpty(caughtBy[kv.Key]) ? "nothing" : caughtBy[kv.Key];
                int n; plan.Onto[name] = plan.Onto.TryGetValue(name, out n) ? n + 1 : 1;
            }
            plan.Least = plan.Most = lowest; plan.Fell = lowest > 0.001f ? plan.Columns : 0;
            for (int i = cz0; i <= cz1; i++) for (int j = cx0; j <= cx1; j++) plan.Cols[ShapingMath.ColKey(j, i)] = lowest;
            return plan;
        }

        // A round snowman that falls onto nothing but ground or snow sinks
        // BallSink of its bottom radius further in; anything else stops the dip.
        internal static float Lowered(bool square, float fall, float r, IEnumerable<string> onto)
        {
            if (square || fall <= 0.001f) return fall;
            foreach (var o in onto) if (o != "ground" && o != "deep snow" && o != "solid snow") return fall;
            return fall + BallSink * r;
        }

        // The round's facing: horizontally toward the player, else against
        // the view, else +Z.
        internal static Vector3 RoundFront(Vector3 at, Vector3 player, Vector3 view)
        {
            Vector3 back = new Vector3(player.x - at.x, 0f, player.z - at.z);
            if (back.x * back.x + back.z * back.z < 0.0001f) back = new Vector3(-view.x, 0f, -view.z);
            if (back.x * back.x + back.z * back.z < 0.00000001f) back = new Vector3(0f, 0f, 1f);
            return ShapingMath.Unit(back);
        }

        // The square's facing: of the four quarter-turns of f, the one
        // facing the player most; with the player right above, turned around.
        internal static Vector3 SquareFront(Vector3 f, Vector3 at, Vector3 player)
        {
            Vector3 from = new Vector3(player.x - at.x, 0f, player.z - at.z);
            if (from.x * from.x + from.z * from.z < 0.0001f) return new Vector3(-f.x, 0f, -f.z);
            var p = new Vector3(f.z, 0f, -f.x);   // the 90 right of f
            var c = new[] { f, -f, p, -p };
            Vector3 best = c[0]; float bd = float.NegativeInfinity;
            foreach (var u in c) { float d = u.x * from.x + u.z * from.z; if (d > bd) { bd = d; best = u; } }
            return best;
        }

        // Eyes: up and out to either side of the head, at its surface.
        // Nose: out from the head's centre along +Z. Arms: out from the
        // sides of the middle, aimed out and a little up.
        internal static FacePart[] Layout(bool square, float headUp, float head, float middle)
        {
            var parts = new FacePart[FaceNames.Length];
            Vector3 top = new Vector3(0f, headUp, 0f);
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                Vector3 at, dir;
                if (square)
                {
                    dir = new Vector3(0f, 0f, 1f);
                    at = top + new Vector3(s * EyeApart * head, EyeUp * head, head);
                }
                else
                {
                    dir = ShapingMath.Unit(new Vector3(s * EyeApart, EyeUp, 1f));
                    at = top + dir * head;
                }
                parts[side] = new FacePart { Name = FaceNames[side], At = at, Dir = dir, Size = EyeSize * head };
            }
            parts[2] = new FacePart { Name = FaceNames[2], At = top + new Vector3(0f, 0f, NoseIn * head), Dir = new Vector3(0f, 0f, 1f), Size = NoseLength * head };
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                parts[3 + side] = new FacePart { Name = FaceNames[3 + side], At = new Vector3(s * ArmIn * middle, ArmUp * middle, 0f), Dir = ShapingMath.Unit(new Vector3(s, 0.5f, 0.12f)), Size = ArmLength * middle };
            }
            return parts;
        }

        // An anchor counted inward from a part's surface by AnchorDepth.
        internal static float AnchorAt(float size) => Math.Max(0f, size - AnchorDepth);

        // The anchors, head then the two arms out along the side.
        internal static Vector3[] Anchors(float headUp, float head, float middle) =>
            new[] { new Vector3(0f, headUp, AnchorAt(head)), new Vector3(-AnchorAt(middle), 0f, 0f), new Vector3(AnchorAt(middle), 0f, 0f) };

        // Where a fallen face's items are set down: just in front of the middle.
        internal static Vector3 DropSpot(float middle) => new Vector3(0f, 0f, middle + 0.4f);

        // The index of the first loaded anchor less than half in the snow,
        // -1 when every loaded one is in it.
        internal static int OutOfSnow(float[] density, bool[] loaded)
        {
            for (int i = 0; i < density.Length; i++)
                if (loaded[i] && density[i] < 127.5f) return i;
            return -1;
        }

        // A check with an anchor out of the snow adds to the streak, a clean one clears it.
        internal static int NextMisses(int misses, int outOfSnow) => outOfSnow < 0 ? 0 : misses + 1;

        // The cost - "Name:count" or "Name:count, Name:count", 1 for a bare
        // Name; repeated names are added up.
        internal static List<KeyValuePair<string, int>> ParseCost(string text, List<string> problems)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var part in text.Split(new[] { ',', ';' }))
            {
                var item = part.Trim();
                if (item.Length == 0) continue;
                int colon = item.IndexOf(':');
                string name = (colon >= 0 ? item.Substring(0, colon) : item).Trim();
                int count = 1;
                if (colon >= 0 && !int.TryParse(item.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) { problems?.Add("'" + item + "' (the amount isn't a whole number)"); continue; }
                if (name.Length == 0 || count <= 0) { problems?.Add("'" + item + "' (" + (name.Length == 0 ? "no item name" : "the amount must be 1 or more") + ")"); continue; }
                int dup = list.FindIndex(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
                if (dup >= 0) list[dup] = new KeyValuePair<string, int>(list[dup].Key, list[dup].Value + count);
                else list.Add(new KeyValuePair<string, int>(name, count));
            }
            return list;
        }

        // The canonical "Name:count,Name:count" form.
        internal static string CostKey(List<KeyValuePair<string, int>> cost)
        {
            var parts = new List<string>();
            foreach (var e in cost) parts.Add(e.Key + ":" + e.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(",", parts.ToArray());
        }

        // "80 copper, 7 resin" - the display name where a prefab gave one.
        internal static string CostText(List<KeyValuePair<string, int>> cost, Func<string, string> name = null)
        {
            if (cost.Count == 0) return "nothing";
            var parts = new List<string>();
            foreach (var e in cost) parts.Add(e.Value.ToString(CultureInfo.InvariantCulture) + " " + (name != null ? name(e.Key) : e.Key));
            return string.Join(", ", parts.ToArray());
        }

        // What the inventory is short for cost; empty = an empty cost or a full kit.
        internal static List<KeyValuePair<string, int>> Missing(List<KeyValuePair<string, int>> cost, Func<string, int> have)
        {
            var missing = new List<KeyValuePair<string, int>>();
            foreach (var e in cost)
            {
                int need = e.Value - Math.Max(0, have(e.Key));
                if (need > 0) missing.Add(new KeyValuePair<string, int>(e.Key, need));
            }
            return missing;
        }
    }

}
