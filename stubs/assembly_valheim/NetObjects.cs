// Plain stand-in for the host game's replicated object data, which cannot be had here: object
// ids, objects with typed keyed values, the static value store, the object manager with its
// sector lists and peer sync, and the scene components that wrap objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Object id: the creating user (kept as an index into a process-wide list) and a counter.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    /// <summary>Every user seen in an id; index 0 is "no user".</summary>
    public static List<long> m_userIDs = new List<long> { 0L };

    public static readonly ZDOID None = default;

    private readonly int m_userKey;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        int key = m_userIDs.IndexOf(userID);
        if (key < 0)
        {
            key = m_userIDs.Count;
            m_userIDs.Add(userID);
        }
        m_userKey = key;
        m_id = id;
    }

    public long UserID => m_userIDs[m_userKey];

    public uint ID => m_id;

    public bool IsNone() => m_userKey == 0 && m_id == 0;

    public bool Equals(ZDOID other) => m_userKey == other.m_userKey && m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => (m_userKey * 397) ^ (int)m_id;

    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A small ordered key/value list that is cheap to walk.</summary>
public class FastIterableKeyValues<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
    private readonly List<KeyValuePair<TKey, TValue>> m_items = new List<KeyValuePair<TKey, TValue>>();

    public int Count => m_items.Count;

    private int IndexOf(TKey key)
    {
        for (int i = 0; i < m_items.Count; i++)
            if (EqualityComparer<TKey>.Default.Equals(m_items[i].Key, key))
                return i;
        return -1;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = IndexOf(key);
        value = i < 0 ? default : m_items[i].Value;
        return i >= 0;
    }

    /// <summary>Stores the value; false when the same value was already stored.</summary>
    public bool Set(TKey key, TValue value)
    {
        int i = IndexOf(key);
        if (i >= 0 && EqualityComparer<TValue>.Default.Equals(m_items[i].Value, value))
            return false;
        var item = new KeyValuePair<TKey, TValue>(key, value);
        if (i >= 0) m_items[i] = item;
        else m_items.Add(item);
        return true;
    }

    public bool Remove(TKey key)
    {
        int i = IndexOf(key);
        if (i >= 0) m_items.RemoveAt(i);
        return i >= 0;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A link from one object to another.</summary>
public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}

/// <summary>The typed values of every object, keyed by object id and value hash.</summary>
public static class ZDOExtraData
{
    /// <summary>
    /// The enum has no named members in this stub, unlike the game's, which names kinds of link
    /// between objects, so any value cast here is just a byte.
    /// </summary>
    public enum ConnectionType : byte
    {
    }

    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, float>> s_floats = new Dictionary<ZDOID, FastIterableKeyValues<int, float>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, Vector3>> s_vec3 = new Dictionary<ZDOID, FastIterableKeyValues<int, Vector3>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, Quaternion>> s_quats = new Dictionary<ZDOID, FastIterableKeyValues<int, Quaternion>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, int>> s_ints = new Dictionary<ZDOID, FastIterableKeyValues<int, int>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, long>> s_longs = new Dictionary<ZDOID, FastIterableKeyValues<int, long>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, string>> s_strings = new Dictionary<ZDOID, FastIterableKeyValues<int, string>>();
    internal static readonly Dictionary<ZDOID, FastIterableKeyValues<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, FastIterableKeyValues<int, byte[]>>();
    internal static readonly Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
    private static readonly HashSet<int> s_sessionHashes = new HashSet<int>();

    /// <summary>Forgets all values and session keys (a new world).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init()
    {
        s_floats.Clear();
        s_vec3.Clear();
        s_quats.Clear();
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_connections.Clear();
        s_sessionHashes.Clear();
    }

    /// <summary>Marks a value key as session data, not kept in saves.</summary>
    public static void AddSessionHash(int hash) => s_sessionHashes.Add(hash);

    internal static bool Set<T>(Dictionary<ZDOID, FastIterableKeyValues<int, T>> map, ZDOID id, int hash, T value)
    {
        if (!map.TryGetValue(id, out var values))
            map[id] = values = new FastIterableKeyValues<int, T>();
        return values.Set(hash, value);
    }

    internal static T Get<T>(Dictionary<ZDOID, FastIterableKeyValues<int, T>> map, ZDOID id, int hash, T defaultValue) =>
        map.TryGetValue(id, out var values) && values.TryGetValue(hash, out var value) ? value : defaultValue;

    internal static bool Remove<T>(Dictionary<ZDOID, FastIterableKeyValues<int, T>> map, ZDOID id, int hash) =>
        map.TryGetValue(id, out var values) && values.Remove(hash);

    /// <summary>Every value and the connection of one object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetData(ZDOID zid,
        out FastIterableKeyValues<int, float> floats,
        out FastIterableKeyValues<int, Vector3> vecs,
        out FastIterableKeyValues<int, Quaternion> quats,
        out FastIterableKeyValues<int, int> ints,
        out FastIterableKeyValues<int, long> longs,
        out FastIterableKeyValues<int, string> strings,
        out FastIterableKeyValues<int, byte[]> byteArrays,
        out ZDOConnection connection)
    {
        s_floats.TryGetValue(zid, out floats);
        s_vec3.TryGetValue(zid, out vecs);
        s_quats.TryGetValue(zid, out quats);
        s_ints.TryGetValue(zid, out ints);
        s_longs.TryGetValue(zid, out longs);
        s_strings.TryGetValue(zid, out strings);
        s_byteArrays.TryGetValue(zid, out byteArrays);
        s_connections.TryGetValue(zid, out connection);
    }

    /// <summary>Drops every value and the connection of one object.</summary>
    public static void Release(ZDO zdo, ZDOID uid)
    {
        s_floats.Remove(uid);
        s_vec3.Remove(uid);
        s_quats.Remove(uid);
        s_ints.Remove(uid);
        s_longs.Remove(uid);
        s_strings.Remove(uid);
        s_byteArrays.Remove(uid);
        s_connections.Remove(uid);
    }

    /// <summary>Removes the listed byte-array keys from every object; returns how many were removed.</summary>
    public static int RemoveByteArrays(List<int> hashes)
    {
        int removed = 0;
        foreach (var values in s_byteArrays.Values)
            foreach (int hash in hashes)
                if (values.Remove(hash))
                    removed++;
        return removed;
    }
}

/// <summary>One replicated object: position, owner, revisions and typed values.</summary>
public class ZDO
{
    /// <summary>
    /// Only Default is defined in this stub, unlike the game, which also defines other object
    /// kinds.
    /// </summary>
    public enum ObjectType : byte
    {
        Default,
    }

    public ZDOID m_uid;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal Vector2s m_sector;
    internal bool m_tracked;
    internal bool m_valid = true;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool Persistent { get; set; }

    public bool Distant { get; private set; }

    public ObjectType Type { get; private set; }

    public uint DataRevision { get; set; }

    public ushort OwnerRevision { get; set; }

    /// <summary>True while the object sits in no sector list inside the zone grid.</summary>
    public bool OutsideZones => !m_tracked || ZDOMan.SectorToIndex(m_sector) < 0;

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        m_owner = uid;
        OwnerRevision++;
    }

    internal void SetOwnerInternal(long uid) => m_owner = uid;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos))
            return;
        InternalSetPosition(pos);
        if (IsOwner())
            IncreaseDataRevision();
    }

    internal void InternalSetPosition(Vector3 pos)
    {
        m_position = pos;
        ZDOMan.instance?.UpdateSector(this);
    }

    /// <summary>Takes the object out of its sector list until it moves again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvalidateSector() => ZDOMan.instance?.InvalidateSector(this);

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot))
            return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab)
            return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public void SetType(ObjectType type) => Type = type;

    public void SetDistant(bool distant) => Distant = distant;

    public void IncreaseDataRevision() => DataRevision++;

    /// <summary>Marks the key as session data (see ZDOExtraData.AddSessionHash).</summary>
    public void AddSessionHash(int hash) => ZDOExtraData.AddSessionHash(hash);

    private void Changed(bool changed)
    {
        if (changed)
            IncreaseDataRevision();
    }

    public void Set(int hash, float value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value));
    public void Set(int hash, Vector3 value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value));
    public void Set(int hash, int value, bool okForNotOwner = false) => Changed(ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value));
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value));
    public void Set(int hash, string value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, hash, value));
    public void Set(int hash, byte[] value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, hash, value));

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.Get(ZDOExtraData.s_floats, m_uid, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.Get(ZDOExtraData.s_vec3, m_uid, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.Get(ZDOExtraData.s_ints, m_uid, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.Get(ZDOExtraData.s_longs, m_uid, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.Get(ZDOExtraData.s_strings, m_uid, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.Get(ZDOExtraData.s_byteArrays, m_uid, hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public bool RemoveByteArray(int hash)
    {
        bool removed = ZDOExtraData.Remove(ZDOExtraData.s_byteArrays, m_uid, hash);
        Changed(removed);
        return removed;
    }

    /// <summary>Writes every value and the connection, as fetched by ZDOExtraData.GetData.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ZPackage pkg)
    {
        ZDOExtraData.GetData(m_uid, out var floats, out var vecs, out var quats, out var ints,
            out var longs, out var strings, out var byteArrays, out var connection);
        WriteValues(pkg, floats, v => pkg.Write(v));
        WriteValues(pkg, vecs, v => pkg.Write(v));
        WriteValues(pkg, quats, v => pkg.Write(v));
        WriteValues(pkg, ints, v => pkg.Write(v));
        WriteValues(pkg, longs, v => pkg.Write(v));
        WriteValues(pkg, strings, v => pkg.Write(v));
        WriteValues(pkg, byteArrays, v => pkg.Write(v));
        pkg.Write(connection != null);
        if (connection != null)
        {
            pkg.Write((byte)connection.m_type);
            pkg.Write(connection.m_target);
        }
    }

    /// <summary>Replaces every value and the connection with what the package holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        ZDOExtraData.Release(this, m_uid);
        ReadValues(pkg, ZDOExtraData.s_floats, pkg.ReadSingle);
        ReadValues(pkg, ZDOExtraData.s_vec3, pkg.ReadVector3);
        ReadValues(pkg, ZDOExtraData.s_quats, pkg.ReadQuaternion);
        ReadValues(pkg, ZDOExtraData.s_ints, pkg.ReadInt);
        ReadValues(pkg, ZDOExtraData.s_longs, pkg.ReadLong);
        ReadValues(pkg, ZDOExtraData.s_strings, pkg.ReadString);
        ReadValues(pkg, ZDOExtraData.s_byteArrays, pkg.ReadByteArray);
        if (pkg.ReadBool())
        {
            var type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
            ZDOExtraData.s_connections[m_uid] = new ZDOConnection(type, pkg.ReadZDOID());
        }
    }

    private static void WriteValues<T>(ZPackage pkg, FastIterableKeyValues<int, T> values, Action<T> write)
    {
        pkg.Write(values?.Count ?? 0);
        if (values == null)
            return;
        foreach (var pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private void ReadValues<T>(ZPackage pkg, Dictionary<ZDOID, FastIterableKeyValues<int, T>> map, Func<T> read)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            ZDOExtraData.Set(map, m_uid, hash, read());
        }
    }
}

/// <summary>Creates, finds and keeps objects; keeps them in sector lists; syncs them to peers.</summary>
public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public Dictionary<ZDOID, (uint Data, ushort Owner)> m_zdos = new Dictionary<ZDOID, (uint Data, ushort Owner)>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        public HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();
    }

    private const int SectorWidth = 512;
    private const int SectorHalf = SectorWidth / 2;

    private static ZDOMan s_instance;

    internal readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    internal readonly Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private readonly HashSet<ZoneSystem.SectorIndex> m_dirtyChunks = new HashSet<ZoneSystem.SectorIndex>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private bool m_portalsDirty;

    public ZDOMan()
    {
        s_instance = this;
        m_sessionID = ZNet.GetUID();
        ZDOExtraData.Init();
        if (ZRoutedRpc.instance is { } routed)
        {
            routed.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
            routed.Register<ZDOID>("RequestZDO", RPC_RequestZDO);
        }
    }

    public static ZDOMan instance => s_instance;

    internal static int SectorToIndex(Vector2s s) =>
        s.x < -SectorHalf || s.x >= SectorHalf || s.y < -SectorHalf || s.y >= SectorHalf
            ? -1
            : (s.y + SectorHalf) * SectorWidth + (s.x + SectorHalf);

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
            id = new ZDOID(m_sessionID, m_nextUid++);
        var zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    private ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    private void AddToSector(ZDO zdo)
    {
        zdo.m_sector = ZoneSystem.GetZone(zdo.GetPosition());
        int index = SectorToIndex(zdo.m_sector);
        if (index >= 0)
            (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        else if (m_objectsByOutsideSector.TryGetValue(zdo.m_sector, out var list))
            list.Add(zdo);
        else
            m_objectsByOutsideSector[zdo.m_sector] = new List<ZDO> { zdo };
        zdo.m_tracked = true;
    }

    private void RemoveFromSector(ZDO zdo)
    {
        if (!zdo.m_tracked)
            return;
        int index = SectorToIndex(zdo.m_sector);
        if (index >= 0)
            m_objectsBySector[index]?.Remove(zdo);
        else if (m_objectsByOutsideSector.TryGetValue(zdo.m_sector, out var list))
            list.Remove(zdo);
        zdo.m_tracked = false;
    }

    internal void UpdateSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid))
            return;
        RemoveFromSector(zdo);
        AddToSector(zdo);
    }

    internal void InvalidateSector(ZDO zdo)
    {
        RemoveFromSector(zdo);
        foreach (var peer in m_peers)
            peer.m_invalidSector.Add(zdo.m_uid);
    }

    public void SetDirtySector(ZDO zdo)
    {
        foreach (var peer in m_peers)
            peer.m_forceSend.Add(zdo.m_uid);
    }

    public void SetDirtyChunks(ZoneSystem.SectorIndex sector) => m_dirtyChunks.Add(sector);

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    public void SetDirtyPortals() => m_portalsDirty = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out var zdo))
            return;
        RemoveFromSector(zdo);
        m_objectsByID.Remove(uid);
        foreach (var list in m_portalObjects.Values)
            list.Remove(zdo);
        ZDOExtraData.Release(zdo, uid);
        zdo.m_valid = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendDestroyed()
    {
        if (m_destroySendList.Count == 0)
            return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (var id in m_destroySendList)
            pkg.Write(id);
        m_destroySendList.Clear();
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            HandleDestroyedZDO(pkg.ReadZDOID());
    }

    private void RPC_RequestZDO(long sender, ZDOID id)
    {
        foreach (var peer in m_peers)
            if (peer.m_peer.m_uid == sender)
                peer.m_forceSend.Add(id);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    /// <summary>Sends pending objects to every peer, then the destroyed ids.</summary>
    public void Update(float dt)
    {
        foreach (var peer in m_peers.ToArray())
            SendZDOs(peer, false);
        SendDestroyed();
    }

    /// <summary>Objects the peer has not seen at their current revisions, and forced ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            bool forced = peer.m_forceSend.Contains(zdo.m_uid);
            bool known = peer.m_zdos.TryGetValue(zdo.m_uid, out var sent) &&
                sent.Data == zdo.DataRevision && sent.Owner == zdo.OwnerRevision;
            if (forced || (!known && zdo.GetOwner() != peer.m_peer.m_uid))
                toSync.Add(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        var toSync = new List<ZDO>();
        CreateSyncList(peer, toSync);
        peer.m_forceSend.Clear();
        if (toSync.Count == 0 && peer.m_invalidSector.Count == 0)
            return false;
        var pkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (var id in peer.m_invalidSector)
            pkg.Write(id);
        peer.m_invalidSector.Clear();
        pkg.Write(toSync.Count);
        foreach (var zdo in toSync)
        {
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.OwnerRevision);
            pkg.Write(zdo.DataRevision);
            pkg.Write(zdo.GetOwner());
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdo.GetPrefab());
            var data = new ZPackage();
            zdo.Serialize(data);
            pkg.Write(data);
            peer.m_zdos[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
        }
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_peer.m_rpc == rpc);
        int invalid = pkg.ReadInt();
        for (int i = 0; i < invalid; i++)
            GetZDO(pkg.ReadZDOID())?.InvalidateSector();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var id = pkg.ReadZDOID();
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            var position = pkg.ReadVector3();
            int prefab = pkg.ReadInt();
            var data = pkg.ReadPackage();
            var zdo = GetZDO(id);
            if (zdo != null && dataRevision <= zdo.DataRevision && ownerRevision <= zdo.OwnerRevision)
                continue;
            zdo ??= CreateNewZDO(id, position, prefab);
            zdo.SetOwnerInternal(owner);
            zdo.InternalSetPosition(position);
            zdo.Deserialize(data);
            zdo.SetPrefab(prefab);
            zdo.DataRevision = dataRevision;
            zdo.OwnerRevision = ownerRevision;
            if (peer != null)
                peer.m_zdos[id] = (dataRevision, ownerRevision);
        }
    }
}

/// <summary>The scene's view of one object.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>Attaches the object (done by the scene when it makes the instance).</summary>
    public void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (zdo != null)
            ZNetScene.instance?.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null)
            ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public string GetPrefabName()
    {
        if (IsValid() && ZNetScene.instance?.GetPrefab(m_zdo.GetPrefab()) is { } prefab)
            return prefab.name;
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? n : n.Substring(0, clone);
    }
}

/// <summary>Prefabs by name hash, and the live instance of each object.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (var prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    /// <summary>The zone is loaded and every object of a known prefab in its sector has an instance.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        var zones = ZoneSystem.instance;
        if (zones == null || !zones.IsZoneLoaded(point))
            return false;
        var manager = ZDOMan.instance;
        int index = ZDOMan.SectorToIndex(ZoneSystem.GetZone(point));
        if (manager == null || index < 0 || manager.m_objectsBySector[index] == null)
            return true;
        foreach (var zdo in manager.m_objectsBySector[index])
            if (m_namedPrefabs.ContainsKey(zdo.GetPrefab()) && !m_instances.ContainsKey(zdo))
                return false;
        return true;
    }
}

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncBodyVelocity;
    private bool m_wasOwner;
}

/// <summary>Animation values set by the owner, kept by hash.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public static int GetHash(string name) => name.GetStableHashCode();

    /// <summary>
    /// The value is only recorded in a dictionary in this stub, unlike the game's component, which
    /// also applies it to the Animator and writes it to the object's data.
    /// </summary>
    public void SetFloat(int hash, float value) => m_floats[hash] = value;

    /// <summary>
    /// As with SetFloat, the value is only recorded here and reaches no Animator or object data,
    /// unlike the game.
    /// </summary>
    public void SetBool(int hash, bool value) => m_bools[hash] = value;
}
