/*
 * Builds small plug-in assemblies with Mono.Cecil in a per-test temp folder and checks the
 * mod-impact records reported for them. The records come either from the running fixture's
 * dump_eye command or from driving ModImpactExtractor directly. Dll creates an assembly holding
 * Mods.Mod, Calls and Patch add IL and Harmony attributes to it, Attr and Arg encode attribute
 * constructor arguments, and Save writes the file. All of this must finish before the scan starts,
 * because the scan reads only what is on disk. Plugin then picks one plugin's record out of the
 * parsed JSON, and Dispose removes the whole temp tree.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using LorbeLia.Core.Dumpers;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorbeLia.Tests
{
    /// <summary>
    /// J13 Mod impact: plug-in DLLs made with Cecil at test time are scanned against the game
    /// assembly, once through a typed dump_eye and otherwise through the extractor itself.
    /// </summary>
    public sealed class ModImpactTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets its own GUID-named
        /// root and parallel tests never share scan folders; Dir creates subfolders under it.
        /// </summary>
        private readonly string m_temp = Path.Combine(Path.GetTempPath(), "lorbelia-mi-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only IOException is swallowed, so a locked file left in the folder does not fail an
            // otherwise passing test; other exception types still propagate.
            try { Directory.Delete(m_temp, true); } catch (IOException) { }
        }

        [Fact]
        public void DumpEyeScan_RecordsEachPluginAndReportsTheBrokenOne()
        {
            string scan = Dir("scan");
            // Ok.dll calls the real ZNetScene.GetPrefab(string), so every reference it makes
            // resolves against the game.
            ModuleDefinition ok = Dll("Ok");
            Calls(ok, ok.ImportReference(typeof(ZNetScene).GetMethod("GetPrefab", new[] { typeof(string) })));
            Save(ok, scan);
            ModuleDefinition broken = Dll("Broken");
            // Broken.dll calls an instance method on ZNetScene that the game type does not define,
            // which must show up as exactly one unresolved reference.
            Calls(broken, Missing(broken, "NoSuchMethod"));
            Save(broken, scan);
            ModuleDefinition named = Dll("Named");
            // Types[1] is Mods.Mod, because Types[0] is the module's own <Module> type. The
            // BepInPlugin attribute makes the record key "static:my.guid" instead of
            // "file:Named.dll", and it supplies Name and Version.
            named.Types[1].CustomAttributes.Add(Attr(named, typeof(BepInEx.BepInPlugin), "my.guid", "My Mod", "1.0"));
            Save(named, scan);

            using var game = GameFixture.Start();
            // A first dump without a scan directory comes before the real one; the two dumps must
            // end up in different directories, which the NotEqual assertion below checks.
            string first = game.Dump("dump_eye noml");
            GameFixture.NextSecond();
            string dir = game.Dump("dump_eye noml scan=" + scan);
            Assert.NotEqual(first, dir);
            // Records reads the JSON records of ModImpact_Dump.json from the dump directory.
            JArray records = GameFixture.Records(dir, "ModImpact_Dump.json");

            // A plugin without a BepInPlugin attribute is keyed "file:" plus its file name.
            Assert.Equal("ok", (string)Plugin(records, "file:Ok.dll")["Status"]);
            JObject bad = Plugin(records, "file:Broken.dll");
            Assert.Equal("broken", (string)bad["Status"]);
            // Ref is Cecil's full method name, in the form return type, declaring type, "::", name
            // and parameter list.
            JObject unresolved = (JObject)Assert.Single((JArray)bad["Unresolved"]);
            Assert.Equal("System.Void ZNetScene::NoSuchMethod()", (string)unresolved["Ref"]);
            // UsedBy names each calling method as Type::Method, which here is the single Use
            // method that Calls emitted.
            Assert.Equal(new[] { "Mods.Mod::Use" }, unresolved["UsedBy"].Select(x => (string)x));
            JObject static_ = Plugin(records, "static:my.guid");
            Assert.Equal(("My Mod", "1.0", "Named.dll"), ((string)static_["Name"], (string)static_["Version"], (string)static_["File"]));

            // The summary is the only record of Kind ModImpactSummary, and it is written as an
            // Index record.
            JObject summary = records.OfType<JObject>().Single(r => (string)r["Kind"] == "ModImpactSummary");
            Assert.Equal("Index", (string)summary["Type"]);
            // The plug-in itself is loaded and scanned too.
            Assert.Equal("ok", (string)Plugin(records, "weldevex.theeye")["Status"]);
            // Four plugins are counted: the three scanned files plus the loaded extension itself.
            // Three are ok (Ok, Named and weldevex.theeye), one is broken and none is bridged.
            Assert.Equal((4, 3, 1, 0), ((int)summary["Plugins"], (int)summary["Ok"], (int)summary["Broken"], (int)summary["Bridged"]));
            Assert.Equal(new[] { "file:Broken.dll" }, summary["BrokenPlugins"].Select(x => (string)x));
            // With the active-area override off nothing of the game is patched.
            Assert.DoesNotContain(records, r => (string)r["Kind"] == "HarmonyPatch"
                && r["Prefixes"].Any(p => ((string)p).StartsWith("weldevex.theeye -> ", StringComparison.Ordinal)));

            // The Huginn report lists mod impact only for plugins with problems, so the healthy
            // files must not appear in that section.
            string report = File.ReadAllText(Path.Combine(dir, "Huginn_Report.md"));
            // The search starts at the "## Mod impact" heading, so mentions of the same file names
            // in earlier report sections cannot satisfy or break the assertions.
            string impact = report.Substring(report.IndexOf("## Mod impact", StringComparison.Ordinal));
            // The table row is matched only up to the opening backtick of its next cell.
            Assert.Contains("| Broken `Broken.dll` | broken | 1 | 0 | 0 | `", impact);
            Assert.DoesNotContain("Ok.dll", impact);
            Assert.DoesNotContain("Named.dll", impact);
        }

        [Fact]
        public void HarmonyPatchAttributes_AreResolvedAgainstTheGame()
        {
            string scan = Dir("scan");
            ModuleDefinition m = Dll("Patches");
            TypeReference zns = m.ImportReference(typeof(ZNetScene));
            // This is a type reference in the game assembly's scope to a type the game lacks, so
            // its lookup fails with type-missing.
            TypeReference gone = new TypeReference("", "NoSuchType", m, zns.Scope);
            // These constructor signatures are reused by the single-attribute patches below; Attr
            // picks the HarmonyPatch constructor with exactly these parameter types.
            Type[] typeName = { typeof(Type), typeof(string) };
            Type[] typeNameArgs = { typeof(Type), typeof(string), typeof(Type[]) };
            TypeReference[] str = { m.TypeSystem.String };
            // The fully specified target is type, method name and argument types on a single
            // attribute.
            Patch(m, "Ok", Attr(m, typeof(HarmonyPatch), typeNameArgs, zns, "GetPrefab", str));
            // The class attribute gives only the type, and the method attribute adds the name and
            // an Int32 argument list; the scan must merge the two into one target.
            Patch(m, "Merged", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type) }, zns),
                Attr(m, typeof(HarmonyPatch), new[] { typeof(string), typeof(Type[]) }, "GetPrefab", new[] { m.TypeSystem.Int32 }));
            // A later attribute's method type, argument types and null (naming nothing) merge as in Harmony.
            Patch(m, "Retyped", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type), typeof(MethodType), typeof(Type[]) }, zns, MethodType.Enumerator, str),
                Attr(m, typeof(HarmonyPatch), new[] { typeof(string), typeof(MethodType) }, "GetPrefab", MethodType.Normal));
            // The cast to object passes str as a single argument; without it the TypeReference[]
            // would itself become the params array.
            Patch(m, "Unvaried", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(ArgumentType[]) },
                zns, "GetPrefab", new[] { m.TypeSystem.Int32 }, new[] { ArgumentType.Ref }), Attr(m, typeof(HarmonyPatch), new[] { typeof(Type[]) }, (object)str));
            // A null argument-type array stays null in Arg instead of becoming an empty array.
            Patch(m, "NullArgs", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type), typeof(Type[]) }, zns, str),
                Attr(m, typeof(HarmonyPatch), new[] { typeof(string), typeof(Type[]) }, "GetPrefab", null));
            // The method name does not exist on ZNetScene, which is reported as method-missing.
            Patch(m, "NoMethod", Attr(m, typeof(HarmonyPatch), typeName, zns, "NoSuchMethod"));
            Patch(m, "NoType", Attr(m, typeof(HarmonyPatch), typeName, gone, "Update"));
            // No argument types are given, and ZNetScene has more than one GetPrefab, so the name
            // alone matches several methods and is reported as ambiguous.
            Patch(m, "Ambiguous", Attr(m, typeof(HarmonyPatch), typeName, zns, "GetPrefab"));
            // No GetPrefab takes a Single, which is reported as overload-missing; the Target text
            // gets asserted below.
            Patch(m, "NoOverload", Attr(m, typeof(HarmonyPatch), typeNameArgs, zns, "GetPrefab", new[] { m.TypeSystem.Single }));
            Patch(m, "ByRef", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(ArgumentType[]) },
                zns, "GetPrefab", str, new[] { ArgumentType.Ref }));
            Patch(m, "Enumerator", Attr(m, typeof(HarmonyPatch), new[] { typeof(Type), typeof(string), typeof(MethodType) }, zns, "Update", MethodType.Enumerator));
            // The target type is System.String, outside the game, and its missing method does not
            // appear among the reported problems.
            Patch(m, "Foreign", Attr(m, typeof(HarmonyPatch), typeName, m.TypeSystem.String, "NoSuchMethod"));
            Save(m, scan);

            using var game = GameFixture.Start();
            // Scan runs the extractor directly, without a dump command, on the directory that
            // holds only Patches.dll.
            JObject rec = Plugin(Scan(scan), "file:Patches.dll");

            // Patches.dll contains no calls at all, so patch-target problems alone are enough to
            // mark the plugin broken.
            Assert.Equal("broken", (string)rec["Status"]);
            JObject targets = (JObject)rec["PatchTargets"];
            // There are twelve patch classes: four appear under Problems, and the other eight are
            // split between resolved (Ok) and Unchecked.
            Assert.Equal((5, 3), ((int)targets["Ok"], (int)targets["Unchecked"]));
            // The Problems order is not part of the contract, so the entries are sorted ordinally
            // before they are compared.
            Assert.Equal(new[] { "Mods.Ambiguous ambiguous", "Mods.NoMethod method-missing", "Mods.NoOverload overload-missing", "Mods.NoType type-missing" },
                targets["Problems"].Select(p => (string)p["PatchClass"] + " " + (string)p["Status"]).OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal("ZNetScene::GetPrefab(System.Single)", (string)targets["Problems"].Single(p => (string)p["Status"] == "overload-missing")["Target"]);
        }

        [Fact]
        public void MemberMissingOnDiskButPresentInTheRunningGame_IsBridged()
        {
            string scan = Dir("scan"), managed = Dir("Managed"), cwd = Dir("cwd");
            // The loaded game assembly is read from its location, two methods are removed, and the
            // stripped copy goes to the fake Managed folder. The on-disk copy then lacks members
            // that the running game still has.
            using (AssemblyDefinition game = AssemblyDefinition.ReadAssembly(typeof(ZNetScene).Assembly.Location))
            {
                TypeDefinition zns = game.MainModule.GetType("ZNetScene");
                // Single demands exactly one GetPrefab overload whose first parameter is a string.
                zns.Methods.Remove(zns.Methods.Single(x => x.Name == "GetPrefab" && x.Parameters[0].ParameterType.FullName == "System.String"));
                TypeDefinition extra = game.MainModule.GetType("ZDOExtraData");
                // The GetData method is removed by name alone, so Single requires that
                // ZDOExtraData has exactly one GetData.
                extra.Methods.Remove(extra.Methods.Single(x => x.Name == "GetData"));
                game.Write(Path.Combine(managed, "assembly_valheim.dll"));
            }
            ModuleDefinition m = Dll("Shimmed");
            Calls(m, m.ImportReference(typeof(ZNetScene).GetMethod("GetPrefab", new[] { typeof(string) })));
            Save(m, scan);
            // Its parameters are generic types of two arguments: List<KeyValuePair<int, float>> and so on.
            ModuleDefinition generic = Dll("Generic");
            // GetMethod by name alone likewise relies on there being a single GetData.
            Calls(generic, generic.ImportReference(typeof(ZDOExtraData).GetMethod("GetData")));
            Save(generic, scan);

            using var fixture = GameFixture.Start();
            // ManagedPath and the current directory are process-wide. They are saved here and
            // restored in finally so that other tests keep seeing the real game folder.
            string oldManaged = BepInEx.Paths.ManagedPath, oldCwd = Directory.GetCurrentDirectory();
            JArray records;
            try
            {
                // Cecil looks in the current directory first, where the real game assembly lies.
                BepInEx.Paths.ManagedPath = managed;
                // The empty working directory keeps Cecil from finding the unstripped game
                // assembly before the copy in the Managed folder.
                Directory.SetCurrentDirectory(cwd);
                records = Scan(scan);
            }
            finally
            {
                BepInEx.Paths.ManagedPath = oldManaged;
                Directory.SetCurrentDirectory(oldCwd);
            }

            JObject rec = Plugin(records, "file:Shimmed.dll");
            Assert.Equal("bridged", (string)rec["Status"]);
            Assert.Empty((JArray)rec["Unresolved"]);
            // The reference moves from Unresolved to Bridged, so Status becomes "bridged" instead
            // of "broken".
            JObject bridged = (JObject)Assert.Single((JArray)rec["Bridged"]);
            Assert.Equal("UnityEngine.GameObject ZNetScene::GetPrefab(System.String)", (string)bridged["Ref"]);
            Assert.Equal("present in memory but not on disk (injected by a preloader patcher)", (string)bridged["ResolvedBy"]);
            Assert.Equal("bridged", (string)Plugin(records, "file:Generic.dll")["Status"]);
            // records.Last is read as the summary, which relies on the summary being the final
            // record written.
            Assert.Equal(0, (int)records.Last["Broken"]);
            Assert.True((int)records.Last["Bridged"] >= 1);
        }

        [Fact]
        public void ForceGlobalActiveArea_PatchMapListsTheEyesPrefixes()
        {
            // The fixture starts with the ZDO ForceGlobalActiveArea setting turned on; the first
            // test checks the opposite case, where no such prefixes exist.
            using var game = GameFixture.Start(false, "ZDO:ForceGlobalActiveArea = true");
            // An empty scan directory leaves only the loaded plugins and the patch map in the
            // output.
            JArray records = Scan(Dir("empty"));

            foreach (string method in new[] { "InActiveArea", "OutsideActiveArea" })
            {
                // The open parenthesis after the method name prevents a match on any other method
                // that shares the name as a prefix. Single requires exactly one HarmonyPatch row
                // per method.
                JObject row = records.OfType<JObject>().Single(r => (string)r["Kind"] == "HarmonyPatch"
                    && ((string)r["Target"]).StartsWith("ZNetScene::" + method + "(", StringComparison.Ordinal));
                Assert.Equal("Index", (string)row["Type"]);
                // Each Prefixes entry has the form "owner -> method", so the extension's own
                // prefix is recognised by its owner part.
                Assert.Contains(row["Prefixes"], p => ((string)p).StartsWith("weldevex.theeye -> ", StringComparison.Ordinal));
            }
        }

        // ---------------------------------------------------------------------

        private string Dir(string name)
        {
            // CreateDirectory returns the existing directory when it is already there, so asking
            // twice for the same name is harmless.
            return Directory.CreateDirectory(Path.Combine(m_temp, name)).FullName;
        }

        private static JArray Scan(string dir)
        {
            // Disposing the writer flushes it into the MemoryStream; ToArray still works after the
            // stream is closed, so the bytes are read once the using block ends.
            MemoryStream ms = new MemoryStream();
            using (StreamWriter w = new StreamWriter(ms))
            {
                // ExtractData is a coroutine, and draining it with MoveNext runs every step
                // synchronously without Unity's scheduler.
                IEnumerator e = new ModImpactExtractor(dir).ExtractData(w, 0);
                while (e.MoveNext()) { }
            }
            // The brackets turn the output into an array, so the extractor must write
            // comma-separated records with no enclosing array of its own.
            return JArray.Parse("[" + Encoding.UTF8.GetString(ms.ToArray()) + "]");
        }

        private static JObject Plugin(JArray records, string guid)
        {
            // Single fails the test when no ModImpact record carries the key, and also when
            // several do.
            return records.OfType<JObject>().Single(r => (string)r["Type"] == "ModImpact" && (string)r["Plugin"] == guid);
        }

        /// <summary>A new assembly with one public class Mods.Mod.</summary>
        private static ModuleDefinition Dll(string name)
        {
            // The resolver searches the test output folder, so ImportReference can find the game,
            // Harmony and BepInEx assemblies that the references point to.
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(AppContext.BaseDirectory);
            ModuleDefinition m = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new System.Version(1, 0)), name,
                new ModuleParameters { Kind = ModuleKind.Dll, AssemblyResolver = resolver }).MainModule;
            // Mods.Mod is added after Cecil's <Module> type, which is why callers reach it as
            // Types[1].
            m.Types.Add(new TypeDefinition("Mods", "Mod", TypeAttributes.Public | TypeAttributes.Class, m.TypeSystem.Object));
            return m;
        }

        private static void Save(ModuleDefinition m, string dir)
        {
            // The file is named after the assembly, for example Broken.dll; the "file:" record
            // keys depend on that name.
            m.Assembly.Write(Path.Combine(dir, m.Assembly.Name.Name + ".dll"));
        }

        /// <summary>An instance method ZNetScene::name() the game lacks.</summary>
        private static MethodReference Missing(ModuleDefinition m, string name)
        {
            // HasThis marks an instance method, so Calls pushes one extra null for the receiver.
            // The method has no parameters and returns void.
            return new MethodReference(name, m.TypeSystem.Void, m.ImportReference(typeof(ZNetScene))) { HasThis = true };
        }

        /// <summary>Mods.Mod::Use calls the method.</summary>
        private static void Calls(ModuleDefinition m, MethodReference target)
        {
            MethodDefinition use = new MethodDefinition("Use", MethodAttributes.Public | MethodAttributes.Static, m.TypeSystem.Void);
            ILProcessor il = use.Body.GetILProcessor();
            // One null is pushed per parameter plus one for an instance receiver. For
            // GetPrefab(string) that gives 1 + 1 = 2 ldnull instructions. The method is only
            // scanned, never run here, so nulls are enough to form a valid call.
            for (int i = target.Parameters.Count + (target.HasThis ? 1 : 0); i > 0; i--) il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Callvirt, target);
            // A non-void result is popped so the stack is empty at ret; GetPrefab returns a
            // GameObject and gets popped.
            if (target.ReturnType.FullName != "System.Void") il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            m.Types[1].Methods.Add(use);
        }

        /// <summary>A patch class Mods.name with a static Prefix; the attributes go on the class and the method.</summary>
        private static void Patch(ModuleDefinition m, string name, CustomAttribute onClass, CustomAttribute onMethod = null)
        {
            TypeDefinition t = new TypeDefinition("Mods", name, TypeAttributes.Public | TypeAttributes.Class, m.TypeSystem.Object);
            MethodDefinition prefix = new MethodDefinition("Prefix", MethodAttributes.Public | MethodAttributes.Static, m.TypeSystem.Void);
            prefix.Body.GetILProcessor().Emit(OpCodes.Ret);
            t.Methods.Add(prefix);
            t.CustomAttributes.Add(onClass);
            // With no method attribute, the class attribute alone must name the whole target.
            if (onMethod != null) prefix.CustomAttributes.Add(onMethod);
            m.Types.Add(t);
        }

        private static CustomAttribute Attr(ModuleDefinition m, Type attr, params string[] args)
        {
            // Every constructor parameter is a string, which matches BepInPlugin(guid, name,
            // version).
            return Attr(m, attr, args.Select(a => typeof(string)).ToArray(), args);
        }

        /// <summary>The attribute through its constructor of these parameter types; a Type value is a TypeReference.</summary>
        private static CustomAttribute Attr(ModuleDefinition m, Type attr, Type[] ctor, params object[] args)
        {
            // GetConstructor needs the exact parameter types, and the same array drives how each
            // argument is encoded.
            CustomAttribute a = new CustomAttribute(m.ImportReference(attr.GetConstructor(ctor)));
            // The args are indexed in parallel with ctor, so the caller must pass exactly one
            // value per constructor parameter, null included.
            for (int i = 0; i < ctor.Length; i++) a.ConstructorArguments.Add(Arg(m, ctor[i], args[i]));
            return a;
        }

        private static CustomAttributeArgument Arg(ModuleDefinition m, Type type, object value)
        {
            // An array becomes an argument whose value is an array of per-element arguments, so
            // Type[] elements stay TypeReferences. A null array is passed through unchanged.
            if (type.IsArray && value != null)
                return new CustomAttributeArgument(m.ImportReference(type),
                    ((Array)value).Cast<object>().Select(v => Arg(m, type.GetElementType(), v)).ToArray());
            // Enum values are stored as Int32, as attribute blobs expect for an enum whose
            // underlying type is int, for example MethodType.Enumerator or ArgumentType.Ref.
            return new CustomAttributeArgument(m.ImportReference(type), type.IsEnum ? Convert.ToInt32(value) : value);
        }
    }
}
