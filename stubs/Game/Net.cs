// Stand-in for the game's networking and world objects: packages, ZDOs (the saved data of every
// networked object), their manager, the net views that tie a ZDO to its GameObject, the scene that
// spawns objects for ZDOs, routed RPCs and the net clock. One process holds the server and its local
// player; an RPC reaches its handlers by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that stays the same from run to run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in s) h = h * 33 + c;
            return h;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; private set; }
    public uint OwnerRevision { get; private set; }

    private T Get<T>(int hash, T fallback) => m_values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    private void Put(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object had) && (Equals(had, value) || (had is byte[] a && value is byte[] b && a.SequenceEqual(b)))) return;
        m_values[hash] = value;
        DataRevision++;
    }

    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(hash, fallback);
    public Vector3 GetVec3(string name, Vector3 fallback) => Get(name.GetStableHashCode(), fallback);
    public byte[] GetByteArray(int hash, byte[] fallback = null) => Get(hash, fallback);
    public byte[] GetByteArray(string name, byte[] fallback = null) => Get(name.GetStableHashCode(), fallback);

    public void Set(int hash, float v) => Put(hash, v);
    public void Set(string name, float v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, int v) => Put(hash, v);
    public void Set(string name, int v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(string name, long v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, bool v) => Put(hash, v);
    public void Set(string name, bool v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, string v) => Put(hash, v);
    public void Set(string name, string v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, Vector3 v) => Put(hash, v);
    public void Set(string name, Vector3 v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, Quaternion v) => Put(hash, v);
    public void Set(int hash, byte[] v) => Put(hash, (byte[])v.Clone());
    public void Set(string name, byte[] v) => Put(name.GetStableHashCode(), (byte[])v.Clone());

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) { m_owner = owner; OwnerRevision++; }
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
}

/// <summary>How many zones around a sector count as near, and as distant.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_distant;
    public SimulationDistance(int area, int distantArea, bool distant) { m_area = area; m_distantArea = distantArea; m_distant = distant; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    public IEnumerable<ZDO> All => m_objectsByID.Values.ToArray();

    /// <summary>The ZDOs of one prefab, handed out a part at a time; true once all are handed out.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        ZDO[] all = m_objectsByID.Values.Where(z => z.GetPrefab() == hash).ToArray();
        for (; index < all.Length; index++) zdos.Add(all[index]);
        // In this stub every matching ZDO goes into the list in one call, whatever index holds,
        // and the call returns true at once; the game hands them out a part per call and returns
        // true only after the last part.
        return true;
    }

    /// <summary>The ZDOs of the zones within area of sector (near), and within distantArea beyond that (distant).</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = distance.m_area, distantArea = distance.m_distantArea;
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2i s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) sectorObjects.Add(z);
            else if (d <= distantArea && distantSectorObjects != null && z.Distant) distantSectorObjects.Add(z);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ZNetPeer(long uid) { m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Whether this process is the server; set by the host before the ZNet wakes.</summary>
    public static bool s_isServer = true;
    private double m_netTime = 2040.0;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ZNetPeer m_serverPeer = new ZNetPeer(1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(s_isServer ? 1 : 2);
        ZRoutedRpc.instance = new ZRoutedRpc(s_isServer);
    }

    private void Update() => m_netTime += Time.deltaTime;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => s_isServer;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double t) => m_netTime = t;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_serverPeer;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    public Action<long> m_onNewPeer;
    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server) { m_server = server; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, Read<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, Read<T>(p), Read<U>(p));

    /// <summary>Sends by name to the target (Everybody or a peer); in this one process it reaches the local handler.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args) => InvokeRoutedRPC(target, ZDOID.None, name, args);
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(Everybody, name, args);
    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string name, params object[] args)
    {
        ZPackage pkg = new ZPackage();
        foreach (object a in args) Write(pkg, a);
        pkg.SetPos(0);
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(name.GetStableHashCode(), out Action<long, ZPackage> f)) f(ZDOMan.GetSessionID(), pkg);
            return;
        }
        ZNetView view = ZNetScene.instance?.FindInstance(targetZDO);
        view?.HandleRoutedRPC(ZDOMan.GetSessionID(), name.GetStableHashCode(), pkg);
    }

    internal static void Write(ZPackage pkg, object a)
    {
        switch (a)
        {
            case int i: pkg.Write(i); break;
            case uint u: pkg.Write(u); break;
            case long l: pkg.Write(l); break;
            case float f: pkg.Write(f); break;
            case double d: pkg.Write(d); break;
            case bool b: pkg.Write(b); break;
            case string s: pkg.Write(s); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion q: pkg.Write(q); break;
            case byte[] bytes: pkg.Write(bytes); break;
            case ZPackage p: pkg.Write(p); break;
            default: throw new ArgumentException("can't send " + a?.GetType());
        }
    }

    internal static T Read<T>(ZPackage p)
    {
        Type t = typeof(T);
        object v = t == typeof(int) ? p.ReadInt() : t == typeof(uint) ? p.ReadUInt() : t == typeof(long) ? p.ReadLong()
            : t == typeof(float) ? p.ReadSingle() : t == typeof(double) ? p.ReadDouble() : t == typeof(bool) ? p.ReadBool()
            : t == typeof(string) ? p.ReadString() : t == typeof(Vector3) ? p.ReadVector3() : t == typeof(Quaternion) ? p.ReadQuaternion()
            : t == typeof(byte[]) ? p.ReadByteArray() : t == typeof(ZPackage) ? (object)p.ReadPackage() : throw new ArgumentException("can't read " + t);
        return (T)v;
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        m_functions = new Dictionary<int, Action<long, ZPackage>>();  // a copy's own, not its prefab's
        if (ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo); }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.Read<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.Read<T>(p), ZRoutedRpc.Read<U>(p));

    public void InvokeRPC(long target, string name, params object[] args) => ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, name, args);
    public void InvokeRPC(string name, params object[] args) => InvokeRPC(m_zdo.GetOwner(), name, args);

    internal void HandleRoutedRPC(long sender, int hash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(hash, out Action<long, ZPackage> f)) f(sender, pkg);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public ZNetView FindInstance(ZDOID id) => m_instances.FirstOrDefault(kv => kv.Key.m_uid == id).Value;
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;

    /// <summary>Removes the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null) { m_instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); view.ResetZDO(); }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Spawns an object for every ZDO that has none, as the game does for the zones in reach.</summary>
    public void CreateObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
            if (go.GetComponent<ZNetView>() == null) UnityEngine.Object.Destroy(go);
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static Vector2i GetZone(Vector3 p) => new Vector2i(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
}
