/*
 * Stand-in for the game's networking (global namespace): packages, remote procedure calls over a
 * socket, peers, the network manager as a server or a client, networked objects with their ZDOs,
 * and the scene's prefabs and instances. Written from what the plug-in calls; the game's own
 * protocol is not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID value && Equals(value);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(long value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(byte value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(ZDOID value) { m_writer.Write(value.UserID); m_writer.Write(value.ID); }
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public void Write(ZPackage value) { byte[] data = value.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); }

    public long ReadLong() => m_reader.ReadInt64();
    public int ReadInt() => m_reader.ReadInt32();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZPackage ReadPackage()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return new ZPackage(data);
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZDO
{
    /// <summary>
    /// This ZDO can store only integer values, with bools kept as 0 or 1. The game's ZDO also holds
    /// floats, longs, strings, vectors and other types.
    /// </summary>
    private readonly Dictionary<int, int> m_ints = new();
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;

    public ZDO(ZDOID uid, int prefab, long owner, Vector3 position)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;
    public int GetInt(int key, int defaultValue = 0) => m_ints.TryGetValue(key, out int value) ? value : defaultValue;
    public bool GetBool(int key) => GetInt(key) != 0;
    public void Set(int key, int value) => m_ints[key] = value;
    public void Set(int key, bool value) => m_ints[key] = value ? 1 : 0;
}

public static class ZDOVars
{
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextID;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab) => AddZDO(new ZDOID(m_sessionID, ++m_nextID), prefab, m_sessionID, position);

    /// <summary>Records an object whose id another side chose, such as a placed station or a peer's character.</summary>
    public ZDO AddZDO(ZDOID id, int prefab, long owner, Vector3 position) => m_objects[id] = new ZDO(id, prefab, owner, position);

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>Gives the new object a ZDO of its prefab, owned here; a placed object may name its id first.</summary>
    public void Awake()
    {
        if (ZDOMan.instance == null) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = m_placedID is { } id
            ? ZDOMan.instance.GetZDO(id) ?? ZDOMan.instance.AddZDO(id, prefab, ZDOMan.instance.m_sessionID, transform.position)
            : ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>Set on an inactive object before it wakes, for objects every peer places with one id.</summary>
    public ZDOID? m_placedID;

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs).Where(prefab => prefab))
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id) =>
        m_instances.FirstOrDefault(entry => entry.Key.m_uid.Equals(id)).Value is { } view && view ? view.gameObject : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}
