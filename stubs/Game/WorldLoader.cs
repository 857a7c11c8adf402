// Stand-in for the game's world loading: reads the world file (JSON; see README "The world file")
// into prefab assets, ScriptableObject assets, the game's singletons, the World and its ZDOs.
// Component and asset fields are filled by name; a string where a Unity object is expected
// names a prefab or asset.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Game
{
    public static class WorldLoader
    {
        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, ScriptableObject> s_assets = new Dictionary<string, ScriptableObject>();

        private static readonly JsonSerializer s_json = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new ReferenceConverter() }
        });

        public static void Load(string path, bool dedicated)
        {
            // Strings stay as written, dates included.
            JObject file = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            s_prefabs.Clear();
            s_assets.Clear();
            List<(UnityEngine.Object, JObject)> fill = new List<(UnityEngine.Object, JObject)>();
            foreach (JObject prefab in Items(file["prefabs"])) CreatePrefab(prefab, null, fill);
            foreach (JObject asset in Items(file["assets"]))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(GameType((string)asset["type"]));
                so.name = (string)asset["name"];
                s_assets[so.name] = so;
                fill.Add((so, asset["fields"] as JObject));
            }
            // Fields are filled once every prefab and asset exists, so references resolve.
            foreach ((UnityEngine.Object target, JObject fields) in fill) Populate(fields, target);

            foreach (JProperty singleton in ((JObject)file["singletons"] ?? new JObject()).Properties())
            {
                GameObject go = new GameObject("_" + singleton.Name);
                Populate(singleton.Value as JObject, go.AddComponent(GameType(singleton.Name)));
            }
            Localization.instance = new Localization();
            Populate(file["localization"] as JObject, Localization.instance);

            World world = new World();
            Populate(file["world"] as JObject, world);
            world.m_fileName = Path.GetFileNameWithoutExtension(path);
            world.m_dbPath = Path.GetFullPath(path);
            ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
            net.m_world = world;
            net.m_isDedicated = dedicated;
            new GameObject("_Console").AddComponent<global::Console>();

            new ZDOMan();
            ZDOExtraData.Reset();
            foreach (JObject z in Items(file["zdos"])) AddZdo(z, world.m_uid);
            if (ZoneSystem.instance != null) ZoneSystem.instance.LocationsGenerated = true;
        }

        private static IEnumerable<JObject> Items(JToken list)
        {
            return list is JArray a ? a.Children<JObject>() : new JObject[0];
        }

        private static Type GameType(string name)
        {
            return typeof(ZNetScene).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name)
                ?? throw new InvalidDataException("Unknown type in world file: " + name);
        }

        private static void CreatePrefab(JObject spec, Transform parent, List<(UnityEngine.Object, JObject)> fill)
        {
            GameObject go = Engine.NewAsset((string)spec["name"]);
            go.transform.SetParent(parent);
            if (parent == null) s_prefabs[go.name] = go;
            foreach (JProperty component in ((JObject)spec["components"] ?? new JObject()).Properties())
                fill.Add((go.AddComponent(GameType(component.Name)), component.Value as JObject));
            foreach (JObject child in Items(spec["children"])) CreatePrefab(child, go.transform, fill);
        }

        private static void Populate(JObject fields, object target)
        {
            if (fields != null) s_json.Populate(fields.CreateReader(), target);
        }

        private static void AddZdo(JObject z, long user)
        {
            ZDOID id = new ZDOID((long?)z["user"] ?? user, (uint)z["id"]);
            ZDO zdo = new ZDO
            {
                m_uid = id,
                m_prefab = ((string)z["prefab"]).GetStableHashCode(),
                m_owner = (long?)z["owner"] ?? 0L,
                m_position = z["position"]?.ToObject<Vector3>() ?? new Vector3(),
                m_rotation = z["rotation"]?.ToObject<Quaternion>() ?? new Quaternion { w = 1f },
                Persistent = (bool?)z["persistent"] ?? true,
                Distant = (bool?)z["distant"] ?? false,
                Type = z["type"]?.ToObject<ZDO.ObjectType>() ?? ZDO.ObjectType.Default,
                DataRevision = 1,
                OwnerRevision = 1
            };
            ZDOMan.instance.m_objectsByID[id] = zdo;
            ZDOExtraData.SetTimeCreated(id, (long?)z["created"] ?? 0L);
            foreach (JProperty p in Data(z, "floats")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), (float)p.Value);
            foreach (JProperty p in Data(z, "ints")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), (int)p.Value);
            foreach (JProperty p in Data(z, "longs")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), (long)p.Value);
            foreach (JProperty p in Data(z, "strings")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), (string)p.Value);
            foreach (JProperty p in Data(z, "vec3")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), p.Value.ToObject<Vector3>());
            foreach (JProperty p in Data(z, "quats")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), p.Value.ToObject<Quaternion>());
            foreach (JProperty p in Data(z, "bytes")) ZDOExtraData.Set(id, p.Name.GetStableHashCode(), Convert.FromBase64String((string)p.Value));
            if (z["connection"] is JObject c)
                ZDOExtraData.SetConnection(id, c["type"].ToObject<ZDOExtraData.ConnectionType>(), new ZDOID(id.UserID, (uint)c["target"]));
        }

        private static IEnumerable<JProperty> Data(JObject z, string section)
        {
            return z[section] is JObject o ? o.Properties() : new JProperty[0];
        }

        /// <summary>A Unity object field holds the name of a prefab (its component, for a
        /// component field) or of an asset.</summary>
        private sealed class ReferenceConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType)
            {
                return typeof(UnityEngine.Object).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                string name = reader.Value as string;
                if (name == null) return null;
                if (s_prefabs.TryGetValue(name, out GameObject go))
                    return objectType == typeof(GameObject) ? go : go.GetComponent(objectType);
                return s_assets.TryGetValue(name, out ScriptableObject so) ? so : throw new InvalidDataException("Unknown prefab or asset in world file: " + name);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
