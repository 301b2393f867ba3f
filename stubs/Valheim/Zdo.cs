// Stand-in for Valheim's network objects (assembly_valheim): ZPackage (binary serialization),
// ZDOID, ZDO, ZDOMan, ZDOVars, ZNetView, ZNetScene (spawned creatures), SyncedList.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Carries Valheim's networking types within one process: ZPackage writes and reads through a
/// single shared MemoryStream, so a package built by writes must be rewound with SetPos before it
/// is read, while one made from bytes starts at position 0. ZDOMan keeps every ZDO by ZDOID and
/// numbers new ones under its own session id. ZNetView's Awake takes the ZDO left in s_initZDO, as
/// SpawnCreature sets it, or else creates one, and registers the view with ZNetScene, which maps
/// ids back to objects. Creatures come only from the fixed three-field catalogue.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;

    /// <summary>Writes any of the types routed RPCs carry.</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            case ZDOID z: Write(z); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot carry " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("ZPackage cannot carry " + t.Name);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network object's data: values by name hash, and its owner.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    public int GetPrefab() => m_prefab;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;
}

public class ZDOMan
{
    public static ZDOMan instance;
    internal readonly long m_sessionID;
    private uint m_nextId = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal ZDO CreateNewZDO(int prefab) => GetOrAdd(new ZDOID(m_sessionID, m_nextId++), m_sessionID, prefab);

    /// <summary>A ZDO as known here; for another machine's object, a copy of what it told us.</summary>
    internal ZDO GetOrAdd(ZDOID id, long owner, int prefab)
    {
        if (!m_objects.TryGetValue(id, out ZDO zdo)) m_objects[id] = zdo = new ZDO { m_uid = id, m_owner = owner, m_prefab = prefab };
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public static class ZDOVars
{
    /// <summary>
    /// These keys come from the FNV-1a Hash below, whereas Valheim derives its ZDOVars keys with
    /// GetStableHashCode, so the numbers agree only within this stub and never with the game's.
    /// </summary>
    public static readonly int s_playerName = Hash("playerName");
    public static readonly int s_rightItem = Hash("RightItem");
    public static readonly int s_leftItem = Hash("LeftItem");

    /// <summary>The same number on every machine for the same text (FNV-1a).</summary>
    internal static int Hash(string text)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in text) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = s_initZDO ?? ZDOMan.instance?.CreateNewZDO(ZDOVars.Hash(name));
        s_initZDO = null;
        if (m_zdo != null) ZNetScene.instance?.m_instances.Add(m_zdo.m_uid, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(m_zdo.m_uid);
        if (m_zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>The objects of the world by ZDO, and the creatures this stand-in can spawn.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    // prefab, name key, health; bosses marked by a leading '!'.
    private static readonly string[] Creatures =
    {
        "Greydwarf", "$enemy_greydwarf", "40", "Greyling", "$enemy_greyling", "20", "Troll", "$enemy_troll", "600",
        "Boar", "$enemy_boar", "10", "Deer", "$enemy_deer", "10", "Neck", "$enemy_neck", "5",
        "Skeleton", "$enemy_skeleton", "40", "Draugr", "$enemy_draugr", "100", "Wolf", "$enemy_wolf", "80",
        "Lox", "$enemy_lox", "1000", "Goblin", "$enemy_goblin", "175", "Serpent", "$enemy_serpent", "800",
        "!Eikthyr", "$enemy_eikthyr", "500", "!gd_king", "$enemy_gdking", "2500", "!Bonemass", "$enemy_bonemass", "5000",
        "!Dragon", "$enemy_dragon", "7500", "!GoblinKing", "$enemy_goblinking", "10000",
        "!SeekerQueen", "$enemy_seekerqueen", "12500", "!Fader", "$enemy_fader", "20000",
    };

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject FindInstance(ZDOID id) =>
        !id.IsNone() && m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    /// <summary>Removes a networked object from the world (its ZDO goes with it).</summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    internal static string CanonicalPrefab(string prefab)
    {
        for (int i = 0; i < Creatures.Length; i += 3)
            if (string.Equals(Creatures[i].TrimStart('!'), prefab, StringComparison.OrdinalIgnoreCase)) return Creatures[i].TrimStart('!');
        return null;
    }

    /// <summary>A creature of the catalogue at a place, owned by this machine; null for an unknown prefab.</summary>
    internal Character SpawnCreature(string prefab, Vector3 position)
    {
        for (int i = 0; i < Creatures.Length; i += 3)
        {
            string name = Creatures[i].TrimStart('!');
            if (!string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase)) continue;
            var go = new GameObject(name + "(Clone)");
            go.transform.position = position;
            ZNetView.s_initZDO = ZDOMan.instance.CreateNewZDO(ZDOVars.Hash(name));
            go.AddComponent<ZNetView>();
            go.AddComponent<Renderer>();
            Character c = go.AddComponent<Humanoid>();
            c.m_name = Creatures[i + 1];
            c.m_health = float.Parse(Creatures[i + 2]);
            c.m_boss = Creatures[i][0] == '!';
            return c;
        }
        return null;
    }
}

/// <summary>A list of ids kept in a text file, one a line (the admin list).</summary>
public class SyncedList
{
    private readonly List<string> m_list = new List<string>();

    internal SyncedList(string path)
    {
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            string id = line.Trim();
            if (id.Length > 0 && !id.StartsWith("/")) m_list.Add(id);
        }
    }

    public bool Contains(string s) => m_list.Contains(s);
    public List<string> GetList() => new List<string>(m_list);
}
