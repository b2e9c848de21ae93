/*
 * Declares a four-member enum backed by byte, with implicit values zero through three.
 */
namespace SnowDay
{
  internal enum OldKind : byte
  {
    Below,
    Lowered,
    Held,
    NotNorth
  }
}
