/*
 * Streams whole-game registries (enum values, ZDOVars hashes, console commands, spawn lists,
 * creature spawner prefabs, environments, random events, piece tables with their pieces, skills
 * and localization strings) as one JSON record per entry. Extract builds a shared emit closure
 * that de-duplicates keys and writes each record, then drives ten section coroutines in a fixed
 * order, each wrapped by Guard so an exception ends only that section. Sections sort their entries
 * with ordinal comparers and yield every few dozen records, and each yield becomes one flushed
 * writer and one skipped frame. Cancellation is checked only before a section starts, so a running
 * section always finishes first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.Dumpers
{
    /// <summary>Whole-game registries the API pass doesn't cover: enums, ZDO vars, the console
    /// command registry, spawn lists, creature spawners, environments, random events,
    /// piece tables, skills, localization.
    /// Every record carries a _Source discriminator and a unique _Key.</summary>
    public class RegistryExtractor : IDataExtractor
    {
        public string ExtractorName => "Registries";
        public string OutputFileName => "Registry_Dump.json";

        // maxBytes is ignored; the registry is always written as a single file.
        public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
            => Extract(writer, minifiedJsonl: false);

        /// <summary>
        /// Zip output uses minified JSONL (one record per line) instead of indented records
        /// separated by commas.
        /// </summary>
        public IEnumerator ExtractDataToZip(StreamWriter writer)
            => Extract(writer, minifiedJsonl: true);

        /// <summary>
        /// The emit closure and the seen map are shared by all sections, so key de-duplication
        /// spans the whole pass, not just one section.
        /// </summary>
        private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
        {
            // isFirst controls the comma separator in indented mode; written counts every emitted
            // record for the final log line.
            bool isFirst = true;
            int written = 0;

            // _Source alone isn't unique: one spawner name can genuinely occur in two independent
            // lists. Key collision -> suffix #2.. in emission order.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);

            Action<JObject> emit = delegate (JObject rec)
            {
                // The collision key is built from the key as it arrives, before any suffix is
                // added.
                string compound = (string)rec["_Source"] + "/" + (string)rec["_Key"];
                int n;
                // First occurrence keeps its key and stores 1; the second sees n=1, stores 2 and
                // becomes "Key#2"; a third sees 2 and becomes "Key#3".
                if (seen.TryGetValue(compound, out n))
                {
                    seen[compound] = n + 1;
                    rec["_Key"] = (string)rec["_Key"] + "#" + (n + 1);
                }
                else
                {
                    seen[compound] = 1;
                }

                // In indented mode the separator is written before every record except the first,
                // so no trailing comma follows the last record.
                if (minifiedJsonl)
                {
                    writer.WriteLine(rec.ToString(Formatting.None));
                }
                else
                {
                    if (!isFirst) writer.Write(",\n");
                    writer.Write(rec.ToString(Formatting.Indented));
                    isFirst = false;
                }
                written++;
            };

            // Each section is guarded: a broken registry skips itself, it never stalls the pass.
            IEnumerator[] sections =
            {
                Guard("Enums", Enums(emit)),
                Guard("ZDOVars", ZdoVars(emit)),
                Guard("ConsoleCommands", ConsoleCommands(emit)),
                Guard("SpawnLists", SpawnLists(emit)),
                Guard("CreatureSpawners", CreatureSpawners(emit)),
                Guard("Environments", Environments(emit)),
                Guard("RandomEvents", RandomEvents(emit)),
                Guard("PieceTables", PieceTables(emit)),
                Guard("Skills", SkillDefs(emit)),
                Guard("Localization", Localization(emit)),
            };

            // Progress is reported at the start of each section: with ten sections, index 3 sets
            // 30 and the end of the pass sets 100.
            for (int s = 0; s < sections.Length; s++)
            {
                if (DumpManager._cancelRequested) break;
                DumpManager._progress = (float)s / sections.Length * 100f;
                IEnumerator it = sections[s];
                while (true)
                {
                    bool more;
                    // Guard already swallows section exceptions, so this catch only sees failures
                    // outside the wrapped section itself.
                    try { more = it.MoveNext(); }
                    catch (Exception ex) { WeldevexLogger.Warn($"[Eye.Registry] section aborted: {ex.GetType().Name}: {ex.Message}"); break; }
                    if (!more) break;
                    // Flushing on every yield puts each finished batch on disk before the frame is
                    // given back.
                    writer.Flush();
                    yield return null;
                }
            }

            writer.Flush();
            DumpManager._progress = 100f;
            WeldevexLogger.Info($"[Eye.Registry] {written} registry records written.");
        }

        /// <summary>
        /// Every record starts with _Source and _Key, which emit reads to de-duplicate.
        /// </summary>
        private static JObject Rec(string source, string key) => new JObject { ["_Source"] = source, ["_Key"] = key };

        /// <summary>
        /// The cast to object tests for a real null reference and yields ""; the second test uses
        /// Unity's overloaded equality, which also treats destroyed objects as null, and reports
        /// those as "&lt;missing&gt;".
        /// </summary>
        private static string NameOf(UnityEngine.Object o) => (object)o == null ? "" : (o == null ? "<missing>" : o.name);
        #region Sections

        /// <summary>
        /// Only enum types among ApiExtractor.GameTypes are emitted, one record per enum with its
        /// member values.
        /// </summary>
        private static IEnumerator Enums(Action<JObject> emit)
        {
            int n = 0;
            foreach (Type t in ApiExtractor.GameTypes())
            {
                if (!t.IsEnum) continue;
                JObject rec = Rec("Enums", t.FullName);
                rec["Underlying"] = Enum.GetUnderlyingType(t).FullName;
                rec["IsFlags"] = t.GetCustomAttributes(typeof(FlagsAttribute), inherit: false).Length > 0;
                var vals = new JObject();
                try
                {
                    // Each value is converted to the underlying integer type before formatting, so
                    // a member is written as a number such as "4" rather than as its own name.
                    Type underlying = Enum.GetUnderlyingType(t);
                    string[] names = Enum.GetNames(t);
                    Array values = Enum.GetValues(t);
                    for (int i = 0; i < names.Length; i++)
                    {
                        vals[names[i]] = Convert.ToString(Convert.ChangeType(values.GetValue(i), underlying,
                            System.Globalization.CultureInfo.InvariantCulture),
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch (Exception ex) { vals["<error>"] = ex.GetType().Name; }
                rec["Values"] = vals;
                emit(rec);
                if (++n % 50 == 0) yield return null;
            }
        }

        /// <summary>
        /// Only int fields of ZDOVars are emitted, sorted by name; this section produces no
        /// intermediate frames.
        /// </summary>
        private static IEnumerator ZdoVars(Action<JObject> emit)
        {
            FieldInfo[] fields = typeof(ZDOVars).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            foreach (FieldInfo f in fields.OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                if (f.FieldType != typeof(int)) continue;
                JObject rec = Rec("ZDOVars", f.Name);
                rec["Hash"] = (int)f.GetValue(null);
                emit(rec);
            }
            yield break;
        }

        private static IEnumerator ConsoleCommands(Action<JObject> emit)
        {
            // Terminal.commands is a plain Dictionary<string, ConsoleCommand>.
            Dictionary<string, Terminal.ConsoleCommand> commands = Terminal.commands;
            // With no command registry the section emits nothing.
            if (commands == null) yield break;
            foreach (KeyValuePair<string, Terminal.ConsoleCommand> kv in commands.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                Terminal.ConsoleCommand c = kv.Value;
                // Null command entries are skipped, so their dictionary keys never appear in the
                // output.
                if (c == null) continue;
                JObject rec = Rec("ConsoleCommands", kv.Key);
                rec["Command"] = c.Command;
                rec["Description"] = c.Description;
                rec["IsCheat"] = c.IsCheat;
                rec["IsNetwork"] = c.IsNetwork;
                rec["OnlyServer"] = c.OnlyServer;
                rec["OnlyAdmin"] = c.OnlyAdmin;
                rec["IsSecret"] = c.IsSecret;
                rec["RemoteCommand"] = c.RemoteCommand;
                rec["AllowInDevBuild"] = c.AllowInDevBuild;
                emit(rec);
            }
            yield break;
        }

        private static IEnumerator SpawnLists(Action<JObject> emit)
        {
            // FindObjectsOfTypeAll also returns loaded assets, so lists that are not placed in a
            // scene are included.
            var lists = Resources.FindObjectsOfTypeAll<SpawnSystemList>();
            int n = 0;
            foreach (SpawnSystemList list in lists.Where(l => l != null).OrderBy(l => l.name, StringComparer.Ordinal))
            {
                string listName = list.name;
                if (list.m_spawners == null) continue;
                for (int i = 0; i < list.m_spawners.Count; i++)
                {
                    SpawnSystem.SpawnData sd = list.m_spawners[i];
                    if (sd == null) continue;
                    // The key is list name plus the entry's m_name, falling back to its prefab
                    // name; repeated entries in one list are disambiguated by emit's suffix, and
                    // _index keeps the original position.
                    JObject rec = Rec("SpawnLists", listName + "/" + (string.IsNullOrEmpty(sd.m_name) ? NameOf(sd.m_prefab) : sd.m_name));
                    rec["_list"] = listName;
                    rec["_index"] = i;
                    ValueExtractor.Walker.Walk(sd, "", rec);
                    emit(rec);
                    if (++n % 50 == 0) yield return null;
                }
            }
        }

        /// <summary>
        /// Walks from the transform up to the root and reverses, giving a path like
        /// "Root/Child/Spawner".
        /// </summary>
        private static string HierarchyPath(Transform t)
        {
            var parts = new List<string>();
            for (; t != null; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static IEnumerator CreatureSpawners(Action<JObject> emit)
        {
            CreatureSpawner[] found = Resources.FindObjectsOfTypeAll<CreatureSpawner>();
            int n = 0;
            foreach (CreatureSpawner cs in found
                .Where(c => c != null && !c.gameObject.scene.IsValid())
                .OrderBy(c => HierarchyPath(c.transform), StringComparer.Ordinal))
            {
                JObject rec = Rec("CreatureSpawners", HierarchyPath(cs.transform));
                ValueExtractor.Walker.Walk(cs, "", rec);
                emit(rec);
                if (++n % 50 == 0) yield return null;
            }
        }

        private static IEnumerator Environments(Action<JObject> emit)
        {
            EnvMan env = EnvMan.instance;
            if (env == null) yield break;
            // The counter is shared by environments and biome setups, so the yield cadence counts
            // both loops together.
            int n = 0;
            if (env.m_environments != null)
            {
                foreach (EnvSetup es in env.m_environments.Where(e => e != null).OrderBy(e => e.m_name, StringComparer.Ordinal))
                {
                    JObject rec = Rec("Environments", es.m_name);
                    ValueExtractor.Walker.Walk(es, "", rec);
                    emit(rec);
                    if (++n % 20 == 0) yield return null;
                }
            }
            if (env.m_biomes != null)
            {
                foreach (BiomeEnvSetup biomeEnv in env.m_biomes.Where(x => x != null)
                    .OrderBy(x => x.m_biome.ToString(), StringComparer.Ordinal)
                    .ThenBy(x => x.m_name, StringComparer.Ordinal))
                {
                    // Biome records are keyed by biome then setup name, since one environment name
                    // can occur under several biomes.
                    JObject rec = Rec("BiomeEnvironments", biomeEnv.m_biome.ToString() + "/" + biomeEnv.m_name);
                    ValueExtractor.Walker.Walk(biomeEnv, "", rec);
                    emit(rec);
                    if (++n % 20 == 0) yield return null;
                }
            }
        }

        private static IEnumerator RandomEvents(Action<JObject> emit)
        {
            RandEventSystem res = RandEventSystem.instance;
            if (res == null || res.m_events == null) yield break;
            int n = 0;
            foreach (RandomEvent ev in res.m_events.Where(e => e != null).OrderBy(e => e.m_name, StringComparer.Ordinal))
            {
                JObject rec = Rec("RandomEvents", ev.m_name);
                ValueExtractor.Walker.Walk(ev, "", rec);
                emit(rec);
                if (++n % 20 == 0) yield return null;
            }
        }

        private static IEnumerator PieceTables(Action<JObject> emit)
        {
            ObjectDB odb = ObjectDB.instance;
            // Without ObjectDB or its item list no tables can be discovered and nothing is
            // emitted.
            if (odb == null || odb.m_items == null) yield break;

            // PieceTables are shared across many tools; map each table to the tools using it.
            var usage = new Dictionary<PieceTable, List<string>>();
            // Tables are found only through items whose shared data references them, so a table
            // used by no item is never emitted.
            foreach (GameObject item in odb.m_items)
            {
                if (item == null) continue;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                PieceTable pt = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (pt == null) continue;
                List<string> users;
                // PieceTable references are used as dictionary keys, so two tools pointing at the
                // same table share one entry.
                if (!usage.TryGetValue(pt, out users)) { users = new List<string>(); usage[pt] = users; }
                users.Add(item.name);
            }

            int n = 0;
            foreach (KeyValuePair<PieceTable, List<string>> kv in usage.OrderBy(k => k.Key.name, StringComparer.Ordinal))
            {
                PieceTable pt = kv.Key;
                JObject rec = Rec("PieceTables", pt.name);
                // Tool names are sorted so the joined list is stable between runs, for example
                // "Cultivator|Hammer".
                rec["_tools"] = string.Join("|", kv.Value.OrderBy(s => s, StringComparer.Ordinal));
                rec["m_canRemovePieces"] = pt.m_canRemovePieces;
                rec["m_canRemoveFeasts"] = pt.m_canRemoveFeasts;
                rec["m_skill"] = pt.m_skill.ToString();
                rec["m_categoryLabels"] = pt.m_categoryLabels != null ? string.Join("|", pt.m_categoryLabels) : "";
                // The count includes null slots, while the Pieces list below skips them.
                rec["Pieces.<count>"] = pt.m_pieces != null ? pt.m_pieces.Count : 0;
                rec["Pieces"] = pt.m_pieces != null
                    ? string.Join("|", pt.m_pieces.Where(x => x != null).Select(x => x.name)) : "";
                emit(rec);

                // Each table record is followed by one Pieces record per non-null piece prefab,
                // keyed by table then piece name.
                if (pt.m_pieces == null) continue;
                foreach (GameObject p in pt.m_pieces)
                {
                    if (p == null) continue;
                    JObject pr = Rec("Pieces", pt.name + "/" + p.name);
                    pr["_table"] = pt.name;
                    Piece piece = p.GetComponent<Piece>();
                    if (piece != null)
                    {
                        pr["_displayName"] = ValueExtractor.Loc.Resolve(piece.m_name);
                        ValueExtractor.Walker.Walk(piece, "", pr);
                    }
                    else pr["<no Piece component>"] = "true";
                    pr["_components"] = string.Join("|", p.GetComponents<Component>()
                        .Where(c => c != null)
                        .Select(c => c.GetType().Name));
                    emit(pr);
                    // The counter advances only for piece records, not table records.
                    if (++n % 25 == 0) yield return null;
                }
            }
        }

        private static IEnumerator SkillDefs(Action<JObject> emit)
        {
            // Skill definitions come from the Player prefab when ZNetScene can supply it; errors
            // during that lookup are ignored and the local player is tried instead.
            Skills skills = null;
            try
            {
                GameObject player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
                if (player != null) skills = player.GetComponent<Skills>();
            }
            catch { }
            if (skills == null && Player.m_localPlayer != null)
                skills = Player.m_localPlayer.GetComponent<Skills>();
            // With neither source available the section emits nothing.
            if (skills == null || skills.m_skills == null) yield break;

            foreach (Skills.SkillDef sd in skills.m_skills.Where(d => d != null).OrderBy(d => d.m_skill.ToString(), StringComparer.Ordinal))
            {
                JObject rec = Rec("Skills", sd.m_skill.ToString());
                rec["_displayDesc"] = ValueExtractor.Loc.Resolve(sd.m_description);
                ValueExtractor.Walker.Walk(sd, "", rec);
                emit(rec);
            }
            yield break;
        }

        private static IEnumerator Localization(Action<JObject> emit)
        {
            // The section is skipped only when the setting exists and is false; a missing setting
            // lets localization be dumped.
            if (WeldevexConfig.DumpLocalization != null && !WeldevexConfig.DumpLocalization.Value) yield break;
            global::Localization loc = global::Localization.instance;
            if (loc == null || loc.m_translations == null) yield break;
            string lang = "";
            // If the selected language can't be read, every record carries an empty Language.
            try { lang = loc.GetSelectedLanguage(); } catch { }
            int n = 0;
            foreach (KeyValuePair<string, string> kv in loc.m_translations.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                JObject rec = Rec("Localization", kv.Key);
                rec["Language"] = lang;
                rec["Text"] = kv.Value;
                emit(rec);
                // Localization tables are large, so frames are yielded only every 500 records.
                if (++n % 500 == 0) yield return null;
            }
        }

        #endregion
        /// <summary>One bad section must not abort the registry pass.</summary>
        private static IEnumerator Guard(string name, IEnumerator inner)
        {
            // Steps the inner section one item at a time; an exception is logged with the section
            // name and turns into a normal end, so the outer loop moves on to the next section.
            while (true)
            {
                bool more;
                try { more = inner.MoveNext(); }
                catch (Exception ex) { WeldevexLogger.Warn($"[Eye.Registry] {name} failed: {ex.GetType().Name}: {ex.Message}"); break; }
                if (!more) break;
                // Whatever the inner section yields is replaced by null; only the step count
                // reaches the caller.
                yield return null;
            }
        }
    }
}
