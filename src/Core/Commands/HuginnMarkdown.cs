/*
 * Builds a Markdown report comparing a baseline dump with a current one and writes it to disk in
 * one pass. Write reads counts and headings from the summary JSON, and per-record lists from the
 * Collected object, whose Lists are keyed as file|KIND or file|KIND|source. Sections appear in a
 * fixed order: header table, files, breaking changes, body-only changes, additions, registries,
 * content, mod impact, and footer. List and Grouped handle all capped bullet output, and ModImpact
 * reads ModImpact_Dump.json from the current dump root itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LorbeLia.Core.Commands;

/// <summary>
/// Human-readable rendering of a Huginn result. Leads with what a mod author needs first, which is what will break.
/// </summary>
internal static class HuginnMarkdown
{
    /// <summary>
    /// Caps the bullets in one List, the type groups in one Grouped section, and the lines in the
    /// bridge-priority tally.
    /// </summary>
    private const int ListCap = 100;
    /// <summary>
    /// Caps how many members are shown for a single type before the line ends in an ellipsis or a
    /// "more" count.
    /// </summary>
    private const int PerTypeCap = 12;

    /// <summary>
    /// Builds the whole document in one StringBuilder and writes the file only at the end, so the
    /// file is written once, after every section has rendered. Manifest fields are read through
    /// null-tolerant helpers, so a missing manifest or key yields an empty table cell rather than
    /// an exception.
    /// </summary>
    public static void Write(string path, JObject summary, HuginnsReport.Collected c, string newRoot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Huginn's Report");
        sb.AppendLine();
        sb.AppendLine($"Structural diff of two Weldevex's Eye dumps. Generated {(string)summary["GeneratedUtc"]} by The Eye {(string)summary["TheEyeVersion"]}.");
        sb.AppendLine();
        sb.AppendLine("| | Baseline | Current |");
        sb.AppendLine("|---|---|---|");
        Row(sb, "Dump", (string)summary["Baseline"], (string)summary["Current"]);
        Row(sb, "Game", Game(c.OldManifest, "VersionString"), Game(c.NewManifest, "VersionString"));
        Row(sb, "Steam build", Game(c.OldManifest, "SteamBuildId"), Game(c.NewManifest, "SteamBuildId"));
        Row(sb, "Network version", Game(c.OldManifest, "NetworkVersion"), Game(c.NewManifest, "NetworkVersion"));
        Row(sb, "Build kind", Kind(c.OldManifest), Kind(c.NewManifest));
        Row(sb, "The Eye", Man(c.OldManifest, "TheEyeVersion"), Man(c.NewManifest, "TheEyeVersion"));
        Row(sb, "Plugins loaded", Bep(c.OldManifest), Bep(c.NewManifest));
        Row(sb, "World", WorldOf(c.OldManifest), WorldOf(c.NewManifest));
        sb.AppendLine();

        sb.AppendLine("## Files");
        sb.AppendLine();
        sb.AppendLine("| File | Baseline records | Added | Removed | Changed | Unchanged | Notes |");
        sb.AppendLine("|---|---:|---:|---:|---:|---:|---|");
        // If the summary has no Files object, an empty one is used, so the table keeps its header
        // and has no rows.
        foreach (var p in ((summary["Files"] as JObject) ?? new JObject()).Properties())
        {
            var f = p.Value as JObject ?? new JObject();
            // Notes are joined with "; ". For example, Note "x" plus SchemaAdded ["A","B"] gives
            // "x; new fields ignored: A, B".
            var notes = "";
            if (f["Note"] != null) notes = (string)f["Note"];
            if (f["SchemaAdded"] != null) notes += (notes.Length > 0 ? "; " : "") + "new fields ignored: " + string.Join(", ", ((JArray)f["SchemaAdded"]).Select(x => (string)x));
            if (f["SchemaRemoved"] != null) notes += (notes.Length > 0 ? "; " : "") + "dropped fields ignored: " + string.Join(", ", ((JArray)f["SchemaRemoved"]).Select(x => (string)x));
            if (p.Name.Equals("ZDO_Dump.json", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("Scene_Dump.json", StringComparison.OrdinalIgnoreCase))
                notes += (notes.Length > 0 ? "; " : "") + "world state";
            sb.AppendLine($"| {p.Name} | {N(f["BaselineRecords"])} | {N(f["Added"])} | {N(f["Removed"])} | {N(f["Changed"])} | {N(f["Unchanged"])} | {notes} |");
        }
        sb.AppendLine();

        // Each property of Breaking becomes one row, in the order the summary stores them.
        var breaking = summary["Breaking"] as JObject ?? new JObject();
        sb.AppendLine("## Breaking changes");
        sb.AppendLine();
        sb.AppendLine("What a mod compiled against the baseline will trip over on the current build.");
        sb.AppendLine();
        sb.AppendLine("| Kind | Count |");
        sb.AppendLine("|---|---:|");
        foreach (var b in breaking.Properties()) sb.AppendLine($"| {b.Name} | {N(b.Value)} |");
        sb.AppendLine();

        List(sb, "### API types removed", Get(c, "api_dump.json|REMOVED"), c);
        // Members in the Accessors section are left out here and in the additions list.
        Grouped(sb, "### API members removed", c.ApiMembers.Where(m => (string)m["Change"] == "Removed" && (string)m["Section"] != "Accessors"), m => (string)m["Section"] + "." + (string)m["Member"]);
        Grouped(sb, "### API signature changes (same member, different signature)", c.ApiMembers.Where(m => (string)m["Change"] == "SignatureChanged"),
            m => (string)m["Member"] + ": `" + (string)m["Old"] + "` -> `" + (string)m["NewValue"] + "`", oneLinePerItem: true);
        Grouped(sb, "### Type-only ripples (Vector2i -> Vector2s, Int16 -> Int32; body presumably unchanged)", c.ApiMembers.Where(m => (string)m["Change"] == "TypeOnlyRipple"),
            m => (string)m["Member"] + " -> " + (string)m["New"]);
        Grouped(sb, "### Renamed (same IL fingerprint under a new name)", c.ApiMembers.Where(m => (string)m["Change"] == "Renamed"), m => (string)m["Member"] + " -> " + (string)m["New"]);
        List(sb, "### RPC registrations removed", Get(c, "callgraph_dump.json|REMOVED|RPC"), c);
        List(sb, "### ZDOVars removed", Get(c, "registry_dump.json|REMOVED|ZDOVars"), c);
        List(sb, "### Console commands removed", Get(c, "registry_dump.json|REMOVED|ConsoleCommands"), c);

        var bodyOnly = c.ApiMembers.Where(m => (string)m["Change"] == "BodyChanged").ToList();
        sb.AppendLine("## Body-only changes (signature unchanged, IL changed)");
        sb.AppendLine();
        sb.AppendLine("Invisible to a signature diff. Harmony transpilers and anything that depends on exact behaviour live here. " + bodyOnly.Count.ToString(CultureInfo.InvariantCulture) + " methods.");
        sb.AppendLine();
        // Groups body-changed methods by type, largest group first with ties broken by ordinal
        // name, and shows at most 40 types. Each line lists up to PerTypeCap members and appends
        // ", ..." when more exist.
        foreach (var grp in bodyOnly.GroupBy(m => (string)m["Type"]).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(40))
        {
            sb.AppendLine("- `" + grp.Key + "` (" + grp.Count().ToString() + "): " + string.Join(", ", grp.Take(PerTypeCap).Select(m => "`" + (string)m["Member"] + "`")) + (grp.Count() > PerTypeCap ? ", ..." : ""));
        }
        sb.AppendLine();

        sb.AppendLine("## Additions");
        sb.AppendLine();
        List(sb, "### API types added", Get(c, "api_dump.json|ADDED"), c);
        Grouped(sb, "### API members added", c.ApiMembers.Where(m => (string)m["Change"] == "Added" && (string)m["Section"] != "Accessors"), m => (string)m["Section"] + "." + (string)m["Member"]);
        Grouped(sb, "### Enum values changed", c.ApiMembers.Where(m => (string)m["Change"] == "ValueChanged"), m => (string)m["Member"] + ": " + (string)m["Old"] + " -> " + (string)m["NewValue"]);
        List(sb, "### RPC registrations added", Get(c, "callgraph_dump.json|ADDED|RPC"), c);
        List(sb, "### ZDOVars added", Get(c, "registry_dump.json|ADDED|ZDOVars"), c);
        List(sb, "### Console commands added", Get(c, "registry_dump.json|ADDED|ConsoleCommands"), c);

        sb.AppendLine("## Registries");
        sb.AppendLine();
        // Registry keys have the form registry_dump.json|KIND|source. The third segment is the
        // source, and Distinct collapses the same source appearing under ADDED, REMOVED and
        // CHANGED.
        var regSources = c.Lists.Keys.Where(k => k.StartsWith("registry_dump.json|", StringComparison.Ordinal)).Select(k => k.Split('|')[2]).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
        if (regSources.Count > 0)
        {
            sb.AppendLine("| Source | Added | Removed | Changed |");
            sb.AppendLine("|---|---:|---:|---:|");
            // Count adds the overflow tally to the listed items, so these figures can exceed the
            // number of bullets List prints below.
            foreach (var s in regSources) sb.AppendLine($"| {s} | {Count(c, "registry_dump.json|ADDED|" + s)} | {Count(c, "registry_dump.json|REMOVED|" + s)} | {Count(c, "registry_dump.json|CHANGED|" + s)} |");
            sb.AppendLine();
            foreach (var s in regSources)
            {
                // These sources get only their counts in the table above, not per-item lists.
                if (s == "Localization" || s == "ZDOVars" || s == "ConsoleCommands") continue; // per-member noise, counted above
                List(sb, "### " + s + " added", Get(c, "registry_dump.json|ADDED|" + s), c);
                List(sb, "### " + s + " removed", Get(c, "registry_dump.json|REMOVED|" + s), c);
                // Only the Enums source gets a list of changed entries.
                if (s == "Enums") List(sb, "### Enums changed", Get(c, "registry_dump.json|CHANGED|" + s), c);
            }
        }

        sb.AppendLine("## Content");
        sb.AppendLine();
        List(sb, "### ObjectDB items added", Get(c, "objectdb_dump.json|ADDED"), c);
        List(sb, "### ObjectDB items removed", Get(c, "objectdb_dump.json|REMOVED"), c);
        List(sb, "### Prefabs added", Get(c, "prefabs_dump.json|ADDED"), c);
        List(sb, "### Prefabs removed", Get(c, "prefabs_dump.json|REMOVED"), c);
        // Flattens every values_dump CHANGED list into one list, prefixing each value with the
        // third key segment and a slash.
        var valueChanges = c.Lists.Keys.Where(k => k.StartsWith("values_dump.json|CHANGED|", StringComparison.Ordinal)).SelectMany(k => c.Lists[k].Select(v => k.Split('|')[2] + "/" + v)).ToList();
        List(sb, "### Values changed (field contents)", valueChanges, c);

        sb.AppendLine("## Mod impact (current build)");
        sb.AppendLine();
        // A failure inside ModImpact is written as an italic note in place of that section, so the
        // footer and the file write still happen.
        try { ModImpact(sb, newRoot, summary); }
        catch (Exception ex) { sb.AppendLine("_ModImpact section failed: " + ex.GetType().Name + "_"); }

        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine("Full detail: `" + Path.GetFileName((string)summary["Report"]) + "` (one line per ADDED / REMOVED / CHANGED record; CHANGED API records carry a `Members` list) and `Huginn_Summary.json`.");
        // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Summarises plugin health against the current build, using the header counts from the summary
    /// and per-plugin records from the dump file. It returns early when the file is missing or when
    /// no plugin needs a table row.
    /// </summary>
    private static void ModImpact(StringBuilder sb, string newRoot, JObject summary)
    {
        var path = Path.Combine(newRoot, "ModImpact_Dump.json");
        if (!File.Exists(path)) { sb.AppendLine("_No ModImpact_Dump.json in this dump._"); return; }
        var hdr = summary["ModImpact"] as JObject;
        if (hdr != null)
        {
            sb.AppendLine("Axis: **" + (string)hdr["Axis"] + "** build. " + N(hdr["Plugins"]) + " plugins scanned: " + N(hdr["Ok"]) + " ok, **" + N(hdr["Broken"]) + " broken**, " + N(hdr["Bridged"]) + " fully bridged by a preloader patcher, " + N(hdr["Unreadable"]) + " unreadable; " + N(hdr["UnresolvedRefs"]) + " unresolved and " + N(hdr["BridgedRefs"]) + " bridged references in total. " + N(hdr["PatchedGameMethods"]) + " game methods carry Harmony patches." + (((string)hdr["ScanDirs"] ?? "").Length > 0 ? " Static scan dirs: `" + (string)hdr["ScanDirs"] + "`." : ""));
        }
        sb.AppendLine();
        var rows = new List<JObject>();
        // Keeps ModImpact records whose Status is anything other than "ok", including records with
        // no Status at all.
        foreach (var o in HuginnsReport.ReadRecords(path)) if ((string)o["Type"] == "ModImpact" && (string)o["Status"] != "ok") rows.Add(o);
        if (rows.Count == 0) { sb.AppendLine("Every scanned plugin resolves against this build."); return; }
        sb.AppendLine("| Plugin | Status | Unresolved | Bridged | Patch problems | First unresolved references |");
        sb.AppendLine("|---|---|---:|---:|---:|---|");
        // Puts broken plugins first, then orders by plugin id using ordinal comparison.
        foreach (var r in rows.OrderBy(r => (string)r["Status"] == "broken" ? 0 : 1).ThenBy(r => (string)r["Plugin"], StringComparer.Ordinal))
        {
            var unres = r["Unresolved"] as JArray ?? new JArray();
            var bridged = r["Bridged"] as JArray ?? new JArray();
            var probs = r["PatchTargets"] != null ? r["PatchTargets"]["Problems"] as JArray : null;
            // Shows at most four unresolved references per row, each shortened by Short and
            // separated by HTML line breaks that the Markdown table cell can hold.
            var refs = string.Join("<br>", unres.Take(4).Select(u => "`" + Short((string)u["Ref"]) + "`"));
            if (probs != null && probs.Count > 0) refs += (refs.Length > 0 ? "<br>" : "") + string.Join("<br>", probs.Take(3).Select(p => "patch " + (string)p["Status"] + ": `" + (string)p["Target"] + "`"));
            // When a record carries an Error, that text replaces the reference and patch-problem
            // summary for the row.
            if ((string)r["Error"] != null) refs = (string)r["Error"];
            sb.AppendLine("| " + ((string)r["Name"] ?? (string)r["Plugin"]) + " `" + (string)r["File"] + "` | " + (string)r["Status"] + " | " + unres.Count + " | " + bridged.Count + " | " + (probs != null ? probs.Count : 0) + " | " + refs + " |");
        }
        sb.AppendLine();
        // The highest-leverage bridge candidates: references many different plugins are missing.
        var tally = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Maps each unresolved reference to the names of the plugins that lack it. Sorting by list
        // size then surfaces the references that the most plugins share.
        foreach (var r in rows) foreach (var u in (r["Unresolved"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var key = (string)u["Ref"];
            // An entry without a reference names nothing to bridge.
            if (key == null) continue;
            if (!tally.TryGetValue(key, out var who)) tally[key] = who = new List<string>();
            who.Add((string)r["Name"] ?? (string)r["Plugin"]);
        }
        if (tally.Count > 0)
        {
            sb.AppendLine("### Unresolved references by number of plugins (bridge priority)");
            sb.AppendLine();
            foreach (var kv in tally.OrderByDescending(kv => kv.Value.Count).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(ListCap))
                sb.AppendLine("- `" + kv.Key + "` (" + kv.Value.Count + "): " + string.Join(", ", kv.Value.Distinct().Take(8)) + (kv.Value.Count > 8 ? ", ..." : ""));
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Keeps strings of up to 110 characters as they are. Longer strings become the first 107
    /// characters plus "...", exactly 110 in total.
    /// </summary>
    private static string Short(string s) => s == null ? "" : (s.Length > 110 ? s.Substring(0, 107) + "..." : s);
    /// <summary>
    /// Returns an empty list for an absent key, so callers never need to check for null.
    /// </summary>
    private static List<string> Get(HuginnsReport.Collected c, string key) => c.Lists.TryGetValue(key, out var l) ? l : new List<string>();
    /// <summary>
    /// A missing key in either dictionary contributes zero. For example, 100 listed items plus an
    /// overflow of 25 gives "125".
    /// </summary>
    private static string Count(HuginnsReport.Collected c, string key) { c.Lists.TryGetValue(key, out var l); c.Overflow.TryGetValue(key, out var o); return ((l != null ? l.Count : 0) + o).ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Writes nothing at all, not even the title, for a null or empty list. For example, 130 items
    /// give a heading showing 130, then 100 bullets and "... and 30 more".
    /// </summary>
    private static void List(StringBuilder sb, string title, List<string>? items, HuginnsReport.Collected c)
    {
        if (items == null || items.Count == 0) return;
        sb.AppendLine(title + " (" + items.Count.ToString() + ")");
        sb.AppendLine();
        foreach (var s in items.Take(ListCap)) sb.AppendLine("- `" + s + "`");
        if (items.Count > ListCap) sb.AppendLine("- ... and " + (items.Count - ListCap).ToString() + " more (see the JSON report)");
        sb.AppendLine();
    }

    /// <summary>
    /// Groups members by their Type field in ordinal order and renders each through the caller's
    /// function. The result is either one comma-separated line per type or, with oneLinePerItem,
    /// one nested bullet per member.
    /// </summary>
    private static void Grouped(StringBuilder sb, string title, IEnumerable<JObject> members, Func<JObject, string> render, bool oneLinePerItem = false)
    {
        var all = members.ToList();
        if (all.Count == 0) return;
        var groups = all.GroupBy(m => (string)m["Type"]).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        sb.AppendLine(title + " (" + all.Count.ToString() + " in " + groups.Count.ToString() + " types)");
        sb.AppendLine();
        int done = 0;
        foreach (var g in groups)
        {
            // The post-increment lets exactly ListCap groups through. With 105 groups, the 101st
            // sees done equal to 100, prints "and 5 more types", and stops.
            if (done++ >= ListCap) { sb.AppendLine("- ... and " + (groups.Count - ListCap).ToString() + " more types (see the JSON report)"); break; }
            if (oneLinePerItem)
            {
                sb.AppendLine("- `" + g.Key + "`");
                foreach (var m in g.Take(PerTypeCap)) sb.AppendLine("  - " + render(m));
                if (g.Count() > PerTypeCap) sb.AppendLine("  - ... " + (g.Count() - PerTypeCap).ToString() + " more");
            }
            else
            {
                sb.AppendLine("- `" + g.Key + "`: " + string.Join(", ", g.Take(PerTypeCap).Select(m => "`" + render(m) + "`")) + (g.Count() > PerTypeCap ? ", ... " + (g.Count() - PerTypeCap).ToString() + " more" : ""));
            }
        }
        sb.AppendLine();
    }

    private static void Row(StringBuilder sb, string label, string a, string b) => sb.AppendLine("| " + label + " | " + a + " | " + b + " |");
    /// <summary>
    /// Turns both a missing token and an explicit JSON null into an empty cell.
    /// </summary>
    private static string N(JToken? t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString();
    private static string Man(JObject? m, string key) => m == null || m[key] == null ? "" : m[key].ToString();
    private static string Game(JObject? m, string key) => m == null || m["Game"] == null || m["Game"][key] == null ? "" : m["Game"][key].ToString();
    private static string Kind(JObject? m)
    {
        if (m == null || m["Game"] == null) return "";
        var g = m["Game"];
        // Only a real JSON boolean true counts. A string such as "true" leaves the flag false.
        bool dedi = g["IsDedicated"] != null && g["IsDedicated"].Type == JTokenType.Boolean && (bool)g["IsDedicated"];
        bool headless = g["Headless"] != null && g["Headless"].Type == JTokenType.Boolean && (bool)g["Headless"];
        // Either flag marks the build as a server, otherwise it is reported as a client. A missing
        // Game object gives an empty cell instead.
        return dedi || headless ? "server" : "client";
    }
    private static string Bep(JObject? m) => m == null || m["BepInEx"] == null || m["BepInEx"]["PluginCount"] == null ? "" : m["BepInEx"]["PluginCount"].ToString();
    private static string WorldOf(JObject? m)
    {
        if (m == null || m["World"] == null) return "";
        var w = m["World"];
        // Name "W" with ZdoCount 5 gives "W (5 ZDOs)". Either part is dropped when its key is
        // absent.
        return (w["Name"] != null ? w["Name"].ToString() : "") + (w["ZdoCount"] != null ? " (" + w["ZdoCount"].ToString() + " ZDOs)" : "");
    }
}
