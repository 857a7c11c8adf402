/*
 * Runs the plugin's console jobs end to end against the game's types. Each test starts its own
 * fixture in a using declaration, so the fixture is disposed when the test ends. Start can take
 * config overrides in "Section:Key = value" form. Type runs console lines in the order given, and
 * RunUntilIdle lets a running job finish. Dump returns the folder a finished dump wrote. The tests
 * then check the log, the console output, the config file and the dump files, and read the static
 * DumpManager.LastDumpRoot and WeldevexConfig values after the jobs have run.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using HarmonyLib;
using LorbeLia.Core;
using LorbeLia.Core.Commands;
using LorbeLia.Core.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LorbeLia.Tests
{
    /// <summary>The console jobs, typed at the game stand-in as a user types them.</summary>
    public class JobTests
    {
        /// <summary>
        /// The nine files a full dump writes. The manifest's Results must list exactly these, each
        /// file must hold records, and the zip's JSONL must hold as many lines as all of them
        /// together.
        /// </summary>
        private static readonly string[] DumpFiles =
        {
            "API_Dump.json", "Prefabs_Dump.json", "Scene_Dump.json", "ZDO_Dump.json", "ObjectDB_Dump.json",
            "Values_Dump.json", "Registry_Dump.json", "ModImpact_Dump.json", "CallGraph_Dump.json"
        };

        [Fact]
        public void Load_binds_the_config_probes_the_game_and_registers_commands_and_components()
        {
            using GameFixture game = GameFixture.Start();
            // Each key must start a line in "Key = value" form, which shows that Load wrote every
            // setting it binds.
            string cfg = File.ReadAllText(game.ConfigFile);
            foreach (string key in new[] { "EnableMod", "PhysicsAuthorityMode", "DumpMaxFileSizeMB", "DeepDiagnostics", "BurstObjectsPerFrame",
                "SystemMemoryProfile", "DifferThreadCount", "ApiAssemblyFilter", "ZdoIncludeData", "ForceGlobalActiveArea", "DumpLocalization",
                "HuginnBaselineDir", "HuginnMaxDeltasPerRecord", "AutoDumpOnWorldLoad", "AutoDumpDelaySeconds", "AutoDumpQuit",
                "ApiIlFingerprints", "ScanPluginDirs", "HuginnMarkdownReport" })
                Assert.Contains("\n" + key + " = ", cfg);
            // These log lines show that the probe of the game's members ran and record which
            // sector API shape it detected.
            Assert.Matches(@"All \d+ expected game members present", game.Log);
            Assert.Contains("Build shape: sector API = pre-1.0", game.Log);
            // Load registers both commands in the static Terminal table. Assert.Single then fails
            // if a second UI manager or auto-dump trigger was created.
            Assert.True(Terminal.commands.ContainsKey("dump_eye"));
            Assert.True(Terminal.commands.ContainsKey("eye_status"));
            Assert.Single(Resources.FindObjectsOfTypeAll<EyeUIManager>());
            Assert.Single(Resources.FindObjectsOfTypeAll<AutoDumpTrigger>());
        }

        [Fact]
        public void Dump_eye_writes_the_manifest_every_dump_file_and_the_agent_zip()
        {
            using GameFixture game = GameFixture.Start();
            // Runs dump_eye to completion and returns the folder it wrote.
            string dir = game.Dump();

            JObject manifest = GameFixture.Manifest(dir);
            // Both sides are sorted, so the order the manifest lists results in does not matter.
            Assert.Equal(DumpFiles.OrderBy(f => f), manifest["Results"].Select(r => (string)r["File"]).OrderBy(f => f));
            Assert.Equal("Stand-in Meadows", (string)manifest["World"]["Name"]);
            // An MD5 written in hex is 32 characters long.
            Assert.Contains(manifest["ManagedAssemblies"], a => (string)a["Name"] == "assembly_valheim.dll" && ((string)a["MD5"]).Length == 32);
            Assert.Equal("weldevex.theeye", (string)manifest["BepInEx"]["Plugins"][0]["GUID"]);
            Assert.False((bool)manifest["Cancelled"]);
            foreach (string file in DumpFiles) Assert.NotEmpty(GameFixture.Records(dir, file));

            JArray zdos = GameFixture.Records(dir, "ZDO_Dump.json");
            // The Boar shows how each typed store is written: a known key appears by name, an int
            // whose hash has no name appears with a leading "#", a byte array appears as its
            // length, and a quaternion appears in x,y,z,w order.
            Assert.Equal(6, zdos.Count);
            JObject boar = (JObject)zdos.Single(z => (string)z["Prefab"] == "Boar");
            Assert.Equal("10.5", (string)boar["Floats"]["health"]);
            Assert.Equal(2, (int)boar["Ints"]["level"]);
            Assert.Contains(((JObject)boar["Ints"]).Properties(), p => p.Name.StartsWith("#"));
            Assert.Equal("<4 bytes>", (string)boar["ByteArrays"]["items"]);
            Assert.Equal("0,0,0,1", (string)boar["Quats"]["rotation"]);
            JObject door = (JObject)zdos.Single(z => (string)z["Prefab"] == "wood_door");
            // The stored state is 0, so UseDoor's handler, which writes 1, has not run.
            Assert.Equal(0, (int)door["Ints"]["state"]);
            Assert.Equal("SyncTransform", (string)door["Connection"]["Type"]);

            // Only the ZDOs near the origin get scene objects while the active area is vanilla.
            Assert.Equal(4, GameFixture.Records(dir, "Scene_Dump.json").Count(o => ((string)o["Name"]).EndsWith("(Clone)")));
            // Distinct keeps the order in which sources first appear, so this checks the order the
            // registry is written in, not just which sources it contains.
            string[] sources = GameFixture.Records(dir, "Registry_Dump.json").Select(r => (string)r["_Source"]).Distinct().ToArray();
            Assert.Equal(new[] { "Enums", "ZDOVars", "ConsoleCommands", "SpawnLists", "CreatureSpawners", "Environments", "BiomeEnvironments",
                "RandomEvents", "PieceTables", "Pieces", "Skills", "Localization" }, sources);
            // Door.Awake's Register call for "UseDoor" must show up as an RPC registration in the
            // call graph.
            Assert.Contains(GameFixture.Records(dir, "CallGraph_Dump.json"), r => (string)r["Kind"] == "RpcRegistration" && (string)r["RpcName"] == "UseDoor");
            // Nested shared fields are flattened into dotted keys, and an object reference is
            // written as the referenced object's name.
            JObject hammer = (JObject)GameFixture.Records(dir, "Values_Dump.json").Single(r => (string)r["_Source"] == "Items" && (string)r["_Key"] == "Hammer");
            Assert.Equal("Hammer", (string)hammer["_displayName"]);
            Assert.Equal("_HammerPieceTable", (string)hammer["m_shared.m_buildPieces"]);

            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(dir, "AgentML_Complete_Dump.zip"));
            Assert.NotNull(zip.GetEntry("Manifest.json"));
            using StreamReader jsonl = new StreamReader(zip.GetEntry("AgentML_Complete_Dump.jsonl").Open());
            string[] lines = jsonl.ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            // Every record of every dump file becomes one non-empty JSONL line, so the two counts
            // must match exactly.
            Assert.Equal(DumpFiles.Sum(f => GameFixture.Records(dir, f).Count), lines.Length);
        }

        [Fact]
        public void Dump_options_drop_their_parts_and_bad_ones_are_reported()
        {
            using GameFixture game = GameFixture.Start();
            // A dump folder that cannot be made fails that dump alone.
            string dumps = Path.Combine(game.Root, "BepInEx", "config", "LorbeLia_Dumps");
            // A plain file at the dump folder's path makes creating that folder fail.
            File.WriteAllText(dumps, "");
            game.Type("dump_eye");
            Assert.Contains("dump_eye failed", game.Log);
            // Removing the file lets the next dump create its folder.
            File.Delete(dumps);
            // The first line starts a dump with these options. The second line arrives while that
            // dump runs and is refused. The unknown option and the missing baseline only print
            // messages, so the dump still goes ahead.
            game.Type("dump_eye nozdo noscene noml nodiff bogus baseline=/no/such/dir", "dump_eye");
            Assert.Contains("Unknown option 'bogus' ignored", game.Output);
            Assert.Contains("Baseline directory not found: /no/such/dir", game.Output);
            Assert.Contains("A dump is already running", game.Output);
            // Lets the first dump finish before its files are listed.
            game.RunUntilIdle();

            // nozdo, noscene, noml and nodiff each drop their own output: the ZDO and scene dumps,
            // the zip and the Huginn files. The API dump is still written.
            string[] files = Directory.GetFiles(DumpManager.LastDumpRoot).Select(Path.GetFileName).ToArray();
            Assert.DoesNotContain("ZDO_Dump.json", files);
            Assert.DoesNotContain("Scene_Dump.json", files);
            Assert.DoesNotContain("AgentML_Complete_Dump.zip", files);
            Assert.DoesNotContain(files, f => f.StartsWith("Huginn"));
            Assert.Contains("API_Dump.json", files);
        }

        [Fact]
        public void Huginns_report_diffs_against_the_last_dump_and_an_explicit_baseline()
        {
            using GameFixture game = GameFixture.Start();
            string first = game.Dump();
            GameFixture.NextSecond();
            string second = game.Dump();
            // With no baseline option, the second dump diffs against the first one, and the
            // summary names that folder as its Baseline.
            JObject summary = JObject.Parse(File.ReadAllText(Path.Combine(second, "Huginn_Summary.json")));
            Assert.Equal(first, (string)summary["Baseline"]);
            Assert.True(File.Exists(Path.Combine(second, "Huginn_Diff_Report.jsonl")));
            Assert.Equal("Huginn_Summary.json", (string)GameFixture.Manifest(second)["HuginnSummary"]);
            // Two back-to-back dumps of the same world give no changed prefab records.
            Assert.Equal(0, (int)summary["Files"]["Prefabs_Dump.json"]["Changed"]);
            // The Deer's date-like tag is text on both sides.
            Assert.Equal(0, (int)summary["Files"]["ZDO_Dump.json"]["Changed"]);

            // A baseline that had a type, a method under another name with the same body, and a console command.
            string baseline = Path.Combine(game.Root, "baseline");
            Directory.CreateDirectory(baseline);
            // The baseline starts as a copy of the first dump and is then edited in three ways.
            foreach (string f in Directory.GetFiles(first)) File.Copy(f, Path.Combine(baseline, Path.GetFileName(f)));
            JArray api = GameFixture.Records(baseline, "API_Dump.json");
            // A type that only the baseline has counts as a removed API type.
            api.Add(new JObject { ["Type"] = "API_Type", ["FullName"] = "Ghost", ["Methods"] = new JObject() });
            JObject scene = (JObject)api.Single(t => (string)t["FullName"] == "ZNetScene");
            // The method is renamed in the signature map, in the body map and inside its signature
            // text. Only the name differs, so the differ can pair it with today's GetPrefab by its
            // body and report a rename.
            Rename((JObject)scene["Methods"], "GetPrefab(System.String)", "FindPrefab(System.String)");
            Rename((JObject)scene["MethodBodies"], "GetPrefab(System.String)", "FindPrefab(System.String)");
            scene["Methods"]["FindPrefab(System.String)"] = ((string)scene["Methods"]["FindPrefab(System.String)"]).Replace(" GetPrefab(", " FindPrefab(");
            File.WriteAllText(Path.Combine(baseline, "API_Dump.json"), api.ToString());
            JArray registry = GameFixture.Records(baseline, "Registry_Dump.json");
            // spawn is not in the live command table, so it counts as a removed console command.
            registry.Add(new JObject { ["_Source"] = "ConsoleCommands", ["_Key"] = "spawn", ["Command"] = "spawn" });
            File.WriteAllText(Path.Combine(baseline, "Registry_Dump.json"), registry.ToString());

            GameFixture.NextSecond();
            // The baseline= option replaces the default of diffing against the last dump.
            string third = game.Dump("dump_eye baseline=" + baseline);
            summary = JObject.Parse(File.ReadAllText(Path.Combine(third, "Huginn_Summary.json")));
            // Each of the three edits is counted once as a breaking change and also appears in
            // both the JSONL report and the Markdown report.
            Assert.Equal(1, (int)summary["Breaking"]["ApiTypesRemoved"]);
            Assert.Equal(1, (int)summary["Breaking"]["ApiRenamed"]);
            Assert.Equal(1, (int)summary["Breaking"]["ConsoleCommandsRemoved"]);
            string[] report = File.ReadAllLines(Path.Combine(third, "Huginn_Diff_Report.jsonl"));
            Assert.Contains(report, l => l.Contains("\"Change\":\"REMOVED\",\"Key\":\"Ghost\""));
            // A rename is listed under the baseline's member name, with the current name in New.
            Assert.Contains(report, l => l.Contains("\"Member\":\"FindPrefab(System.String)\",\"Change\":\"Renamed\",\"New\":\"GetPrefab(System.String)\""));
            string md = File.ReadAllText(Path.Combine(third, "Huginn_Report.md"));
            Assert.Contains("- `Ghost`", md);
            Assert.Contains("FindPrefab(System.String) -> GetPrefab(System.String)", md);
            Assert.Contains("- `spawn`", md);
        }

        /// <summary>
        /// Moves the value stored under from to the key to. Removing and then assigning places the
        /// key last in the object.
        /// </summary>
        private static void Rename(JObject o, string from, string to)
        {
            JToken value = o[from];
            o.Remove(from);
            o[to] = value;
        }

        [Fact]
        public void Eye_status_reports_no_dump_a_running_dump_and_the_last_dump()
        {
            using GameFixture game = GameFixture.Start();
            // Before any dump in the session, the status reports idle with no last dump.
            game.Type("eye_status");
            Assert.Contains("[Eye] Idle. No dump this session.", game.Output);
            // eye_status is typed straight after dump_eye, so the job is still running. The status
            // shows a stage with its percentage and an overall percentage to one decimal place.
            game.Type("dump_eye", "eye_status");
            Assert.Matches(@"\[Eye\] Running: Standard: .+ \(\d+%\), overall \d+\.\d%", game.Output);
            game.RunUntilIdle();
            game.Type("eye_status");
            // Once the job is idle, the status names the folder DumpManager recorded as the last
            // dump.
            Assert.Contains("[Eye] Idle. Last dump: " + DumpManager.LastDumpRoot, game.Output);
        }

        [Fact]
        public void Config_edits_are_read_back_out_of_range_values_reset_and_noloc_drops_localization()
        {
            using GameFixture game = GameFixture.Start(false, "Storage:DumpMaxFileSizeMB = 20000", "Hardware:DifferThreadCount = 0",
                "Huginn:HuginnMaxDeltasPerRecord = 0", "Performance:BurstObjectsPerFrame = 7");
            Assert.Equal(7, WeldevexConfig.BurstObjectsPerFrame.Value);
            // The out-of-range values come back as 1024, 1 and 1, and the corrected values are
            // also written back to the config file.
            Assert.Equal(1024, WeldevexConfig.DumpMaxFileSizeMB.Value);
            Assert.Equal(1, WeldevexConfig.DifferThreadCount.Value);
            Assert.Equal(1, WeldevexConfig.HuginnMaxDeltasPerRecord.Value);
            string cfg = File.ReadAllText(game.ConfigFile);
            Assert.Contains("DumpMaxFileSizeMB = 1024", cfg);
            Assert.Contains("DifferThreadCount = 1", cfg);

            // noloc leaves the localization records out of the registry and also saves
            // DumpLocalization = false to the config.
            string dir = game.Dump("dump_eye noloc nodiff");
            Assert.False(WeldevexConfig.DumpLocalization.Value);
            Assert.DoesNotContain(GameFixture.Records(dir, "Registry_Dump.json"), r => (string)r["_Source"] == "Localization");
            Assert.Contains("DumpLocalization = false", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void Quitting_destroys_the_plugin_and_removes_its_patches()
        {
            using GameFixture game = GameFixture.Start(false, "ZDO:ForceGlobalActiveArea = true");
            Harmony harmony = new Harmony("weldevex.theeye");
            Assert.NotEmpty(harmony.GetPatchedMethods());
            // Typing quit only records the request. game.Quit then performs the teardown that
            // destroys the plugin, after which no patches remain under its ID.
            game.Type("quit");
            Assert.True(Engine.QuitRequested);
            game.Quit();
            Assert.Contains("[Eye] Harmony patches unpatched on destroy.", game.Log);
            Assert.Empty(harmony.GetPatchedMethods());
        }
    }
}
