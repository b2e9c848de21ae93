/*
 * Declares a three-member enum whose implicit values run from zero to two.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SnowDay
{
  internal enum BlockShape
  {
    Box,
    Wedge,
    Arch
  }
}
