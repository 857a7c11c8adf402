/*
 * Compares a baseline dump directory with the current one and writes a structural diff: one merged
 * report of ADDED, REMOVED and CHANGED records, a summary JSON with per-file counts and
 * breaking-change tallies, and optionally a Markdown report. RunDiff chooses a baseline through
 * ResolveBaseline, runs ExecuteDiff on a worker task and polls it until it finishes. ExecuteDiff
 * streams each baseline shard once and each current shard twice, pairs records by the keys from
 * KeyOf and Dedupe, and compares them as parsed tokens; changed API types also get a member
 * breakdown from ApiMembers. Collected gathers capped name lists and manifest copies, which go to
 * the Markdown writer with the summary. LastSummaryPath and LastMarkdownPath are static state that
 * ExecuteDiff sets and RunDiff reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorbeLia.Core.Commands
{
    /// <summary>
    /// All state is static, so a second diff overwrites the last paths of the first.
    /// </summary>
    public static class HuginnsReport
    {
        /// <summary>
        /// ExecuteDiff appends ".jsonl" or ".json" to this name, depending on the JSON Lines
        /// option, and writes the file into the current dump root.
        /// </summary>
        public const string ReportBaseName = "Huginn_Diff_Report";
        /// <summary>
        /// Written into the current dump root after the report, so its presence means the merged
        /// report was finished.
        /// </summary>
        public const string SummaryFileName = "Huginn_Summary.json";
        /// <summary>
        /// Written into the current dump root only when the Markdown option is on and the write
        /// succeeds.
        /// </summary>
        public const string MarkdownFileName = "Huginn_Report.md";

        /// <summary>
        /// ExecuteDiff sets this on the worker thread just before writing the summary file, so the
        /// file may not exist yet while the task is still running.
        /// </summary>
        public static string LastSummaryPath { get; private set; }
        /// <summary>
        /// Null when Markdown output is turned off or the Markdown writer threw.
        /// </summary>
        public static string LastMarkdownPath { get; private set; }

        /// <summary>
        /// Nothing happens until the caller first advances the enumerator. After that it yields
        /// null once per step until the worker task finishes, so the caller must keep advancing it
        /// for the diff to be logged.
        /// </summary>
        public static IEnumerator RunDiff(string currentDumpRoot, DumpManager.DumpOptions options)
        {
            WeldevexLogger.Info("[Huginn] Preparing Huginn's Report (structural diff)...");

            // A null baseline means no explicit, configured or sibling directory qualified, and in
            // that case no report or summary file is written.
            string baseline = ResolveBaseline(currentDumpRoot, options);
            if (baseline == null)
            {
                WeldevexLogger.Info("[Huginn] No baseline dump found to compare against. Skipping.");
                yield break;
            }

            WeldevexLogger.Info("[Huginn] Baseline: " + baseline);

            // Only the ML-format flag is passed on. ExecuteDiff runs off the calling thread and
            // writes the DumpManager progress fields and the static paths from there.
            var task = Task.Run(() => ExecuteDiff(baseline, currentDumpRoot, options.HuginnsReportMLFormat));
            while (!task.IsCompleted) yield return null;

            // task.Exception is an AggregateException wrapping whatever ExecuteDiff threw,
            // including an I/O error from the final summary write.
            if (task.IsFaulted)
            {
                WeldevexLogger.Error($"[Huginn] Diff failed: {task.Exception}");
                yield break;
            }

            // The result is the summary object, whose Total fields are the long counters set at
            // the end of ExecuteDiff.
            var result = task.Result;
            // LastMarkdownPath is appended only when the Markdown report was actually written.
            WeldevexLogger.Info($"[Huginn] Report completed. Added {result["TotalAdded"]}, removed {result["TotalRemoved"]}, changed {result["TotalChanged"]}. Summary: {LastSummaryPath}" +
                (LastMarkdownPath != null ? " Markdown: " + LastMarkdownPath : ""));
        }

        /// <summary>
        /// The order of preference is an explicit option directory, then the configured directory,
        /// then the sibling of the current root whose name sorts last in ordinal order. It returns
        /// null when none qualifies.
        /// </summary>
        internal static string ResolveBaseline(string currentDumpRoot, DumpManager.DumpOptions options)
        {
            // An option directory that does not exist is passed over silently, whereas a
            // configured directory that does not exist logs a warning.
            if (!string.IsNullOrWhiteSpace(options.BaselineDir) && Directory.Exists(options.BaselineDir))
                return Path.GetFullPath(options.BaselineDir);

            string configVal = WeldevexConfig.HuginnBaselineDir?.Value;
            if (!string.IsNullOrWhiteSpace(configVal))
            {
                if (Directory.Exists(configVal)) return Path.GetFullPath(configVal);
                WeldevexLogger.Warn("[Huginn] Configured HuginnBaselineDir does not exist: " + configVal + ". Falling back to most recent dump.");
            }

            // Candidates are the siblings of the current dump root, that is, the other
            // subdirectories of its parent directory.
            var parent = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(currentDumpRoot)));
            if (!parent.Exists) return null;

            // The trailing separator is trimmed on both sides, and the comparison ignores case, so
            // the current root still excludes itself when it is given as "...\Dump_B\".
            string current = Path.GetFullPath(currentDumpRoot).TrimEnd(Path.DirectorySeparatorChar);
            // A sibling qualifies if it holds a Manifest.json or at least one "*_Dump.json" shard.
            // With siblings "Dump_A" and "Dump_B" beside a current "Dump_C", ordinal descending
            // order picks "Dump_B", so "most recent" holds only when names sort by time.
            return parent.GetDirectories()
                .Where(d => !string.Equals(d.FullName.TrimEnd(Path.DirectorySeparatorChar), current, StringComparison.OrdinalIgnoreCase))
                .Where(d => File.Exists(Path.Combine(d.FullName, "Manifest.json")) || Directory.GetFiles(d.FullName, "*_Dump.json").Length > 0)
                .OrderByDescending(d => d.Name, StringComparer.Ordinal)
                .Select(d => d.FullName)
                .FirstOrDefault();
        }

        // Identity of a record within its file, so a record pairs up with its baseline counterpart
        // even when the order changed. A content hash is the last resort, used for records that
        // have no usable identity.
        internal static string KeyOf(string fileName, JObject rec)
        {
            // File names are lowered so the shard-specific rules match regardless of how the file
            // name is cased on disk.
            string f = fileName.ToLowerInvariant();
            string key = null;

            if (f == "callgraph_dump.json")
            {
                // Method bodies by their fully-qualified signature; registration edges by what they
                // registered. A renamed method should read as one REMOVED and one ADDED, and a new
                // RPC registration as an addition rather than a reshuffle of everything.
                if ((string)rec["Type"] == "Index")
                {
                    // Example: an index record with Kind "RpcRegistration", no Method, RpcName "R"
                    // and Registrar "G" gets the key "RpcRegistration:R@G". Method takes
                    // precedence over RpcName when both are present.
                    string kind = (string)rec["Kind"];
                    // When both Method and RpcName are missing, the key is still "Kind:", which is
                    // not empty, so such index records never fall back to the content hash.
                    key = kind + ":" + ((string)rec["Method"] ?? (string)rec["RpcName"] ?? "");
                    if (kind == "RpcRegistration") key += "@" + (string)rec["Registrar"];
                }
                else key = (string)rec["Type"] + "." + (string)rec["Signature"];
            }
            else if (f == "zdo_dump.json") key = (string)rec["UID"];
            else if (f == "values_dump.json" || f == "registry_dump.json") key = (string)rec["_Source"] + "/" + (string)rec["_Key"];
            else if (f == "api_dump.json") key = (string)rec["FullName"];
            else if (f == "modimpact_dump.json")
            {
                // Index records in the impact shard are keyed by kind and target, and every other
                // record by its plugin name.
                key = (string)rec["Type"] == "Index"
                    ? (string)rec["Kind"] + ":" + (string)rec["Target"]
                    : (string)rec["Plugin"];
            }
            else key = (string)rec["_Key"] ?? (string)rec["FullName"] ?? (string)rec["Name"] ?? (string)rec["UID"];

            // Only a null or empty key reaches the hash. A values or registry record with neither
            // _Source nor _Key gets "/" and is not hashed.
            if (string.IsNullOrEmpty(key))
            {
                // The key is "#" followed by the first 16 hex digits of the SHA-256 of the compact
                // JSON text. Any edit to such a record therefore shows up as one REMOVED and one
                // ADDED. Identical records share a hash, and Dedupe then tells them apart.
                using (var sha = SHA256.Create())
                    key = "#" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(rec.ToString(Formatting.None))))
                        .Replace("-", "").Substring(0, 16);
            }
            // The key can still carry Dedupe's "#n" suffix later, which StripToken removes again
            // for member names.
            return key;
        }

        // One merged report of the deltas; the per-file counts go to the summary file.
        private static JObject ExecuteDiff(string oldRoot, string newRoot, bool mlFormat)
        {
            // The writer opens with append off, so an earlier report in the same root is replaced.
            string reportPath = Path.Combine(newRoot, ReportBaseName + (mlFormat ? ".jsonl" : ".json"));

            // This maps each file name to its counts, schema notes, error or presence note, and
            // becomes summary["Files"].
            var files = new JObject();
            JObject summary = new JObject();
            summary["Type"] = "HuginnSummary";
            summary["TheEyeVersion"] = Plugin.PluginVersion;
            summary["Baseline"] = oldRoot;
            summary["Current"] = newRoot;
            // The "o" format gives an ISO 8601 round-trip timestamp that does not depend on the
            // machine culture.
            summary["GeneratedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            long totalAdded = 0, totalRemoved = 0, totalChanged = 0;
            // The cap on Deltas entries per CHANGED record defaults to 200 when the config entry
            // is absent. The manifest uses no cap.
            int maxDeltas = WeldevexConfig.HuginnMaxDeltasPerRecord?.Value ?? 200;

            // Breaking-change counters, rolled into the summary.
            var breaking = new Dictionary<string, long>(StringComparer.Ordinal);
            // TryGetValue leaves c at 0 for a new key, so a bump of 0 still creates the entry, and
            // that entry then appears in Breaking.
            Action<string, long> bump = delegate(string k, long n)
            {
                long c; breaking.TryGetValue(k, out c); breaking[k] = c + n;
            };

            // The structured index a human (and a release note) scans. Capped.
            var collected = new Collected();

            // UTF-8 is written without a byte order mark.
            using (var writer = new StreamWriter(reportPath, false, new UTF8Encoding(false)))
            {
                // This tracks whether a separator is needed before the next element in JSON array
                // mode.
                bool firstOut = true;
                // In JSON Lines mode each record is one compact line. Otherwise records are
                // indented array elements separated by ",\n" between the opening and closing
                // brackets written around the whole loop.
                Action<JObject> write = delegate(JObject rec)
                {
                    if (mlFormat) writer.WriteLine(rec.ToString(Formatting.None));
                    else { if (!firstOut) writer.Write(",\n"); writer.Write(rec.ToString(Formatting.Indented)); firstOut = false; }
                };
                if (!mlFormat) writer.Write("[\n");

                // Manifest.json is plain JSON, not shards. Counts, build settings, warnings, errors.
                string oldManifestPath = Path.Combine(oldRoot, "Manifest.json");
                string newManifestPath = Path.Combine(newRoot, "Manifest.json");
                // The manifest is compared only when both roots have one. Otherwise it gets no
                // entry under Files at all.
                if (File.Exists(oldManifestPath) && File.Exists(newManifestPath))
                {
                    try
                    {
                        JObject oldM = JObject.Parse(File.ReadAllText(oldManifestPath));
                        JObject newM = JObject.Parse(File.ReadAllText(newManifestPath));
                        // Stash whole manifest objects for the Markdown writer.
                        collected.OldManifest = (JObject)oldM.DeepClone();
                        // The clones are needed because the removals below edit oldM and newM in
                        // place.
                        collected.NewManifest = (JObject)newM.DeepClone();
                        // Run-to-run noise that says nothing about the game.
                        foreach (string p in new[] { "Results", "DumpTimeUtc", "TotalSeconds", "Cancelled", "HuginnSummary" })
                        {
                            // Removing a key that is absent does nothing, so older manifests that
                            // lack some of these keys are fine.
                            oldM.Remove(p);
                            newM.Remove(p);
                        }
                        var sections = new JObject();
                        // What an older baseline simply never wrote. Not a change.
                        var schAdded = new JArray(newM.Properties().Select(p => p.Name).Where(n => oldM[n] == null).OrderBy(n => n, StringComparer.Ordinal));
                        var schRemoved = new JArray(oldM.Properties().Select(p => p.Name).Where(n => newM[n] == null).OrderBy(n => n, StringComparer.Ordinal));
                        // After this stripping, Deltas sees only the keys that both manifests
                        // share.
                        foreach (string n in schAdded.Select(x => (string)x)) newM.Remove(n);  // baseline never wrote it
                        foreach (string n in schRemoved.Select(x => (string)x)) oldM.Remove(n); // current stopped writing it

                        // int.MaxValue means the manifest deltas are never truncated.
                        var manifestDeltas = Deltas(oldM, newM, int.MaxValue);
                        // "Changed" is a 0 or 1 flag here, not a count of deltas.
                        sections["Changed"] = manifestDeltas.Count > 0 ? 1 : 0;
                        if (schAdded.Count > 0) sections["SchemaAdded"] = schAdded;
                        if (schRemoved.Count > 0) sections["SchemaRemoved"] = schRemoved;
                        files["Manifest.json"] = sections;
                        if (manifestDeltas.Count > 0)
                        {
                            var mRec = new JObject();
                            mRec["File"] = "Manifest.json";
                            mRec["Change"] = "CHANGED";
                            mRec["Key"] = "Manifest";
                            mRec["Deltas"] = manifestDeltas;
                            write(mRec);
                            // The whole manifest counts as one change in TotalChanged, however
                            // many deltas it has.
                            totalChanged++;
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the exception type is logged. In this case the manifest gets no
                        // entry under Files.
                        WeldevexLogger.Warn("[Huginn] Manifest diff skipped: " + e.GetType().Name);
                    }
                }

                // Ordinal sorting keeps the order of the report and the summary the same across
                // runs.
                var currentFiles = Directory.GetFiles(newRoot, "*_Dump.json").OrderBy(p => p, StringComparer.Ordinal).ToArray();
                for (int fileIndex = 0; fileIndex < currentFiles.Length; fileIndex++)
                {
                    string newFile = currentFiles[fileIndex];
                    string name = Path.GetFileName(newFile);
                    string lower = name.ToLowerInvariant();
                    string oldFile = Path.Combine(oldRoot, name);
                    var fileSummary = new JObject();

                    DumpManager._currentPhase = "Huginn: " + name;
                    // The progress value is the share of shards already started. With 4 shards and
                    // fileIndex 2, it is 2 / 4 * 100 = 50.
                    DumpManager._progress = (float)fileIndex / Math.Max(1, currentFiles.Length) * 100f;

                    // A shard that is new in this dump gets only a note. Its records are neither
                    // written as ADDED nor counted in the totals.
                    if (!File.Exists(oldFile))
                    {
                        fileSummary["Note"] = "not present in baseline";
                        files[name] = fileSummary;
                        continue;
                    }

                    try
                    {
                        // Baseline first. A key that repeats is disambiguated
                        // deterministically so the matching below stays 1:1.
                        var oldMap = new Dictionary<string, string>(StringComparer.Ordinal);
                        // This keeps the baseline file order, so REMOVED records come out in the
                        // order the baseline stored them.
                        var oldOrder = new List<string>();
                        // Counts each key as it is seen, and is cleared before the current file is
                        // read. The nth duplicate then gets the same suffix on both sides: two
                        // records keyed "A" become "A" and "A#2" in each file.
                        var seenOld = new Dictionary<string, int>(StringComparer.Ordinal);
                        // This is the union of the top-level field names across every baseline
                        // record, not just the first one.
                        var oldProps = new HashSet<string>(StringComparer.Ordinal);
                        foreach (JObject rec in ReadRecords(oldFile))
                        {
                            foreach (var p in rec.Properties()) oldProps.Add(p.Name);
                            string key = Dedupe(KeyOf(name, rec), seenOld);
                            oldMap[key] = rec.ToString(Formatting.None);
                            oldOrder.Add(key);
                        }

                        // A shard from a baseline that predates a field. Not a change.
                        var newProps = TopLevelProps(newFile);
                        var schAdded = newProps.Where(p => !oldProps.Contains(p)).OrderBy(p => p, StringComparer.Ordinal).ToList();
                        var schRemoved = oldProps.Where(p => !newProps.Contains(p)).OrderBy(p => p, StringComparer.Ordinal).ToList();
                        // When the field sets differ, those fields are removed from both sides
                        // before comparing. Their values are then never compared, but a newly
                        // written field does not mark every record CHANGED.
                        bool tolerant = schAdded.Count > 0 || schRemoved.Count > 0;

                        long added = 0, removed = 0, changed = 0, unchanged = 0;
                        var memberCounts = new Dictionary<string, long>(StringComparer.Ordinal);
                        // Baseline keys that found a partner in the current file. Every other
                        // baseline key becomes REMOVED in the second pass.
                        var matched = new HashSet<string>(StringComparer.Ordinal);
                        // Clearing the counter lets duplicate suffixes restart for the current
                        // file, so they line up with the baseline's.
                        seenOld.Clear();
                        foreach (JObject rec in ReadRecords(newFile))
                        {
                            string key = Dedupe(KeyOf(name, rec), seenOld);
                            string oldText;
                            // A key with no baseline partner is ADDED, and the full record is
                            // written before any schema stripping touches it.
                            if (!oldMap.TryGetValue(key, out oldText))
                            {
                                added++;
                                var addRec = new JObject();
                                addRec["File"] = name;
                                addRec["Change"] = "ADDED";
                                addRec["Key"] = key;
                                addRec["Record"] = rec;
                                write(addRec);
                                Collect(collected, lower, "ADDED", key, rec);
                                continue;
                            }
                            matched.Add(key);
                            // The baseline record is parsed with the same reader settings as
                            // ReadRecords, so date-like strings and floats have the same token
                            // types on both sides.
                            var oldRec = ParseRecord(oldText);
                            if (tolerant)
                            {
                                // This edits rec itself, so the Deltas and Members of a CHANGED
                                // record leave out the schema-only fields too.
                                foreach (string p in schAdded) rec.Remove(p);
                                foreach (string p in schRemoved) oldRec.Remove(p);
                            }
                            if (JToken.DeepEquals(oldRec, rec)) { unchanged++; continue; }
                            changed++;
                            var chRec = new JObject();
                            chRec["File"] = name;
                            chRec["Change"] = "CHANGED";
                            chRec["Key"] = key;
                            // memberCounts gathers member change counts over every changed type in
                            // this shard, and the breaking tallies read it afterwards.
                            if (lower == "api_dump.json")
                            {
                                chRec["Members"] = ApiMembers(key, oldRec, rec, memberCounts, collected);
                            }
                            // Deltas are capped at maxDeltas entries, with a "<truncated>" marker
                            // when the cap is exceeded.
                            chRec["Deltas"] = Deltas(oldRec, rec, maxDeltas);
                            write(chRec);
                            Collect(collected, lower, "CHANGED", key, rec);
                        }
                        // REMOVED records are found only after the whole current file has been
                        // read, because only then is matched complete.
                        foreach (string key in oldOrder)
                        {
                            if (matched.Contains(key)) continue;
                            removed++;
                            var rmRec = new JObject();
                            // The full baseline record is reparsed, so the report carries
                            // everything a removed record held.
                            JObject oldRec = ParseRecord(oldMap[key]);
                            rmRec["File"] = name;
                            rmRec["Change"] = "REMOVED";
                            rmRec["Key"] = key;
                            rmRec["Record"] = oldRec;
                            write(rmRec);
                            Collect(collected, lower, "REMOVED", key, oldRec);
                        }

                        fileSummary["Added"] = added;
                        fileSummary["Removed"] = removed;
                        fileSummary["Changed"] = changed;
                        fileSummary["Unchanged"] = unchanged;
                        // This counts baseline records after deduplication, which equals the
                        // number of records read.
                        fileSummary["BaselineRecords"] = oldOrder.Count;
                        if (schAdded.Count > 0) fileSummary["SchemaAdded"] = new JArray(schAdded);
                        if (schRemoved.Count > 0) fileSummary["SchemaRemoved"] = new JArray(schRemoved);
                        if (memberCounts.Count > 0)
                        {
                            var mc = new JObject();
                            // Sorted so the Members object is written in a stable order.
                            foreach (var kv in memberCounts.OrderBy(x => x.Key, StringComparer.Ordinal)) mc[kv.Key] = kv.Value;
                            fileSummary["Members"] = mc;
                        }
                        files[name] = fileSummary;
                        totalAdded += added; totalRemoved += removed; totalChanged += changed;

                        // ApiTypesRemoved is bumped even when it is zero, so it appears in
                        // Breaking whenever the API shard was diffed.
                        if (lower == "api_dump.json")
                        {
                            bump("ApiTypesRemoved", removed);
                            long v;
                            if (memberCounts.TryGetValue("Removed", out v)) bump("ApiMembersRemoved", v);
                            if (memberCounts.TryGetValue("SignatureChanged", out v)) bump("ApiSignatureChanged", v);
                            if (memberCounts.TryGetValue("TypeOnlyRipple", out v)) bump("ApiTypeOnlyRipple", v);
                            if (memberCounts.TryGetValue("Renamed", out v)) bump("ApiRenamed", v);
                            if (memberCounts.TryGetValue("BodyChanged", out v)) bump("ApiBodyChanged", v);
                        }
                        else if (lower == "callgraph_dump.json")
                        {
                            // Lost RPC is the single loudest connectivity break short of a missing DLL.
                            List<string> rpcGone;
                            // This counts the collected list, which holds at most Collected.Cap
                            // entries. Items past the cap sit in Overflow and are not added here.
                            if (collected.Lists.TryGetValue("callgraph_dump.json|REMOVED|RPC", out rpcGone))
                                bump("RpcRemoved", rpcGone.Count);
                        }
                        else if (lower == "registry_dump.json")
                        {
                            List<string> removedList;
                            // These lists exist only for registry records whose _Source is exactly
                            // "ZDOVars" or "ConsoleCommands", as Collect builds the list key from
                            // _Source.
                            if (collected.Lists.TryGetValue("registry_dump.json|REMOVED|ZDOVars", out removedList))
                                bump("ZdoVarsRemoved", removedList.Count);
                            if (collected.Lists.TryGetValue("registry_dump.json|REMOVED|ConsoleCommands", out removedList))
                                bump("ConsoleCommandsRemoved", removedList.Count);
                        }

                        // Example log line: "+3 -1 ~2 =10", followed by "(schema +1/-0)" when
                        // fields differed.
                        WeldevexLogger.Info($"[Huginn] {name}: +{added} -{removed} ~{changed} ={unchanged}" +
                            (tolerant ? $" (schema +{schAdded.Count}/-{schRemoved.Count})" : ""));
                    }
                    catch (Exception e)
                    {
                        // Malformed or half-written: skip, say so, carry on.
                        fileSummary["Error"] = e.GetType().Name + ": " + e.Message;
                        // Records already written for this shard stay in the report, but its
                        // counts never reach the totals.
                        files[name] = fileSummary;
                        WeldevexLogger.Warn("[Huginn] " + name + " skipped: " + e.GetType().Name + ": " + e.Message);
                    }
                    // Flushing after each shard leaves the report on disk complete up to the last
                    // shard that was finished.
                    writer.Flush();
                }

                // Shards the baseline had and the new dump does not.
                foreach (string name in Directory.GetFiles(oldRoot, "*_Dump.json").Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal))
                {
                    // The JObject indexer returns null for a missing key, so only shards that were
                    // never handled above get the baseline-only note.
                    if (files[name] == null)
                    {
                        var note = new JObject();
                        note["Note"] = "present in baseline only";
                        files[name] = note;
                    }
                }

                // This closes the JSON array. JSON Lines output needs no wrapper.
                if (!mlFormat) writer.Write("\n]");
            }


            // The plugin impact summary is rolled in so a gate can fail on it.
            try
            {
                // The impact summary is read from the current dump only, not from the baseline.
                string modImpactPath = Path.Combine(newRoot, "ModImpact_Dump.json");
                if (File.Exists(modImpactPath))
                {
                    foreach (JObject rec in ReadRecords(modImpactPath))
                    {
                        // Only the first index record of kind ModImpactSummary is used, and the
                        // loop stops there, which disposes the reader.
                        if ((string)rec["Type"] == "Index" && (string)rec["Kind"] == "ModImpactSummary")
                        {
                            summary["ModImpact"] = rec;
                            // A missing or null Broken value counts as 0, which still adds a
                            // PluginsBroken key to Breaking.
                            bump("PluginsBroken", (long?)rec["Broken"] ?? 0);
                            break;
                        }
                    }
                }
            }
            catch { }
            summary["Files"] = files;
            summary["TotalAdded"] = totalAdded;
            summary["TotalRemoved"] = totalRemoved;
            summary["TotalChanged"] = totalChanged;
            var br = new JObject();
            // Breaking keys are written in ordinal order so the summary is stable.
            foreach (var kv in breaking.OrderBy(x => x.Key, StringComparer.Ordinal)) br[kv.Key] = kv.Value;
            summary["Breaking"] = br;
            summary["Report"] = reportPath;

            // Summary and Markdown are written last, after the report, so that a killed diff
            // never leaves a half-written summary that looks finished.
            LastSummaryPath = Path.Combine(newRoot, SummaryFileName);
            // Reset first, so a Markdown path from an earlier run is never reported for this one.
            LastMarkdownPath = null;
            // Markdown output is on by default when the config entry is absent.
            if (WeldevexConfig.HuginnMarkdownReport?.Value ?? true)
            {
                try
                {
                    string mdPath = Path.Combine(newRoot, MarkdownFileName);
                    // The writer receives the summary before its "Markdown" key is set, along with
                    // the collected lists and the manifest copies.
                    HuginnMarkdown.Write(mdPath, summary, collected, newRoot);
                    summary["Markdown"] = mdPath;
                    LastMarkdownPath = mdPath;
                }
                catch (Exception e)
                {
                    WeldevexLogger.Warn($"[Huginn] Markdown report failed: {e}");
                }
            }

            // The summary is written last, without a BOM. An exception here faults the task, and
            // RunDiff logs it.
            File.WriteAllText(LastSummaryPath, summary.ToString(Formatting.Indented), new UTF8Encoding(false));
            return summary;
        }

        // Records worth naming in the summary. Never the whole diff (that is the report file).
        private static void Collect(Collected c, string lowerFile, string change, string key, JObject rec)
        {
            // The per-list cap on Collected bounds memory on the large files.
            switch (lowerFile)
            {
                // List keys have the form "api_dump.json|ADDED", and the items are the type keys,
                // including any "#n" suffix.
                case "api_dump.json":
                    c.Add("api_dump.json|" + change, key);
                    break;
                case "registry_dump.json":
                case "values_dump.json":
                    // Lists are split by source, as in "registry_dump.json|REMOVED|ZDOVars", with
                    // "?" when there is no _Source. The item is the raw _Key, which drops any
                    // Dedupe suffix, and falls back to the full key when _Key is absent.
                    c.Add(lowerFile + "|" + change + "|" + ((string)rec["_Source"] ?? "?"), (string)rec["_Key"] ?? key);
                    break;
                case "callgraph_dump.json":
                    // RPC registration edges and method records; other index records are skipped.
                    if ((string)rec["Type"] == "Index")
                    {
                        if ((string)rec["Kind"] != "RpcRegistration") break;
                        // Items read like "RpcName (Via, Registrar)", and these are the entries
                        // that ExecuteDiff counts as RpcRemoved.
                        c.Add("callgraph_dump.json|" + change + "|RPC", (string)rec["RpcName"] + " (" + (string)rec["Via"] + ", " + (string)rec["Registrar"] + ")");
                    }
                    else c.Add("callgraph_dump.json|" + change + "|Method", key);
                    break;
                case "objectdb_dump.json":
                case "prefabs_dump.json":
                    // The item is the record's Name when it has one, otherwise its key.
                    c.Add(lowerFile + "|" + change, (string)rec["Name"] ?? key);
                    break;
                case "modimpact_dump.json":
                    // Only per-plugin records are collected, and the impact index records are
                    // skipped. Shards not listed in this switch collect nothing.
                    if ((string)rec["Type"] != "Index")
                        c.Add("modimpact_dump.json|" + change, key);
                    break;
            }
        }

        // Vector2i <-> Vector2s, Int16 <-> Int32, UInt16 <-> UInt32 compare as equal.
        internal static string Loose(string s)
        {
            // Null becomes empty, so two missing signatures compare as loosely equal.
            if (s == null) return "";
            // Example: "System.Int16 Foo(Vector2s)" and "System.Int32 Foo(Vector2i)" both become
            // "System.Int~ Foo(Vector2~)". Int64 and the other types are left unchanged.
            return s.Replace("Vector2i", "Vector2~").Replace("Vector2s", "Vector2~")
                    .Replace("System.Int16", "System.Int~").Replace("System.Int32", "System.Int~")
                    .Replace("System.UInt16", "System.UInt~").Replace("System.UInt32", "System.UInt~");
        }

        // IL size from a fingerprint "<hash>:<bytes>". 0 when there is no body to measure.
        private static int IlBytes(string fingerprint)
        {
            if (fingerprint == null) return 0;
            // Example: "ab12:57" gives 57. A fingerprint with no colon, or with a non-numeric
            // tail, gives 0.
            int colon = fingerprint.IndexOf(':');
            int n;
            return colon >= 0 && int.TryParse(fingerprint.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        // Drops a trailing "#n" disambiguator that follows the parameter list.
        private static string StripToken(string key)
        {
            // Example: "Foo(int)#2" gives "Foo(int)". A '#' inside the parameter list sits before
            // the last ')' and is kept. A key with no ')' at all loses everything from its last
            // '#'.
            int h = key.LastIndexOf('#');
            return h > key.LastIndexOf(')') && h >= 0 ? key.Substring(0, h) : key;
        }

        // Name without outer parameter list or generic arguments.
        private static string BaseName(string key)
        {
            key = StripToken(key);
            // Example: "Foo<T>(System.Int32)#2" becomes "Foo<T>(System.Int32)", then "Foo<T>",
            // then "Foo".
            int p = key.IndexOf('(');
            string n = p >= 0 ? key.Substring(0, p) : key;
            int g = n.IndexOf('<');
            return g >= 0 ? n.Substring(0, g) : n;
        }

        // Parameter count, or 0 for a field/property (no list).
        private static int ParamCount(string key)
        {
            key = StripToken(key);
            int p = key.IndexOf('(');
            if (p < 0) return 0;
            // Takes the text between the first '(' and the final character, which is taken to be
            // ')'.
            string args = key.Substring(p + 1, key.Length - p - 2);
            if (args.Length == 0) return 0;
            // Commas inside '<...>' are not counted. For "M(A,B<C,D>)" the args are "A,B<C,D>",
            // which gives 2.
            int depth = 0, n = 1;
            foreach (char c in args)
            {
                if (c == '<') depth++;
                else if (c == '>') depth--;
                else if (c == ',' && depth == 0) n++;
            }
            return n;
        }

        // Signature with the member's own name and outer '<...>' removed, so a renamed method,
        // property or type still compares on its shape.
        private static string Shape(string signature, string key)
        {
            // A null signature gives an empty shape, so two members that both lack a signature
            // have equal shapes.
            if (signature == null) return "";
            string n = StripToken(key);
            int p = n.IndexOf('(');
            if (p >= 0) n = n.Substring(0, p);
            int g = n.IndexOf('<');
            if (g >= 0) n = n.Substring(0, g);
            // Example: the key "Foo(System.Int32)" and the signature "public void
            // Foo(System.Int32)" give "public void #(System.Int32)", the same shape as a method
            // Bar with an identical signature. When the name does not appear after a space and
            // before '(' or '<', the signature is returned unchanged.
            return n.Length > 0 && signature.Contains(" " + n + "(") || n.Length > 0 && signature.Contains(" " + n + "<")
                ? signature.Replace(" " + n + "(", " #(").Replace(" " + n + "<", " #<")
                : signature;
        }

        // Member-level breakdown of a changed type, stored under 'Members' beside its 'Deltas'.
        internal static JArray ApiMembers(string typeName, JObject oldRec, JObject newRec, Dictionary<string, long> counts, Collected collected)
        {
            // Each element is one member change, with its section, member, change kind and, where
            // relevant, its old and new values.
            var result = new JArray();
            // counts is the shared dictionary from ExecuteDiff, so totals per change kind build up
            // across every changed type in the shard.
            Action<string, long> count = delegate(string k, long n)
            {
                long v; counts.TryGetValue(k, out v); counts[k] = v + n;
            };
            // Records one member change, counts it, and keeps a capped copy for the summary.
            Action<string, string, string, string, string, string> note = delegate(string section, string member, string change, string oldV, string newV, string newName)
            {
                var o = new JObject();
                o["Section"] = section;
                o["Member"] = member;
                o["Change"] = change;
                if (newName != null) o["New"] = newName;
                if (oldV != null) o["Old"] = oldV;
                if (newV != null) o["NewValue"] = newV;
                result.Add(o);
                count(change, 1);
                if (collected != null)
                {
                    var r = new JObject();
                    r["Type"] = typeName;
                    r["Section"] = section;
                    r["Member"] = member;
                    r["Change"] = change;
                    if (newName != null) r["New"] = newName;
                    if (oldV != null) r["Old"] = oldV;
                    if (newV != null) r["NewValue"] = newV;
                    // The copy kept for the Markdown writer stops at 60000 entries, but count
                    // above has already recorded the change, so the per-kind totals stay exact.
                    if (collected.ApiMembers.Count < 60000) collected.ApiMembers.Add(r);
                }
            };

            var oldBodies = oldRec["MethodBodies"] as JObject;
            var newBodies = newRec["MethodBodies"] as JObject;
            // Rename detection and the body pass both need MethodBodies on both sides.
            bool haveBodies = oldBodies != null && newBodies != null;
            // Keys already explained by a member note, so the body pass does not report the same
            // method a second time.
            var paired = new HashSet<string>(StringComparer.Ordinal); // keys already reported

            foreach (string section in MemberSections)
            {
                // A missing section is treated as empty, so all of its members on the other side
                // count as added or removed.
                JObject o = oldRec[section] as JObject ?? new JObject();
                JObject n = newRec[section] as JObject ?? new JObject();
                // Keys beginning with '<' are left out of removed and added, but a changed value
                // under such a key still reaches shapeChanged.
                var removed = o.Properties().Select(p => p.Name).Where(k => n[k] == null && k.IndexOf('<') != 0).ToList();
                var added = n.Properties().Select(p => p.Name).Where(k => o[k] == null && k.IndexOf('<') != 0).ToList();
                var shapeChanged = o.Properties().Select(p => p.Name).Where(k => n[k] != null && !JToken.DeepEquals(o[k], n[k])).ToList();

                // Only Methods and Constructors go through the three pairing passes. Other
                // sections report plain Removed, Added or Changed.
                bool isMethod = section == "Methods" || section == "Constructors";

                // A member whose key and signature only differ by a loosely equal type.
                if (isMethod)
                    foreach (string k in removed.ToList())
                    {
                        string looseKey = Loose(k), looseSig = Loose((string)o[k]);
                        // The first added key whose key and signature are both loosely equal is
                        // taken.
                        string match = added.FirstOrDefault(a => Loose(a) == looseKey && Loose((string)n[a]) == looseSig);
                        if (match != null)
                        {
                            note(section, k, "TypeOnlyRipple", (string)o[k], (string)n[match], match);
                            removed.Remove(k); added.Remove(match);
                            paired.Add(k); paired.Add(match);
                        }
                    }

                // Same shape, same IL fingerprint: a rename.
                if (isMethod && haveBodies)
                    foreach (string k in removed.ToList())
                    {
                        string fp = (string)oldBodies[k];
                        // Bodies of 12 IL bytes or fewer are not used for matching, and neither
                        // are members with no body fingerprint.
                        if (fp == null || IlBytes(fp) <= 12) continue;
                        string shape = Shape((string)o[k], k);
                        // A match needs the identical fingerprint string, both hash and size, and
                        // the same shape with the name removed.
                        string match = added.FirstOrDefault(a => (string)newBodies[a] == fp && Shape((string)n[a], a) == shape);
                        if (match != null)
                        {
                            note(section, k, "Renamed", (string)o[k], (string)n[match], match);
                            removed.Remove(k); added.Remove(match);
                            paired.Add(k); paired.Add(match);
                        }
                    }

                // Same name, same arity, exactly one candidate: a parameter type changed.
                if (isMethod)
                    foreach (string k in removed.ToList())
                    {
                        string kname = BaseName(k);
                        int arity = ParamCount(k);
                        var candidates = added.Where(a => BaseName(a) == kname && ParamCount(a) == arity).ToList();
                        // With two added overloads of the same name and arity, nothing is paired,
                        // and both fall through to Removed and Added.
                        if (candidates.Count == 1)
                        {
                            note(section, k, "SignatureChanged", (string)o[k], (string)n[candidates[0]], candidates[0]);
                            removed.Remove(k); added.Remove(candidates[0]);
                            paired.Add(k); paired.Add(candidates[0]);
                        }
                    }

                foreach (string k in removed)
                {
                    // Non-string values, such as enum literals held as numbers or objects, are
                    // printed as compact JSON.
                    note(section, k, "Removed", o[k].Type == JTokenType.String ? (string)o[k] : o[k].ToString(Formatting.None), null, null);
                    paired.Add(k);
                }
                foreach (string k in added)
                {
                    note(section, k, "Added", null, n[k].Type == JTokenType.String ? (string)n[k] : n[k].ToString(Formatting.None), null);
                    paired.Add(k);
                }

                // What is left genuinely changed on itself (access, static, literal, value).
                foreach (string k in shapeChanged)
                {
                    // The kind is named by section: SignatureChanged for methods and constructors,
                    // ValueChanged for enum values, and Changed for everything else.
                    string change = isMethod ? "SignatureChanged" : section == "EnumValues" ? "ValueChanged" : "Changed";
                    note(section, k, change, o[k].Type == JTokenType.String ? (string)o[k] : o[k].ToString(Formatting.None),
                         n[k].Type == JTokenType.String ? (string)n[k] : n[k].ToString(Formatting.None), null);
                    // Only method and constructor keys go into paired, since only they can also
                    // have an entry under MethodBodies.
                    if (isMethod) paired.Add(k);
                }
            }

            // What remains under MethodBodies changed under a signature that was not already
            // reported: the method body was rewritten.
            if (haveBodies)
            {
                // Only a body with no declaration under Methods or Constructors is reported
                // as an accessor change.
                var oldMethods = oldRec["Methods"] as JObject ?? new JObject();
                var newMethods = newRec["Methods"] as JObject ?? new JObject();
                var oldCtors = oldRec["Constructors"] as JObject ?? new JObject();
                var newCtors = newRec["Constructors"] as JObject ?? new JObject();

                // A body that is gone or differs is checked against paired and the declared
                // members, so only unexplained changes get reported.
                foreach (var kv in oldBodies.Properties())
                {
                    string k = kv.Name;
                    var nv = newBodies[k];
                    if (nv == null)
                    {
                        // A key that was already reported, or that was declared as a method or
                        // constructor in the baseline, is skipped here.
                        if (paired.Contains(k) || oldMethods[k] != null || oldCtors[k] != null) continue;
                        // Not in the old member lists either, so it is an accessor.
                        // It still lost its body, which a keyed diff would otherwise miss.
                        note("Accessors", k, "Removed", (string)kv.Value, null, null);
                        continue;
                    }
                    // An identical fingerprint string means the body is unchanged.
                    if ((string)kv.Value == (string)nv || paired.Contains(k)) continue;
                    // SignatureChanged methods are already in paired, so a method whose signature
                    // and body both changed is counted only once.
                    note("MethodBodies", k, "BodyChanged", (string)kv.Value, (string)nv, null);
                }

                foreach (var kv in newBodies.Properties())
                {
                    string k = kv.Name;
                    // A new body counts as an added accessor only if nothing already explained it
                    // and it is not declared as a method or constructor in the current record.
                    if (oldBodies[k] == null && !paired.Contains(k) && newMethods[k] == null && newCtors[k] == null)
                        note("Accessors", k, "Added", null, (string)kv.Value, null);
                }
            }

            return result;
        }

        private static string Dedupe(string key, Dictionary<string, int> seen)
        {
            int n;
            // Example: the first "K" stays "K", the second becomes "K#2", and the third becomes
            // "K#3".
            if (seen.TryGetValue(key, out n)) { seen[key] = n + 1; return key + "#" + (n + 1); }
            seen[key] = 1;
            return key;
        }

        // Streams the objects that sit directly inside the top-level array.
        internal static IEnumerable<JObject> ReadRecords(string path)
        {
            // A byte order mark, if present, decides the encoding. Otherwise the text is read as
            // UTF-8.
            using (var sr = new StreamReader(path, Encoding.UTF8, true))
            using (var reader = new JsonTextReader(sr))
            {
                // Date-like strings stay strings and numbers with fractions become doubles, so
                // comparisons do not depend on how the values are interpreted.
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                while (reader.Read())
                {
                    // Objects at depth 1 are the elements of the top-level array. The iterator is
                    // lazy, and the file stays open until enumeration ends or is disposed.
                    if (reader.TokenType != JsonToken.StartObject || reader.Depth != 1) continue;
                    // JObject.Load consumes the whole object, so its nested objects are never
                    // yielded on their own.
                    yield return JObject.Load(reader);
                }
            }
        }

        // One record kept as text, read back the way ReadRecords reads it.
        private static JObject ParseRecord(string text)
        {
            // The settings mirror ReadRecords, so a record that was stored as text and read back
            // compares like a record that was streamed.
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                return JObject.Load(reader);
            }
        }

        // Field names at the record root, read without building the token tree.
        internal static HashSet<string> TopLevelProps(string path)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            using (var sr = new StreamReader(path, Encoding.UTF8, true))
            using (var reader = new JsonTextReader(sr))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                while (reader.Read())
                {
                    // A property name at depth 2 is a field of a record directly inside the
                    // top-level array.
                    if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 2) continue;
                    names.Add((string)reader.Value);
                    // This moves to the value. Skip passes over a nested object or array in one
                    // step instead of visiting each of its tokens.
                    reader.Read();
                    if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                        reader.Skip();
                }
            }
            return names;
        }

        // Leaf-level differences; arrays compared by index.
        internal static JObject Deltas(JToken a, JToken b, int max)
        {
            // Both sides are flattened into maps from path to leaf. The shared order list keeps
            // first-seen order, with paths from a first and then new paths from b.
            var fa = new Dictionary<string, JToken>(StringComparer.Ordinal);
            var fb = new Dictionary<string, JToken>(StringComparer.Ordinal);
            var order = new List<string>();
            Flatten(a, "", fa, order);
            Flatten(b, "", fb, order);

            var deltas = new JObject();
            int count = 0;
            // Paths present on both sides appear in order once per Flatten call, so Distinct is
            // needed to visit each path once. Arrays are keyed by index, so inserting one element
            // at the front changes every later index.
            foreach (string path in order.Distinct())
            {
                JToken va, vb;
                bool ia = fa.TryGetValue(path, out va), ib = fb.TryGetValue(path, out vb);
                if (ia && ib && JToken.DeepEquals(va, vb)) continue;
                // With max 200, the 201st difference adds the "<truncated>" marker and stops, so
                // the output holds at most max entries plus that marker.
                if (++count > max) { deltas["<truncated>"] = "more than " + max + " deltas"; break; }
                var d = new JObject();
                // A path missing on one side is shown as JSON null, which looks the same as a
                // value that really is null.
                d["Old"] = ia ? va : JValue.CreateNull();
                d["New"] = ib ? vb : JValue.CreateNull();
                deltas[path] = d;
            }
            return deltas;
        }

        private static void Flatten(JToken t, string path, Dictionary<string, JToken> into, List<string> order)
        {
            var o = t as JObject;
            if (o != null)
            {
                // An empty object becomes its own leaf ("{}" at the root), so an empty object and
                // a missing one differ.
                if (o.Count == 0) { Add(into, order, path.Length == 0 ? "{}" : path, new JObject()); return; }
                foreach (var p in o.Properties())
                    Flatten(p.Value, path.Length == 0 ? p.Name : path + "." + p.Name, into, order);
                return;
            }
            var arr = t as JArray;
            if (arr != null)
            {
                // An empty array becomes a leaf under "path[]", so emptying an array shows up as a
                // delta.
                if (arr.Count == 0) { Add(into, order, path + "[]", new JArray()); return; }
                for (int i = 0; i < arr.Count; i++)
                    Flatten(arr[i], path + "[" + i + "]", into, order);
                return;
            }
            // Scalars, including JSON null, are stored as the token itself.
            Add(into, order, path, t);
        }

        private static void Add(Dictionary<string, JToken> into, List<string> order, string path, JToken v)
        {
            // order only gets a path the first time it enters this dictionary. A repeat overwrites
            // the value without adding the path to order again.
            if (!into.ContainsKey(path)) order.Add(path);
            into[path] = v;
        }

        /// <summary>
        /// This is filled during ExecuteDiff and handed to the Markdown writer. List keys look like
        /// "file|change" or "file|change|group".
        /// </summary>
        internal sealed class Collected
        {
            /// <summary>
            /// Both manifest copies stay null unless both manifests exist and parse.
            /// </summary>
            public JObject OldManifest;
            public JObject NewManifest;

            // Per-list cap to keep memory bounded on the largest dumps. Overflow is counted so the
            // summary can still say how many more there were.
            public const int Cap = 4000;
            public readonly Dictionary<string, List<string>> Lists = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>
            /// Counts, for each list, the items that Add turned away once the list reached Cap.
            /// </summary>
            public readonly Dictionary<string, int> Overflow = new Dictionary<string, int>(StringComparer.Ordinal);
            // Every member-level detail from changed types. Capped separately; the Summary counts
            // per change kind stay exact.
            public readonly List<JObject> ApiMembers = new List<JObject>();

            public void Add(string list, string item)
            {
                // A list is created on first use. With Cap at 4000, the 4001st item for a list
                // raises its Overflow count to 1 and is not stored.
                List<string> l; if (!Lists.TryGetValue(list, out l)) { l = new List<string>(); Lists[list] = l; }
                if (l.Count < Cap) l.Add(item);
                else { int n; Overflow.TryGetValue(list, out n); Overflow[list] = n + 1; }
            }
        }

        /// <summary>
        /// The order is fixed, so member notes for a type always come out section by section in
        /// this order.
        /// </summary>
        static readonly string[] MemberSections = new string[] { "Fields", "Properties", "Events", "Constructors", "Methods", "EnumValues" };
    }
}
