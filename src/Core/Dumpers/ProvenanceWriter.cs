/*
 * Builds a JSON manifest describing the game build, mod loader, loaded world, late-bound member
 * probe and dump options, and writes it next to a dump. Build fills one key per section by calling
 * a private collector, and each collector catches its own exceptions, so a failure leaves a
 * placeholder, an "<error>" marker or a missing key instead of aborting the whole manifest. Write
 * serializes whatever object it is handed into the dump root and returns the full path. No state
 * is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using LorbeLia.Core.Commands;
using LorbeLia.Core.Compat;

namespace LorbeLia.Core.Dumpers
{
    // Manifest.json: the answer key for an agent reading the dump cold. Valheim stamps every
    // assembly 0.0.0.0, so the managed-assembly MD5 list is the only trustworthy build identity.
    // Every game touch is guarded.
    internal static class ProvenanceWriter
    {
        public const string FileName = "Manifest.json";

        /// <summary>
        /// The baseline string is copied unchanged into Options.Baseline. JObject keeps insertion
        /// order, so the sections appear in the output in the order they are assigned below.
        /// </summary>
        public static JObject Build(DumpManager.DumpOptions options, string baseline)
        {
            JObject m = new JObject();
            m["Type"] = "Manifest";
            m["TheEyeVersion"] = Plugin.PluginVersion;
            // Uses the round-trip "o" format with invariant culture, so the timestamp is ISO 8601
            // with a UTC marker whatever the machine's locale.
            m["DumpTimeUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            m["Game"] = Game();
            m["ManagedAssemblies"] = ManagedAssemblies();
            m["BepInEx"] = BepInExInfo();
            m["World"] = World();
            m["Compatibility"] = Compatibility();
            m["Options"] = Options(options, baseline);
            // Fixed explanatory strings for whoever reads the manifest. They describe other dump
            // files and how to read the Compatibility section.
            m["Notes"] = new JArray
            {
                "Accessibility in API_Dump.json is the runtime assembly's. Code compiled against libs-Tools\\assembly_publicizer.dll sees every member as public.",
                "Valheim stamps every assembly 0.0.0.0; ManagedAssemblies md5 + size is the only reliable build identity.",
                "ZDO_Dump.json is world state and only diffs meaningfully against a dump of the same world.",
                "Compatibility lists the game members TheEye reads late-bound; MISSING means that field is absent from this dump, not that the game lacks the feature.",
                "ModImpact_Dump.json resolves plugin references against THIS build kind (client or server); client-only members are flagged, not counted as broken."
            };
            return m;
        }

        public static string Write(string dumpRoot, JObject manifest)
        {
            string path = Path.Combine(dumpRoot, FileName);
            // UTF8Encoding(false) writes no byte-order mark, so parsers that reject a leading BOM
            // can still read the file.
            File.WriteAllText(path, manifest.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
            return path;
        }

        private static JObject Game()
        {
            JObject j = new JObject();
            // Collapses line breaks into one line, e.g. "a\r\nb" becomes "a\nb" and then "a b". On
            // failure, the exception type is stored in angle brackets, e.g.
            // "<NullReferenceException>".
            try { j["VersionString"] = Version.GetVersionString(true).Replace("\r", "").Replace("\n", " ").Trim(); }
            catch (Exception ex) { j["VersionString"] = "<" + ex.GetType().Name + ">"; }
            // Unlike VersionString, a failure here leaves the Version key out entirely.
            try { j["Version"] = Version.CurrentVersion.ToString(); } catch { }
            j["NetworkVersion"] = NetworkVersion();
            j["UnityVersion"] = Application.unityVersion;
            j["Platform"] = Application.platform.ToString();
            // Unity reports a Null graphics device when nothing is rendering, and that is recorded
            // here as headless.
            j["Headless"] = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            try { j["GameRoot"] = BepInEx.Paths.GameRootPath; } catch { }
            try { j["ExecutablePath"] = BepInEx.Paths.ExecutablePath; } catch { }
            j["SteamBuildId"] = SteamBuildId();
            try
            {
                // IsServer and IsDedicated appear only when a network instance exists; without
                // one, both keys are absent.
                if (ZNet.instance != null)
                {
                    j["IsServer"] = ZNet.instance.IsServer();
                    j["IsDedicated"] = ZNet.instance.IsDedicated();
                }
            }
            catch { }
            // Null when localization has not been created yet.
            try { j["Language"] = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null; }
            catch { }
            return j;
        }

        // Late-bound: the first static field or property on Version or ZNet whose name
        // contains "etworkVersion".
        private static JToken NetworkVersion()
        {
            try
            {
                // Version is searched before ZNet, and fields before properties within each type,
                // so a match on Version wins. The ordinal, case-sensitive substring leaves off the
                // first letter so that both "NetworkVersion" and "m_networkVersion" match.
                foreach (Type t in new Type[] { typeof(Version), typeof(ZNet) })
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                        if (f.Name.IndexOf("etworkVersion", StringComparison.Ordinal) >= 0)
                            return JToken.FromObject(f.GetValue(null));
                    foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                        if (p.Name.IndexOf("etworkVersion", StringComparison.Ordinal) >= 0)
                            return JToken.FromObject(p.GetValue(null, null));
                }
            }
            catch { }
            // Reached when nothing matches or reflection throws; either way the manifest gets JSON
            // null.
            return JValue.CreateNull();
        }

        // Reads the buildid from a Steam appmanifest_*.acf; no Steamworks API needed.
        private static JToken SteamBuildId()
        {
            try
            {
                string root = BepInEx.Paths.GameRootPath;
                // Trailing separators are trimmed first so GetFileName returns the last folder
                // name, e.g. "D:/lib/common/Game/" gives "Game" rather than "".
                string folder = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string dir = Path.Combine(root, "steamapps");
                if (Directory.Exists(dir))
                {
                    // Takes the first manifest in enumeration order that has a buildid, without
                    // checking which app it belongs to.
                    foreach (string acf in Directory.GetFiles(dir, "appmanifest_*.acf"))
                    {
                        // Matches the quoted key/value layout, e.g. "buildid"   "1234" captures
                        // 1234, which is returned as a string rather than a number.
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                            File.ReadAllText(acf), "\"buildid\"\\s+\"(\\d+)\"");
                        if (m.Success) return m.Groups[1].Value;
                    }
                }
                // Fallback: a manifest up to three levels up whose installdir equals the game dir.
                DirectoryInfo up = new DirectoryInfo(root);
                // Walks up at most three parents and stops at the filesystem root. A manifest
                // counts only if its installdir names this game folder.
                for (int i = 0; i < 3 && up != null; i++)
                {
                    up = up.Parent;
                    if (up == null) break;
                    foreach (string acf in Directory.GetFiles(up.FullName, "appmanifest_*.acf"))
                    {
                        string text = File.ReadAllText(acf);
                        System.Text.RegularExpressions.Match inst = System.Text.RegularExpressions.Regex.Match(
                            text, "\"installdir\"\\s+\"([^\"]+)\"");
                        // The installdir is compared to the folder name without regard to case.
                        if (inst.Success && string.Equals(inst.Groups[1].Value, folder, StringComparison.OrdinalIgnoreCase))
                        {
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                                text, "\"buildid\"\\s+\"(\\d+)\"");
                            if (m.Success) return m.Groups[1].Value;
                        }
                    }
                }
            }
            catch { }
            // Null when no buildid is found or any file read throws.
            return JValue.CreateNull();
        }

        private static JArray ManagedAssemblies()
        {
            JArray a = new JArray();
            // An outer failure logs a warning and returns the entries collected before it.
            try
            {
                string managed = BepInEx.Paths.ManagedPath;
                // A missing Managed directory yields an empty array, not null.
                if (!Directory.Exists(managed)) return a;
                // One MD5 instance is reused for every file. Files are sorted by name ordinally so
                // the list order is the same on every machine.
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                    foreach (string dll in Directory.GetFiles(managed, "*.dll").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                    {
                        JObject o = new JObject();
                        o["Name"] = Path.GetFileName(dll);
                        // A per-file failure keeps the entry with its Name, plus any fields
                        // already set, and records the exception type under "<error>".
                        try
                        {
                            FileInfo fi = new FileInfo(dll);
                            o["Size"] = fi.Length;
                            o["LastWriteUtc"] = fi.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
                            // The hash is formatted "AB-CD-…", then dashes are stripped and
                            // letters lower-cased, giving 32 hex characters.
                            using (FileStream fs = File.OpenRead(dll))
                                o["MD5"] = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                        }
                        catch (Exception ex) { o["<error>"] = ex.GetType().Name; }
                        a.Add(o);
                    }
            }
            catch (Exception ex) { WeldevexLogger.Warn("[Eye.Manifest] Managed assembly hashing failed: " + ex.GetType().Name); }
            return a;
        }

        private static JObject BepInExInfo()
        {
            JObject j = new JObject();
            // The loader version is the assembly version of the assembly that defines Paths.
            try { j["Version"] = typeof(BepInEx.Paths).Assembly.GetName().Version.ToString(); } catch { }
            JArray plugins = new JArray();
            try
            {
                // Plugins are sorted by GUID ordinally. If reading metadata fails, the entry stays
                // in the list with only the fields set so far.
                foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    JObject e = new JObject();
                    e["GUID"] = kv.Key;
                    try
                    {
                        e["Name"] = kv.Value.Metadata.Name;
                        e["Version"] = kv.Value.Metadata.Version.ToString();
                        // A null Location becomes "", so File is then an empty string.
                        e["File"] = Path.GetFileName(kv.Value.Location ?? "");
                    }
                    catch { }
                    plugins.Add(e);
                }
            }
            catch { }
            j["Plugins"] = plugins;
            // Counts every entry written, including partial ones.
            j["PluginCount"] = plugins.Count;
            return j;
        }

        private static JObject World()
        {
            JObject j = new JObject();
            // An exception partway through keeps the keys already set and adds "<error>"; the
            // counts below are still attempted.
            try
            {
                World w = ZNet.World;
                j["Loaded"] = w != null;
                if (w != null)
                {
                    j["Name"] = GameShape.Scalar(GameShape.Get(w, "m_name"));
                    // m_worldName is preferred; m_fileName is used only when the first lookup
                    // returns null.
                    j["FileName"] = GameShape.Scalar(GameShape.Get(w, "m_worldName") ?? GameShape.Get(w, "m_fileName"));
                    j["SeedName"] = GameShape.Scalar(GameShape.Get(w, "m_seedName"));
                    j["Seed"] = GameShape.Scalar(GameShape.Get(w, "m_seed"));
                    j["UID"] = GameShape.Scalar(GameShape.Get(w, "m_uid"));
                    // When the member is absent, both WorldVersion keys are left out.
                    // Convert.ToInt64 accepts enums and numeric types, and anything else falls
                    // back to Scalar.
                    object wv = GameShape.Get(w, "m_worldVersion");
                    if (wv != null)
                    {
                        // Written as a number; enum values also get their name.
                        try { j["WorldVersion"] = Convert.ToInt64(wv, CultureInfo.InvariantCulture); }
                        catch { j["WorldVersion"] = GameShape.Scalar(wv); }
                        if (wv is Enum) j["WorldVersionName"] = wv.ToString();
                    }
                    j["WorldGenVersion"] = GameShape.Scalar(GameShape.Get(w, "m_worldGenVersion"));
                    object chunked = GameShape.Get(w, "m_chunkedSave");
                    // ChunkedSave and SaveNumber are written only when the member exists, unlike
                    // the keys above, which are always assigned.
                    if (chunked != null) j["ChunkedSave"] = GameShape.Scalar(chunked);
                    object saveNo = GameShape.Get(w, "m_saveNumber");
                    if (saveNo != null) j["SaveNumber"] = GameShape.Scalar(saveNo);
                    j["FileSource"] = GameShape.Scalar(GameShape.Get(w, "m_fileSource"));
                }
            }
            catch (Exception ex) { j["<error>"] = ex.GetType().Name; }
            try
            {
                // Keys are sorted ordinally so two dumps of the same world list them in the same
                // order.
                if (ZoneSystem.instance != null)
                    j["GlobalKeys"] = new JArray(ZoneSystem.instance.GetGlobalKeys().OrderBy(k => k, StringComparer.Ordinal));
            }
            catch { }
            // Counts are read from the live collections at dump time, so they reflect only what is
            // loaded then.
            try { if (ZDOMan.instance != null) j["ZdoCount"] = ZDOMan.instance.m_objectsByID.Count; } catch { }
            try { if (ZNetScene.instance != null) j["PrefabCount"] = ZNetScene.instance.m_prefabs.Count; } catch { }
            try { if (ObjectDB.instance != null) j["ItemCount"] = ObjectDB.instance.m_items.Count; } catch { }
            try { j["LocalPlayer"] = Player.m_localPlayer != null; } catch { }
            try { j["SaveFiles"] = SaveFiles(); } catch { }
            return j;
        }

        // Lists whatever in the world's save directory shares the world's base name, capped at 64.
        private static JToken SaveFiles()
        {
            World w = ZNet.World;
            if (w == null) return JValue.CreateNull();
            string dir = null;
            try
            {
                // GetDBPath is looked up late-bound. If it is absent, throws or does not return a
                // string, dir stays null and the result is null.
                MethodInfo mi = GameShape.Method(typeof(World), "GetDBPath", 0);
                object path = mi != null ? mi.Invoke(w, null) : null;
                if (path is string) dir = Path.GetDirectoryName((string)path);
            }
            catch { }
            if (dir == null || !Directory.Exists(dir)) return JValue.CreateNull();
            // Name priority is world name, then file name, then display name. A non-string value
            // yields "", which makes the result null.
            string baseName = (GameShape.Get(w, "m_worldName") ?? GameShape.Get(w, "m_fileName") ?? GameShape.Get(w, "m_name")) as string ?? "";
            if (baseName.Length == 0) return JValue.CreateNull();

            JArray a = new JArray();
            foreach (string f in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(f);
                // Prefix match ignoring case, e.g. base name "W1" keeps "W1.db", "W1.fwl" and
                // "w1.db.old".
                if (baseName.Length > 0 && !name.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)) continue;
                JObject o = new JObject();
                o["Name"] = name;
                try { o["Size"] = new FileInfo(f).Length; } catch { }
                a.Add(o);
                // The cap is checked after adding, so at most 64 file entries are listed.
                if (a.Count >= 64) break;
            }
            // A subfolder named after the world is appended after the cap, so there can be 65
            // entries. Its count and size cover top-level files only.
            string subDir = Path.Combine(dir, baseName);
            if (baseName.Length > 0 && Directory.Exists(subDir))
            {
                JObject o = new JObject();
                o["Name"] = baseName + "/";
                try { o["Files"] = Directory.GetFiles(subDir).Length; o["Size"] = Directory.GetFiles(subDir).Sum(x => new FileInfo(x).Length); } catch { }
                a.Add(o);
            }
            return a;
        }

        private static JObject Compatibility()
        {
            // Any exception from the probe becomes an object holding only "<error>" with the
            // exception type.
            try { return GameShape.Probe(); }
            catch (Exception ex) { return new JObject { ["<error>"] = ex.GetType().Name }; }
        }

        private static JObject Options(DumpManager.DumpOptions o, string baseline)
        {
            // When a config entry is null, ApiIlFingerprints defaults to true, the other config
            // booleans to false, and the filter to null.
            return new JObject
            {
                ["DumpAgentML"] = o.DumpAgentML, ["DumpAPI"] = o.DumpAPI, ["DumpPrefabs"] = o.DumpPrefabs,
                ["DumpScene"] = o.DumpScene, ["DumpZDOs"] = o.DumpZDOs, ["DumpObjectDB"] = o.DumpObjectDB,
                ["DumpValues"] = o.DumpValues, ["DumpCallGraph"] = o.DumpCallGraph, ["DumpRegistry"] = o.DumpRegistry,
                ["DumpModImpact"] = o.DumpModImpact, ["ScanPluginDirs"] = o.ScanPluginDirs,
                ["ApiIlFingerprints"] = WeldevexConfig.ApiIlFingerprints == null || WeldevexConfig.ApiIlFingerprints.Value,
                ["RunHuginnsReport"] = o.RunHuginnsReport,
                ["Baseline"] = baseline,
                ["ApiAssemblyFilter"] = WeldevexConfig.ApiAssemblyFilter != null ? WeldevexConfig.ApiAssemblyFilter.Value : null,
                ["ZdoIncludeData"] = WeldevexConfig.ZdoIncludeData != null && WeldevexConfig.ZdoIncludeData.Value,
                ["ForceGlobalActiveArea"] = WeldevexConfig.ForceGlobalActiveArea != null && WeldevexConfig.ForceGlobalActiveArea.Value,
                ["DumpLocalization"] = WeldevexConfig.DumpLocalization != null && WeldevexConfig.DumpLocalization.Value
            };
        }
    }
}
