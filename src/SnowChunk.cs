using UnityEngine;

namespace SnowDay {
  /// One chunk of solid snow (16³ samples of 0.5 m), on the same object as
  /// its collider.
  internal sealed class SnowChunk : MonoBehaviour {
  }
}
