/*
 * Walks every type in the loaded assemblies whose names pass a configurable filter and turns each
 * one into a JSON object. Each object describes the type's kind, visibility, inheritance, enum
 * values, fields, properties, events, constructors, methods, optional IL fingerprints, nested
 * types and Unity traits. GameTypes collects and sorts the types, and Extract serializes them one
 * at a time through DumpType as an enumerator that pauses between batches. TypeName, MethodKey and
 * FormatSignature build the strings used as JSON keys and values. Progress and cancellation are
 * shared with DumpManager through its static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.Dumpers;

/// <summary>
/// Reflection dump of the GAME's runtime API surface (types/fields/methods/
/// properties/etc.). The same data is produced as a human-readable name list
/// by ApiDumpWriter; this extractor emits the complete structured contracts
/// as JSON instead.
/// </summary>
public class ApiExtractor : IDataExtractor
{
    public string ExtractorName => "API Reflection";
    public string OutputFileName => "API_Dump.json";

    /// <summary>
    /// DeclaredOnly keeps inherited members out, so each member is listed only under the type that
    /// declares it; static and instance, public and non-public members are all included.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic |
                                          BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
    {
        // Indented objects joined by commas.
        return Extract(writer, false);
    }

    public IEnumerator ExtractDataToZip(StreamWriter writer)
    {
        // One minified object per line.
        return Extract(writer, true);
    }

    // ---------------------------------------------------------------
    // Game type discovery: every loaded assembly matching the configured
    // filter (default "assembly_*", "gui_framework" and "Splatform"),
    // every type, with ReflectionTypeLoadException losses recovered and
    // compiler-generated types skipped.
    // ---------------------------------------------------------------
    internal static bool IsGameAssembly(Assembly asm)
    {
        string n;
        // An assembly whose name cannot be read counts as not matching instead of aborting
        // discovery.
        try { n = asm.GetName().Name; }
        catch { return false; }
        return IsGameAssemblyName(n);
    }

    /// <summary>
    /// Config-only part of the assembly match, factored out so it's testable
    /// without loading real assemblies.
    /// Patterns are comma-separated; a trailing "*" is a prefix
    /// wildcard, "*" alone matches everything, otherwise an exact (ordinal-
    /// ignore-case) match is required.
    /// </summary>
    internal static bool IsGameAssemblyName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;

        // A missing config entry and a blank value both fall back to the default pattern list.
        string filter = WeldevexConfig.ApiAssemblyFilter?.Value ?? "";
        if (string.IsNullOrWhiteSpace(filter))
            filter = "assembly_*,gui_framework,Splatform";

        // Patterns are tried in order and the first match wins. For example, with
        // "assembly_*,gui_framework" the name "ASSEMBLY_Core" matches the prefix "assembly_"
        // ignoring case, while "gui_framework2" fails the exact test.
        foreach (string raw in filter.Split(new[] { ',' }))
        {
            string pattern = raw.Trim();
            // Empty entries from doubled or trailing commas are skipped.
            if (pattern.Length == 0) continue;
            // A lone "*", including " * " once trimmed, accepts every assembly.
            if (pattern == "*") return true;
            if (pattern.EndsWith("*"))
            {
                string prefix = pattern.Substring(0, pattern.Length - 1);
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            else if (string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool IsCompilerGenerated(Type t)
    {
        // FullName can be null, so Name is used then. The test is purely textual: any name
        // containing one of these substrings is excluded.
        string fn = t.FullName ?? t.Name;
        return fn.IndexOf('<') >= 0 ||
               fn.IndexOf("c__DisplayClass", StringComparison.Ordinal) >= 0 ||
               fn.IndexOf("d__", StringComparison.Ordinal) >= 0 ||
               fn.IndexOf("PrivateImplementationDetails", StringComparison.Ordinal) >= 0;
    }

    internal static List<Type> GameTypes()
    {
        List<Type> types = new();
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!IsGameAssembly(asm)) continue;

            Type[] all;
            try { all = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still carries the ones that did;
                // null slots mark the failures and are dropped.
                all = ex.Types.Where(t => t != null).ToArray()!;
            }
            catch { continue; }

            foreach (Type t in all)
            {
                if (t == null) continue;
                if (IsCompilerGenerated(t)) continue;
                types.Add(t);
            }
        }

        // An ordinal sort by FullName makes the output order independent of assembly load order.
        types.Sort((x, y) => string.CompareOrdinal(x.FullName, y.FullName));
        return types;
    }

    private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl)
    {
        List<Type> types = GameTypes();
        int total = types.Count;
        // The default is to flush and pause every 50 types; the larger memory profiles raise this
        // to 200 or 1000, so they pause less often.
        int batchSize = 50;

        if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_32GB) batchSize = 200;
        if (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_64GB_Plus) batchSize = 1000;

        bool isFirst = true;

        for (int i = 0; i < total; i++)
        {
            // Checked before each type; breaking out still runs the final flush below.
            if (DumpManager._cancelRequested)
                break;

            Type t = types[i];
            JObject jType;
            try
            {
                // If reflection on a type throws, it still gets a stub object with its name and
                // the exception type, so one bad type doesn't stop the dump.
                jType = DumpType(t);
            }
            catch (Exception ex)
            {
                jType = new JObject();
                jType["Type"] = "API_Type";
                jType["FullName"] = t.FullName;
                jType["<error>"] = ex.GetType().Name;
            }

            if (minifiedJsonl)
            {
                writer.WriteLine(jType.ToString(Formatting.None));
            }
            else
            {
                // The separator goes before every object except the first, so no trailing comma is
                // written.
                if (!isFirst) writer.Write(",\n");
                writer.Write(jType.ToString(Formatting.Indented));
                isFirst = false;
            }

            // i = 0 also hits this, so the first object is flushed and a pause happens at once.
            // Progress uses i: with 120 types and batch 50, the last in-loop value is 100/120 ≈
            // 83.3% before the final 100.
            if (i % batchSize == 0)
            {
                writer.Flush();
                DumpManager._progress = ((float)i / Math.Max(1, total)) * 100f;
                // Yielding null returns control to whatever drives this enumerator, such as a
                // Unity coroutine, until it resumes.
                yield return null;
            }
        }

        writer.Flush();
        DumpManager._progress = 100f;
        WeldevexLogger.Info($"[Eye.API] {total} types written.");
    }

    // ---------------------------------------------------------------
    // Type model
    // ---------------------------------------------------------------
    internal static string TypeName(Type? t)
    {
        // Builds a C#-like name recursively. By-ref, pointer and array element types are named
        // first and then suffixed, so a rank-2 array gets one comma: System.Int32[,].
        if (t == null) return null;
        if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
        if (t.IsPointer) return TypeName(t.GetElementType()) + "*";
        if (t.IsArray) return TypeName(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        // Generic parameters are written by their bare name, such as T.
        if (t.IsGenericParameter) return t.Name;
        if (t.IsGenericType)
        {
            // The definition's name loses its backtick arity and gets the arguments named
            // recursively: List`1 of string becomes
            // System.Collections.Generic.List<System.String>.
            Type def = t.GetGenericTypeDefinition();
            string baseName = def.FullName ?? def.Name;
            int tick = baseName.IndexOf('`');
            if (tick >= 0) baseName = baseName.Substring(0, tick);
            return baseName + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName)) + ">";
        }
        return t.FullName ?? t.Name;
    }

    private static string Visibility(MethodBase m)
    {
        return ApiDumpWriter.GetVisibility(m);
    }

    private static string FormatSignature(MethodInfo m)
    {
        StringBuilder sb = new();
        // Writes modifiers, return type, name, generic parameter names, then parameters. By-ref
        // parameter types are unwrapped, so a ref int prints as "ref System.Int32 x" rather than
        // System.Int32&.
        sb.Append(ApiDumpWriter.GetMethodModifiers(m)).Append(' ');
        sb.Append(TypeName(m.ReturnType)).Append(' ').Append(m.Name);
        if (m.IsGenericMethod) sb.Append('<').Append(string.Join(", ", m.GetGenericArguments().Select(x => x.Name))).Append('>');

        sb.Append('(');
        ParameterInfo[] ps = m.GetParameters();
        for (int i = 0; i < ps.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            // IsOut is checked first because out parameters are also by-ref and would otherwise
            // print as ref.
            if (ps[i].IsOut) sb.Append("out ");
            else if (ps[i].ParameterType.IsByRef) sb.Append("ref ");
            sb.Append(TypeName(ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType));
            sb.Append(' ').Append(ps[i].Name);
        }
        sb.Append(')');
        return sb.ToString();
    }

    private static string MethodKey(MethodBase m)
    {
        // The key holds the name, generic parameter names and parameter types, without return type
        // or modifiers. By-ref types keep their &, so M(System.Int32&) and M(System.Int32) stay
        // distinct. The key serves as both the JSON property name and the sort key.
        string g = m.IsGenericMethod ? "<" + string.Join(",", m.GetGenericArguments().Select(a => a.Name)) + ">" : "";
        return $"{m.Name}{g}(" + string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType))) + ")";
    }

    private static JObject DumpType(Type t)
    {
        JObject o = new();
        o["Type"] = "API_Type";
        o["FullName"] = t.FullName;
        o["Namespace"] = t.Namespace;
        o["Assembly"] = t.Assembly.GetName().Name;
        o["Kind"] = ApiDumpWriter.GetTypeKind(t);
        o["IsAbstract"] = t.IsAbstract;
        o["IsSealed"] = t.IsSealed;
        o["IsNested"] = t.IsNested;
        // Nested types are tested from public down to private; a top-level type can only be public
        // or internal.
        o["Visibility"] = t.IsNested ? (t.IsNestedPublic ? "public" : t.IsNestedFamily ? "protected" : t.IsNestedAssembly ? "internal" : t.IsNestedFamORAssem ? "protected internal" : t.IsNestedFamANDAssem ? "private protected" : "private") : (t.IsPublic ? "public" : "internal");
        o["IsGenericType"] = t.IsGenericType;
        if (t.IsGenericType) o["GenericArguments"] = new JArray(t.GetGenericArguments().Select(a => a.Name).ToList());
        o["BaseType"] = TypeName(t.BaseType);
        // The first entry returned by GetInheritanceChain is left out.
        o["InheritanceChain"] = new JArray(ApiDumpWriter.GetInheritanceChain(t).Skip(1).Select(TypeName).ToList());
        // Interfaces and attributes are sorted ordinally so repeated dumps compare line for line.
        o["Implements"] = new JArray(t.GetInterfaces().Select(TypeName).OrderBy(s => s, StringComparer.Ordinal).ToList());
        o["Attributes"] = new JArray(ApiDumpWriter.SafeGetCustomAttributes(t).OrderBy(s => s, StringComparer.Ordinal).ToList());

        if (t.IsEnum)
        {
            JObject vals = new();
            o["EnumUnderlying"] = TypeName(Enum.GetUnderlyingType(t));
            o["IsFlags"] = t.GetCustomAttributes(typeof(FlagsAttribute), false).Length > 0;
            try
            {
                Type underlying = Enum.GetUnderlyingType(t);
                string[] names = Enum.GetNames(t);
                Array vs = Enum.GetValues(t);
                for (int i = 0; i < names.Length; i++)
                {
                    // Each value is converted to the underlying integral type before formatting,
                    // so the JSON holds the number as an invariant string, e.g. "0", rather than
                    // the member name.
                    object v = Convert.ChangeType(vs.GetValue(i), underlying, CultureInfo.InvariantCulture);
                    vals[names[i]] = Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) { vals["<error>"] = ex.GetType().Name; }
            o["EnumValues"] = vals;
        }

        JObject fields = new();
        foreach (FieldInfo f in t.GetFields(Declared).OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            // Names containing '<' are compiler-made fields, such as auto-property backing fields.
            if (f.Name.IndexOf('<') >= 0) continue;
            string val = TypeName(f.FieldType) + " " + ApiDumpWriter.GetFieldModifiers(f);
            // Only const fields get a value appended, read from metadata with GetRawConstantValue;
            // a failed read just leaves the value off.
            if (f.IsLiteral && !f.IsInitOnly)
            {
                try { val += " = " + Convert.ToString(f.GetRawConstantValue(), CultureInfo.InvariantCulture); }
                catch { }
            }
            fields[f.Name] = val;
        }
        o["Fields"] = fields;

        JObject props = new();
        foreach (PropertyInfo p in t.GetProperties(Declared).OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            string key = p.Name;
            ParameterInfo[] idx = p.GetIndexParameters();
            // Indexers share one property name, so the index parameter types are appended to keep
            // keys unique, e.g. Item[System.Int32].
            if (idx.Length > 0) key += "[" + string.Join(",", idx.Select(x => TypeName(x.ParameterType))) + "]";
            props[key] = TypeName(p.PropertyType) + " " + ApiDumpWriter.GetPropertyModifiers(p) + " " + ApiDumpWriter.GetPropertyAccessorFlags(p);
        }
        o["Properties"] = props;

        JObject events = new();
        foreach (EventInfo e in t.GetEvents(Declared).OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            MethodInfo? add = e.GetAddMethod(true);
            // Modifiers come from the add accessor, fetched even when non-public; without an
            // accessor only the handler type is written.
            events[e.Name] = TypeName(e.EventHandlerType) + (add != null ? " " + ApiDumpWriter.GetMethodModifiers(add) : "");
        }
        o["Events"] = events;

        JObject ctors = new();
        foreach (ConstructorInfo c in t.GetConstructors(Declared).OrderBy(c => MethodKey(c), StringComparer.Ordinal))
            ctors[MethodKey(c)] = ApiDumpWriter.GetMethodModifiers(c);
        o["Constructors"] = ctors;

        JObject methods = new();
        // IsSpecialName drops accessors and operator methods, and the '<' test drops
        // compiler-generated methods.
        foreach (MethodInfo m in t.GetMethods(Declared).Where(m => !m.IsSpecialName && m.Name.IndexOf('<') < 0).OrderBy(m => MethodKey(m), StringComparer.Ordinal))
        {
            string key = MethodKey(m);
            // If two methods produce the same key, the later one gets its metadata token appended
            // instead of overwriting the first.
            if (methods[key] != null) key += "#" + m.MetadataToken.ToString();
            methods[key] = FormatSignature(m);
        }
        o["Methods"] = methods;

        // IL fingerprints: one fingerprint per declared method/ctor.
        if (WeldevexConfig.ApiIlFingerprints == null || WeldevexConfig.ApiIlFingerprints.Value)
        {
            JObject bodies = new();
            // Unlike the Methods section, special-name methods such as accessors are fingerprinted
            // too.
            MethodBase[] all = t.GetConstructors(Declared).Cast<MethodBase>()
                .Concat(t.GetMethods(Declared).Cast<MethodBase>())
                .Where(m => m.Name.IndexOf('<') < 0)
                .OrderBy(m => MethodKey(m), StringComparer.Ordinal)
                .ToArray();
            foreach (MethodBase m in all)
            {
                string fp;
                // Methods whose fingerprint throws or comes back null are left out of
                // MethodBodies.
                try { fp = IlFingerprint.Compute(m); }
                catch { continue; }
                if (fp == null) continue;
                string key = MethodKey(m);
                if (bodies[key] != null) key += "#" + m.MetadataToken.ToString();
                bodies[key] = fp;
            }
            o["MethodBodies"] = bodies;
        }

        // Only simple names are listed here; nested types are dumped in full as their own entries,
        // since GameTypes includes them.
        o["NestedTypes"] = new JArray(t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .Where(n => !IsCompilerGenerated(n)).Select(n => n.Name).OrderBy(s => s, StringComparer.Ordinal).ToList());

        JObject unity = new();
        // IsAssignableFrom is also true for subclasses, so indirect MonoBehaviour and
        // ScriptableObject descendants are flagged.
        unity["IsMonoBehaviour"] = typeof(MonoBehaviour).IsAssignableFrom(t);
        unity["IsScriptableObject"] = typeof(ScriptableObject).IsAssignableFrom(t);
        JArray reqComp = new();
        try
        {
            // RequireComponent holds up to three types in these fields, and each non-null one is
            // listed; a failure while reading attributes stops filling the list.
            foreach (RequireComponent rc in t.GetCustomAttributes(true).OfType<RequireComponent>())
            {
                if (rc.m_Type0 != null) reqComp.Add(TypeName(rc.m_Type0));
                if (rc.m_Type1 != null) reqComp.Add(TypeName(rc.m_Type1));
                if (rc.m_Type2 != null) reqComp.Add(TypeName(rc.m_Type2));
            }
        }
        catch { }
        unity["RequiredComponents"] = reqComp;
        o["Unity"] = unity;

        return o;
    }
}
