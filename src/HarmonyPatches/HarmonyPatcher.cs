using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LorbeLia.Core;

namespace LorbeLia.HarmonyPatches
{
    /// <summary>
    /// Every public entry point throws only for null arguments. Reflection, lookup and patch
    /// failures are logged and turned into a zero or false result, so one bad target never stops
    /// the remaining ones.
    /// </summary>
    internal static class HarmonyPatcher
    {
        /// <summary>
        /// Patch all methods on a target type that have a given name. Handles overloads and skips abstract/extern methods.
        /// </summary>
        public static int PatchAllOverloads(Harmony harmony, Type targetType, string methodName, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null, HarmonyMethod? transpiler = null)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (targetType == null) throw new ArgumentNullException(nameof(targetType));
            // An empty method name is rejected the same way as a null one, through
            // ArgumentNullException.
            if (string.IsNullOrEmpty(methodName)) throw new ArgumentNullException(nameof(methodName));

            MethodInfo[] methods;
            try
            {
                methods = targetType
                    .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                    .ToArray();
            }
            catch (Exception ex)
            {
                LoggerWarning($"PatchAllOverloads: failed to enumerate methods on {targetType.FullName}: {ex.Message}");
                return 0;
            }

            // If exact name not found, name the similarly named methods; none of them is patched.
            if (methods.Length == 0)
            {
                // This runs only when no method has the exact ordinal name. A similar name is
                // another method: "Update" finds "LateUpdate" and "FixedUpdate" because they
                // contain it. They are only listed, to help find a renamed target.
                var similar = FindSimilarNamedMethods(targetType, methodName).ToArray();
                if (similar.Length == 0)
                {
                    LoggerDebug($"PatchAllOverloads: no methods named or similar to '{methodName}' found on {targetType.FullName}.");
                }
                else
                {
                    LoggerWarning($"PatchAllOverloads: exact method '{methodName}' not found on {targetType.FullName}; nothing patched. {similar.Length} similar method(s): {string.Join(", ", similar.Select(m => m.Name))}");
                }
                return 0;
            }

            int patched = 0;
            foreach (var m in methods)
            {
                if (!IsPatchable(m))
                {
                    LoggerDebug($"PatchAllOverloads: skipping non-patchable {targetType.FullName}.{m.Name}({ParamTypes(m)})");
                    continue;
                }

                try
                {
                    // The same HarmonyMethod set is applied to every overload. If one overload
                    // rejects it, the catch below logs that and the loop moves on to the next.
                    harmony.Patch(m, prefix: prefix, postfix: postfix, transpiler: transpiler);
                    patched++;
                    LoggerInfo($"Patched {targetType.FullName}.{m.Name}({ParamTypes(m)})");
                }
                catch (Exception ex)
                {
                    LoggerWarning($"PatchAllOverloads: failed to patch {targetType.FullName}.{m.Name}({ParamTypes(m)}): {ex.Message}");
                    // continue processing others
                }
            }

            return patched;
        }

        /// <summary>
        /// Patch a specific overload matching (optional) method name and parameter types. If the specific overload
        /// isn't found, attempts a fallback match by shape (same name + same parameter count).
        /// Returns true on success.
        /// </summary>
        public static bool PatchSpecificOverload(Harmony harmony, Type targetType, string methodName, Type[] parameterTypes, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null, HarmonyMethod? transpiler = null)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (targetType == null) throw new ArgumentNullException(nameof(targetType));
            if (string.IsNullOrEmpty(methodName)) throw new ArgumentNullException(nameof(methodName));

            // A null parameter list is treated as empty, so the exact lookup then looks for a
            // parameterless overload.
            parameterTypes = parameterTypes ?? Type.EmptyTypes;

            MethodInfo? target = null;
            try
            {
                target = targetType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parameterTypes, null);
            }
            catch (AmbiguousMatchException)
            {
                // An ambiguous match ends here with false. The signature-shape fallback is not
                // tried, unlike ProcessTargetSpec, which does fall back on ambiguity.
                LoggerWarning($"PatchSpecificOverload: ambiguous match for {targetType.FullName}.{methodName}({string.Join(", ", parameterTypes.Select(t => t?.Name ?? "null"))}). Consider PatchAllOverloads.");
                return false;
            }
            catch (Exception ex)
            {
                LoggerWarning($"PatchSpecificOverload: error resolving {targetType.FullName}.{methodName}: {ex.Message}");
                return false;
            }

            // If exact overload not found, try signature-shape fallback (same name + parameter count)
            if (target == null)
            {
                // The fallback keeps the method name. It first prefers identical parameter types,
                // then only an equal parameter count.
                target = FindMethodBySignatureShape(targetType, methodName, parameterTypes);
                if (target == null)
                {
                    LoggerDebug($"PatchSpecificOverload: method not found {targetType.FullName}.{methodName}({string.Join(", ", parameterTypes.Select(t => t?.Name ?? "null"))}).");
                    return false;
                }
                else
                {
                    LoggerWarning($"PatchSpecificOverload: using fallback method {targetType.FullName}.{target.Name}({ParamTypes(target)}) instead of missing {methodName}.");
                }
            }

            if (!IsPatchable(target))
            {
                LoggerWarning($"PatchSpecificOverload: method {targetType.FullName}.{target.Name}({ParamTypes(target)}) is not patchable (abstract/extern/no body).");
                return false;
            }

            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: transpiler);
                LoggerInfo($"Patched specific overload {targetType.FullName}.{target.Name}({ParamTypes(target)})");
                return true;
            }
            catch (Exception ex)
            {
                LoggerWarning($"PatchSpecificOverload: failed to patch {targetType.FullName}.{target.Name}({ParamTypes(target)}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Patch a list of MethodBase items safely (null-checked and exception-guarded).
        /// Returns number of successful patches.
        /// </summary>
        public static int SafePatchMethods(Harmony harmony, IEnumerable<MethodBase> methods, HarmonyMethod? prefix = null, HarmonyMethod? postfix = null, HarmonyMethod? transpiler = null)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (methods == null) throw new ArgumentNullException(nameof(methods));

            int count = 0;
            foreach (var m in methods)
            {
                if (m == null) continue;

                if (!IsPatchable(m))
                {
                    LoggerDebug($"SafePatchMethods: skipping non-patchable {m.DeclaringType?.FullName}.{m.Name}({ParamTypes(m)})");
                    continue;
                }

                try
                {
                    harmony.Patch(m, prefix: prefix, postfix: postfix, transpiler: transpiler);
                    count++;
                    LoggerInfo($"Patched {m.DeclaringType?.FullName}.{m.Name}({ParamTypes(m)})");
                }
                catch (Exception ex)
                {
                    LoggerWarning($"SafePatchMethods: failed to patch {m.DeclaringType?.FullName}.{m.Name}({ParamTypes(m)}): {ex.Message}");
                    // continue
                }
            }

            return count;
        }

        /// <summary>
        /// Enumerate the types of the given assembly and safely apply every class that carries HarmonyPatch-like
        /// attributes, one class at a time, so that a failing patch class does not stop the others.
        /// </summary>
        public static void PatchAllSafe(Harmony harmony, Assembly assembly)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            Type[] types;
            try
            {
                // When a ReflectionTypeLoadException is thrown, its Types array holds null for
                // every type that failed to load. Those entries are filtered out, and the loop
                // below checks for null again.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // Partial type load; use those that loaded
                types = rtle.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                LoggerWarning($"PatchAllSafe: failed to enumerate types in assembly: {ex.Message}");
                return;
            }

            int totalPatched = 0;

            foreach (var type in types)
            {
                if (type == null || !type.IsClass) continue;

                // Identify attributes that look like Harmony patches. A class whose attribute
                // types cannot be loaded is skipped, like a class that fails below.
                object[] patchAttrs;
                try
                {
                    patchAttrs = type.GetCustomAttributes(inherit: false)
                                     .Where(a => a.GetType().FullName?.StartsWith("HarmonyLib.HarmonyPatch") == true
                                              || a.GetType().FullName?.Contains("HarmonyPatch") == true)
                                     .ToArray();
                }
                catch (Exception ex)
                {
                    LoggerWarning($"PatchAllSafe: error reading attributes of {type.FullName}: {ex.Message}");
                    continue;
                }

                // The match is a substring test on the attribute's full name, so HarmonyPatchAll
                // and any other attribute whose type name contains "HarmonyPatch" also qualify
                // here. SafePatchClass sorts them out afterwards.
                if (patchAttrs.Length == 0) continue;

                // Don't attempt to directly instantiate attributes; use PatchClassProcessor or per-attribute processing guarded by try/catch
                try
                {
                    // A throw from one class is caught here, so the classes after it are still
                    // processed.
                    totalPatched += SafePatchClass(harmony, type, patchAttrs);
                }
                catch (Exception ex)
                {
                    LoggerWarning($"PatchAllSafe: error processing patch class {type.FullName}: {ex.Message}");
                }
            }

            LoggerInfo($"PatchAllSafe: completed. Total patched methods: {totalPatched}");
        }

        /// <summary>
        /// For a candidate patch class, apply each HarmonyPatch attribute individually. If the class carries no plain
        /// HarmonyPatch attribute, fall back to Harmony's PatchClassProcessor.
        /// </summary>
        private static int SafePatchClass(Harmony harmony, Type patchClass, object[] patchAttrs)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (patchClass == null) throw new ArgumentNullException(nameof(patchClass));

            int patchedCount = 0;

            // If the patch class uses the HarmonyPatchAll attribute we want to avoid applying to everything.
            // Harmony names the type HarmonyPatchAll, without the Attribute suffix.
            if (patchAttrs.Any(a => a.GetType().Name is "HarmonyPatchAll" or "HarmonyPatchAllAttribute"))
            {
                // The class is skipped completely. PatchClassProcessor is not run for it either.
                LoggerDebug($"SafePatchClass: skipping HarmonyPatchAll on {patchClass.FullName} (too broad).");
                return 0;
            }

            // Only the short type name is compared, so any attribute type named
            // HarmonyPatchAttribute counts, whatever its namespace.
            var harmonyPatchAttrs = patchAttrs.Where(a => a.GetType().Name == "HarmonyPatchAttribute").ToArray();

            // Without plain HarmonyPatch attributes, let Harmony process the class as it normally does.
            if (harmonyPatchAttrs.Length == 0)
            {
                try
                {
                    var processor = new PatchClassProcessor(harmony, patchClass);
                    processor.Patch();
                    LoggerInfo($"SafePatchClass: PatchClassProcessor applied for {patchClass.FullName}.");
                    // This returns 1 no matter how many methods the processor patched, so in
                    // PatchAllSafe's total such a class counts as a single patch.
                    return 1;
                }
                catch (Exception ex)
                {
                    LoggerWarning($"SafePatchClass: PatchClassProcessor failed for {patchClass.FullName}: {ex.Message}");
                    return 0;
                }
            }

            // Inspect HarmonyPatch attributes on the class and apply patches individually.
            foreach (var attr in harmonyPatchAttrs)
            {
                try
                {
                    // Each attribute is resolved on its own and must name both the target type and
                    // the method. Values are not merged across attributes. For example,
                    // [HarmonyPatch(typeof(X))] and [HarmonyPatch("Foo")] on the same class each
                    // lack one part, so both are skipped. patchedCount accumulates across all
                    // attributes of the class.
                    if (!TryProcessHarmonyPatchAttribute(harmony, patchClass, attr, ref patchedCount))
                    {
                        // couldn't process this attribute - skip
                        LoggerDebug($"SafePatchClass: HarmonyPatch on {patchClass.FullName} could not be resolved; skipped.");
                    }
                }
                catch (Exception ex)
                {
                    LoggerWarning($"SafePatchClass: error processing HarmonyPatch attribute on {patchClass.FullName}: {ex.Message}");
                }
            }

            return patchedCount;
        }

        /// <summary>
        /// Attempts to process a single attribute that looks like HarmonyPatch. This uses reflection because different
        /// Harmony versions and attribute shapes exist across mods. The function will try to find common member shapes:
        ///  - info / Info (patch info object)
        ///  - declaringType (Type)
        ///  - methodName (string)
        ///  - argumentTypes (Type[])
        /// If the target type or method name can't be found, the attribute is skipped.
        /// </summary>
        private static bool TryProcessHarmonyPatchAttribute(Harmony harmony, Type patchClass, object attr, ref int patchedCount)
        {
            var attrType = attr.GetType();

            // Common properties on HarmonyPatch attribute across versions: "info" (HarmonyPatchInfo), or direct members.
            var infoProp = attrType.GetProperty("info") ?? attrType.GetProperty("Info");
            // If the info property yields a non-null object, its result is final. The direct
            // fields below are then not consulted, even when info lacks a type or a name.
            if (infoProp != null)
            {
                var info = infoProp.GetValue(attr);
                if (info != null)
                {
                    return ProcessHarmonyPatchInfo(harmony, patchClass, info, ref patchedCount);
                }
            }

            // Try direct field names
            var declaringTypeField = attrType.GetField("declaringType") ?? attrType.GetField("DeclaringType");
            var methodNameField = attrType.GetField("methodName") ?? attrType.GetField("MethodName");
            var argTypesField = attrType.GetField("argumentTypes") ?? attrType.GetField("ArgumentTypes");

            var declaringType = declaringTypeField?.GetValue(attr) as Type;
            var methodName = methodNameField?.GetValue(attr) as string;
            var argTypes = argTypesField?.GetValue(attr) as Type[];

            if (declaringType == null || string.IsNullOrEmpty(methodName))
                return false;

            // argTypes may be null here. ProcessTargetSpec then patches every overload by name.
            return ProcessTargetSpec(harmony, patchClass, declaringType, methodName, argTypes, ref patchedCount);
        }

        private static bool ProcessHarmonyPatchInfo(Harmony harmony, Type patchClass, object info, ref int patchedCount)
        {
            var infoType = info.GetType();
            var declaringProp = infoType.GetProperty("declaringType") ?? infoType.GetProperty("DeclaringType");
            var methodNameProp = infoType.GetProperty("methodName") ?? infoType.GetProperty("MethodName");
            var argsProp = infoType.GetProperty("argumentTypes") ?? infoType.GetProperty("ArgumentTypes");

            Type? declaringType = null;
            string? methodName = null;
            Type[]? argTypes = null;

            if (declaringProp != null) declaringType = declaringProp.GetValue(info) as Type;
            if (methodNameProp != null) methodName = methodNameProp.GetValue(info) as string;
            if (argsProp != null) argTypes = argsProp.GetValue(info) as Type[];

            if (declaringType == null || string.IsNullOrEmpty(methodName))
                return false;

            return ProcessTargetSpec(harmony, patchClass, declaringType, methodName!, argTypes, ref patchedCount);
        }

        private static bool ProcessTargetSpec(Harmony harmony, Type patchClass, Type targetType, string methodName, Type[]? argTypes, ref int patchedCount)
        {
            // Build HarmonyMethods for prefix/postfix/transpiler from the patchClass (if provided)
            HarmonyMethod? prefix = GetHarmonyMethodFromPatchClass(patchClass, "Prefix");
            // Patch methods are looked up by exact name only. An overloaded Prefix makes GetMethod
            // throw, and that turns into null with a warning in GetHarmonyMethodFromPatchClass.
            HarmonyMethod? postfix = GetHarmonyMethodFromPatchClass(patchClass, "Postfix");
            HarmonyMethod? transpiler = GetHarmonyMethodFromPatchClass(patchClass, "Transpiler");

            // If argTypes specified, try to patch specific overload; otherwise patch all overloads by name.
            if (argTypes != null && argTypes.Length > 0)
            {
                // attempt exact match
                MethodInfo? method = null;
                try
                {
                    // Argument types must be non-null and non-empty to reach this exact lookup. An
                    // empty array is handled like a missing one and patches all overloads.
                    method = targetType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, argTypes, null);
                }
                catch (AmbiguousMatchException)
                {
                    // If ambiguous, fall back to matching by signature shape
                    method = null;
                    LoggerWarning($"SafePatchClass: ambiguous match for {targetType.FullName}.{methodName} with specified args; attempting signature-shape fallback.");
                }

                // An exact miss and an ambiguous match both end up in the same shape search.
                if (method == null)
                {
                    // fallback to signature-shape search
                    method = FindMethodBySignatureShape(targetType, methodName, argTypes);
                }

                if (method == null)
                {
                    LoggerDebug($"SafePatchClass: method not found {targetType.FullName}.{methodName}({string.Join(", ", argTypes.Select(t => t?.Name ?? "null"))}).");
                    return false;
                }

                if (!IsPatchable(method))
                {
                    LoggerDebug($"SafePatchClass: target not patchable {targetType.FullName}.{method.Name}({ParamTypes(method)}); skipping.");
                    return false;
                }

                try
                {
                    harmony.Patch(method, prefix: prefix, postfix: postfix, transpiler: transpiler);
                    patchedCount++;
                    LoggerInfo($"SafePatchClass: patched {targetType.FullName}.{method.Name}({ParamTypes(method)}) via {patchClass.FullName}");
                    return true;
                }
                catch (Exception ex)
                {
                    LoggerWarning($"SafePatchClass: failed to patch {targetType.FullName}.{method.Name}: {ex.Message}");
                    return false;
                }
            }
            else
            {
                // No specific arg types - patch all overloads
                int res = PatchAllOverloads(harmony, targetType, methodName, prefix, postfix, transpiler);
                // The result is true when at least one overload was patched, even if others
                // failed.
                patchedCount += res;
                return res > 0;
            }
        }

        /// <summary>
        /// Given a patch class (type), attempt to retrieve a static HarmonyMethod-compatible method by name:
        /// e.g., Prefix, Postfix, Transpiler. If not found, returns null.
        /// </summary>
        private static HarmonyMethod? GetHarmonyMethodFromPatchClass(Type patchClass, string methodName)
        {
            try
            {
                var mi = patchClass.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null) return null;

                // Create HarmonyMethod descriptor from MethodInfo so Harmony's Patch API can accept it
                return new HarmonyMethod(mi);
            }
            catch (Exception ex)
            {
                LoggerWarning($"SafePatchClass: {patchClass.FullName}.{methodName} not used: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Determine if a method is patchable: not abstract, not a P/Invoke method, and has an IL body.
        /// </summary>
        public static bool IsPatchable(MethodBase method)
        {
            // Only MethodInfo gets the body check below. Constructors pass through once they clear
            // the abstract and P/Invoke tests.
            if (method == null) return false;

            // Abstract methods have IsAbstract true and cannot be patched meaningfully
            if (method.IsAbstract) return false;

            var attrs = method.Attributes;
            // CLR P/Invoke methods (DllImport) have MethodAttributes.PinvokeImpl
            if ((attrs & MethodAttributes.PinvokeImpl) != 0) return false;

            // Methods with no IL body (runtime-generated or native) may appear as null body; check MethodInfo.GetMethodBody
            if (method is MethodInfo mi)
            {
                try
                {
                    var body = mi.GetMethodBody();
                    // GetMethodBody returns null for methods without IL, such as extern or
                    // runtime-implemented ones.
                    if (body == null) return false;
                }
                catch
                {
                    // Some runtime-created methods could throw; treat as non-patchable
                    return false;
                }
            }

            return true;
        }

        private static string ParamTypes(MethodBase m)
        {
            try
            {
                return string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name));
            }
            catch
            {
                // An empty list keeps log formatting from throwing when parameter metadata cannot
                // be read.
                return "";
            }
        }

        private static void LoggerInfo(string msg)
        {
            // Logging failures are swallowed so that a broken logger cannot abort a patch loop.
            try { WeldevexLogger.Info("[HarmonyPatcher] " + msg); } catch { }
        }

        private static void LoggerWarning(string msg)
        {
            try { WeldevexLogger.Warn("[HarmonyPatcher] " + msg); } catch { }
        }

        private static void LoggerDebug(string msg)
        {
            // Debug messages are written at info level with a debug tag
            try { WeldevexLogger.Info("[HarmonyPatcher][Debug] " + msg); } catch { }
        }

        /// <summary>
        /// When exact method name isn't found, attempt to locate similarly-named methods (case-insensitive,
        /// substring contains or small edit distance). Returns candidate MethodInfos.
        /// </summary>
        private static IEnumerable<MethodInfo> FindSimilarNamedMethods(Type type, string methodName)
        {
            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                // This is an iterator, so GetMethods runs only when the caller enumerates the
                // result (the ToArray in PatchAllOverloads). The catch then ends the sequence
                // empty.
                yield break;
            }

            string target = methodName.ToLowerInvariant();
            foreach (var m in methods)
            {
                var candidate = m.Name.ToLowerInvariant();
                // The comparison is case-insensitive. If the caller passed "update" and the type
                // has "Update", the ordinal search missed it and this line skips it too, so only
                // other similar names can come back.
                if (candidate == target) continue; // exact already attempted

                // Substring contains or contained-by
                if (candidate.Contains(target) || target.Contains(candidate) || LevenshteinDistance(candidate, target) <= 2)
                {
                    // A name matches when it contains the target, is contained in it, or is within
                    // edit distance 2. For example, "awak" finds "Awake" at distance 1. A short
                    // candidate such as "set" matches any target containing "set".
                    yield return m;
                }
            }
        }

        /// <summary>
        /// Attempt to find a method by a "signature shape" (same method name + same parameter count).
        /// A method under another name is never returned.
        /// </summary>
        private static MethodInfo? FindMethodBySignatureShape(Type type, string originalName, Type[] parameterTypes)
        {
            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                return null;
            }

            string target = originalName.ToLowerInvariant();

            // First preference: exactly matching parameter types under the same name
            var candidates = methods.Where(m => m.Name == originalName && ParametersMatchExactly(m, parameterTypes))
                                    .OrderBy(m => LevenshteinDistance(m.Name.ToLowerInvariant(), target));

            // OrderBy is stable, so candidates with equal distance keep the order GetMethods
            // returned them in.
            var best = candidates.FirstOrDefault();
            if (best != null) return best;

            // Second preference: same name and parameter count, other parameter types
            var sameCount = methods.Where(m => m.Name == originalName && m.GetParameters().Length == parameterTypes.Length)
                                   .OrderBy(m => LevenshteinDistance(m.Name.ToLowerInvariant(), target));

            // With an empty parameter list, only a parameterless overload of the same name can be
            // returned.
            return sameCount.FirstOrDefault();
        }

        private static bool ParametersMatchExactly(MethodBase m, Type[] parameterTypes)
        {
            var parms = m.GetParameters();
            if (parms.Length != parameterTypes.Length) return false;
            for (int i = 0; i < parms.Length; i++)
            {
                // Exact type equality is required. Assignable types do not count, so a string
                // argument does not match an object parameter.
                if (parms[i].ParameterType != parameterTypes[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Classic Levenshtein implementation for small strings (used for fuzzy method name matching).
        /// </summary>
        private static int LevenshteinDistance(string a, string b)
        {
            // A null or empty string has a distance equal to the other string's length. For
            // example, "" vs "abc" gives 3.
            if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
            if (string.IsNullOrEmpty(b)) return a.Length;

            // d[i, j] holds the edit distance between the first i chars of a and the first j chars
            // of b. Memory is (a.Length+1)*(b.Length+1) ints. For example, "update" vs "updata"
            // gives 1, and "kitten" vs "sitting" gives 3.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }

            return d[a.Length, b.Length];
        }
    }
}
