/*
 * Declares an eight-member enum backed by byte, with implicit values zero through seven.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SnowDay
{
  internal enum BuildKind : byte
  {
    Nothing,
    Settled,
    UnderRoof,
    Raised,
    Full,
    Held,
    Left,
    Melted
  }
}
