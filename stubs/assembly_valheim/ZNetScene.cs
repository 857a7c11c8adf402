// Stand-in for the game's networked-object layer (assembly_valheim): ZNetScene, ZNetView, ZNet,
// World, Vector2i and the game's stable string hash. Game types sit in the global namespace with
// public fields. Each frame ZNetScene creates a scene object for every ZDO whose zone
// InActiveArea says is near the local player (or the origin).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's stable 32-bit string hash: two interleaved shift-add-xor accumulators,
    /// stopping at a NUL.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(x, y);

    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, GameObject> m_instances = new Dictionary<ZDO, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        Vector3 refPoint = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : new Vector3();
        Vector2i refZone = ZoneSystem.GetZone(refPoint);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (m_instances.TryGetValue(zdo, out GameObject existing))
            {
                if (OutsideActiveArea(zdo.GetPosition(), refPoint))
                {
                    Destroy(existing);
                    m_instances.Remove(zdo);
                }
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || !InActiveArea(zdo.GetSector(), refZone)) continue;
            GameObject go = Instantiate(prefab);
            go.transform.position = zdo.GetPosition();
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null) view.m_zdo = zdo;
            m_instances[zdo] = go;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool OutsideActiveArea(Vector3 point, Vector3 refPoint)
    {
        return !InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private readonly Dictionary<int, Action<long>> m_functions = new Dictionary<int, Action<long>>();

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    /// <summary>The prefab's name: a scene copy's name without its "(Clone)".</summary>
    public string GetPrefabName()
    {
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? n.Substring(0, clone) : n;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }
}

public class ZRoutedRpc
{
}

public class ZRpc
{
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public World m_world;

    public bool m_isDedicated;

    public static World World => instance != null ? instance.m_world : null;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>This process hosts its world.</summary>
    public bool IsServer()
    {
        // This stub always answers true, while the game's ZNet answers from whether the instance
        // was started as the server.
        return true;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }
}

public class World
{
    public string m_name = "";
    public string m_fileName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public int m_worldVersion;
    public bool m_chunkedSave;
    public string m_dbPath = "";

    public string GetDBPath()
    {
        return m_dbPath;
    }
}

public static class Version
{
    public static readonly string CurrentVersion = "0.1.0";

    public static uint m_networkVersion = 1;

    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return CurrentVersion + (includeMercurialHash ? " (stand-in)" : "");
    }
}
