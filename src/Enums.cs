/*
 * Declares several standalone enums, most backed by byte; the explicit numbers keep stored values
 * stable if members are reordered.
 */
using UnityEngine;
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;

namespace SnowDay {
  /// <summary>
  /// Members are numbered 0 through 9 explicitly, and None is zero, so it is also the default
  /// value.
  /// </summary>
  internal enum RefillSkip : byte
  {
    None      = 0,
    Full      = 1,
    NoSnowHere = 2,
    Path      = 3,
    Building  = 4,
    Fire      = 5,
    Location  = 6,
    Player    = 7,
    Waiting   = 8,
    Roof      = 9
  }
  internal enum RoofState : byte
  {
    Open    = 0,
    Edge    = 1,
    Roofed  = 2
  }

  internal enum RoofAction
  {
    None, Fill, Clear
  }

  internal enum RoofStep
  {
    None, FirstSnow, BuildUp, Clear
  }

  internal enum PushContext : byte
  {
    None,
    Walk,
    Land,
    Attack
  }

  /// <summary>
  /// No member is zero, so a default or uninitialized VolumeOp matches no named operation.
  /// </summary>
  internal enum VolumeOp : byte
  {
    Add    = 1,
    Dig    = 2,
    Clear  = 3,
    Union  = 4,
    Flatten = 5,
    Smooth  = 6,
    AddBox = 7,
    DigBox = 8,
    AddPile = 9,
    DigPile = 10
  }

  internal enum BankSave
  {
    Wait,
    Carried,
    Now
  }

  internal enum ShovelSwing
  {
    Shove,
    Collect
  }

  internal enum Kernel
  {
    CatmullRom,
    BSpline
  }

  /// <summary>
  /// Public, unlike most enums in this file, so code outside this assembly can use it.
  /// </summary>
  public enum Warmth
  {
    None,
    Heat,
    WarmBiome
  }

  public enum MeltLeftover
  {
    Water,
    Nothing
  }
}
