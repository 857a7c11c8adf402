/*
 * Tests the rule helpers one by one. They cover ApiExtractor's assembly-name filter,
 * GameShape.StableHash, HuginnsReport's record keys, leaf deltas and API member diff,
 * ValueExtractor's byte cap, IlFingerprint, and DeepReflectionWalker. Most tests feed hand-built
 * JSON or reflection objects into static methods. The value-cap test needs a running GameFixture,
 * and the filter test temporarily replaces a process-wide config entry. M, Rec and Diff build
 * records shaped like API_Dump.json and flatten ApiMembers output into "Section|Member|Change|New"
 * strings so whole results compare as arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using LorbeLia.Core;
using LorbeLia.Core.Commands;
using LorbeLia.Core.Compat;
using LorbeLia.Core.Dumpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LorbeLia.Tests
{
    public class RuleTests
    {
        // ---- ApiExtractor.IsGameAssemblyName ----

        [Fact]
        public void IsGameAssemblyName_matches_prefix_star_and_exact_patterns_and_blank_falls_back_to_default()
        {
            // ApiAssemblyFilter is static and shared with every other test, so the original entry
            // is restored in finally.
            var saved = WeldevexConfig.ApiAssemblyFilter;
            string path = Path.Combine(Path.GetTempPath(), "lorbelia-rules-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                var cfg = new BepInEx.Configuration.ConfigFile(path);
                // The default "x" never matters, because each case below sets Value explicitly.
                WeldevexConfig.ApiAssemblyFilter = cfg.Bind("API", "ApiAssemblyFilter", "x", "d");

                // The value holds three entries: prefix "Foo", exact "Bar" after trimming, and an
                // empty entry from the trailing comma that matches nothing, not even the empty
                // name.
                WeldevexConfig.ApiAssemblyFilter.Value = "Foo*, Bar ,";
                Assert.True(ApiExtractor.IsGameAssemblyName("fooBAR"));      // prefix, case ignored
                Assert.False(ApiExtractor.IsGameAssemblyName("xFoo"));       // prefix only at the start
                Assert.True(ApiExtractor.IsGameAssemblyName("bar"));         // exact, trimmed, case ignored
                Assert.False(ApiExtractor.IsGameAssemblyName("Barx"));       // exact means exact
                Assert.False(ApiExtractor.IsGameAssemblyName(""));

                // A lone "*" accepts any name even when an earlier entry does not match.
                WeldevexConfig.ApiAssemblyFilter.Value = "Nope,*";
                Assert.True(ApiExtractor.IsGameAssemblyName("mscorlib"));

                // A value of only whitespace falls back to the built-in list. That list accepts
                // the four game names below and rejects gui_framework2 and UnityEngine, so
                // GUI_Framework is matched exactly.
                WeldevexConfig.ApiAssemblyFilter.Value = "   ";
                Assert.True(ApiExtractor.IsGameAssemblyName("assembly_valheim"));
                Assert.True(ApiExtractor.IsGameAssemblyName("Assembly_Utils"));
                Assert.True(ApiExtractor.IsGameAssemblyName("GUI_Framework"));
                Assert.True(ApiExtractor.IsGameAssemblyName("Splatform"));
                Assert.False(ApiExtractor.IsGameAssemblyName("gui_framework2"));
                Assert.False(ApiExtractor.IsGameAssemblyName("UnityEngine"));
            }
            finally
            {
                WeldevexConfig.ApiAssemblyFilter = saved;
                // A failed delete of the temp config file is ignored so it cannot hide the
                // assertion result.
                try { File.Delete(path); } catch { }
            }
        }

        // ---- GameShape.StableHash ----

        [Fact]
        public void StableHash_equals_the_game_hash_and_stops_at_nul()
        {
            // StableHash must reproduce the game's own GetStableHashCode extension for ordinary
            // strings.
            foreach (string s in new[] { "Player", "abcde" })
                Assert.Equal(s.GetStableHashCode(), GameShape.StableHash(s));

            // Hashing stops at the first NUL, so anything after it is ignored. Character order
            // still counts, as "ab" versus "ba" shows.
            Assert.Equal(GameShape.StableHash("ab"), GameShape.StableHash("ab\0c"));
            Assert.Equal(GameShape.StableHash("abc"), GameShape.StableHash("abc\0d"));
            Assert.NotEqual(GameShape.StableHash("ab"), GameShape.StableHash("ba"));
        }

        // ---- HuginnsReport.KeyOf / Deltas ----

        [Fact]
        public void KeyOf_uses_the_identity_of_each_dump_file()
        {
            // KeyOf picks the key rule by file name. The file name is matched regardless of case,
            // as the CallGraph_Dump.json and callgraph_dump.json pair shows.
            string K(string file, string json) => HuginnsReport.KeyOf(file, JObject.Parse(json));

            // A call-graph method record is keyed Type.Signature.
            Assert.Equal("Player.Update()", K("CallGraph_Dump.json", "{'Type':'Player','Signature':'Update()','Calls':[]}"));
            // An RpcRegistration index record is keyed Kind:RpcName@Registrar, and its Via field
            // does not take part.
            Assert.Equal("RpcRegistration:RPC_Damage@Character.Awake", K("callgraph_dump.json",
                "{'Type':'Index','Kind':'RpcRegistration','RpcName':'RPC_Damage','Registrar':'Character.Awake','Via':'ZNetView'}"));
            Assert.Equal("Caller:Player.Update()", K("callgraph_dump.json", "{'Type':'Index','Kind':'Caller','Method':'Player.Update()'}"));
            // A ZDO record is keyed by its UID alone, and Prefab is ignored.
            Assert.Equal("42:7", K("ZDO_DUMP.json", "{'UID':'42:7','Prefab':'Troll'}"));
            // Values and Registry records are keyed _Source/_Key.
            Assert.Equal("ObjectDB/m_items", K("Values_Dump.json", "{'_Source':'ObjectDB','_Key':'m_items','Name':'x'}"));
            Assert.Equal("ZNetScene/Troll", K("Registry_Dump.json", "{'_Source':'ZNetScene','_Key':'Troll'}"));
            // In the API dump, FullName wins over Name.
            Assert.Equal("Player", K("API_Dump.json", "{'FullName':'Player','Name':'Other'}"));
            // A ModImpact index record is keyed Kind:Target, and any other ModImpact record by its
            // Plugin value.
            Assert.Equal("Patch:Player.Update", K("ModImpact_Dump.json", "{'Type':'Index','Kind':'Patch','Target':'Player.Update','Plugin':'p'}"));
            Assert.Equal("com.example.mod", K("ModImpact_Dump.json", "{'Type':'Plugin','Plugin':'com.example.mod'}"));
            // Other files: _Key, then FullName, then Name, then UID.
            Assert.Equal("k", K("Prefabs_Dump.json", "{'_Key':'k','FullName':'f','Name':'n','UID':'u'}"));
            Assert.Equal("f", K("Prefabs_Dump.json", "{'FullName':'f','Name':'n','UID':'u'}"));
            Assert.Equal("n", K("ObjectDB_Dump.json", "{'Name':'n','UID':'u'}"));
            Assert.Equal("u", K("Scene_Dump.json", "{'UID':'u'}"));
        }

        [Fact]
        public void KeyOf_falls_back_to_a_content_hash_for_a_record_without_identity()
        {
            var rec = JObject.Parse("{'Prefab':'Troll','Pos':[1,2,3]}");
            // The fallback key is "#" plus the first 16 uppercase hex digits of SHA-256 over the
            // record's compact JSON, so property order and every value feed the key.
            string expected = "#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rec.ToString(Formatting.None)))).Substring(0, 16);
            string key = HuginnsReport.KeyOf("zdo_dump.json", rec);
            Assert.Equal(expected, key);
            // Changing one array element (3 to 4) changes the key.
            Assert.NotEqual(key, HuginnsReport.KeyOf("zdo_dump.json", JObject.Parse("{'Prefab':'Troll','Pos':[1,2,4]}")));
        }

        [Fact]
        public void Deltas_reports_changed_and_one_sided_leaves_and_truncates_past_max()
        {
            var a = JObject.Parse("{'a':{'b':1,'c':2},'list':[1,2],'gone':5}");
            var b = JObject.Parse("{'a':{'b':1,'c':3},'list':[1,2],'new':'x'}");

            // Nested objects are compared leaf by leaf and reported under dotted paths such as
            // "a.c". Equal arrays produce no entry.
            JObject d = HuginnsReport.Deltas(a, b, 100);
            // Paths found in the old record come first, then the paths that exist only in the new
            // one.
            Assert.Equal(new[] { "a.c", "gone", "new" }, d.Properties().Select(p => p.Name).ToArray());
            Assert.Equal(2, (int)d["a.c"]["Old"]);
            Assert.Equal(3, (int)d["a.c"]["New"]);
            Assert.Equal(5, (int)d["gone"]["Old"]);
            // A side on which the path is missing is written as a JSON null.
            Assert.Equal(JTokenType.Null, d["gone"]["New"].Type);
            Assert.Equal(JTokenType.Null, d["new"]["Old"].Type);
            Assert.Equal("x", (string)d["new"]["New"]);

            JObject t = HuginnsReport.Deltas(a, b, 2);
            // With a limit of 2, the first two deltas are kept and a "<truncated>" entry replaces
            // the rest.
            Assert.Equal(new[] { "a.c", "gone", "<truncated>" }, t.Properties().Select(p => p.Name).ToArray());
            Assert.Equal("more than 2 deltas", (string)t["<truncated>"]);
        }

        // ---- HuginnsReport.ApiMembers ----

        // One API_Dump.json method entry: "Foo(System.Int32)": "public System.Void Foo(System.Int32 a)".
        private static string M(string name, string param, string mods = "public") =>
            "'" + name + "(" + param + ")':'" + mods + " System.Void " + name + "(" + param + " a)'";

        /// <summary>
        /// Methods maps each signature key to its declaration text. MethodBodies, when given, maps
        /// the same key to an IL fingerprint of the form hash:length.
        /// </summary>
        private static JObject Rec(string methods, string bodies = null)
        {
            var o = new JObject { ["Methods"] = JObject.Parse("{" + methods + "}") };
            if (bodies != null) o["MethodBodies"] = JObject.Parse("{" + bodies + "}");
            return o;
        }

        // "Section|Member|Change|New" per reported member.
        private static string[] Diff(JObject oldRec, JObject newRec, Dictionary<string, long> counts = null) =>
            HuginnsReport.ApiMembers("T", oldRec, newRec, counts ?? new Dictionary<string, long>(), null)
                .Select(m => (string)m["Section"] + "|" + (string)m["Member"] + "|" + (string)m["Change"] + "|" + (string)m["New"]).ToArray();

        [Fact]
        public void ApiMembers_pairs_renames_only_for_an_equal_fingerprint_over_12_bytes_with_the_same_shape()
        {
            var counts = new Dictionary<string, long>();
            // Foo and Bar have the same shape and the same 13-byte fingerprint, so they pair as
            // one rename, with the new member in New.
            Assert.Equal(new[] { "Methods|Foo(System.Int32)|Renamed|Bar(System.Int32)" },
                Diff(Rec(M("Foo", "System.Int32"), "'Foo(System.Int32)':'00aabbccddeeff00:13'"),
                     Rec(M("Bar", "System.Int32"), "'Bar(System.Int32)':'00aabbccddeeff00:13'"), counts));
            // ApiMembers adds each reported change kind to the counts dictionary the caller passes
            // in.
            Assert.Equal(1L, counts["Renamed"]);

            // 12 IL bytes are too short to be evidence of a rename.
            Assert.Equal(new[] { "Methods|Foo(System.Int32)|Removed|", "Methods|Bar(System.Int32)|Added|" },
                Diff(Rec(M("Foo", "System.Int32"), "'Foo(System.Int32)':'00aabbccddeeff00:12'"),
                     Rec(M("Bar", "System.Int32"), "'Bar(System.Int32)':'00aabbccddeeff00:12'")));

            // The same print under another shape (now static) is no rename either.
            Assert.Equal(new[] { "Methods|Foo(System.Int32)|Removed|", "Methods|Bar(System.Int32)|Added|" },
                Diff(Rec(M("Foo", "System.Int32"), "'Foo(System.Int32)':'00aabbccddeeff00:13'"),
                     Rec(M("Bar", "System.Int32", "public static"), "'Bar(System.Int32)':'00aabbccddeeff00:13'")));
        }

        [Fact]
        public void ApiMembers_reports_type_only_ripple_before_signature_change()
        {
            var counts = new Dictionary<string, long>();
            // The same name and arity with Int16 changed to Int32 is classified TypeOnlyRipple,
            // and that check comes before SignatureChanged.
            Assert.Equal(new[] { "Methods|Foo(System.Int16)|TypeOnlyRipple|Foo(System.Int32)" },
                Diff(Rec(M("Foo", "System.Int16")), Rec(M("Foo", "System.Int32")), counts));
            Assert.Equal(1L, counts["TypeOnlyRipple"]);
        }

        [Fact]
        public void ApiMembers_reports_signature_change_only_for_a_single_same_name_same_arity_candidate()
        {
            var old = Rec(M("Foo", "System.Int32"));
            // Foo(String) is the only new one-parameter Foo, so it pairs with Foo(Int32). The
            // two-parameter overload stays Added.
            Assert.Equal(new[] { "Methods|Foo(System.Int32)|SignatureChanged|Foo(System.String)", "Methods|Foo(System.Int32,System.Int32)|Added|" },
                Diff(old, Rec(M("Foo", "System.String") + "," + M("Foo", "System.Int32,System.Int32"))));

            // Two candidates: nothing is paired.
            Assert.Equal(new[] { "Methods|Foo(System.Int32)|Removed|", "Methods|Foo(System.String)|Added|", "Methods|Foo(System.Single)|Added|" },
                Diff(old, Rec(M("Foo", "System.String") + "," + M("Foo", "System.Single"))));
        }

        [Fact]
        public void ApiMembers_reports_a_rewritten_body_under_an_unchanged_signature()
        {
            var counts = new Dictionary<string, long>();
            var oldRec = Rec(M("Foo", "System.Int32"), "'Foo(System.Int32)':'00aabbccddeeff00:40'");
            var newRec = Rec(M("Foo", "System.Int32"), "'Foo(System.Int32)':'11aabbccddeeff00:40'");
            // Only the hash half of the fingerprint differs (length 40 on both sides), so the
            // change lands in the MethodBodies section with an empty New.
            Assert.Equal(new[] { "MethodBodies|Foo(System.Int32)|BodyChanged|" }, Diff(oldRec, newRec, counts));
            Assert.Equal(1L, counts["BodyChanged"]);
            JToken r = HuginnsReport.ApiMembers("T", oldRec, newRec, new Dictionary<string, long>(), null)[0];
            // For a body change, the fingerprints are carried in Old and NewValue rather than New.
            Assert.Equal("00aabbccddeeff00:40", (string)r["Old"]);
            Assert.Equal("11aabbccddeeff00:40", (string)r["NewValue"]);
        }

        // ---- ValueExtractor: the byte cap ----

        [Fact]
        public void Values_stop_before_the_next_entry_once_the_cap_is_reached()
        {
            using GameFixture game = GameFixture.Start();
            // Values runs ValueExtractor synchronously with the given byte cap and parses its
            // comma-separated output as an array.
            JArray Values(int maxBytes)
            {
                MemoryStream ms = new MemoryStream();
                using (StreamWriter w = new StreamWriter(ms))
                {
                    System.Collections.IEnumerator e = new ValueExtractor().ExtractData(w, maxBytes);
                    while (e.MoveNext()) { }
                }
                return JArray.Parse("[" + Encoding.UTF8.GetString(ms.ToArray()) + "]");
            }

            Assert.True(Values(int.MaxValue).Count > 1);
            // Even a 1-byte cap yields exactly one record. The cap is checked only before an entry
            // starts, so the first entry is always written whole.
            Assert.Single(Values(1));
        }

        // ---- IlFingerprint.Compute ----

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string SampleA(int x) { return "alpha" + (x * 1000).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// NoOptimization keeps the four sample bodies in the same unoptimized form. SampleSame is
        /// a copy of SampleA with the same literals.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string SampleSame(int x) { return "alpha" + (x * 1000).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// This sample differs from SampleA only in its string literal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string SampleString(int x) { return "omega" + (x * 1000).ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// This sample differs from SampleA only in the integer constant, 1001 instead of 1000.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static string SampleInt(int x) { return "alpha" + (x * 1001).ToString(CultureInfo.InvariantCulture); }

        [Fact]
        public void IlFingerprint_is_equal_for_equal_bodies_and_changes_with_a_literal()
        {
            // The samples are private static, so lookup needs NonPublic | Static.
            MethodInfo Get(string n) => typeof(RuleTests).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static);
            string a = IlFingerprint.Compute(Get(nameof(SampleA)));
            int ilLength = Get(nameof(SampleA)).GetMethodBody().GetILAsByteArray().Length;

            // A fingerprint is 16 lowercase hex digits, a colon, and the IL length in bytes in
            // decimal.
            Assert.Matches("^[0-9a-f]{16}:[0-9]+$", a);
            Assert.EndsWith(":" + ilLength, a);
            // Two different methods with equal bodies get equal fingerprints, so a method's own
            // name does not enter the hash.
            Assert.Equal(a, IlFingerprint.Compute(Get(nameof(SampleSame))));

            // Same IL length, different literal: only the hash part may tell them apart.
            string s = IlFingerprint.Compute(Get(nameof(SampleString)));
            string i = IlFingerprint.Compute(Get(nameof(SampleInt)));
            // All four samples share one IL length, so only the hash can tell them apart.
            Assert.EndsWith(":" + ilLength, s);
            Assert.EndsWith(":" + ilLength, i);
            Assert.NotEqual(a, s);
            Assert.NotEqual(a, i);
            Assert.NotEqual(s, i);
        }

        // ---- DeepReflectionWalker.Walk (J14) ----

        private sealed class Node
        {
            /// <summary>
            /// The fields cover a typed reference, an object-typed slot and an array, so the walker
            /// is tested on all three kinds of path.
            /// </summary>
            public Node next;
            public object extra;
            public Node[] items;
        }

        private sealed class UnityHolder
        {
            public object live;
            public object dead;
        }

        /// <summary>
        /// The callback's (path, object) pairs are recorded in visit order.
        /// </summary>
        private static List<(string Path, object Obj)> WalkAll(object root)
        {
            var seen = new List<(string, object)>();
            DeepReflectionWalker.Walk(root, (p, o) => seen.Add((p, o)));
            return seen;
        }

        [Fact]
        public void Walk_reports_paths_once_per_object_and_skips_forbidden_types()
        {
            var a = new Node();
            var b = new Node();
            var c = new Node { extra = new System.Threading.CancellationTokenSource() };
            // The items array holds a null and a second reference to b. extra holds a
            // MemoryStream, a type that is never reported.
            var root = new Node { next = a, extra = new MemoryStream(), items = new[] { b, null, c, b } };
            // The cycle through a back to root must not make the walk loop or report root twice.
            a.next = root; // cycle back to the root

            var seen = WalkAll(root);
            // At requires exactly one visit recorded at the given path.
            object At(string p) => seen.Single(x => x.Path == p).Obj;

            Assert.Same(root, At("root"));
            Assert.Same(a, At("root.next"));
            Assert.Same(root.items, At("root.items"));
            Assert.Same(b, At("root.items[0]"));
            Assert.Same(c, At("root.items[1]")); // a null item does not advance the index
            // root and b are each reported once. The second b in the array is skipped, so no
            // "root.items[2]" path appears.
            Assert.Equal(1, seen.Count(x => ReferenceEquals(x.Obj, root)));
            Assert.Equal(1, seen.Count(x => ReferenceEquals(x.Obj, b)));
            // The five visits are root, a, the items array, b and c.
            Assert.Equal(5, seen.Count); // root, a, the array, b, c

            // Streams and CancellationTokenSources are neither reported nor entered, whether they
            // hang off root or off c.
            Assert.DoesNotContain(seen, x => x.Obj is Stream || x.Obj is System.Threading.CancellationTokenSource);
            Assert.DoesNotContain(seen, x => x.Path.StartsWith("root.extra", StringComparison.Ordinal));
        }

        [Fact]
        public void Walk_skips_a_destroyed_unity_object_and_reports_a_live_one()
        {
            // StatusEffect is a ScriptableObject, so CreateInstance gives real Unity objects for
            // live and dead.
            var live = ScriptableObject.CreateInstance<StatusEffect>();
            var dead = ScriptableObject.CreateInstance<StatusEffect>();
            UnityEngine.Object.Destroy(dead);
            // Unity's overloaded equality reports the destroyed object as null while the C#
            // reference in the holder stays non-null.
            Assert.True(dead == null);
            try
            {
                var seen = WalkAll(new UnityHolder { live = live, dead = dead });
                Assert.Contains(seen, x => x.Path == "root.live" && ReferenceEquals(x.Obj, live));
                // The walker applies Unity's null check, so the destroyed object is neither
                // reported nor walked into.
                Assert.DoesNotContain(seen, x => ReferenceEquals(x.Obj, dead));
                Assert.DoesNotContain(seen, x => x.Path.StartsWith("root.dead", StringComparison.Ordinal));
            }
            finally
            {
                // The live instance is destroyed in finally so it does not outlast the test.
                UnityEngine.Object.Destroy(live);
            }
        }
    }
}
