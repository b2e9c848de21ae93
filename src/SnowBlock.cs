using System.Collections.Generic;
using UnityEngine;

namespace SnowDay
{
    /// <summary>
    /// Tracks every snow block instance and indexes it for <see cref="SnowBlocks"/>.
    /// </summary>
    public class SnowBlock : MonoBehaviour, IPlaced
    {
        internal static readonly List<SnowBlock> s_all = new List<SnowBlock>();
        public int m_kind = -1;

        internal ZNetView m_nview;
        internal WearNTear m_wear;
        internal BlockSpec m_spec;
        internal float m_pending;
        internal float m_lastCheck = -1f;
        internal int m_minute = -1;
        internal int m_quarter = -1;

        /// <summary>Index in s_all, or -1 once removed.</summary>
        int m_index = -1;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_wear = GetComponent<WearNTear>();
            // A known kind picks its spec directly; otherwise the spec is looked up from the object.
            m_spec = m_kind >= 0 && m_kind < SnowBlockMath.Blocks.Length
                ? SnowBlockMath.Blocks[m_kind]
                : SnowBlocks.SpecOf(gameObject);

            m_index = s_all.Count;
            s_all.Add(this);

            if (m_wear != null) SnowBlocks.s_snowWear.Add(m_wear);
        }

        void OnDestroy()
        {
            if (!ReferenceEquals(m_wear, null)) SnowBlocks.s_snowWear.Remove(m_wear);

            if (m_index < 0 || m_index >= s_all.Count || !ReferenceEquals(s_all[m_index], this))
            {
                s_all.Remove(this);
                m_index = -1;
                return;
            }

            // Swap-remove: O(1), no order to preserve; keep the survivor's recorded index true.
            int last = s_all.Count - 1;
            SnowBlock other = s_all[last];
            s_all[m_index] = other;
            other.m_index = m_index;
            s_all.RemoveAt(last);
            m_index = -1;
        }

        /// <summary>IPlaced callback.</summary>
        public void OnPlaced() => SnowBlocks.Placed(this);

        internal Vector3 Centre => transform.TransformPoint(0f, (m_spec != null ? m_spec.Y : 1f) / 2f, 0f);
    }
}
