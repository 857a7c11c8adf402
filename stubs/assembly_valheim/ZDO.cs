// Stand-in for the game's world-object database (assembly_valheim): ZDO, ZDOID, ZDOMan,
// ZDOExtraData (each ZDO's typed key/values, keyed by the stable hash of the key name) and
// ZDOVars (the named keys).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long m_userID;
    public uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;

    public uint ID => m_id;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);

    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation;

    public bool Persistent { get; set; } = true;

    public bool Distant { get; set; }

    public ObjectType Type { get; set; }

    public uint DataRevision { get; set; }

    public ushort OwnerRevision { get; set; }

    public int GetPrefab() => m_prefab;

    public long GetOwner() => m_owner;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;

    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.GetSectorIndex(m_position);

    public void Set(string name, int value)
    {
        ZDOExtraData.Set(m_uid, name.GetStableHashCode(), value);
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    /// <summary>ZDOs within area sectors of the sector; distant ZDOs up to distantArea further.</summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant && d <= area + distantArea) distantSectorObjects.Add(zdo);
        }
    }
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }

    public static Dictionary<ZDOID, List<KeyValuePair<int, float>>> s_floats = new Dictionary<ZDOID, List<KeyValuePair<int, float>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, Vector3>>> s_vec3 = new Dictionary<ZDOID, List<KeyValuePair<int, Vector3>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, Quaternion>>> s_quats = new Dictionary<ZDOID, List<KeyValuePair<int, Quaternion>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, int>>> s_ints = new Dictionary<ZDOID, List<KeyValuePair<int, int>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, long>>> s_longs = new Dictionary<ZDOID, List<KeyValuePair<int, long>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, string>>> s_strings = new Dictionary<ZDOID, List<KeyValuePair<int, string>>>();
    public static Dictionary<ZDOID, List<KeyValuePair<int, byte[]>>> s_byteArrays = new Dictionary<ZDOID, List<KeyValuePair<int, byte[]>>>();
    public static Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
    public static Dictionary<ZDOID, long> s_creationTimes = new Dictionary<ZDOID, long>();

    public static void Reset()
    {
        s_floats.Clear();
        s_vec3.Clear();
        s_quats.Clear();
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_connections.Clear();
        s_creationTimes.Clear();
    }

    public static void Set(ZDOID id, int hash, float value) => Set(s_floats, id, hash, value);

    public static void Set(ZDOID id, int hash, Vector3 value) => Set(s_vec3, id, hash, value);

    public static void Set(ZDOID id, int hash, Quaternion value) => Set(s_quats, id, hash, value);

    public static void Set(ZDOID id, int hash, int value) => Set(s_ints, id, hash, value);

    public static void Set(ZDOID id, int hash, long value) => Set(s_longs, id, hash, value);

    public static void Set(ZDOID id, int hash, string value) => Set(s_strings, id, hash, value);

    public static void Set(ZDOID id, int hash, byte[] value) => Set(s_byteArrays, id, hash, value);

    private static void Set<T>(Dictionary<ZDOID, List<KeyValuePair<int, T>>> store, ZDOID id, int hash, T value)
    {
        if (!store.TryGetValue(id, out List<KeyValuePair<int, T>> list)) store[id] = list = new List<KeyValuePair<int, T>>();
        list.RemoveAll(kv => kv.Key == hash);
        list.Add(new KeyValuePair<int, T>(hash, value));
    }

    public static List<KeyValuePair<int, float>> GetFloats(ZDOID id) => Get(s_floats, id);

    public static List<KeyValuePair<int, Vector3>> GetVec3s(ZDOID id) => Get(s_vec3, id);

    public static List<KeyValuePair<int, Quaternion>> GetQuaternions(ZDOID id) => Get(s_quats, id);

    public static List<KeyValuePair<int, int>> GetInts(ZDOID id) => Get(s_ints, id);

    public static List<KeyValuePair<int, long>> GetLongs(ZDOID id) => Get(s_longs, id);

    public static List<KeyValuePair<int, string>> GetStrings(ZDOID id) => Get(s_strings, id);

    public static List<KeyValuePair<int, byte[]>> GetByteArrays(ZDOID id) => Get(s_byteArrays, id);

    private static List<KeyValuePair<int, T>> Get<T>(Dictionary<ZDOID, List<KeyValuePair<int, T>>> store, ZDOID id)
    {
        return store.TryGetValue(id, out List<KeyValuePair<int, T>> list) ? new List<KeyValuePair<int, T>>(list) : new List<KeyValuePair<int, T>>();
    }

    /// <summary>Every typed list of one ZDO and its connection in one call.</summary>
    public static void GetData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOConnection connection)
    {
        floats = GetFloats(id);
        vecs = GetVec3s(id);
        quats = GetQuaternions(id);
        ints = GetInts(id);
        longs = GetLongs(id);
        strings = GetStrings(id);
        byteArrays = GetByteArrays(id);
        connection = GetConnection(id);
    }

    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target)
    {
        s_connections[id] = new ZDOConnection { m_type = type, m_target = target };
    }

    public static ZDOConnection GetConnection(ZDOID id)
    {
        return s_connections.TryGetValue(id, out ZDOConnection c) ? c : null;
    }

    public static void SetTimeCreated(ZDOID id, long ticks)
    {
        s_creationTimes[id] = ticks;
    }

    public static long GetTimeCreated(ZDOID id)
    {
        return s_creationTimes.TryGetValue(id, out long t) ? t : 0L;
    }
}

/// <summary>The ZDO keys the game names, each the stable hash of its name.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnPoint".GetStableHashCode();
    public static readonly int s_rotation = "rotation".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}
