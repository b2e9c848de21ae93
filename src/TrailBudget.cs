/*
 * Take limits events with a token bucket that refills over time up to Burst; CreatureReady is a
 * separate stateless interval check.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SnowDay
{
  // The trail's token budget.
  internal sealed class TrailBudget
  {
    internal float PerSecond = 10f;
    internal float Burst = 10f;
    internal float Each = 0.25f;

    private float m_tokens = -1f;
    private float m_last;

    internal bool Take(float now)
    {
      if (m_tokens < 0f)
      {
        m_tokens = this.Burst;
        m_last   = now;
      }
      // With the defaults, 0.3 tokens plus 0.05 s gives 0.8 and a refusal, while 0.1 s gives 1.3,
      // allows the event and leaves 0.3.
      m_tokens = Math.Min(this.Burst, m_tokens + Math.Max(0f, now - m_last) * this.PerSecond);
      m_last   = now;
      if (m_tokens < 1f)
        return false;
      m_tokens -= 1f;
      return true;
    }

    internal bool CreatureReady(float now, float last)
    {
      return now - last >= this.Each;
    }
  }

  /// <summary>
  /// The values are powers of two, so they can be combined with bitwise OR.
  /// </summary>
  [Flags]
  internal enum PushFrom
  {
    None       = 0,
    Walking    = 1,
    Landing    = 2,
    Attacks    = 4,
    Creatures  = 8,
    Other      = 16
  }
}
