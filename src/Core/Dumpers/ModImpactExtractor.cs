using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.Dumpers
{
    /// <summary>
    /// After a game update a mod fails for a reason you can read off the assemblies, so this dump reads
    /// them: which plug-in assemblies are on this build, which game methods, fields and types each one
    /// references, and which of those are missing from the game assemblies as they stand. A missing
    /// reference that the running game still supplies (a compatibility shim or a preloader patcher) is
    /// reported as bridged; one it cannot satisfy, or a Harmony patch target that is gone, as broken.
    ///
    /// Everything is read from disk with Mono.Cecil, so it needs no game patches. It runs in the main
    /// menu or on a dedicated server. One record per plug-in, then the live Harmony patch map, and the
    /// last line is the whole-load summary.
    /// </summary>
    public partial class ModImpactExtractor : IDataExtractor
    {
        private readonly string _scanDirs;
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public string ExtractorName => "Mod Impact";
        public string OutputFileName => "ModImpact_Dump.json";

        public ModImpactExtractor(string scanDirs) { _scanDirs = scanDirs; }
        public IEnumerator ExtractData(StreamWriter writer, int maxBytes) { return Extract(writer, false); }
        public IEnumerator ExtractDataToZip(StreamWriter writer) { return Extract(writer, true); }

        /// <summary>
        /// The explicit list wins; otherwise the config's list, which is live, so a mod folder added
        /// there is scanned on the next Eye dump. Directories are searched recursively for <c>.dll</c> files.
        /// </summary>
        private string EffectiveScanDirs()
        {
            string dirs = _scanDirs;
            // The config list is used only when the explicit list is null or blank.
            if (string.IsNullOrWhiteSpace(dirs) && WeldevexConfig.ScanPluginDirs != null) dirs = WeldevexConfig.ScanPluginDirs.Value;
            // This never returns null; an empty result means no directories are scanned.
            return dirs ?? "";
        }

        /// <summary>
        /// Every file that could be a plug-in. Loaded ones carry their identity; files that were not
        /// loaded are fingerprinted by file name only (<c>file:Name</c>) and are reported as not loaded,
        /// because "this mod would break if you enabled it" is a different statement from
        /// "this mod is broken".
        /// </summary>
        private List<Target> CollectTargets()
        {
            // Keys are paths compared without case, so a file from the plug-in list is not
            // recorded again by the directory scan.
            var found = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (KeyValuePair<string, PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    string path = null;
                    // Reading Location can throw; the plug-in instance's assembly is the fallback.
                    try { path = kv.Value.Location; } catch { }
                    if (string.IsNullOrEmpty(path))
                    {
                        try
                        {
                            path = kv.Value.Instance != null ? kv.Value.Instance.GetType().Assembly.Location : null;
                        }
                        catch { }
                    }
                    // Several plug-ins in one assembly share a path; the first one seen keeps the
                    // record and its GUID.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path) || found.ContainsKey(path)) continue;
                    found[path] = new Target
                    {
                        Path = path,
                        Guid = kv.Key,
                        Loaded = true,
                        Name = SafeName(kv.Value),
                        Version = SafeVersion(kv.Value),
                    };
                }
            }
            catch (Exception ex) { WeldevexLogger.Warn("[Eye.ModImpact] plugin list failed: " + ex.GetType().Name); }

            // Entries are split on ';', and then each is trimmed and stripped of quotes. ` "a" ;
            // b;;` gives the roots "a" and "b".
            string[] roots = EffectiveScanDirs().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in roots)
            {
                string root = entry.Trim().Trim('"');
                if (root.Length == 0) continue;
                if (!Directory.Exists(root)) { WeldevexLogger.Warn("[Eye.ModImpact] scan dir not found: " + root); continue; }
                string[] files;
                // A root that cannot be listed, for example because access is denied, is skipped,
                // and the other roots are still scanned.
                try { files = Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories); }
                catch (Exception ex) { WeldevexLogger.Warn("[Eye.ModImpact] cannot list " + root + ": " + ex.GetType().Name); continue; }
                foreach (string f in files)
                {
                    if (found.ContainsKey(f)) continue;
                    // A loaded assembly with the same file name and size is already here under its real GUID.
                    bool dupe = found.Values.Any(t => t.Loaded
                        && string.Equals(Path.GetFileName(t.Path), Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)
                        && SameSize(t.Path, f));
                    if (dupe) continue;
                    found[f] = new Target
                    {
                        Path = f,
                        Guid = null,
                        Loaded = false,
                        Name = Path.GetFileNameWithoutExtension(f),
                        Version = null,
                    };
                }
            }

            List<Target> targets = found.Values.ToList();
            // File GUIDs are given only after both passes, so a loaded plug-in keeps its real
            // GUID. The ordinal sort keeps the report order stable between runs.
            foreach (Target t in targets.Where(t => t.Guid == null)) t.Guid = "file:" + Path.GetFileName(t.Path);
            targets.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
            return targets;
        }

        private static bool SameSize(string a, string b)
        {
            // Any IO error counts as a different size, so the file gets its own record.
            try { return new FileInfo(a).Length == new FileInfo(b).Length; } catch { return false; }
        }

        private static string SafeName(PluginInfo p) { try { return p.Metadata.Name; } catch { return null; } }
        private static string SafeVersion(PluginInfo p) { try { return p.Metadata.Version.ToString(); } catch { return null; } }

        private JObject Scan(Target t, IAssemblyResolver resolver, string axis)
        {
            JObject rec = new JObject();
            rec["Type"] = "ModImpact";
            rec["Plugin"] = t.Guid;
            rec["Name"] = t.Name;
            rec["Version"] = t.Version;
            rec["File"] = Path.GetFileName(t.Path);
            rec["Path"] = t.Path;
            rec["Loaded"] = t.Loaded;

            ReaderParameters rp = new ReaderParameters();
            rp.AssemblyResolver = resolver;
            // Metadata is read only as it is needed, and no symbol files are wanted. The using
            // block disposes the module once the scan ends.
            rp.ReadingMode = ReadingMode.Deferred;
            rp.ReadSymbols = false;

            using (AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(t.Path, rp))
            {
                ModuleDefinition mod = asm.MainModule;

                if (!t.Loaded)
                {
                    // The Guid came from a file name. Use the [BepInPlugin] attribute if this is a
                    // plug-in assembly; otherwise the file-name fingerprint stands.
                    try
                    {
                        foreach (TypeDefinition td in mod.Types)
                        {
                            CustomAttribute attr = td.CustomAttributes.FirstOrDefault(a =>
                                a.AttributeType.Name == "BepInPlugin");
                            if (attr == null || attr.ConstructorArguments.Count < 3) continue;
                            // If the first argument is not a string, the file fingerprint is kept
                            // under the prefix, as in "static:file:Foo.dll". Only top-level types
                            // are searched, and the first match wins.
                            rec["Plugin"] = "static:" + ((attr.ConstructorArguments[0].Value as string) ?? t.Guid);
                            rec["Name"] = attr.ConstructorArguments[1].Value as string;
                            rec["Version"] = attr.ConstructorArguments[2].Value as string;
                            break;
                        }
                    }
                    catch { }
                }

                // Referenced assemblies, so a reader can see the shape of the mod at a glance.
                JArray assemblyRefs = new JArray(
                    mod.AssemblyReferences.Select(a => a.Name).OrderBy(s => s, StringComparer.Ordinal));
                rec["References"] = assemblyRefs;

                // Every game member the mod names.
                List<MemberRef> gameRefs = new List<MemberRef>();
                // names counts every game member and type reference, and resolved counts those
                // that Cecil found. The difference is the number of entries in gameRefs.
                int names = 0, resolved = 0;
                foreach (MemberReference mr in mod.GetMemberReferences())
                {
                    string scope = ScopeName(mr.DeclaringType);
                    if (!ApiExtractor.IsGameAssemblyName(scope)) continue;
                    names++;
                    string why;
                    if (Resolves(mr, out why)) { resolved++; continue; }
                    gameRefs.Add(new MemberRef
                    {
                        Kind = mr is MethodReference ? "Method" : "Field",
                        Ref = mr.FullName,
                        Assembly = scope,
                        Why = why,
                        Type = mr.DeclaringType,
                    });
                }

                // Every referenced game *type* too, so a mod that only uses a type, as a base class or an
                // attribute argument, is still scored. Kept apart from the members so the report can name
                // which kind of reference is gone.
                foreach (TypeReference tr in mod.GetTypeReferences())
                {
                    string scope = ScopeName(tr);
                    if (!ApiExtractor.IsGameAssemblyName(scope)) continue;
                    names++;
                    string why;
                    if (ResolvesType(tr, out why)) { resolved++; continue; }
                    gameRefs.Add(new MemberRef { Kind = "Type", Ref = tr.FullName, Assembly = scope, Why = why, Type = tr });
                }

                rec["GameRefs"] = names;
                rec["Resolved"] = resolved;

                // Who uses each unresolved reference, so the report can say where.
                if (gameRefs.Count > 0)
                {
                    Dictionary<string, MemberRef> byRef = new Dictionary<string, MemberRef>(StringComparer.Ordinal);
                    // When two references share a FullName, the later one is the one that collects
                    // users.
                    foreach (MemberRef u in gameRefs) byRef[u.Ref] = u;
                    foreach (TypeDefinition td in mod.GetTypes())
                        foreach (MethodDefinition m in td.Methods)
                        {
                            if (!m.HasBody) continue;
                            Mono.Cecil.Cil.MethodBody body;
                            // Reading a body can throw on malformed IL; that method is then
                            // skipped.
                            try { body = m.Body; } catch { continue; }
                            foreach (Instruction ins in body.Instructions)
                            {
                                MemberReference op = ins.Operand as MemberReference;
                                MemberRef user;
                                if (op == null || !byRef.TryGetValue(op.FullName, out user)) continue;
                                string site = td.FullName + "::" + m.Name;
                                // The first 12 distinct sites are listed. After that every further
                                // matching instruction adds one to MoreUsers, even when it sits in
                                // a site already listed, so MoreUsers counts uses, not methods.
                                if (user.UsedBy.Count < MaxUsers && !user.UsedBy.Contains(site)) user.UsedBy.Add(site);
                                else if (user.UsedBy.Count >= MaxUsers) user.MoreUsers++;
                            }
                        }
                }

                JArray unresolved = new JArray();
                JArray bridged = new JArray();
                JArray axisOnly = new JArray();
                foreach (MemberRef u in gameRefs.OrderBy(x => x.Ref, StringComparer.Ordinal))
                {
                    JObject r = new JObject();
                    r["Kind"] = u.Kind;
                    r["Ref"] = u.Ref;
                    r["Assembly"] = u.Assembly;
                    if (u.Why != null) r["Note"] = u.Why;
                    r["UsedBy"] = new JArray(u.UsedBy);
                    if (u.MoreUsers > 0) r["MoreUsers"] = u.MoreUsers;

                    // This is the simple name of the element type, with no namespace, and
                    // ClientOnlyTypes is matched against it. For a Type reference it is the type
                    // itself; for a member it is the declaring type.
                    string declared = u.Type != null ? u.Type.GetElementType().Name : "";
                    // This check comes before the live lookup, so on a server a client-only
                    // reference is never counted as bridged or broken. On "client" and "unknown"
                    // builds it goes through the normal checks.
                    if (axis == "server" && ClientOnlyTypes.Contains(declared))
                    {
                        // Client-only by design on a dedicated server. Not a break, not a bridge hit.
                        r["Axis"] = "client-only type; absent from the server build by design";
                        axisOnly.Add(r);
                        continue;
                    }

                    string via;
                    if (LiveResolves(u, out via))
                    {
                        r["ResolvedBy"] = via;
                        bridged.Add(r);
                        continue;
                    }
                    unresolved.Add(r);
                }

                rec["Unresolved"] = unresolved;
                rec["Bridged"] = bridged;
                if (axisOnly.Count > 0) rec["AxisOnly"] = axisOnly;

                rec["PatchTargets"] = PatchTargets(mod);

                // "broken" is only claimed for a reference the game can no longer satisfy or a patch
                // target that is gone. A client-only reference on a dedicated server is not a break.
                int patchProblems = rec["PatchTargets"]["Problems"] != null
                    ? ((JArray)rec["PatchTargets"]["Problems"]).Count : 0;
                // Precedence is broken, then bridged, then ok. Axis-only references and unchecked
                // patch specs never change the status.
                rec["Status"] = unresolved.Count > 0 || patchProblems > 0 ? "broken"
                    : bridged.Count > 0 ? "bridged"
                    : "ok";
            }
            return rec;
        }

        // ---------------------------------------------------------------------
        // References
        // ---------------------------------------------------------------------

        /// <summary>
        /// Stop the per-member user lists at this many names; the rest are counted, not listed.
        /// </summary>
        private const int MaxUsers = 12;

        /// <summary>
        /// A type reference's declaring assembly, by name. Generic instances and arrays are unwound;
        /// a reference scoped to a module without an assembly returns the module name.
        /// </summary>
        private static string ScopeName(TypeReference tr)
        {
            if (tr == null) return null;
            try
            {
                IMetadataScope scope = tr.GetElementType().Scope;
                AssemblyNameReference anr = scope as AssemblyNameReference;
                if (anr != null) return anr.Name;
                ModuleDefinition md = scope as ModuleDefinition;
                // A ModuleDefinition scope means the type lives in this same module, so the mod's
                // own assembly name is returned.
                if (md != null) return md.Assembly != null ? md.Assembly.Name.Name : md.Name;
                return scope != null ? scope.Name : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True if the reference's assembly can be read and the member named in it exists. A member that
        /// is missing is the mod-breaking case; an assembly that cannot be resolved is also reported, but
        /// it is a different statement (the assembly was not present to look in).
        /// </summary>
        private static bool Resolves(MemberReference mr, out string why)
        {
            why = null;
            try
            {
                MethodReference m = mr as MethodReference;
                if (m != null) return m.Resolve() != null;
                FieldReference f = mr as FieldReference;
                if (f != null) return f.Resolve() != null;
                // A member reference that is neither a method nor a field is counted as resolved.
                return true;
            }
            catch (AssemblyResolutionException ex) { why = "assembly not found: " + ex.AssemblyReference.Name; return false; }
            catch (Exception ex) { why = ex.GetType().Name; return false; }
        }

        /// <summary>
        /// True if the referenced type can be resolved.
        /// </summary>
        private static bool ResolvesType(TypeReference tr, out string why)
        {
            why = null;
            try { return tr.Resolve() != null; }
            catch (AssemblyResolutionException ex) { why = "assembly not found: " + ex.AssemblyReference.Name; return false; }
            catch (Exception ex) { why = ex.GetType().Name; return false; }
        }

        /// <summary>
        /// Whether an unresolved Cecil reference is nevertheless present in the running game. A type
        /// found in a loaded game assembly counts as present. A member is matched by name, parameter
        /// types and return type; if it carries an <c>[Obsolete("...Valheim10Compatibility...")]</c>
        /// shim it is reported as bridged by that, otherwise as injected by a preloader patcher.
        /// </summary>
        private static bool LiveResolves(MemberRef u, out string via)
        {
            via = null;
            try
            {
                Type t = LiveType(u.Type);
                if (t == null) return false;
                if (u.Kind == "Type") { via = "present in memory"; return true; }

                MemberInfo hit = null;
                if (u.Kind == "Field")
                {
                    // Cecil writes a field reference as "FieldType DeclaringType::Name", so
                    // "System.Int32 Foo::bar" gives the name "bar" and the type "System.Int32".
                    // The type is everything before the first space.
                    string fname = u.Ref.Substring(u.Ref.LastIndexOf("::", StringComparison.Ordinal) + 2);
                    string ftype = u.Ref.Substring(0, u.Ref.IndexOf(' '));
                    FieldInfo f = t.GetField(fname, All);
                    if (f != null && SameType(ApiExtractor.TypeName(f.FieldType), ftype)) hit = f;
                }
                else
                {
                    // A method reference reads "ReturnType DeclaringType::Name(P1,P2)".
                    // "System.Void Foo::Bar(System.Int32,System.String)" gives the return type
                    // "System.Void", the name "Bar" and the parameters "System.Int32" and
                    // "System.String". An empty "()" gives no parameters, because empty entries
                    // are dropped. Commas inside a generic argument list do not split.
                    string rtype = u.Ref.Substring(0, u.Ref.IndexOf(' '));
                    int paren = u.Ref.IndexOf('(', u.Ref.IndexOf("::", StringComparison.Ordinal));
                    string mname = u.Ref.Substring(u.Ref.IndexOf("::", StringComparison.Ordinal) + 2,
                        paren - (u.Ref.IndexOf("::", StringComparison.Ordinal) + 2));
                    // A generic method reference carries its arguments in the name, as in
                    // "Bar<System.Int32>". Reflection names it just "Bar".
                    int generic = mname.IndexOf('<'); if (generic >= 0) mname = mname.Substring(0, generic);
                    string[] pnames = SplitParameters(u.Ref.Substring(paren + 1, u.Ref.Length - paren - 2));

                    // Constructors are searched too, because a ".ctor" reference is a
                    // MethodReference. Their return type is never compared.
                    foreach (MethodBase m in t.GetMethods(All)
                        .Cast<MethodBase>().Concat(t.GetConstructors(All))
                        .Where(m => m.Name == mname))
                    {
                        ParameterInfo[] pl = m.GetParameters();
                        if (pl.Length != pnames.Length) continue;
                        bool sig = true;
                        for (int i = 0; i < pl.Length && sig; i++) sig = SameType(ApiExtractor.TypeName(pl[i].ParameterType), pnames[i]);
                        if (!sig) continue;
                        MethodInfo mi = m as MethodInfo;
                        if (mi != null && !SameType(ApiExtractor.TypeName(mi.ReturnType), rtype)) continue;
                        hit = m;
                        break;
                    }
                }
                if (hit == null) return false;

                foreach (ObsoleteAttribute oa in hit.GetCustomAttributes(typeof(ObsoleteAttribute), false))
                {
                    if (oa.Message != null && oa.Message.IndexOf("Valheim10Compatibility", StringComparison.OrdinalIgnoreCase) >= 0)
                    { via = "Valheim10Compatibility bridge"; return true; }
                }
                // Any live member that lacks that Obsolete message is put down to a preloader
                // patcher.
                via = "present in memory but not on disk (injected by a preloader patcher)";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A Cecil parameter list split at its top-level commas, empty entries dropped:
        /// "System.Int32,Dictionary`2&lt;System.String,System.Int32&gt;" gives two.
        /// </summary>
        private static string[] SplitParameters(string list)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '<') depth++;
                else if (list[i] == '>') depth--;
                else if (list[i] == ',' && depth == 0) { parts.Add(list.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(list.Substring(start));
            return parts.Where(p => p.Length > 0).ToArray();
        }

        private static Type LiveType(TypeReference tr)
        {
            if (tr == null) return null;
            string full;
            // Cecil separates nested types with '/' and reflection with '+'. GetElementType turns
            // "List`1<X>" into "List`1". The first game assembly that defines the name wins.
            try { full = tr.GetElementType().FullName.Replace('/', '+'); } catch { return null; }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!ApiExtractor.IsGameAssembly(a)) continue;
                Type t = null;
                try { t = a.GetType(full, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Cecil's type names against the runtime's. Arity suffixes are dropped and nested types use '+'.
        /// A name holding a generic parameter ("!0") is compared loosely.
        /// </summary>
        private static bool SameType(string reflectionName, string cecilName)
        {
            if (reflectionName == null || cecilName == null) return false;
            string cec = Regex.Replace(cecilName.Trim(), "`[0-9]+", "").Replace('/', '+');
            // Where the name holds a generic parameter, only the outer simple name has to match.
            // "System.Collections.Generic.List`1<!0>" comes down to "List".
            if (cec.IndexOf('!') >= 0) return Loose(reflectionName) == Loose(cec);
            // Otherwise the names must match exactly, or have the same simple name with no generic
            // arguments on either side. So "UnityEngine.Vector3" matches "Vector3".
            return string.Equals(reflectionName, cec, StringComparison.Ordinal)
                || (Loose(reflectionName) == Loose(cec) && reflectionName.IndexOf('<') < 0 && cec.IndexOf('<') < 0);
        }

        /// <summary>The type name without any namespace, generic arity or nesting separator.</summary>
        private static string Loose(string typeName)
        {
            if (typeName == null) return "";
            string n = typeName.Trim();
            // Generic arguments are cut first so that dots inside them are not taken for the
            // namespace. "A.B+C`1<D.E>" becomes "A.B+C`1", then "A.B+C", then "B+C", then "C".
            int i = n.IndexOf('<'); if (i >= 0) n = n.Substring(0, i);
            i = n.IndexOf('`'); if (i >= 0) n = n.Substring(0, i);
            int d = n.LastIndexOf('.'); if (d >= 0) n = n.Substring(d + 1);
            int p = n.LastIndexOf('+'); if (p >= 0) n = n.Substring(p + 1);
            int s = n.LastIndexOf('/'); if (s >= 0) n = n.Substring(s + 1);
            return n;
        }

        /// <summary>
        /// Types that a dedicated server's build does not contain. A reference to one of these on a
        /// server is by design and is exempt from the <see cref="LiveResolves"/> check.
        /// </summary>
        private static readonly HashSet<string> ClientOnlyTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "FrameBufferScaler", "UpscaledFrameBuffer", "PrivilegeManager",
        };

        private sealed class Target
        {
            public string Path;
            public string Guid;
            public string Name;
            public string Version;
            public bool Loaded;
        }

        private sealed class MemberRef
        {
            public string Kind;
            public string Ref;
            public string Assembly;
            public string Why;
            public TypeReference Type;
            public int MoreUsers;
            public List<string> UsedBy = new List<string>();
        }

        // ---------------------------------------------------------------------
        // Harmony [HarmonyPatch] attributes
        // ---------------------------------------------------------------------

        /// <summary>
        /// What one Harmony patch attribute names. A type given as a string, argument types and the
        /// method kind are kept so the target can be described and checked.
        /// </summary>
        private sealed class PatchSpec
        {
            public TypeReference DeclaringType;
            public string TypeName;               // used when the type was supplied as a string
            public string MethodName;
            public List<TypeReference> ArgTypes;  // null = not specified, check by name only
            public int MethodType;                // Harmony MethodType
            public bool Unchecked;                // spec depends on something we cannot statically resolve
            public string UncheckedWhy;
            public PatchSpec Clone() { return (PatchSpec)MemberwiseClone(); }
        }

        /// <summary>
        /// For each class carrying <c>[HarmonyPatch]</c>, record what its patch methods name and whether
        /// that still resolves. An attribute pointing at a deleted method is the same bug class as a mod
        /// referencing a deleted member. Classes whose <c>TargetMethod</c>/<c>TargetMethods</c> computes
        /// the target are skipped.
        /// </summary>
        private static JObject PatchTargets(ModuleDefinition module)
        {
            JObject r = new JObject();
            JArray problems = new JArray();
            int ok = 0, unchecked_ = 0;

            foreach (TypeDefinition type in module.GetTypes())
            {
                List<CustomAttribute> typeAttrs;
                try { typeAttrs = type.CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList(); }
                catch { continue; }

                // A type that computes its target cannot be resolved statically.
                bool dynamicTarget = type.Methods.Any(m => m.Name == "TargetMethod" || m.Name == "TargetMethods");

                PatchSpec typeSpec = new PatchSpec();
                foreach (CustomAttribute a in typeAttrs) Merge(typeSpec, a);

                foreach (MethodDefinition method in type.Methods)
                {
                    List<CustomAttribute> methodAttrs;
                    try { methodAttrs = method.CustomAttributes.ToList(); }
                    catch { continue; }

                    // A method is a patch method if it has a Harmony attribute. Inside a
                    // [HarmonyPatch] class, Harmony's conventional names also count.
                    bool harmonyMethod = methodAttrs.Any(a => a.AttributeType.Name == "HarmonyPrefix"
                        || a.AttributeType.Name == "HarmonyPostfix" || a.AttributeType.Name == "HarmonyTranspiler"
                        || a.AttributeType.Name == "HarmonyFinalizer" || a.AttributeType.Name == "HarmonyPatch")
                        || (typeAttrs.Count > 0 && (method.Name == "Prefix" || method.Name == "Postfix"
                        || method.Name == "Transpiler" || method.Name == "Finalizer"));
                    if (!harmonyMethod) continue;

                    List<CustomAttribute> specAttrs = methodAttrs.Where(a => a.AttributeType.Name == "HarmonyPatch").ToList();
                    if (specAttrs.Count == 0 && typeAttrs.Count == 0) continue;

                    // This check comes after the patch-method test, so a class with a computed
                    // target adds to neither Ok, Unchecked nor Problems.
                    if (dynamicTarget) continue;

                    List<PatchSpec> specs = new List<PatchSpec>();
                    // Each method-level [HarmonyPatch] is checked as its own spec, laid over a
                    // copy of the class-level spec so that one method does not change the class
                    // settings.
                    if (specAttrs.Count == 0) specs.Add(typeSpec.Clone());
                    else foreach (CustomAttribute a in specAttrs) { var s = typeSpec.Clone(); Merge(s, a); specs.Add(s); }

                    foreach (PatchSpec s in specs)
                    {
                        string status, detail;
                        Check(s, out status, out detail);
                        // Only failures are listed; ok and unchecked specs are just counted.
                        if (status == "ok") { ok++; continue; }
                        if (status == "unchecked") { unchecked_++; continue; }

                        JObject p = new JObject();
                        p["PatchClass"] = type.FullName;
                        p["PatchMethod"] = method.Name;
                        p["Target"] = Describe(s);
                        p["Status"] = status;
                        if (detail != null) p["Detail"] = detail;
                        problems.Add(p);
                    }
                }
            }

            r["Ok"] = ok;
            r["Unchecked"] = unchecked_;
            r["Problems"] = problems;
            return r;
        }

        private static string Describe(PatchSpec s)
        {
            string type = s.DeclaringType != null ? s.DeclaringType.FullName : (s.TypeName ?? "?");
            // MethodType follows Harmony's values: 1 getter, 2 setter, 3 constructor, 4 static
            // constructor. A MethodName "Health" with MethodType 1 is described as "get_Health".
            string method = s.MethodName ?? (s.MethodType == 3 ? ".ctor" : s.MethodType == 4 ? ".cctor" : "?");
            if (s.MethodType == 1) method = "get_" + method;
            else if (s.MethodType == 2) method = "set_" + method;
            string args = s.ArgTypes != null ? "(" + string.Join(",", s.ArgTypes.Select(x => x != null ? x.FullName : "?")) + ")" : "";
            return type + "::" + method + args;
        }

        /// <summary>
        /// Resolve one spec against the assembly. Missing type or method is the broken case; an absent
        /// type inside a game assembly is distinguished from one that only lives in a third-party
        /// assembly (which is reported as unchecked, not broken).
        /// </summary>
        private static void Check(PatchSpec s, out string status, out string detail)
        {
            detail = null;
            if (s.Unchecked) { status = "unchecked"; detail = s.UncheckedWhy; return; }

            TypeDefinition td = null;
            if (s.DeclaringType != null)
            {
                try { td = s.DeclaringType.Resolve(); } catch { }
                if (td == null)
                {
                    string scope = ScopeName(s.DeclaringType);
                    // An unresolvable type in a game assembly is a real break. One in any other
                    // assembly may just belong to a mod that is not present, so it is not judged.
                    status = ApiExtractor.IsGameAssemblyName(scope) ? "type-missing" : "unchecked";
                    return;
                }
                // Patches on types outside the game, such as another mod's, are not judged even
                // when they resolve.
                if (!ApiExtractor.IsGameAssemblyName(ScopeName(s.DeclaringType))) { status = "unchecked"; return; }
            }
            else { status = "unchecked"; return; }

            // The same member name on a base type counts as present too: a method that moved up a class
            // hierarchy is not what a broken pin looks like.
            string mname = s.MethodName;
            if (s.MethodType == 3) mname = ".ctor";
            else if (s.MethodType == 4) mname = ".cctor";
            else if (s.MethodType == 1) mname = "get_" + mname;
            else if (s.MethodType == 2) mname = "set_" + mname;
            // A normal patch with no method name gives nothing to look up.
            if (string.IsNullOrEmpty(mname)) { status = "unchecked"; return; }

            List<MethodDefinition> candidates = new List<MethodDefinition>();
            TypeDefinition cur = td;
            int hops = 0;
            // At most 12 types are searched: the target and up to 11 bases. The walk stops at the
            // first type that has a method of that name, so overloads further up are not seen. A
            // base that cannot be resolved ends the walk.
            while (cur != null && hops++ < 12)
            {
                candidates.AddRange(cur.Methods.Where(m => m.Name == mname));
                if (candidates.Count > 0) break;
                try { cur = cur.BaseType != null ? cur.BaseType.Resolve() : null; } catch { cur = null; }
            }
            if (candidates.Count == 0)
            {
                status = "method-missing";
                detail = "no method named " + mname + " on " + td.FullName + " or its bases";
                return;
            }

            if (s.ArgTypes == null)
            {
                // With no argument types given, one candidate is ok and several are ambiguous. The
                // detail lists at most 6 of them.
                if (candidates.Count > 1)
                {
                    // No argument types given and several overloads to choose from.
                    status = "ambiguous";
                    detail = candidates.Count + " overloads, none selected: " + string.Join(" | ", candidates.Take(6).Select(Sig));
                    return;
                }
                status = "ok";
                return;
            }

            foreach (MethodDefinition m in candidates)
            {
                // Parameter types must match by Cecil FullName exactly. An argument type that is
                // null never matches.
                if (m.Parameters.Count != s.ArgTypes.Count) continue;
                bool same = true;
                for (int i = 0; i < m.Parameters.Count && same; i++)
                {
                    TypeReference want = s.ArgTypes[i];
                    same = want != null && m.Parameters[i].ParameterType.FullName == want.FullName;
                }
                if (same) { status = "ok"; return; }
            }
            status = "overload-missing";
            detail = "existing: " + string.Join(" | ", candidates.Take(6).Select(Sig));
        }

        private static string Sig(MethodDefinition m)
        {
            return m.Name + "(" + string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) + ")";
        }

        // ---------------------------------------------------------------------
        // The patched code, as Harmony has it
        // ---------------------------------------------------------------------

        /// <summary>
        /// Every method a Harmony prefix/postfix/transpiler/finalizer currently sits on, with who owns
        /// each patch: one JObject per patched method, sorted by target.
        /// </summary>
        private static IEnumerable<JObject> PatchMap()
        {
            List<JObject> rows = new List<JObject>();
            // This covers every Harmony instance in the process, not only the scanned plug-ins.
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                if (m == null) continue;
                HarmonyLib.Patches info;
                try { info = Harmony.GetPatchInfo(m); } catch { continue; }
                if (info == null) continue;

                JObject row = new JObject();
                row["Type"] = "Index";
                row["Kind"] = "HarmonyPatch";
                string fingerprint;
                try { fingerprint = IlFingerprint.MethodName(m); }
                catch { fingerprint = m.DeclaringType?.Name + "::" + m.Name; }
                row["Target"] = fingerprint;
                try { row["TargetAssembly"] = m.DeclaringType != null ? m.DeclaringType.Assembly.GetName().Name : null; } catch { }
                // Each list is sorted by owner and then by patch method name, so the rows compare
                // cleanly between runs.
                row["Prefixes"] = Owners(info.Prefixes);
                row["Postfixes"] = Owners(info.Postfixes);
                row["Transpilers"] = Owners(info.Transpilers);
                row["Finalizers"] = Owners(info.Finalizers);
                rows.Add(row);
            }
            // OrderBy runs only when the caller enumerates. Rows emitted before a failure stay
            // written.
            return rows.OrderBy(r => (string)r["Target"], StringComparer.Ordinal);
        }

        private static JArray Owners(IEnumerable<Patch> patches)
        {
            JArray a = new JArray();
            if (patches == null) return a;
            foreach (Patch p in patches.OrderBy(p => p.owner, StringComparer.Ordinal).ThenBy(p => p.PatchMethod != null ? p.PatchMethod.Name : "", StringComparer.Ordinal))
            {
                string by = "";
                try { by = p.PatchMethod != null ? p.PatchMethod.DeclaringType?.FullName + "::" + p.PatchMethod.Name : ""; } catch { }
                // A priority is shown only when it is not Normal, as in "owner ->
                // Ns.Patches::Prefix [priority 800]".
                a.Add(p.owner + " -> " + by + (p.priority != Priority.Normal ? " [priority " + p.priority.ToString(CultureInfo.InvariantCulture) + "]" : ""));
            }
            return a;
        }

        private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
        {
            bool isFirst = true;
            int written = 0;
            Action<JObject> emit = obj =>
            {
                if (minifiedJsonl)
                {
                    writer.WriteLine(obj.ToString(Formatting.None));
                }
                else
                {
                    // Indented output is a sequence of objects joined by ",\n" with no enclosing
                    // brackets; the zip form writes one minified object per line.
                    if (!isFirst) writer.Write(",\n");
                    writer.Write(obj.ToString(Formatting.Indented));
                    isFirst = false;
                }
                written++;
            };

            List<Target> targets = CollectTargets();

            // One resolver serves every target, so an assembly it has resolved is reused for the
            // next scan. It must be set up before the first Scan.
            // Disposed when the scan ends, which releases the assemblies it holds open.
            using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            HashSet<string> searchDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> addDir = d =>
            {
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d) || !searchDirs.Add(d)) return;
                resolver.AddSearchDirectory(d);
            };
            try { addDir(BepInEx.Paths.ManagedPath); } catch { }
            try { addDir(BepInEx.Paths.BepInExAssemblyDirectory); } catch { }
            try { addDir(BepInEx.Paths.PluginPath); } catch { }
            // Each target's own folder is added so that a mod's private dependencies resolve.
            // Duplicate folders are added only once, ignoring case.
            foreach (Target t in targets) { try { addDir(Path.GetDirectoryName(t.Path)); } catch { } }

            // What this load is: a dedicated server or headless build has no graphics device.
            string axis = "unknown";
            // If either probe throws, the axis stays "unknown". In the main menu ZNet.instance is
            // null, so only the graphics device decides.
            try { axis = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || (ZNet.instance != null && ZNet.instance.IsDedicated()) ? "server" : "client"; } catch { }

            int brokenPlugins = 0, bridgedPlugins = 0, okPlugins = 0, unreadable = 0;
            int unresolvedRefs = 0, bridgedRefs = 0;
            List<string> brokenGuids = new List<string>();

            for (int i = 0; i < targets.Count; i++)
            {
                // Cancelling stops the plug-in scan, but the patch map and summary are still
                // written. "Plugins" still reports the full target count.
                if (DumpManager._cancelRequested) break;
                Target t = targets[i];
                // Progress is reported before plug-in i is scanned, so the 4th of 4 shows 75%.
                DumpManager._progress = ((float)i / Math.Max(1, targets.Count)) * 100.0f;

                JObject rec;
                // Any failure in Scan becomes an "unreadable" record. That record has no Bridged
                // or Unresolved arrays, so it adds 0 to the reference totals.
                try { rec = Scan(t, resolver, axis); }
                catch (Exception ex)
                {
                    rec = new JObject();
                    rec["Type"] = "ModImpact";
                    rec["Plugin"] = t.Guid;
                    rec["Name"] = t.Name;
                    rec["File"] = Path.GetFileName(t.Path);
                    rec["Status"] = "unreadable";
                    rec["Error"] = ex.GetType().Name + ": " + ex.Message;
                }

                string status = (string)rec["Status"];
                try
                {
                    bridgedRefs += ((JArray)rec["Bridged"])?.Count ?? 0;
                    unresolvedRefs += ((JArray)rec["Unresolved"])?.Count ?? 0;
                }
                catch { }
                // Any other status, including "unreadable", is counted as unreadable.
                if (status == "broken") { brokenPlugins++; brokenGuids.Add(t.Guid); }
                else if (status == "bridged") bridgedPlugins++;
                else if (status == "ok") okPlugins++;
                else unreadable++;

                emit(rec);
                // This yields once per plug-in, so the caller can spread the scan over several
                // resumes.
                yield return null;
            }

            int patchedMethods = 0;
            try
            {
                foreach (JObject row in PatchMap()) { emit(row); patchedMethods++; }
            }
            catch (Exception ex) { WeldevexLogger.Warn("[Eye.ModImpact] Harmony patch map failed: " + ex.GetType().Name + ": " + ex.Message); }

            JObject summary = new JObject();
            summary["Type"] = "Index";
            summary["Kind"] = "ModImpactSummary";
            summary["Axis"] = axis;
            summary["Plugins"] = targets.Count;
            summary["Ok"] = okPlugins;
            summary["Broken"] = brokenPlugins;
            summary["Bridged"] = bridgedPlugins;
            summary["Unreadable"] = unreadable;
            summary["UnresolvedRefs"] = unresolvedRefs;
            summary["BridgedRefs"] = bridgedRefs;
            summary["BrokenPlugins"] = new JArray(brokenGuids.OrderBy(s => s, StringComparer.Ordinal));
            summary["PatchedGameMethods"] = patchedMethods;
            summary["ScanDirs"] = EffectiveScanDirs();
            emit(summary);

            // The writer is flushed before progress reads 100, so the file is complete once the
            // dump reports done.
            writer.Flush();
            DumpManager._progress = 100.0f;
            WeldevexLogger.Info(string.Format(
                "[Eye.ModImpact] {0} plugins scanned on the {1} build: {2} ok, {3} broken, {4} bridged, {5} unreadable; {6} unresolved and {7} bridged references; {8} patched methods indexed.",
                targets.Count, axis, okPlugins, brokenPlugins, bridgedPlugins, unreadable, unresolvedRefs, bridgedRefs, patchedMethods));

            yield break;
        }
    }
}
