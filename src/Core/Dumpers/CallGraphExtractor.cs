/*
 * Walks the IL of every method and constructor in the assembly that defines ZNetScene and streams
 * one JSON record per method, listing its calls and its field reads and writes. Both public entry
 * points share one coroutine, Extract, which yields every few records, honours DumpManager
 * cancellation and feeds WalkMethod. WalkMethod fills two shared collections as it goes: a
 * callee-to-callers map and a list of RPC registrations. Extract writes those collections out only
 * after all forward records are written, so every index reflects the methods walked before a cap
 * or cancel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.Dumpers
{
    /// <summary>
    /// A static method-body disassembly of the whole Valheim assembly. Every method gets a record
    /// with its defining type, signature, outbound IL method calls, and field reads/writes.
    /// From the resolved edges the extractor derives the reverse index (called-by) and the RPC
    /// registration map, which pairs string RPC names with the method that registers them
    /// through ZNetView, ZRoutedRpc or ZRpc.
    /// </summary>
    public class CallGraphExtractor : IDataExtractor
    {
        public string ExtractorName => "Call Graph";
        public string OutputFileName => "CallGraph_Dump.json";

        /// <summary>
        /// Pretty output: indented objects separated by a comma and newline, stopping once about
        /// maxBytes characters of forward records are written.
        /// </summary>
        public IEnumerator ExtractData(StreamWriter writer, int maxBytes)
        {
            return Extract(writer, minifiedJsonl: false, maxBytes: maxBytes);
        }

        /// <summary>
        /// Zip output: one minified object per line with no size cap, since int.MaxValue is never
        /// reached by the check.
        /// </summary>
        public IEnumerator ExtractDataToZip(StreamWriter writer)
        {
            return Extract(writer, minifiedJsonl: true, maxBytes: int.MaxValue);
        }

        /// <summary>
        /// Runs as a coroutine, so the caller must keep calling MoveNext; each yield return null
        /// hands control back after a batch of records.
        /// </summary>
        private IEnumerator Extract(StreamWriter writer, bool minifiedJsonl, int maxBytes)
        {
            var assembly = typeof(ZNetScene).Assembly;

            Type[] types;
            // If some types fail to load, ReflectionTypeLoadException still carries the loaded
            // ones, with null slots for the failures; those slots are dropped so the walk goes on
            // with what loaded.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { types = rtle.Types.Where(t => t != null).ToArray(); }
            catch (Exception ex)
            {
                WeldevexLogger.Error($"[Eye.CallGraph] Could not enumerate types in {assembly.GetName().Name}: {ex.Message}");
                yield break;
            }
            // Ordinal sort by full name keeps record order the same from run to run, independent
            // of reflection order.
            Array.Sort(types, (a, b) => string.CompareOrdinal(a.FullName, b.FullName));

            // Keyed by callee name, holding every caller name, duplicates included; duplicates are
            // removed only when the index is written.
            var calledByMap = new Dictionary<string, List<string>>();
            var rpcRegistrations = new List<JObject>();
            int itemsDone = 0;
            int typesDone = 0;
            // Batch size scales with the memory profile: 200 for 32 GB, 1000 for 64 GB or more, 50
            // otherwise. With 50, the coroutine flushes and yields after the 50th, 100th, 150th
            // record, and so on.
            int yieldLimit = WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_32GB ? 200 : (WeldevexConfig.SystemMemoryProfile.Value == WeldevexConfig.RamProfile.Rig_64GB_Plus ? 1000 : 50);

            bool isFirst = true;
            long written = 0;

            // Shared by all three output phases so the comma separator and the running size stay
            // consistent across them.
            void WriteObj(JObject obj)
            {
                string s = obj.ToString(minifiedJsonl ? Formatting.None : Formatting.Indented);
                if (minifiedJsonl) writer.WriteLine(s);
                else
                {
                    if (!isFirst) writer.Write(",\n");
                    writer.Write(s);
                    isFirst = false;
                }
                // Counts characters plus two for the separator or line ending, so the cap is an
                // estimate in characters rather than exact encoded bytes.
                written += s.Length + 2;
            }

            bool capHit = false;

            foreach (var type in types)
            {
                // capHit also stops the outer loop, so no further types are read once the cap
                // trips inside a method loop.
                if (DumpManager._cancelRequested || capHit) break;

                List<MethodBase> methods;
                try
                {
                    // DeclaredOnly keeps inherited members out, so each method is walked once,
                    // under the type that declares it; constructors are appended because
                    // GetMethods does not return them.
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Cast<MethodBase>()
                        .Concat(type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        .ToList();
                }
                catch { typesDone++; continue; }

                foreach (var method in methods)
                {
                    if (DumpManager._cancelRequested) break;
                    // The size cap is checked only here, before each forward record; the called-by
                    // and RPC records written later are not capped.
                    if (written >= maxBytes) { capHit = true; break; }

                    JObject record = null;
                    // A method whose walk throws is logged and skipped; its edges added to the
                    // shared collections before the throw stay in them.
                    try { record = WalkMethod(method, calledByMap, rpcRegistrations); }
                    catch (Exception ex) { WeldevexLogger.Warn($"[Eye.CallGraph] Skipped {type.Name}.{method.Name}: {ex.GetType().Name}"); }
                    // Null means no IL body, such as abstract, extern or runtime-implemented
                    // methods, and such methods produce no record.
                    if (record == null) continue;

                    WriteObj(record);

                    itemsDone++;
                    if (itemsDone % yieldLimit == 0)
                    {
                        writer.Flush();
                        // Progress counts finished types, not methods: 300 of 1200 types done
                        // reports 25.
                        DumpManager._progress = (float)typesDone / Math.Max(1, types.Length) * 100f;
                        yield return null;
                    }
                }
                typesDone++;
            }

            // Integer division reports whole megabytes; a cap of 100 * 1024 * 1024 prints 100.
            if (capHit)
                WeldevexLogger.Warn($"[Eye.CallGraph] Hit the {maxBytes / (1024 * 1024)} MB cap after {itemsDone} methods; forward edges truncated.");

            // Called-by index: one record per method that something calls.
            foreach (var kvp in calledByMap.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (DumpManager._cancelRequested) break;
                var record = new JObject
                {
                    ["Type"] = "Index",
                    ["Kind"] = "CalledBy",
                    ["Method"] = kvp.Key,
                    ["Callers"] = new JArray(kvp.Value.Distinct().OrderBy(c => c, StringComparer.Ordinal).ToArray())
                };
                WriteObj(record);

                itemsDone++;
                // The same batch counter as the forward phase continues here, so batches span both
                // phases.
                if (itemsDone % yieldLimit == 0)
                {
                    writer.Flush();
                    yield return null;
                }
            }

            // RPC records are sorted by name, then by registrar, and are written without yielding.
            foreach (var reg in rpcRegistrations.OrderBy(r => (string)r["RpcName"], StringComparer.Ordinal).ThenBy(r => (string)r["Registrar"], StringComparer.Ordinal))
            {
                if (DumpManager._cancelRequested) break;
                WriteObj(reg);
                itemsDone++;
            }

            writer.Flush();
            // Set to 100 even after a cancel, since the loops only break out.
            DumpManager._progress = 100f;
            WeldevexLogger.Info($"[Eye.CallGraph] {itemsDone} records written across {types.Length} types, {rpcRegistrations.Count} RPC registrations.");
        }

        private static readonly System.Reflection.Emit.OpCode[] _singleByteOpCodes = new System.Reflection.Emit.OpCode[256];
        private static readonly System.Reflection.Emit.OpCode[] _twoByteOpCodes = new System.Reflection.Emit.OpCode[256];

        /// <summary>
        /// Fills both lookup tables once from the public static OpCode fields of OpCodes, so the
        /// decoder can map raw IL bytes to opcodes by array index.
        /// </summary>
        static CallGraphExtractor()
        {
            // Single-byte opcodes are indexed by their value; two-byte opcodes (0xFE prefix)
            // are indexed by their second byte.
            foreach (var field in typeof(System.Reflection.Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(System.Reflection.Emit.OpCode)) continue;
                var op = (System.Reflection.Emit.OpCode)field.GetValue(null);
                // A two-byte opcode value such as 0xFE0C is stored at index 0x0C of the second
                // table; one-byte values go in the first table at their own index.
                ushort value = (ushort)op.Value;
                if (value < 0x100)
                    _singleByteOpCodes[value] = op;
                else if ((value & 0xFF00) == 0xFE00)
                    _twoByteOpCodes[value & 0xFF] = op;
            }
        }

        /// <summary>
        /// Decodes the IL byte stream by hand: reads the opcode, then either resolves or skips its
        /// operand based on the operand type, so that i always lands on the next opcode. Calls feed
        /// the record, the called-by map and the RPC list, and field tokens feed the reads and
        /// writes.
        /// </summary>
        private JObject WalkMethod(MethodBase method, Dictionary<string, List<string>> calledByMap, List<JObject> rpcRegistrations)
        {
            MethodBody body = null;
            try { body = method.GetMethodBody(); } catch { }
            if (body == null) return null;

            byte[] il = body.GetILAsByteArray();
            if (il == null || il.Length == 0) return null;

            var module = method.Module;
            // Generic arguments of the declaring type and of the method are passed to
            // ResolveMethod and ResolveField so tokens that refer to generic parameters can
            // resolve.
            Type[] typeArgs = method.DeclaringType is { IsGenericType: true } dt ? dt.GetGenericArguments() : null;
            Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;

            string signature = FormatSignature(method);
            // Caller name in the same format as calleeName, so called-by keys and caller entries
            // match; for example Player.Foo(System.Int32) for a Player method Foo taking an int.
            string declaringName = $"{method.DeclaringType?.Name}.{method.Name}({string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name))})";

            var record = new JObject();
            record["Type"] = method.DeclaringType?.Name ?? "Unknown";
            record["Method"] = method.Name;
            record["Signature"] = signature;

            // Whether an override calls the same-named method on a supertype. Null for methods
            // that override nothing; false until such a base call is found.
            var methodInfo = method as MethodInfo;
            // GetBaseDefinition returns a different method only when this one overrides an
            // inherited virtual.
            bool isOverride = methodInfo != null && methodInfo.IsVirtual && methodInfo.GetBaseDefinition() != methodInfo;
            record["ChainsToBase"] = isOverride ? (JToken)false : JValue.CreateNull();

            var calls = new JArray();
            var reads = new JArray();
            var writes = new JArray();
            int unresolved = 0;

            string pendingString = null;
            int i = 0;
            while (i < il.Length)
            {
                System.Reflection.Emit.OpCode op;
                if (il[i] == 0xFE)
                {
                    // A 0xFE prefix at the last byte has no second byte, so decoding stops there.
                    if (i + 1 >= il.Length) break;
                    op = _twoByteOpCodes[il[i + 1]];
                    i += 2;
                }
                else
                {
                    op = _singleByteOpCodes[il[i]];
                    i++;
                }

                switch (op.OperandType)
                {
                    case System.Reflection.Emit.OperandType.InlineMethod:
                    {
                        // A truncated operand moves i to the end, which ends the loop rather than
                        // reading past the array.
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int token = BitConverter.ToInt32(il, i); i += 4;
                        try
                        {
                            MethodBase callee = module.ResolveMethod(token, typeArgs, methodArgs);
                            if (callee != null)
                            {
                                string calleeName = $"{callee.DeclaringType?.Name}.{callee.Name}({string.Join(",", callee.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name))})";
                                calls.Add(new JObject { ["Target"] = calleeName, ["Op"] = op.Name });

                                // RPC registration: the last string literal loaded before a call to
                                // Register on ZNetView, ZRoutedRpc or ZRpc is taken as the RPC name.
                                if (pendingString != null && callee.Name == "Register" &&
                                    callee.DeclaringType is { } regHost &&
                                    (regHost == typeof(ZNetView) || regHost == typeof(ZRoutedRpc) || regHost == typeof(ZRpc)))
                                {
                                    rpcRegistrations.Add(new JObject
                                    {
                                        ["Type"] = "Index",
                                        ["Kind"] = "RpcRegistration",
                                        ["RpcName"] = pendingString,
                                        ["Via"] = regHost.Name,
                                        ["Registrar"] = declaringName
                                    });
                                    pendingString = null;
                                }

                                if (!calledByMap.TryGetValue(calleeName, out var callers))
                                {
                                    callers = new List<string>();
                                    calledByMap[calleeName] = callers;
                                }
                                callers.Add(declaringName);

                                // Only a non-virtual call counts, which is how base.X() compiles.
                                // For example, Derived.Awake calling Base.Awake with call marks
                                // the record true, while a callvirt to the same name leaves it
                                // false.
                                if (isOverride && op == System.Reflection.Emit.OpCodes.Call && callee is MethodInfo cm &&
                                    cm.Name == methodInfo.Name && cm.DeclaringType != null && methodInfo.DeclaringType != null &&
                                    cm.DeclaringType != methodInfo.DeclaringType && cm.DeclaringType.IsAssignableFrom(methodInfo.DeclaringType))
                                {
                                    record["ChainsToBase"] = true;
                                }
                            }
                        }
                        catch { unresolved++; }
                        break;
                    }

                    case System.Reflection.Emit.OperandType.InlineField:
                    {
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int token = BitConverter.ToInt32(il, i); i += 4;
                        try
                        {
                            FieldInfo field = module.ResolveField(token, typeArgs, methodArgs);
                            if (field != null)
                            {
                                string fieldName = $"{field.DeclaringType?.Name}.{field.Name}";
                                // Address loads (ldflda, ldsflda) are counted as reads.
                                if (op == System.Reflection.Emit.OpCodes.Ldfld || op == System.Reflection.Emit.OpCodes.Ldsfld || op == System.Reflection.Emit.OpCodes.Ldflda || op == System.Reflection.Emit.OpCodes.Ldsflda)
                                    reads.Add(fieldName);
                                else if (op == System.Reflection.Emit.OpCodes.Stfld || op == System.Reflection.Emit.OpCodes.Stsfld)
                                    writes.Add(fieldName);
                            }
                        }
                        catch { unresolved++; }
                        break;
                    }

                    case System.Reflection.Emit.OperandType.InlineSwitch:
                    {
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int count = BitConverter.ToInt32(il, i); i += 4;
                        // The switch operand is a 4-byte count followed by that many 4-byte jump
                        // targets, so 3 targets skip 12 more bytes.
                        i += count * 4;
                        break;
                    }

                    case System.Reflection.Emit.OperandType.InlineString:
                    {
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int token = BitConverter.ToInt32(il, i); i += 4;
                        // Stored for the next Register call; an unresolvable token leaves the
                        // previous literal in place.
                        try { pendingString = module.ResolveString(token); }
                        catch { }
                        break;
                    }

                    case System.Reflection.Emit.OperandType.InlineBrTarget:
                    case System.Reflection.Emit.OperandType.InlineI:
                    case System.Reflection.Emit.OperandType.InlineSig:
                    case System.Reflection.Emit.OperandType.InlineTok:
                    case System.Reflection.Emit.OperandType.InlineType:
                    case System.Reflection.Emit.OperandType.ShortInlineR:
                        // Each of these operand types takes 4 bytes that the walk does not need to
                        // decode.
                        i += 4;
                        break;

                    case System.Reflection.Emit.OperandType.InlineI8:
                    case System.Reflection.Emit.OperandType.InlineR:
                        i += 8;
                        break;

                    case System.Reflection.Emit.OperandType.InlineVar:
                        i += 2;
                        break;

                    case System.Reflection.Emit.OperandType.ShortInlineBrTarget:
                    case System.Reflection.Emit.OperandType.ShortInlineI:
                    case System.Reflection.Emit.OperandType.ShortInlineVar:
                        i += 1;
                        break;

                    // Operand types not listed here take no operand bytes.
                    default:
                        break;
                }
            }

            record["Calls"] = calls;
            record["Reads"] = reads;
            record["Writes"] = writes;
            // Counts method and field tokens that threw during resolution.
            record["Unresolved"] = unresolved;
            return record;
        }

        /// <summary>
        /// Builds a C#-like signature string from reflection flags. Visibility is checked in order,
        /// so only the first match is used; protected internal and private protected fall to none
        /// of these labels.
        /// </summary>
        private string FormatSignature(MethodBase m)
        {
            string vis = "";
            if (m.IsPublic) vis = "public ";
            else if (m.IsFamily) vis = "protected ";
            else if (m.IsAssembly) vis = "internal ";
            else if (m.IsPrivate) vis = "private ";

            string stat = m.IsStatic ? "static " : "";
            // VtableLayoutMask is the single NewSlot bit, so a virtual method that opens a new
            // vtable slot reads "virtual" and one that reuses a slot reads "override".
            string virt = m.IsVirtual ? (m.Attributes.HasFlag(MethodAttributes.VtableLayoutMask) ? "virtual " : "override ") : "";
            string abst = m.IsAbstract ? "abstract " : "";

            // Constructors are not MethodInfo, so they keep "void" as their return type.
            string ret = "void";
            if (m is MethodInfo mi)
            {
                ret = mi.ReturnType.FullName ?? mi.ReturnType.Name;
            }

            var parameters = m.GetParameters().Select(x => $"{x.ParameterType.FullName ?? x.ParameterType.Name} {x.Name}");
            return $"{vis}{stat}{virt}{abst}{ret} {m.Name}({string.Join(", ", parameters)})";
        }
    }
}
