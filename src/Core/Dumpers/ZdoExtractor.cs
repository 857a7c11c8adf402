/*
 * Writes one JSON record for every ZDO that ZDOMan holds. The output is either indented objects
 * separated by commas or one minified object per line, and the work runs as a coroutine spread
 * over frames. Extract snapshots and sorts the ZDOs, then calls Dump for each one. Dump resolves
 * prefab names through a per-run cache and data-bag key names through KeyName. KeyName reads
 * HashNames, a static map built once from ZDOVars fields and from string literals in the bodies of
 * game and plugin methods. Progress and cancellation are exchanged with DumpManager through its
 * static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorbeLia.Core.Commands;
using LorbeLia.Core.Compat;

namespace LorbeLia.Core.Dumpers;

/// <summary>
/// Dumps every ZDO held by <c>ZDOMan.m_objectsByID</c>: identity, prefab,
/// owner, revisions, transform and, optionally, its data bag.
/// <para>
/// Data keys are stored as hashes. A key whose source text is known (from
/// <c>ZDOVars</c> or from string literals in the game and plugin assemblies)
/// is printed by that name; any other key is printed as <c>"#&lt;hash&gt;"</c>.
/// </para>
/// </summary>
public class ZdoExtractor : IDataExtractor
{
    /// <summary>
    /// Stays null until the first HashNames call and is never rebuilt afterwards, so assemblies
    /// loaded later add no names.
    /// </summary>
    private static Dictionary<int, string> _hashNames;

    public string ExtractorName => "ZDO State";
    public string OutputFileName => "ZDO_Dump.json";

    public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
    {
        // Indented form: objects are separated by a comma and a newline.
        return Extract(writer, minifiedJsonl: false);
    }

    public IEnumerator ExtractDataToZip(StreamWriter writer)
    {
        // JSON Lines form: one minified object per line, with no separators.
        return Extract(writer, minifiedJsonl: true);
    }

    // -- key identity ------------------------------------------------------

    /// <summary>
    /// Hash-to-name map, built once: ZDOVars fields first, then every string
    /// literal (plus its "_u" and "_i" variants) found in game and plugin code.
    /// </summary>
    internal static Dictionary<int, string> HashNames()
    {
        // After the first build, the cached map is returned as is, even if part of that build
        // failed and was only logged.
        if (_hashNames != null) return _hashNames;

        Dictionary<int, string> map = new Dictionary<int, string>();
        int varNameCount;
        int literalCount = 0;
        try
        {
            // ZDOVars int fields hold key hashes, and the name is the field name without a leading
            // "s_" (for example "s_foo" becomes "foo"). These names are stored before any
            // literals, and neither this loop nor Add overwrites an existing hash, so ZDOVars
            // names win every collision.
            foreach (FieldInfo field in typeof(ZDOVars).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(int)) continue;
                int hash = (int)field.GetValue(null);
                string name = field.Name.StartsWith("s_") ? field.Name.Substring(2) : field.Name;
                if (!map.ContainsKey(hash)) map[hash] = name;
            }
        }
        catch (Exception e)
        {
            WeldevexLogger.Warn("[Eye.ZDO] ZDOVars reverse map failed: " + e.GetType().Name);
        }
        // Taken before the literal pass, so it counts only the names from ZDOVars.
        varNameCount = map.Count;

        try
        {
            const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // seen is shared across all methods and assemblies, so each distinct literal is hashed
            // only once and counted once in literalCount.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> literals = new List<string>();
            foreach (Assembly asm in LiteralAssemblies())
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // A partially loadable assembly still contributes the types that did load; any
                    // other failure skips the whole assembly.
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch
                {
                    continue;
                }

                foreach (Type type in types)
                {
                    MethodBase[] methods;
                    try
                    {
                        // DeclaredOnly stops inherited methods from being scanned again for each
                        // derived type. Constructors are added because their bodies can also hold
                        // literals.
                        methods = type.GetMethods(all).Cast<MethodBase>().Concat(type.GetConstructors(all)).ToArray();
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (MethodBase method in methods)
                    {
                        // The buffer is reused per method and must be cleared so that strings from
                        // the previous method are not counted again. If one method fails to parse,
                        // only that method is skipped.
                        literals.Clear();
                        try { IlFingerprint.Literals(method, literals); } catch { }
                        foreach (string literal in literals)
                        {
                            // Literals that are empty, longer than 64 characters, or already seen
                            // are ignored.
                            if (literal.Length == 0 || literal.Length > 64 || !seen.Add(literal)) continue;
                            literalCount++;
                            // Each literal proposes three keys, for example "foo", "foo_u" and
                            // "foo_i". A hash that already has a name keeps that first name.
                            Add(map, literal, literal);
                            Add(map, literal + "_u", literal + "_u");
                            Add(map, literal + "_i", literal + "_i");
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            WeldevexLogger.Warn("[Eye.ZDO] literal hash map failed: " + e.GetType().Name);
        }

        // For example, 300 ZDOVars names plus 5000 literals can map fewer than 15,300 hashes,
        // because duplicate hashes are kept only once.
        WeldevexLogger.Info($"[Eye.ZDO] key map: {varNameCount} ZDOVars names + {literalCount} string literals -> {map.Count} hashes.");
        _hashNames = map;
        return map;
    }

    private static void Add(Dictionary<int, string> map, string key, string name)
    {
        // A name is shown in the dump only when this hash equals the hash stored in the ZDO's data
        // bag.
        int hash = GameShape.StableHash(key);
        if (!map.ContainsKey(hash)) map[hash] = name;
    }

    private static IEnumerable<Assembly> LiteralAssemblies()
    {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            bool include = false;
            try
            {
                // Game assemblies are included, as are assemblies defining the type of a loaded
                // plugin instance. If this check throws, the assembly is left out.
                include = ApiExtractor.IsGameAssembly(asm)
                    || Chainloader.PluginInfos.Values.Any(p => p.Instance != null && p.Instance.GetType().Assembly == asm);
            }
            catch { }
            if (include) yield return asm;
        }
    }

    internal static string KeyName(int hash)
    {
        if (!HashNames().TryGetValue(hash, out string name))
        {
            // Unknown keys are shown by their raw hash, such as "#-12345". Invariant culture keeps
            // the minus sign and digits the same on every locale.
            return "#" + hash.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return name;
    }

        // -- numbers ---------------------------------------------------------

        private static string F(float f) => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Components go through F, which uses round-trip format and invariant culture, so values parse
    /// back exactly with a '.' decimal point. For example, (1.5, 0, -2) becomes "1.5,0,-2".
    /// </summary>
    private static string V(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);
    private static string Q(Quaternion q) => F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w);

    private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
    {
        // Without a ZDOMan nothing is written, and the coroutine ends at once.
        if (ZDOMan.instance == null) yield break;

        // Snapshot first, so the game may keep adding and removing ZDOs
        // while the dump runs across frames.
        List<ZDO> zdos = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo != null) zdos.Add(zdo);
        }
        // Sorting by UserID and then ID makes the output order independent of dictionary order, so
        // two dumps of the same world line up.
        zdos.Sort((a, b) =>
        {
            int byUser = a.m_uid.UserID.CompareTo(b.m_uid.UserID);
            return byUser != 0 ? byUser : a.m_uid.ID.CompareTo(b.m_uid.ID);
        });

        int total = zdos.Count;
        int memoryMultiplier = 1;
        if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_32GB) memoryMultiplier = 3;
        if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_64GB_Plus) memoryMultiplier = 10;
        // For example, 20 objects per frame with the 32 GB profile gives 20 * 5 * 3 = 300 ZDOs per
        // frame. A zero or negative product falls back to 50.
        int batchSize = WeldevexConfig.BurstObjectsPerFrame.Value * 5 * memoryMultiplier;
        if (batchSize <= 0) batchSize = 50;
            // A missing config entry counts as "include data".
            bool includeData =
                WeldevexConfig.ZdoIncludeData == null || WeldevexConfig.ZdoIncludeData.Value;

            bool isFirst = true;
            ZNetScene scene = ZNetScene.instance;

        // one prefab may own thousands of ZDOs; resolve each hash once.
        Dictionary<int, string> prefabNames = new Dictionary<int, string>();

        for (int i = 0; i < total; i++)
        {
            // Cancellation is checked before each ZDO. After a break, the final flush still runs,
            // progress is set to 100 and the log still reports the full snapshot count.
            if (DumpManager._cancelRequested) break;

            ZDO zdo = zdos[i];
            JObject node;
            try
            {
                node = Dump(zdo, scene, prefabNames, includeData);
            }
            catch (Exception e)
            {
                // one malformed ZDO must not abort the dump; the failure is
                // still recorded, not swallowed.
                node = new JObject();
                node["Type"] = "ZDO";
                node["UID"] = zdo.m_uid.ToString();
                node["<error>"] = e.GetType().Name;
            }

            if (minifiedJsonl)
            {
                writer.WriteLine(node.ToString(Formatting.None));
            }
            else
            {
                if (!isFirst) writer.Write(",\n");
                writer.Write(node.ToString(Formatting.Indented));
                isFirst = false;
            }

                    // The check is also true at i = 0, so the first yield comes after the first
                    // object. Progress is the fraction done before this item; for example, i = 300
                    // of 1200 gives 25.
                    if (i % batchSize == 0)
                    {
                        writer.Flush();
                        DumpManager._progress = ((float)i / Math.Max(1, total)) * 100f;
                        yield return null;
                    }
                }

        writer.Flush();
        DumpManager._progress = 100f;
        WeldevexLogger.Info($"[Eye.ZDO] {total} ZDOs written.");
    }

    /// <summary>
    /// One ZDO as a JSON object; the data bag is read through
    /// <see cref="GameShape.Data"/> and written section by section, keys sorted by name.
    /// </summary>
    private static JObject Dump(ZDO zdo, ZNetScene scene, Dictionary<int, string> prefabNames, bool includeData)
    {
        JObject node = new JObject();
        node["Type"] = "ZDO";
        node["UID"] = zdo.m_uid.ToString();

        int prefab = zdo.GetPrefab();
        // Failed lookups are cached as null too, so an unknown prefab hash is looked up only once
        // per run and is written as a null Prefab.
        if (!prefabNames.TryGetValue(prefab, out string name))
        {
            name = null;
            try
            {
                GameObject go = scene != null ? scene.GetPrefab(prefab) : null;
                if (go != null) name = go.name;
            }
            catch { /* informational */ }
            prefabNames[prefab] = name;
        }
        node["Prefab"] = name;
        node["PrefabHash"] = prefab;

        // If GetOwner throws, the Owner field is simply omitted.
        try { node["Owner"] = zdo.GetOwner(); } catch { /* informational */ }

        node["Persistent"] = zdo.Persistent;
        node["Distant"] = zdo.Distant;
        node["ObjectType"] = zdo.Type.ToString();
        node["DataRevision"] = zdo.DataRevision;
        node["OwnerRevision"] = zdo.OwnerRevision;

        node["Position"] = V(zdo.GetPosition());
        node["Rotation"] = Q(zdo.GetRotation());
            // Sector, SectorIndex and TimeCreated are each added only when GameShape returns a
            // value without throwing.
            try
            {
                string sector = GameShape.Sector(zdo);
                if (sector != null) node["Sector"] = sector;
            }
            catch { }

            try
            {
                JToken si = GameShape.SectorIndex(zdo);
                if (si != null) node["SectorIndex"] = si;
            }
            catch { }

            try
            {
                JToken tc = GameShape.TimeCreated(zdo.m_uid);
                if (tc != null) node["TimeCreated"] = tc;
            }
            catch { }

            // When data is excluded, the record ends here, after the identity, revision,
            // transform, sector and time fields.
            if (!includeData) return node;

        GameShape.ZdoData d = GameShape.Data(zdo.m_uid);
        JObject floats = new JObject();
        // Every section is ordered by resolved name with ordinal comparison, so "#"-prefixed
        // unnamed keys sort before names starting with letters or digits. Empty sections are left
        // out.
        foreach (KeyValuePair<int, float> pair in d.Floats.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            // Floats are written as round-trip strings, not JSON numbers, so no precision is lost
            // in serialization.
            floats[KeyName(pair.Key)] = F(pair.Value);
        }
        if (floats.Count > 0) node["Floats"] = floats;

        JObject ints = new JObject();
        foreach (KeyValuePair<int, int> pair in d.Ints.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            ints[KeyName(pair.Key)] = pair.Value;
        }
        if (ints.Count > 0) node["Ints"] = ints;

        JObject longs = new JObject();
        foreach (KeyValuePair<int, long> pair in d.Longs.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            longs[KeyName(pair.Key)] = pair.Value;
        }
        if (longs.Count > 0) node["Longs"] = longs;

        JObject strings = new JObject();
        foreach (KeyValuePair<int, string> pair in d.Strings.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            strings[KeyName(pair.Key)] = pair.Value;
        }
        if (strings.Count > 0) node["Strings"] = strings;

        JObject vectors = new JObject();
        foreach (KeyValuePair<int, Vector3> pair in d.Vec3s.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            vectors[KeyName(pair.Key)] = V(pair.Value);
        }
        if (vectors.Count > 0) node["Vec3s"] = vectors;

        JObject quats = new JObject();
        foreach (KeyValuePair<int, Quaternion> pair in d.Quats.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            quats[KeyName(pair.Key)] = Q(pair.Value);
        }
        if (quats.Count > 0) node["Quats"] = quats;

        // byte arrays are not decoded; only their length is recorded.
        JObject blobs = new JObject();
        foreach (KeyValuePair<int, byte[]> pair in d.ByteArrays.OrderBy(k => KeyName(k.Key), StringComparer.Ordinal))
        {
            // A null array is reported as "<0 bytes>".
            blobs[KeyName(pair.Key)] = "<" + (pair.Value != null ? pair.Value.Length : 0) + " bytes>";
        }
        if (blobs.Count > 0) node["ByteArrays"] = blobs;

        if (d.Connection != null)
        {
            try
            {
                JObject conn = new JObject();
                // The connection's fields are read by name through GameShape.Get, and the target
                // is turned into a string first. If either read throws, the whole Connection
                // section is dropped.
                conn["Type"] = GameShape.Scalar(GameShape.Get(d.Connection, "m_type"));
                conn["Target"] = GameShape.Scalar(GameShape.Get(d.Connection, "m_target")?.ToString());
                node["Connection"] = conn;
            }
            catch { /* informational */ }
        }

        return node;
    }
}
