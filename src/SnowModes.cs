/*
 * Declares three public enums, and each one's first member is zero and therefore its default.
 */
using UnityEngine;

namespace SnowDay
{
  public enum RoofSnowMode
  {
    Full,
    Vanilla,
    Off
  }

  public enum SolidSnowPlaces
  {
    Anywhere,
    ColdBiomes,
    DeepNorth
  }

  public enum PlacedSnowFall
  {
    SquaresDropWholeRestSettles,
    AllSettle,
    AllDropWhole
  }
}
