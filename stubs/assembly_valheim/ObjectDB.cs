// Stand-in for the game's content types (assembly_valheim): the ObjectDB, items, recipes, status
// effects, pieces and piece tables, the player's skills, spawners, and a door that registers an
// RPC by name. Their public fields are what the world file fills.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();

        /// <summary>
        /// This stub lists fewer item types than the game, so values differ from the game's enum;
        /// in the game Bow comes right after OneHandedWeapon and Tool sits much further down.
        /// </summary>
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public int m_comfort;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public Skills.SkillType m_skill;
    public List<string> m_categoryLabels = new List<string>();
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public float m_maxPlaceDistance = 5f;
}

public class Skills : MonoBehaviour
{
    /// <summary>
    /// The game's SkillType has more entries with fixed numbers, such as Knives and Clubs before
    /// Axes, so these values differ from the game's.
    /// </summary>
    public enum SkillType
    {
        None,
        Swords,
        Axes,
        Bows,
        WoodCutting,
        Run,
        Jump
    }

    public List<SkillDef> m_skills = new List<SkillDef>();

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public string m_description = "";
        public float m_increseStep = 1f;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_levelMin = 1;
    public int m_levelMax = 1;
    public float m_respawnTimeMinuts = 20f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

[RequireComponent(typeof(ZNetView))]
public class Door : MonoBehaviour
{
    public string m_name = "";

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("UseDoor", RPC_UseDoor);
    }

    /// <summary>
    /// Unlike the game's door, whose UseDoor RPC also receives an opening direction and can close
    /// the door again, this stub only ever stores state 1.
    /// </summary>
    private void RPC_UseDoor(long sender)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo != null) zdo.Set("state", 1);
    }
}
