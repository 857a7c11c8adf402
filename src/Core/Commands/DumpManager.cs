/*
 * Runs at most one dump at a time as a Unity coroutine that writes game data into a folder,
 * keeping phase and progress in static fields that callers poll. Start refuses while a dump runs,
 * creates the folder, resets the shared state and hands DumpRoutine to CoroutineRunner.
 * DumpRoutine first writes a provenance manifest. It then runs each enabled extractor into its own
 * JSON array file, then runs the same extractors again into one JSONL entry inside a zip, and
 * optionally runs the Huginn's Report diff. Extractors check the cancel flag between items and
 * write the per-extractor progress. A finally block rewrites the manifest with per-file results
 * and clears the running flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorbeLia.Core.Commands;
using LorbeLia.Core.Dumpers;


namespace LorbeLia.Core.Commands
{
    public static class DumpManager
    {
        /// <summary>
        /// True from Start until DumpRoutine's finally block. It is the only gate against two
        /// overlapping dumps.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// Set by Cancel and cleared only by Start. Both passes and the extractors check it between
        /// items, so work stops at the next item boundary rather than mid-write.
        /// </summary>
        internal static bool _cancelRequested = false;
        /// <summary>
        /// Percentage from 0 to 100 for the current extractor alone. It is reset to 0 before each
        /// extractor and written by that extractor as it advances.
        /// </summary>
        internal static float _progress = 0f;
        /// <summary>
        /// Spans both passes; its formula and a worked example are in DumpRoutine.
        /// </summary>
        private static float _overallProgress = 0f;
        internal static string _currentPhase = "";

        public static bool IsRunning => _isRunning;
        public static float ProgressPercentage => _progress;
        public static float OverallProgress => _overallProgress;
        public static string CurrentPhase => _currentPhase;
        /// <summary>
        /// Keeps its value after the dump ends, so it names the folder of the most recently started
        /// dump.
        /// </summary>
        public static string LastDumpRoot { get; private set; }

        // Explicit UTF-8 without BOM for file writers. StreamWriter's implicit default would
        // write a leading EF BB BF byte order mark.
        internal static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// A default DumpOptions has every flag off and both strings null. Everything turns every
        /// flag on and leaves both strings null.
        /// </summary>
        public struct DumpOptions
        {
            public bool DumpAgentML;
            public bool DumpAPI;
            public bool DumpPrefabs;
            public bool DumpScene;
            public bool DumpZDOs;
            public bool DumpObjectDB;
            public bool DumpValues;
            public bool DumpCallGraph;
            public bool DumpRegistry;
            public bool DumpModImpact;
            /// <summary>
            /// Plugin directories handed to the mod-impact extractor. <c>null</c> = its default.
            /// </summary>
            public string ScanPluginDirs;
            public bool RunHuginnsReport;
            public bool HuginnsReportMLFormat;
            public string BaselineDir;

            public static DumpOptions Everything() => new DumpOptions
            {
                DumpAgentML = true, DumpAPI = true, DumpPrefabs = true, DumpScene = true,
                DumpZDOs = true, DumpObjectDB = true, DumpValues = true, DumpCallGraph = true,
                DumpRegistry = true, DumpModImpact = true, RunHuginnsReport = true,
                HuginnsReportMLFormat = true, BaselineDir = null, ScanPluginDirs = null
            };
        }

        public static string DefaultDumpRoot()
        {
            // Local time to the second, so two dumps started within the same second resolve to the
            // same folder. The year-first format makes folder names sort in time order.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            return Path.Combine(BepInEx.Paths.ConfigPath, "LorbeLia_Dumps", stamp);
        }

        public static void Start(string dumpRoot, DumpOptions options)
        {
            if (_isRunning)
            {
                // Silent no-op: an accidental double-execute shouldn't surface as an operator alarm.
                return;
            }

            // Created before any state is set, so a folder that cannot be made leaves no dump
            // marked as running.
            Directory.CreateDirectory(dumpRoot);

            _isRunning = true;
            _cancelRequested = false;
            _progress = 0;
            _overallProgress = 0;
            _currentPhase = "Initializing";
            LastDumpRoot = dumpRoot;

            // Runs on the shared coroutine holder (see CoroutineRunner).
            CoroutineRunner.Run(DumpRoutine(dumpRoot, options));
        }

        public static void Cancel()
        {
            // Only raises the flag; the running routine acts on it at its next check. The flag
            // stays set until the next Start.
            _cancelRequested = true;
        }

        // ---------------------------------------------------------------------
        // The master extractor routine (streams into writers to keep memory low)
        // ---------------------------------------------------------------------
        private static IEnumerator DumpRoutine(string dumpRoot, DumpOptions options)
        {
            // The result list is built before the ML zip so the zip's embedded Manifest.json carries
            // the manifest. TotalSeconds/Cancelled are stamped and the folder Manifest.json rewritten
            // with the result list in the finally block.
            JObject manifest = null;
            // Holds one entry per extractor run in the standard pass; the ML pass adds none.
            JArray results = new JArray();
            var clock = Stopwatch.StartNew();
            try
            {
                WeldevexLogger.Info("[Eye.Deep] Streaming Dump started in " + dumpRoot);

                // --- Write the version-gate manifest FIRST, before any game data. ---
                // Resolving the baseline up front lets the manifest record it; the comparison itself
                // still runs at the end.
                _currentPhase = "Manifest";
                // Stays null when the report is off or resolving throws, and the dump continues
                // either way.
                string baselineDir = null;
                try
                {
                    if (options.RunHuginnsReport)
                        baselineDir = HuginnsReport.ResolveBaseline(dumpRoot, options);
                }
                catch { /* non-fatal */ }

                try
                {
                    // If Build or Write throws, manifest may stay null. In that case the zip gets
                    // no Manifest.json and the finally block skips the rewrite.
                    manifest = ProvenanceWriter.Build(options, baselineDir);
                    ProvenanceWriter.Write(dumpRoot, manifest);
                    WeldevexLogger.Info($"[Eye.Deep] Wrote {ProvenanceWriter.FileName} ({manifest["Game"]?["VersionString"]}, build {manifest["Game"]?["SteamBuildId"]})");
                }
                catch (Exception ex)
                {
                    WeldevexLogger.Error($"[Eye.Deep] Manifest failed: {ex}");
                }
                // Waits one frame after the manifest before extraction starts.
                yield return null;

                // Megabytes to bytes, e.g. 512 gives 536,870,912; 2048 MB and more give the
                // largest int. A result of zero or less falls back to 1 GB.
                int maxBytes = (int)Math.Min(WeldevexConfig.DumpMaxFileSizeMB.Value * 1024L * 1024L, int.MaxValue);
                if (maxBytes <= 0) maxBytes = 1024 * 1024 * 1024; // 1GB default

                // The order of this list fixes the order of the standard files and the order of
                // records in the ML JSONL.
                var activeExtractors = new System.Collections.Generic.List<IDataExtractor>();
                if (options.DumpAPI) activeExtractors.Add(new ApiExtractor());
                if (options.DumpPrefabs) activeExtractors.Add(new PrefabExtractor());
                if (options.DumpScene) activeExtractors.Add(new SceneExtractor());
                if (options.DumpZDOs) activeExtractors.Add(new ZdoExtractor());
                if (options.DumpObjectDB) activeExtractors.Add(new ObjectDbExtractor());
                if (options.DumpValues) activeExtractors.Add(new ValueExtractor());
                if (options.DumpRegistry) activeExtractors.Add(new RegistryExtractor());
                if (options.DumpModImpact) activeExtractors.Add(new ModImpactExtractor(options.ScanPluginDirs));
                if (options.DumpCallGraph) activeExtractors.Add(new CallGraphExtractor());

                int passes = (options.DumpAgentML ? 1 : 0) + 1; // Standard pass + ML pass
                int passIndex = 0;

                // --- [THE STANDARD MULTI-FILE JSON PASS] ---
                for (int i = 0; i < activeExtractors.Count; i++)
                {
                    if (_cancelRequested) break;
                    var extractor = activeExtractors[i];
                    _currentPhase = "Standard: " + extractor.ExtractorName;
                    // Reset so the overall-progress formula starts this extractor's share at its
                    // beginning.
                    _progress = 0;

                    var sw = Stopwatch.StartNew();
                    string error = null;
                    string outPath = Path.Combine(dumpRoot, extractor.OutputFileName);

                    // Opening with append false overwrites an older file of the same name. Because
                    // "[\n" is written before the extractor starts, an extractor that fails to
                    // start still leaves a valid empty array.
                    using (var writer = new StreamWriter(outPath, false, Utf8NoBom))
                    {
                        writer.Write("[\n");

                        // Manual guard: an iterator can't `yield return` inside a try/catch, so the
                        // extractor's routine is stepped by hand and each MoveNext is guarded on its own.
                        IEnumerator extRoutine = null;
                        try
                        {
                            extRoutine = extractor.ExtractData(writer, maxBytes);
                        }
                        catch (Exception ex)
                        {
                            error = ex.GetType().Name;
                            WeldevexLogger.Error($"[Eye.Deep] {extractor.ExtractorName} failed to start: {ex}");
                        }
                        while (extRoutine != null)
                        {
                            bool hasNext;
                            try
                            {
                                hasNext = extRoutine.MoveNext();
                            }
                            catch (Exception ex)
                            {
                                error = ex.GetType().Name;
                                WeldevexLogger.Error($"[Eye.Deep] {extractor.ExtractorName} aborted: {ex}");
                                break;
                            }
                            if (!hasNext) break;
                            // The standard pass fills the first 1/passes of the range and each
                            // extractor gets an equal slice. Take two passes, four extractors, i =
                            // 1 and _progress = 50: (0 + (100 + 50) / 4) / 2 = 18.75. The same
                            // point in the ML pass, with passIndex 1, gives (100 + 37.5) / 2 =
                            // 68.75.
                            _overallProgress = ((passIndex * 100f) + ((i * 100f + _progress) / activeExtractors.Count)) / passes;
                            // The extractor's own yield value is passed through, so it decides the
                            // wait. The extractors shown yield null, which waits one frame.
                            yield return extRoutine.Current;
                        }

                        // Runs after a normal end, an abort or a cancel alike, so the file stays a
                        // closed array holding whatever elements were written.
                        writer.Write("\n]"); // Close the JSON array safely
                        extRoutine = null;   // drop the state machine
                    }

                    sw.Stop();
                    var entry = new JObject();
                    entry["File"] = extractor.OutputFileName;
                    entry["Extractor"] = extractor.ExtractorName;
                    // Read after the writer is disposed, so the size counts flushed data. If the
                    // lookup throws, Bytes is left out of the entry.
                    try { entry["Bytes"] = new FileInfo(outPath).Length; } catch { }
                    entry["Seconds"] = Math.Round(sw.Elapsed.TotalSeconds, 2);
                    if (error != null) entry["Error"] = error;
                    // Marks the extractor that was running when the cancel arrived. Extractors
                    // after it never run and get no entry.
                    if (_cancelRequested) entry["Cancelled"] = true;
                    results.Add(entry);
                    WeldevexLogger.Info($"[Eye.Deep] Wrote {extractor.OutputFileName} in {sw.Elapsed.TotalSeconds:F1}s");
                }
                // From here passIndex is 1, so when both passes run the ML pass fills the upper
                // half of overall progress.
                passIndex++;

                // --- [THE AGENT ML DUMP PASS - ZIP COMPRESSED] ---
                if (options.DumpAgentML && !_cancelRequested)
                {
                    _currentPhase = "Building AI Agent ML Dump (.zip)";
                    // A fixed name, so a second dump into the same folder replaces the zip through
                    // FileMode.Create.
                    string zipPath = Path.Combine(dumpRoot, "AgentML_Complete_Dump.zip");

                    // Stream data directly into a compressed ZIP archive, no MemoryStream needed
                    using (var fs = new FileStream(zipPath, FileMode.Create))
                    using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // Embed the provenance manifest so a zipped dump still carries its version gate.
                        if (manifest != null)
                        {
                            // A ZipArchive in Create mode lets only one entry be written at a
                            // time. The manifest writer is therefore disposed before the JSONL
                            // entry is opened.
                            using (var mw = new StreamWriter(archive.CreateEntry("Manifest.json", CompressionLevel.Optimal).Open(), Utf8NoBom))
                                mw.Write(manifest.ToString(Formatting.None));
                        }

                        // All extractors share this one entry, so their records follow one another
                        // in list order with no separator between extractors.
                        var entry = archive.CreateEntry("AgentML_Complete_Dump.jsonl", CompressionLevel.Optimal);
                        using (var writer = new StreamWriter(entry.Open(), Utf8NoBom))
                        {
                            for (int i = 0; i < activeExtractors.Count; i++)
                            {
                                if (_cancelRequested) break;
                                var extractor = activeExtractors[i];
                                _currentPhase = "ML: " + extractor.ExtractorName;
                                _progress = 0;

                                // Same manual guard as the standard pass.
                                IEnumerator extRoutine = null;
                                try
                                {
                                    // Failures in this pass are only logged; nothing is added to
                                    // results for them.
                                    extRoutine = extractor.ExtractDataToZip(writer);
                                }
                                catch (Exception ex)
                                {
                                    WeldevexLogger.Error($"[Eye.Deep] {extractor.ExtractorName} (ML) failed to start: {ex}");
                                }
                                while (extRoutine != null)
                                {
                                    bool hasNext;
                                    try
                                    {
                                        hasNext = extRoutine.MoveNext();
                                    }
                                    catch (Exception ex)
                                    {
                                        WeldevexLogger.Error($"[Eye.Deep] {extractor.ExtractorName} (ML) aborted: {ex}");
                                        break;
                                    }
                                    if (!hasNext) break;
                                    _overallProgress = ((passIndex * 100f) + ((i * 100f + _progress) / activeExtractors.Count)) / passes;
                                    yield return extRoutine.Current;
                                }
                                extRoutine = null; // drop the state machine before the next extractor starts
                            }
                        }
                    }
                }

                // --- [HUGINN'S REPORT: ANALYZE + RENDER] ---
                if (options.RunHuginnsReport && !_cancelRequested)
                {
                    _currentPhase = "Huginn's Report (Diffing)";
                    _progress = 0;
                    // Fixed at 99 while the diff runs, since the diff reports no progress into
                    // this field.
                    _overallProgress = 99;

                    // The routine waits on whatever RunDiff returns before marking the dump
                    // complete.
                    yield return HuginnsReport.RunDiff(dumpRoot, options);
                }

                _progress = 100;
                _overallProgress = 100;
                // The phase reads "Cancelled" when Cancel was called at any point, even after the
                // last extractor finished.
                _currentPhase = _cancelRequested ? "Cancelled" : "Complete";
                WeldevexLogger.Info(_cancelRequested
                    ? "[Eye.Deep] Dump cancelled."
                    : $"[Eye.Deep] Dump completed successfully in {clock.Elapsed.TotalSeconds:F0}s. Output: {dumpRoot}");
            }
            finally
            {
                try
                {
                    // Finalize and rewrite the manifest: full result list, timing, and the summary
                    // file name when the diff wrote one into this dump folder.
                    if (manifest != null)
                    {
                        // Results, timing and the cancel state are added only here. The manifest
                        // written before extraction has none of them.
                        manifest["Results"] = results;
                        manifest["TotalSeconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1);
                        manifest["Cancelled"] = _cancelRequested;
                        // The summary is named only when it exists and its folder path string
                        // equals dumpRoot exactly. A summary written somewhere else is left out.
                        if (HuginnsReport.LastSummaryPath != null && File.Exists(HuginnsReport.LastSummaryPath)
                            && Path.GetDirectoryName(HuginnsReport.LastSummaryPath) == dumpRoot)
                            manifest["HuginnSummary"] = Path.GetFileName(HuginnsReport.LastSummaryPath);
                        ProvenanceWriter.Write(dumpRoot, manifest);
                    }
                }
                catch (Exception ex) { WeldevexLogger.Warn("[Eye.Deep] Manifest finalize failed: " + ex.GetType().Name); }
                // Cleared last, so a new Start cannot begin until the manifest rewrite has been
                // tried. The finally block also runs when an unguarded step, such as opening an
                // output file, throws.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Builds {"Type":"GameObject","Name":...,"Components":[...]}. Each component gives only
        /// its full type name, plus PrefabHash for ZNetView.
        /// </summary>
        private static JObject DumpGameObjectData(GameObject go)
        {
            var data = new JObject();
            data["Type"] = "GameObject";
            data["Name"] = go.name;

            var comps = go.GetComponents<Component>();
            var compList = new JArray();
            foreach (var comp in comps)
            {
                // GetComponents can return null entries, and these are skipped instead of being
                // written as empty objects.
                if (comp == null) continue;
                var c = new JObject();
                c["ComponentType"] = comp.GetType().FullName;

                if (comp is ZNetView)
                {
                    var z = (ZNetView)comp;
                    // The game's stable hash of the prefab name, the same PrefabHash a ZDO carries.
                    c["PrefabHash"] = LorbeLia.Core.Compat.GameShape.StableHash(z.GetPrefabName());
                }
                compList.Add(c);
            }
            data["Components"] = compList;

            return data;
        }

        // ---------------------------------------------------------------------
        // DATA EXTRACTORS
        // ---------------------------------------------------------------------

        /// <summary>
        /// Plain C# (non-MonoBehaviour) iterator class that streams every registered prefab into the
        /// shared writer, yielding every batch.
        /// </summary>
        private class PrefabExtractor : IDataExtractor
        {
            public string ExtractorName => "Prefabs";
            public string OutputFileName => "Prefabs_Dump.json";

            public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
            {
                return Extract(writer, minifiedJsonl: false);
            }

            public IEnumerator ExtractDataToZip(StreamWriter writer)
            {
                return Extract(writer, minifiedJsonl: true);
            }

            private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
            {
                // With no ZNetScene nothing is written, so the standard file is an empty array.
                if (ZNetScene.instance == null) yield break;

                // Sorting by name with ordinal comparison gives the same record order on every run
                // over the same prefab list.
                var prefabs = ZNetScene.instance.m_prefabs
                    .Where(p => p != null)
                    .OrderBy(p => p.name, StringComparer.Ordinal)
                    .ToList();

                int total = prefabs.Count;
                int batchMultiplier = 1;
                if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_32GB) batchMultiplier = 3;
                if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_64GB_Plus) batchMultiplier = 10;

                // The setting is scaled by the memory profile. For example, 50 objects per frame
                // on Rig_32GB gives 150, and on Rig_64GB_Plus gives 500.
                int batchSize = WeldevexConfig.BurstObjectsPerFrame.Value * batchMultiplier;
                // The fallback also keeps the modulo below from dividing by zero.
                if (batchSize <= 0) batchSize = 10; // safety default so we don't stall on some edge case

                bool isFirst = true;

                for (int i = 0; i < total; i++)
                {
                    if (DumpManager._cancelRequested) break;
                    var go = prefabs[i];
                    var data = DumpManager.DumpGameObjectData(go);

                    // The JSONL form is one compact object per line. The standard form puts ",\n"
                    // between indented objects so they fit the array brackets DumpRoutine writes
                    // around them.
                    if (minifiedJsonl)
                    {
                        writer.WriteLine(data.ToString(Formatting.None));
                    }
                    else
                    {
                        if (!isFirst) writer.Write(",\n");
                        writer.Write(data.ToString(Formatting.Indented));
                        isFirst = false;
                    }

                    // Because 0 % batchSize is 0, the first yield comes right after the first
                    // prefab. With batchSize 150 the routine then yields after indexes 150, 300
                    // and so on.
                    if (i % batchSize == 0)
                    {
                        // Computed from the index before the increment, so this value never
                        // reaches 100. The next extractor resets it.
                        DumpManager._progress = ((float)i / total) * 100f;
                        yield return null;
                    }
                }
            }
        }

        private class SceneExtractor : IDataExtractor
        {
            public string ExtractorName => "Scene Objects";
            public string OutputFileName => "Scene_Dump.json";

            public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
            {
                return Extract(writer, minifiedJsonl: false);
            }

            public IEnumerator ExtractDataToZip(StreamWriter writer)
            {
                return Extract(writer, minifiedJsonl: true);
            }

            private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
            {
                var scene = SceneManager.GetActiveScene();
                // An invalid scene yields an empty array, so the loop does nothing and the file
                // holds no elements.
                var rootObjects = scene.IsValid() ? scene.GetRootGameObjects() : new GameObject[0];

                int batchMultiplier = 1;
                if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_32GB) batchMultiplier = 3;
                if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_64GB_Plus) batchMultiplier = 10;

                int batchSize = WeldevexConfig.BurstObjectsPerFrame.Value * batchMultiplier;
                if (batchSize <= 0) batchSize = 10; // safety default so we don't stall on some edge case

                bool isFirst = true;
                int count = 0;

                // Only root objects are visited. Children appear in no record, because
                // DumpGameObjectData reads the given object's own components only.
                foreach (var go in rootObjects)
                {
                    if (DumpManager._cancelRequested) break;
                    if (go != null)
                    {
                        var data = DumpManager.DumpGameObjectData(go);
                        if (minifiedJsonl)
                        {
                            writer.WriteLine(data.ToString(Formatting.None));
                        }
                        else
                        {
                            if (!isFirst) writer.Write(",\n");
                            writer.Write(data.ToString(Formatting.Indented));
                            isFirst = false;
                        }
                    }

                    // Counts null roots as well, so progress measures position in the array and
                    // not objects written.
                    count++;

                    // Yield every N objects with progress update
                    if (count % batchSize == 0)
                    {
                        DumpManager._progress = ((float)count / rootObjects.Length) * 100f;
                        yield return null;
                    }
                }
            }
        }

        private class ObjectDbExtractor : IDataExtractor
        {
            public string ExtractorName => "ObjectDB";
            public string OutputFileName => "ObjectDB_Dump.json";

            public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
            {
                return Extract(writer, minifiedJsonl: false);
            }

            public IEnumerator ExtractDataToZip(StreamWriter writer)
            {
                return Extract(writer, minifiedJsonl: true);
            }

            private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
            {
                if (ObjectDB.instance == null) yield break;

                bool isFirst = true;
                // Sorted by name with ordinal comparison for a stable record order; null items are
                // dropped first.
                var items = ObjectDB.instance.m_items
                    .Where(i => i != null)
                    .OrderBy(i => i.name, StringComparer.Ordinal)
                    .ToList();
                int count = 0;

                foreach (var go in items)
                {
                    if (DumpManager._cancelRequested) break;
                    var data = DumpManager.DumpGameObjectData(go);

                    if (minifiedJsonl)
                    {
                        writer.WriteLine(data.ToString(Formatting.None));
                    }
                    else
                    {
                        if (!isFirst) writer.Write(",\n");
                        writer.Write(data.ToString(Formatting.Indented));
                        isFirst = false;
                    }

                    count++;
                    // A fixed ten items per frame, regardless of the memory profile. _progress is
                    // not updated here, so overall progress stays at this extractor's starting
                    // point until the next extractor begins.
                    if (count % 10 == 0) yield return null;
                }
            }
        }
    }
}
