namespace SnowDay;

using System;

/// <summary>The pull-in distance. Keeps the eye above the deep floor and snow top sampled
/// along the ray, and eases it closer and back out.
/// No Unity in here, so it can be tested on its own.</summary>
internal static class CameraMath
{
    internal const float Clearance = 0.30f;
    internal const float SoftenRaise = 0.10f;
    internal const float NearSkip = 0.60f;
    internal const float RampEnd = 1.50f;
    internal const float LiftSlope = 0.25f;
    internal const float LiftCap = 1.20f;
    internal const float SampleStep = 0.25f;
    internal const int MaxSamples = 160;
    internal const float MinDistance = 1f;

    internal const float InTime = 0.08f;
    internal const float InSpeed = 15f;
    internal const float OutTime = 0.60f;
    internal const float OutSpeed = 2.00f;
    internal const float Hold = 0.40f;
    internal const float PumpDecay = 0.5f;
    internal const float Done = 0.01f;
    internal const float LiftInSpeed = 6f;
    internal const float LiftOutSpeed = 1f;

    // How long the game's own distance may stay inside the held one before the hold is let go.
    internal const float BehindFor = 2f;

    internal static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>The top of the cell at (fx, fz): the higher of its two triangulations,
    /// so a ridge along either diagonal is kept.</summary>
    internal static float CellTop(float h00, float h10, float h01, float h11, float fx, float fz)
    {
        fx = Clamp01(fx);
        fz = Clamp01(fz);
        float lower = fx >= fz
            ? h00 + (h10 - h00) * fx + (h11 - h10) * fz
            : h00 + (h01 - h00) * fz + (h11 - h01) * fx;
        float upper = fx + fz <= 1f
            ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
            : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);

        return Math.Max(lower, upper);
    }

    internal static float Bilinear(float v00, float v10, float v01, float v11, float fx, float fz)
    {
        fx = Clamp01(fx);
        fz = Clamp01(fz);

        return ((v00 * (1f - fx) + v10 * fx) * (1f - fz)
              + (v01 * (1f - fx) + v11 * fx) * fz);
    }

    /// <summary>How far above the snow top a sampled point must be kept: a softened share of
    /// shallow depth, plus the clearance, which ramps in with the depth and with the distance
    /// along the ray from NearSkip to RampEnd.</summary>
    internal static float Margin(float depth, float s)
    {
        // The negated test also sends NaN depth to zero, so a cell with no snow adds no margin.
        if (!(depth > 0.001f))
        {
            return 0f;
        }

        // The clearance share is zero up to SoftenRaise of depth and full from SoftenRaise + Hold;
        // at depth 0.3 it is (0.3 - 0.1) / 0.4 = 0.5.
        float kept = Clamp01((depth - SoftenRaise) / Hold);
        // Zero up to NearSkip along the ray and full from RampEnd; at s = 1.05 it is 0.45 / 0.9 =
        // 0.5.
        float raised = Clamp01((s - NearSkip) / (RampEnd - NearSkip));

        // The softened part grows with depth up to SoftenRaise, so depth 0.05 gives 0.05 and
        // anything deeper gives 0.10.
        return SoftenRaise * Clamp01(depth / SoftenRaise)
             + Clearance * kept * raised;
    }

    internal static int SampleCount(float length, out float step)
    {
        step = SampleStep;

        if (!(length > NearSkip))
        {
            return 0;
        }

        // Samples run from NearSkip every step, with one more for the far end: length 2.0 gives
        // ceil(1.4 / 0.25) + 1 = 7.
        int n = (int)Math.Ceiling((length - NearSkip) / step) + 1;

        if (n > MaxSamples)
        {
            n = MaxSamples;
            // Past MaxSamples the step is stretched so the last sample still lands on the far end
            // and the count stays bounded.
            step = (length - NearSkip) / (n - 1);
        }

        return n;
    }

    internal static float SampleAt(int i, int n, float step, float length)
    {
        // The far edge is set from `length`, not by repeated addition.
        return i < n - 1 ? NearSkip + i * step : length;
    }

    internal static float LiftRoom(float d, float room)
    {
        // The lift grows by LiftSlope per unit of distance up to LiftCap and never exceeds `room`;
        // a negative room gives zero.
        return Math.Max(0f, Math.Min(Math.Min(LiftSlope * d, LiftCap), room));
    }

    internal static float LiftAt(float[] s, float[] gap, int n, float d)
    {
        float slope = 0f;

        // Only samples up to `d` count, with a small tolerance so the sample at `d` itself is
        // included; `s` must be ascending.
        for (int k = 0; k < n && s[k] <= d + 1e-4f; k++)
        {
            float g = gap[k];

            if (g > 0f && s[k] > 0f)
            {
                // The steepest gap-over-distance ratio seen so far, so lifting by d * slope clears
                // every sample nearer than d.
                slope = Math.Max(slope, g / s[k]);
            }
        }

        return d * slope;
    }

    /// <summary>The distance the camera may stand at: the first point along the ray where the
    /// slope it needs outruns what the lift can give, or `solidAt` if that comes sooner.
    /// `lift` is the lift asked for there.</summary>
    internal static float Plan(float[] s, float[] gap, int n, float gameDist, float solidAt,
        float room, out float lift)
    {
        float d = gameDist;
        float worstSlope = 0f;
        float prevS = 0f;
        float prevSlope = 0f;
        // Starting below zero lets the first crossing be placed by interpolation from the eye
        // (distance 0).
        float prevDiff = -LiftSlope;

        for (int i = 0; i < n; i++)
        {
            float si = s[i];

            // Samples beyond the game's own distance never shorten it.
            if (si > gameDist + 1e-4f)
            {
                break;
            }

            float gi = gap[i];
            float slopeI = gi > 0f && si > 0f ? gi / si : 0f;
            // Slope needed here: the worst of this sample and every sample before it, so it never
            // falls along the ray.
            float slope = Math.Max(worstSlope, slopeI);
            // Slope the lift can give at this distance: LiftSlope, or less where LiftCap or room
            // would be reached first.
            float give = si > 0f
                ? Math.Min(LiftSlope, Math.Max(0f, Math.Min(LiftCap, room)) / si)
                : LiftSlope;
            float diff = slope - give;

            if (diff > 0f)
            {
                // Places the crossing between the previous and this sample where need minus give
                // passes through zero; with no change between them it sits on the previous sample.
                float t = diff - prevDiff > 1e-6f ? Clamp01(-prevDiff / (diff - prevDiff)) : 0f;
                d = prevS + (si - prevS) * t;
                float sl = Math.Max(worstSlope, prevSlope + (slopeI - prevSlope) * t);
                lift = Math.Min(d * sl, LiftRoom(d, room));

                // A solid hit nearer than the crossing wins, and its lift is worked out at that
                // distance instead.
                if (solidAt < d)
                {
                    return Solid(s, gap, n, solidAt, room, out lift);
                }

                return d;
            }

            worstSlope = slope;
            prevS = si;
            prevSlope = slopeI;
            prevDiff = diff;
        }

        if (solidAt < d)
        {
            return Solid(s, gap, n, solidAt, room, out lift);
        }

        // No crossing: the camera keeps the game's distance and the lift covers the worst slope
        // met on the way.
        lift = Math.Min(d * worstSlope, LiftRoom(d, room));

        return d;
    }

    private static float Solid(float[] s, float[] gap, int n, float solidAt, float room, out float lift)
    {
        // A negative solid distance is pulled up to the eye.
        float d = Math.Max(0f, solidAt);
        lift = Math.Min(LiftAt(s, gap, n, d), LiftRoom(d, room));
        return d;
    }

    internal static float Toward(float value, float target, float dt, float time, float speed)
    {
        // The negated test also turns away NaN and zero or negative dt.
        if (!(dt > 0f) || value == target)
        {
            return value;
        }

        // Exponential easing: with dt 0.016 and time 0.08 it covers about 18% of the way this
        // frame; the speed cap below may cut it shorter.
        float frac = time > 0f ? 1f - (float)Math.Exp(-dt / time) : 1f;
        float step = (target - value) * frac;
        float cap = speed * dt;

        if (step > cap)
        {
            step = cap;
        }
        else if (step < -cap)
        {
            step = -cap;
        }

        float next = value + step;

        // If the step would carry past the target it stops on the target instead.
        return (target - value) * (target - next) < 0f ? target : next;
    }

    /// <summary>How long a follower holds still: the base hold, plus one more for each
    /// recent turn around, up to three.</summary>
    internal static float HoldFor(float pump) => Hold * (1f + Math.Min(3f, Math.Max(0f, pump)));

    /// <summary>One follower: where it sits now, how long it still holds, and how often it
    /// has turned around of late. Both the distance and the lift carry one.</summary>
    internal sealed class Follow
    {
        internal float Value;
        internal float HoldLeft;
        internal float Pump;
        internal int Last;
        internal int Reversals;
        internal float Behind;

        /// <summary>
        /// Infinity marks a follower that is out of effect.
        /// </summary>
        internal bool Active => !float.IsPositiveInfinity(Value);

        internal Follow(float value) => Value = value;

        internal void Reset(float value)
        {
            Value = value;
            HoldLeft = Pump = Behind = 0f;
            Last = 0;
        }

        /// <summary>Heading for the target, counting a turn back.</summary>
        internal void More()
        {
            // A move in after a move out counts as a turn around and lengthens the next hold.
            if (Last > 0)
            {
                Reversals++;
                Pump++;
            }

            Last = -1;
            HoldLeft = HoldFor(Pump);
        }

        /// <summary>Holds still at the target: restarts the wait.</summary>
        internal void Still() => HoldLeft = HoldFor(Pump);

        /// <summary>
        /// Turns fade at PumpDecay per second, so each one is forgotten after two seconds.
        /// </summary>
        internal void Decay(float dt) => Pump = Math.Max(0f, Pump - Math.Max(0f, dt) * PumpDecay);
    }

    /// <summary>What one camera remembers between frames.</summary>
    internal sealed class State
    {
        internal readonly Follow Dist = new Follow(float.PositiveInfinity);
        internal readonly Follow Lift = new Follow(0f);
        internal float LastDist = float.PositiveInfinity;
        internal float Room = float.PositiveInfinity;

        internal float PlanDist;
        internal float PlanLift;

        internal void Reset()
        {
            Dist.Reset(float.PositiveInfinity);
            Lift.Reset(0f);
            LastDist = Room = float.PositiveInfinity;
        }
    }

    /// <summary>One frame of the distance: plans it from the samples, follows the plan,
    /// and never goes past the game's own distance.</summary>
    internal static float FrameDistance(State st, float[] s, float[] gap, int n, float gameDist, float solidAt, float dt)
    {
        st.PlanDist = Plan(s, gap, n, gameDist, solidAt, st.Room, out st.PlanLift);

        // A plan within Done of the game's distance asks for no pull-in at all.
        float target = st.PlanDist < gameDist - Done ? st.PlanDist : float.PositiveInfinity;
        float followed = StepDistance(st.Dist, target, gameDist, st.LastDist, dt);
        // The result is never farther than the game's own distance, even when the follower is out
        // of effect.
        float dist = Math.Min(gameDist, followed);

        st.LastDist = dist;

        return dist;
    }

    /// <summary>One frame of the lift at the distance the camera stands at.</summary>
    internal static float FrameLift(State st, float[] s, float[] gap, int n, float dist, float room, float dt)
    {
        // Kept so the next frame's Plan works with this frame's room.
        st.Room = room;

        float target = Math.Min(LiftAt(s, gap, n, dist), LiftRoom(dist, room));

        return StepLift(st.Lift, target, room, dt);
    }

    /// <summary>Follows the target distance: in quickly, out slowly after a hold that grows
    /// with each turn around, and never past the game's distance.
    /// An infinite value is out of effect until the target asks for pull-in again; then it
    /// starts from the last distance, or the game's if that is closer.
    /// If the game's distance stays inside the held one for BehindFor, the hold is let go.</summary>
    internal static float StepDistance(Follow f, float target, float gameDist, float lastDist, float dt)
    {
        if (!f.Active)
        {
            // Stays out of effect until pull-in is asked for.
            if (!(target < gameDist - Done))
            {
                return f.Value;
            }

            // Starts from where the camera last stood, so taking over causes no jump.
            f.Reset(Math.Min(gameDist, lastDist));
        }

        if (target < f.Value - Done)
        {
            f.More();
            f.Value = Toward(f.Value, target, dt, InTime, InSpeed);
            f.Behind = 0f;
        }
        else if (target <= f.Value + Done)
        {
            f.Still();
            f.Behind = 0f;
        }
        else if (gameDist < f.Value - Done)
        {
            // The game's camera is already closer than the held distance.
            f.Behind += Math.Max(0f, dt);

            if (f.HoldLeft > 0f)
            {
                f.HoldLeft -= dt;
            }

            if (f.Behind > BehindFor)
            {
                f.Reset(float.PositiveInfinity);
            }
        }
        else
        {
            f.Behind = 0f;

            float capAt = Math.Min(target, gameDist);

            if (f.HoldLeft > 0f)
            {
                f.HoldLeft -= dt;
            }
            else if (capAt > f.Value + Done)
            {
                f.Value = Toward(f.Value, capAt, dt, OutTime, OutSpeed);
                f.Last = 1;
            }

            // Once fully out and nothing asks for pull-in, the follower goes out of effect.
            if (!(target < gameDist) && f.Value >= gameDist - Done)
            {
                f.Reset(float.PositiveInfinity);
            }
        }

        f.Decay(dt);

        return f.Value;
    }

    /// <summary>The lift follower: the same turns and holds as the distance, but up quickly
    /// and down slowly to nothing, and never above `room`.</summary>
    internal static float StepLift(Follow f, float target, float room, float dt)
    {
        room = Math.Max(0f, room);
        // A target is never negative nor above room.
        target = Math.Max(0f, Math.Min(target, room));

        if (target > f.Value + Done)
        {
            f.More();
            f.Value = Toward(f.Value, target, dt, InTime, LiftInSpeed);
        }
        else if (target > 0f && target >= f.Value - Done)
        {
            f.Still();
        }
        else
        {
            if (f.HoldLeft > 0f)
            {
                f.HoldLeft -= dt;
            }
            else if (target < f.Value - Done || (target <= 0f && f.Value > 0f))
            {
                f.Value = Toward(f.Value, target, dt, OutTime, LiftOutSpeed);
                f.Last = 1;
            }

            // Snaps to zero and clears the turns once the lift has all but gone and nothing asks
            // for more.
            if (f.Value <= Done && target <= 0f && f.HoldLeft <= 0f)
            {
                f.Reset(0f);
            }
        }

        // Room may have shrunk below a lift already given.
        if (f.Value > room)
        {
            f.Value = room;
        }

        f.Decay(dt);

        return f.Value;
    }

    /// <summary>The gap at one point of the camera's ray: how far the snow top plus its margin
    /// rises above the point, or NaN where there is no snow or terrain height under it.</summary>
    internal static float GapAt(float x, float y, float z, float s,
        Func<int, int, float> ground, Func<int, int, float> depth)
    {
        float top = TopAt(x, z, ground, depth, out float d);

        // Positive means the point lies below the snow top plus its margin.
        return float.IsNaN(top) ? float.NaN : top + Margin(d, s) - y;
    }

    /// <summary>Samples the ray from the eye: fills `s` with the distances and `gap` with the
    /// gaps there, returns how many were taken, and the largest gap with where it lies.</summary>
    internal static int Gaps(float ex, float ey, float ez, float dx, float dy, float dz, float length,
        Func<int, int, float> ground, Func<int, int, float> depth, float[] s, float[] gap,
        out float worst, out float worstAt)
    {
        worst = float.NegativeInfinity;
        worstAt = 0f;

        int n;
        float step;

        // Never more samples than the arrays hold.
        n = Math.Min(SampleCount(length, out step), Math.Min(s.Length, gap.Length));

        for (int i = 0; i < n; i++)
        {
            float d = SampleAt(i, n, step, length);
            float x = ex + dx * d;
            float y = ey + dy * d;
            float z = ez + dz * d;

            s[i] = d;
            gap[i] = GapAt(x, y, z, d, ground, depth);

            // NaN gaps never count as the worst, since comparisons with NaN are false.
            if (gap[i] > worst)
            {
                worst = gap[i];
                worstAt = d;
            }
        }

        return n;
    }

    /// <summary>The snow's top over the terrain at (x, z), from the four corners of its cell;
    /// `d` is the interpolated depth there. NaN where any corner has no height yet,
    /// or where no corner has snow on it.</summary>
    internal static float TopAt(float x, float z,
        Func<int, int, float> ground, Func<int, int, float> depth, out float d)
    {
        int x0 = (int)Math.Floor(x);
        int z0 = (int)Math.Floor(z);
        // Fractions in [0, 1); Floor keeps them so for negative coordinates too.
        float fx = x - x0;
        float fz = z - z0;

        float f00 = ground(x0, z0);
        float f10 = ground(x0 + 1, z0);
        float f01 = ground(x0, z0 + 1);
        float f11 = ground(x0 + 1, z0 + 1);

        d = float.NaN;

        if (float.IsNaN(f00) || float.IsNaN(f10) || float.IsNaN(f01) || float.IsNaN(f11))
        {
            return float.NaN;
        }

        float d00 = Math.Max(0f, depth(x0, z0));
        float d10 = Math.Max(0f, depth(x0 + 1, z0));
        float d01 = Math.Max(0f, depth(x0, z0 + 1));
        float d11 = Math.Max(0f, depth(x0 + 1, z0 + 1));

        // A cell with no snow at any corner counts like missing height.
        if (!(d00 > 0.001f) && !(d10 > 0.001f) && !(d01 > 0.001f) && !(d11 > 0.001f))
        {
            return float.NaN;
        }

        d = Bilinear(d00, d10, d01, d11, fx, fz);

        // Corner heights are ground plus depth, so the top follows the snow surface.
        return CellTop(f00 + d00, f10 + d10, f01 + d01, f11 + d11, fx, fz);
    }
}
