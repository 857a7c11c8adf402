/*
 * Turns the item, recipe, status-effect, prefab, vegetation and location registries into one flat
 * JSON object per entry, keyed by dotted field paths. Extract is a single iterator that visits
 * each registry in turn, builds a JObject with _Key and _Source, passes it to Walker to reflect
 * over public fields, and writes it through WriteEntry as indented comma-separated JSON or as one
 * minified line per entry. Walker keeps its visited set and node counter in static fields that
 * each Walk call resets, so every walked root gets a fresh budget. Loc turns "$" tokens into
 * display text. Nothing is written until the returned IEnumerator is advanced, and it must be
 * driven to the end for the full dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.Dumpers
{
    /// <summary>
    /// Produces the "Values" dump; both public entry points return the same Extract iterator and
    /// differ only in output format and size cap.
    /// </summary>
    public class ValueExtractor : IDataExtractor
    {
        public string ExtractorName => "Values";
        public string OutputFileName => "Values_Dump.json";

        public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
        {
            return Extract(writer, false, maxBytes);
        }

        public IEnumerator ExtractDataToZip(StreamWriter writer)
        {
            // Minified JSONL with the cap at int.MaxValue; written is only counted in indented
            // mode, so here it stays 0 anyway.
            return Extract(writer, true, int.MaxValue);
        }

        IEnumerator Extract(StreamWriter writer, bool minifiedJsonl, int maxBytes)
        {
            // Shared with WriteEntry through the closure, so a separator goes before every entry
            // but the first.
            bool isFirst = true;
            // Approximate size of the indented file, counted as CallGraphExtractor counts it: UTF-16
            // characters plus two for the separator. Once it reaches maxBytes, each section's loop
            // stops before its next entry, so the last entry written may pass the cap. The zip
            // pass has no cap.
            long written = 0;

            // Indented mode writes no surrounding brackets, only the separator between entries:
            // entries A, B, C come out as "A,\nB,\nC". In minified mode neither isFirst nor
            // written changes.
            void WriteEntry(JObject entry)
            {
                if (minifiedJsonl)
                {
                    writer.WriteLine(entry.ToString(Formatting.None));
                    return;
                }
                if (!isFirst) writer.Write(",\n");
                string json = entry.ToString(Formatting.Indented);
                writer.Write(json);
                // A 300-character entry adds 302, although the last entry is never followed by a
                // separator.
                written += json.Length + 2;
                isFirst = false;
            }

            // ---- Items -------------------------------------------------------
            if (ObjectDB.instance != null)
            {
                var odb = ObjectDB.instance;

                // Only prefabs carrying an ItemDrop become entries; the others are skipped but
                // still counted toward the every-tenth yield.
                if (odb.m_items != null && odb.m_items.Count > 0)
                {
                    int count = 0;
                    foreach (var itemGo in odb.m_items)
                    {
                        // yield break ends the whole iterator, so cancellation or reaching the cap
                        // while writing items also skips recipes, status effects, prefabs and
                        // zones.
                        if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                        if (itemGo != null)
                        {
                            var drop = itemGo.GetComponent<ItemDrop>();
                            if (drop != null)
                            {
                                var entry = new JObject();
                                entry["_Key"] = itemGo.name;
                                entry["_Source"] = "Items";
                                // The concrete component list, because an item can carry several
                                // and knowing which are present is very useful.
                                entry["_components"] = string.Join("|",
                                    itemGo.GetComponents<Component>().Where(c => c != null)
                                          .Select(c => c.GetType().Name));

                                // _displayName/_displayDesc are resolved from the tokens held in
                                // m_itemData.m_shared.m_name / m_description.
                                var shared = drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                                if (shared != null)
                                {
                                    entry["_displayName"] = Loc.Resolve(shared.m_name);
                                    entry["_displayDesc"] = Loc.Resolve(shared.m_description);
                                }
                                // Paths start at m_itemData's own fields, so the shared name shows
                                // up as "m_shared.m_name" next to _displayName.
                                Walker.Walk(drop.m_itemData, "", entry); // recursive walk
                                WriteEntry(entry);
                            }
                        }

                        count++;
                        // Null elements are counted too; every tenth element control goes back to
                        // whatever drives the iterator, spreading a long registry over many steps.
                        if (count % 10 == 0) { yield return null; }
                    }
                }

                if (odb.m_recipes != null && odb.m_recipes.Count > 0)
                {
                    int count = 0;
                    foreach (var recipe in odb.m_recipes)
                    {
                        if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                        if (recipe != null)
                        {
                            var entry = new JObject();
                            // Falls back to the recipe asset's own name when it has no item, or
                            // the item's object is gone.
                            entry["_Key"] = recipe.m_item != null && recipe.m_item.gameObject != null
                                ? recipe.m_item.gameObject.name
                                : recipe.name;
                            entry["_Source"] = "Recipes";
                            Walker.Walk(recipe, "", entry); // recursive walk
                            WriteEntry(entry);
                        }
                        count++;
                        if (count % 10 == 0) { yield return null; }
                    }
                }

                if (odb.m_StatusEffects != null && odb.m_StatusEffects.Count > 0)
                {
                    int count = 0;
                    foreach (var se in odb.m_StatusEffects)
                    {
                        if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                        if (se != null)
                        {
                            var entry = new JObject();
                            entry["_Key"] = se.name;
                            entry["_Source"] = "StatusEffects";
                            // The key is the prefab name, not the display name - include the
                            // localized name so the dump is searchable by it.
                            entry["_displayName"] = Loc.Resolve(se.m_name);
                            // And the concrete script class.
                            entry["_class"] = se.GetType().Name;
                            Walker.Walk(se, "", entry); // recursive walk
                            WriteEntry(entry);
                        }
                        count++;
                        if (count % 10 == 0) { yield return null; }
                    }
                }
            }

            // ---- Prefabs -----------------------------------------------------
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null
                && ZNetScene.instance.m_prefabs.Count > 0)
            {
                // Only recurse into the game's own code. Unity components (renderers,
                // materials, colliders, rigidbodies) would otherwise flood the dump.
                var gameAssembly = typeof(ZNetScene).Assembly;

                int count = 0;
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                    if (prefab != null)
                    {
                        var entry = new JObject();
                        entry["_Key"] = prefab.name;
                        entry["_Source"] = "Prefabs";

                        // The component list tells you a lot about what an object IS, and the
                        // names of its direct children are listed too.
                        Component[] comps = null;
                        try
                        {
                            // If this throws, comps stays null and the entry is still written with
                            // only _Key and _Source.
                            comps = prefab.GetComponents<Component>();
                        }
                        catch { }

                        if (comps != null)
                        {
                            entry["_components"] = string.Join("|", comps.Where(c => c != null)
                                .Select(c => c.GetType().Name));

                            var kids = new List<string>();
                            int n = prefab.transform.childCount;
                            // At most 32 child names, in transform order; any further children are
                            // dropped with no marker.
                            for (int i = 0; i < n && i < 32; i++)
                                kids.Add(prefab.transform.GetChild(i).name);
                            if (kids.Count > 0) entry["_children"] = string.Join("|", kids);

                            // Walk every component from the game's assembly, prefixing each
                            // field with the component's type name.
                            foreach (var comp in comps)
                            {
                                if (comp == null) continue;
                                var ct = comp.GetType();
                                // Components from other assemblies appear only by type name in
                                // _components and contribute no fields.
                                if (ct.Assembly != gameAssembly) continue;
                                // Each Walk call resets the visited set and node budget, so a
                                // prefab with three game components can emit up to 3 × 25000
                                // nodes, and an object reachable from two components is written
                                // under both prefixes, e.g. "ItemDrop.m_itemData...".
                                Walker.Walk(comp, ct.Name + ".", entry);
                            }
                        }

                        WriteEntry(entry);
                    }
                    count++;
                    if (count % 10 == 0) { yield return null; }
                }
            }

            // ---- Zones -------------------------------------------------------
            if (ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.m_vegetation != null
                    && ZoneSystem.instance.m_vegetation.Count > 0)
                {
                    int count = 0;
                    foreach (var veg in ZoneSystem.instance.m_vegetation)
                    {
                        if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                        if (veg != null)
                        {
                            var entry = new JObject();
                            // The key is taken from the first of these fields that holds a name.
                            entry["_Key"] = Walker.NameOf(veg, "m_name", "m_prefab");
                            entry["_Source"] = "Vegetation";
                            Walker.Walk(veg, "", entry);
                            WriteEntry(entry);
                        }
                        count++;
                        if (count % 10 == 0) { yield return null; }
                    }
                }

                if (ZoneSystem.instance.m_locations != null
                    && ZoneSystem.instance.m_locations.Count > 0)
                {
                    int count = 0;
                    foreach (var loc in ZoneSystem.instance.m_locations)
                    {
                        if (DumpManager._cancelRequested || written >= maxBytes) yield break;
                        if (loc != null)
                        {
                            var entry = new JObject();
                            entry["_Key"] = Walker.NameOf(loc, "m_prefabName", "m_prefab");
                            entry["_Source"] = "Locations";
                            Walker.Walk(loc, "", entry);
                            WriteEntry(entry);
                        }
                        count++;
                        if (count % 10 == 0) { yield return null; }
                    }
                }
            }
        }

        // --- Generic object walker --------------------------------------------
        //
        // Walks every public instance field of an object, recursing into nested
        // objects and collections, so the dump covers whatever fields the game's
        // components carry.
        internal static class Walker
        {
            /// <summary>
            /// Fields of the root are emitted at depth 0; a nested object reached at depth 4 is
            /// written as "&lt;TypeName&gt;" instead of being walked.
            /// </summary>
            public const int MaxDepth = 4;
            /// <summary>
            /// Only the first 32 elements of any collection are written or expanded.
            /// </summary>
            public const int MaxCollection = 32;
            /// <summary>
            /// Counts every Emit call, including null fields and each collection element, per Walk
            /// call.
            /// </summary>
            public const int NodeBudget = 25000;
            /// <summary>
            /// Matched as ordinal substrings of the full type name, so "System.IO" also excludes
            /// System.IO.Compression types and "d__" excludes any type whose name contains it
            /// anywhere.
            /// </summary>
            static readonly string[] Forbidden = {
                "PlayFab", "Steamworks", "System.Threading", "System.Net",
                "System.IO", "System.Reflection", "System.Runtime",
                "System.Security", "System.Diagnostics",
                "UnityEngine.Networking", "UnityEngine.AsyncOperation",
                "UnityEngine.ResourceRequest", "<>", "c__DisplayClass",
                "d__", "PrivateImplementationDetails"
            };

            /// <summary>
            /// Per-walk state kept in static fields; Walk resets all three at the start, so nothing
            /// carries from one entry to the next.
            /// </summary>
            static HashSet<object> _seen;
            static int _nodes;
            static bool _blown;

            internal static void Walk(object root, string prefix, JObject w)
            {
                if (root == null) return;
                // Reference identity, so two distinct objects that merely compare equal are not
                // taken for a repeat.
                if (_seen == null) _seen = new HashSet<object>(RefComparer.Instance);
                else _seen.Clear();
                _nodes = 0; _blown = false;
                try { Recurse(root, prefix, 0, w); }
                catch (Exception e) { w[prefix + "<walk-error>"] = e.GetType().Name; }
                if (_blown) w[prefix + "<budget-exceeded>"] =
                    "stopped at " + _nodes + " nodes";
                _seen.Clear();
            }

            static void Recurse(object obj, string prefix, int depth, JObject w)
            {
                // A root of a forbidden type emits nothing at all, whereas a forbidden nested
                // value gets a "<TypeName>" placeholder in Emit.
                if (obj == null || depth > MaxDepth || _blown) return;
                var t = obj.GetType();
                if (IsForbidden(t)) return;

                foreach (var f in Fields(t))
                {
                    if (_blown) return;
                    object v;
                    try { v = f.GetValue(obj); }
                    catch (Exception e) { w[prefix + f.Name] = "<err:" + e.GetType().Name + ">"; continue; }
                    Emit(v, prefix + f.Name, depth, w);
                }
            }

            static void Emit(object v, string path, int depth, JObject w)
            {
                if (_blown) return;
                // The counter rises before the null check, so null fields count toward the budget;
                // the value that trips it is not written.
                if (++_nodes > NodeBudget) { _blown = true; return; }
                if (v == null) { w[path] = ""; return; }

                var t = v.GetType();
                var asObj = v as UnityEngine.Object;
                // The cast to object tests the real reference, then Unity's overloaded == reports
                // destroyed objects as null, giving "<missing>". Unity objects are only named,
                // never walked into.
                if ((object)asObj != null) { w[path] = asObj == null ? "<missing>" : asObj.name; return; }
                if (IsScalar(t)) { w[path] = Scalar(v); return; }

                // Collection? Expand each element while shallow, otherwise write a short form.
                if (v is System.Collections.IEnumerable ie && !(v is string))
                {
                    // Collections met at depth 0, 1 or 2 are expanded; deeper ones get one Shallow
                    // value per element. A depth-0 list of three objects gives "path[0].field" …
                    // "path[2].field" and "path.<count>" = "3".
                    bool expand = depth < 3;
                    int i = 0;
                    foreach (var e in ie)
                    {
                        if (_blown) return;
                        // On the 33rd element the loop stops, so <count> reads 32 and the true
                        // length stays unknown.
                        if (i >= MaxCollection) { w[path + ".<truncated>"] = "true"; break; }
                        if (expand) Emit(e, path + "[" + i + "]", depth + 1, w);
                        else w[path + "[" + i + "]"] = Shallow(e);
                        i++;
                    }
                    // Not written when the budget runs out mid-collection, because the return
                    // above leaves first.
                    w[path + ".<count>"] = i.ToString(CultureInfo.InvariantCulture);
                    return;
                }

                if (depth >= MaxDepth || IsForbidden(t)) { w[path] = "<" + t.Name + ">"; return; }
                // Value types are never tracked. Any second sighting of the same instance, whether
                // a real cycle or just one object shared by two fields, gives "<cycle:TypeName>".
                if (!t.IsValueType && !_seen.Add(v)) { w[path] = "<cycle:" + t.Name + ">"; return; }
                Recurse(v, path + ".", depth + 1, w);
            }

            /// <summary>
            /// The non-expanding form for elements of deep collections: a name, a scalar string or
            /// "&lt;TypeName&gt;", never fields.
            /// </summary>
            static string Shallow(object e)
            {
                if (e == null) return "";
                var uo = e as UnityEngine.Object;
                if ((object)uo != null) { if (uo == null) return "<missing>"; return uo.name; }
                var t = e.GetType();
                return IsScalar(t) ? Scalar(e) : "<" + t.Name + ">";
            }

            /// <summary>
            /// Returns an empty array if reflection fails, so that type contributes no fields
            /// rather than aborting the walk.
            /// </summary>
            static IEnumerable<FieldInfo> Fields(Type t)
            {
                // Every public instance field at any level of the hierarchy.
                // BindingFlags.DeclaredOnly is deliberately NOT set - we want
                // inherited fields like Piece.m_name too.
                try { return t.GetFields(BindingFlags.Public | BindingFlags.Instance); }
                catch (Exception) { return new FieldInfo[0]; }
            }

            static bool IsScalar(Type t)
            {
                // Vector, quaternion and color structs count as scalars so they print as one
                // comma-joined value instead of being walked field by field.
                return t.IsPrimitive || t.IsEnum || t == typeof(string)
                    || t == typeof(decimal) || t == typeof(DateTime)
                    || t == typeof(Vector2) || t == typeof(Vector3)
                    || t == typeof(Vector4) || t == typeof(Quaternion)
                    || t == typeof(Color) || t == typeof(Color32);
            }

            static string Scalar(object v)
            {
                if (v is string s) return s;
                // "R" gives a string that parses back to the same value, e.g. 0.1f as "0.1", in
                // invariant culture regardless of the game's locale.
                if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
                if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
                if (v is bool b) return b ? "true" : "false";
                // Enum names; a flags value with two bits set prints as "A, B".
                if (v is Enum e) return e.ToString();
                if (v is Vector2 v2) return F(v2.x) + "," + F(v2.y);
                if (v is Vector3 v3) return F(v3.x) + "," + F(v3.y) + "," + F(v3.z);
                if (v is Vector4 v4) return F(v4.x) + "," + F(v4.y) + "," + F(v4.z) + "," + F(v4.w);
                if (v is Quaternion q) return F(q.x) + "," + F(q.y) + "," + F(q.z) + "," + F(q.w);
                if (v is Color c) return F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a);
                // Channels are bytes, printed as integers, e.g. "255,128,0,255".
                if (v is Color32 c32) return c32.r + "," + c32.g + "," + c32.b + "," + c32.a;
                // Covers integers, char, decimal and DateTime, all formatted with the invariant
                // culture.
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

            static bool IsForbidden(Type t)
            {
                // FullName can be null, e.g. for generic type parameters, so the short name is
                // matched instead.
                var name = t.FullName ?? t.Name;
                for (int i = 0; i < Forbidden.Length; i++)
                    if (name.IndexOf(Forbidden[i], StringComparison.Ordinal) >= 0) return true;
                return false;
            }

            /// <summary>
            /// Tries each named public field in order and returns the first live Unity object's
            /// name or non-empty string, otherwise the type name.
            /// </summary>
            internal static string NameOf(object o, params string[] candidates)
            {
                var t = o.GetType();
                foreach (var c in candidates)
                {
                    var f = t.GetField(c, BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue;
                    object v;
                    try { v = f.GetValue(o); }
                    catch { continue; }
                    if (v == null) continue;
                    var asObj = v as UnityEngine.Object;
                    // A destroyed Unity object is skipped and the next candidate tried.
                    if ((object)asObj != null) { if (asObj != null) return asObj.name; continue; }
                    var s = v as string;
                    if (!string.IsNullOrEmpty(s)) return s;
                }
                return t.Name;
            }

            sealed class RefComparer : IEqualityComparer<object>
            {
                public static readonly RefComparer Instance = new RefComparer();
                public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
                /// <summary>
                /// Identity hash that ignores any overridden GetHashCode, matching the
                /// reference-only Equals above.
                /// </summary>
                public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
            }
        }

        internal static class Loc
        {
            /// <summary>
            /// Empty or null gives ""; text without a leading '$' is returned as is; a token is
            /// returned unchanged when there is no Localization instance or Localize throws.
            /// </summary>
            internal static string Resolve(string token)
            {
                if (string.IsNullOrEmpty(token)) return "";
                if (token[0] != '$') return token;
                try
                {
                    var l = Localization.instance;
                    return l != null ? l.Localize(token) : token;
                }
                catch { return token; }
            }
        }
    }
}
