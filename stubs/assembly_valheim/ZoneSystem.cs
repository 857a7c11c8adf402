// Stand-in for the game's world systems (assembly_valheim): zones, vegetation and locations,
// environments and biomes, random events, localization. Zones are 64 m squares.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// This stub has fewer flags than the game, which also defines Ash Lands, Deep North and
    /// Mistlands biomes.
    /// </summary>
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        Ocean = 256
    }
}

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex
    {
        public int Sector;
    }

    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, bool> m_zones = new Dictionary<Vector2i, bool>();
    public List<string> m_globalKeys = new List<string>();
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;

    public bool LocationsGenerated { get; set; }

    private void Awake()
    {
        instance = this;
    }

    public List<string> GetGlobalKeys()
    {
        return new List<string>(m_globalKeys);
    }

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public static SectorIndex GetSectorIndex(Vector3 point)
    {
        return new SectorIndex { Sector = SectorToIndex(GetZone(point)) };
    }

    /// <summary>Row-major index of a sector in a 256 x 256 world centred on the origin.</summary>
    public static int SectorToIndex(Vector2i sector)
    {
        return (sector.y + 128) * 256 + sector.x + 128;
    }
}

[Serializable]
public class ZoneVegetation
{
    public string m_name = "";
    public GameObject m_prefab;
    public bool m_enable = true;
    public float m_min;
    public float m_max = 1f;
    public Heightmap.Biome m_biome;
}

[Serializable]
public class ZoneLocation
{
    public string m_prefabName = "";
    public bool m_enable = true;
    public Heightmap.Biome m_biome;
    public int m_quantity = 1;
    public bool m_unique;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private void Awake()
    {
        instance = this;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public float m_windMin;
    public float m_windMax = 1f;
    public Color m_ambColorDay;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public string m_musicDay = "";
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake()
    {
        instance = this;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public Heightmap.Biome m_biome;
    public string m_startMessage = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public class Localization
{
    public static Localization instance;

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string m_language = "English";

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    /// <summary>Replaces each $token with its translation; an unknown token stays as it is.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, "\\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
    }
}
