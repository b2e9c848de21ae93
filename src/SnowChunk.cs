using UnityEngine;

namespace SnowDay {
  /// One chunk of solid snow (16³ samples of 0.5 m), on the same object as
  /// its collider. Its samples are kept in its ZDO; a copy whose ZDO another
  /// player's game changed reads them again.
  internal sealed class SnowChunk : MonoBehaviour {
    internal int X, Y, Z;
    internal byte[] D;
    internal float MeltDue;
    internal Mesh Mesh;
    internal MeshCollider Collider;
    private ZNetView m_view;
    private uint m_revision;

    internal long Key => SnowVoxel.Key(X, Y, Z);
    internal ZDOID Id => m_view.GetZDO().m_uid;
    internal bool Owned => m_view != null && m_view.IsValid() && m_view.IsOwner();

    private void Awake() {
      m_view = GetComponent<ZNetView>();
      Collider = GetComponent<MeshCollider>();
      Mesh = new Mesh { name = "sylero_sd_chunk" };
      GetComponent<MeshFilter>().sharedMesh = Mesh;
      D = new byte[SnowVoxel.Count];
      Vector3 at = transform.position / SnowVoxel.ChunkSize;
      X = Mathf.RoundToInt(at.x);
      Y = Mathf.RoundToInt(at.y);
      Z = Mathf.RoundToInt(at.z);
      Load();
      SolidSnow.Joined(this);
    }

    private void OnDestroy() => SolidSnow.Left(this);

    private void Update() {
      ZDO zdo = m_view != null ? m_view.GetZDO() : null;
      if (zdo == null || zdo.DataRevision == m_revision) return;
      byte[] was = (byte[])D.Clone();
      if (Load()) SolidSnow.Changed(this, SnowVoxel.Diff(was, D));
    }

    // The samples from the ZDO; false where it holds none this version reads.
    private bool Load() {
      ZDO zdo = m_view != null ? m_view.GetZDO() : null;
      if (zdo == null) return false;
      m_revision = zdo.DataRevision;
      byte[] blob = zdo.GetByteArray(SolidSnow.DataKey);
      if (blob == null) return false;
      var d = new byte[SnowVoxel.Count];
      if (!SnowVoxel.Decode(blob, d, out int cx, out int cy, out int cz, out string problem)) {
        Logs.Warn("solid-load", "Solid snow: the chunk at " + Snow.Pos(transform.position) + " couldn't be read (" + problem + "); it stays empty.", 60f);
        return false;
      }
      D = d;
      X = cx;
      Y = cy;
      Z = cz;
      return true;
    }

    internal void Save() {
      ZDO zdo = m_view.GetZDO();
      zdo.Set(SolidSnow.DataKey, SnowVoxel.Encode(D, X, Y, Z));
      m_revision = zdo.DataRevision;
    }
  }
}
