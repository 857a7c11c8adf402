using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace LorbeLia.Core.Dumpers
{
    // Behavioural fingerprint of a method body: the token stream has to change when
    // the method's semantics change. Three things fold in:
    //
    //   - The opcode stream, with each operand resolved to a canonical name, because raw
    //     metadata tokens can differ from build to build over identical IL.
    //   - The string literals, which the IL alone does not carry (ldstr holds a token).
    //   - Frame shape: `.locals TypeName,TypeName,...` and `.eh` clauses, which the opcode
    //     walk misses. A changed handler boundary leaves the bytes intact while changing
    //     which exceptions land where.
    internal static class IlFingerprint
    {
        // OpCode.Value is the opcode byte for one-byte opcodes and 0xFE00|index for
        // two-byte ones, so the table index is the low byte.
        internal static readonly OpCode[] SingleByte = new OpCode[256];
        internal static readonly OpCode[] TwoByte = new OpCode[256];

        static IlFingerprint()
        {
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.FieldType != typeof(OpCode)) continue;
                var o = (OpCode)f.GetValue(null);
                // Two-byte values are negative as a short, so the ushort cast keeps 0xFE01 as
                // 0xFE01 and not a sign-extended int.
                ushort v = (ushort)o.Value;
                if (v < 0x100) SingleByte[v] = o;
                else if ((v & 0xFF00) == 0xFE00) TwoByte[v & 0xFF] = o;
            }
        }

        // null when the body can't be read.
        public static string Compute(MethodBase m)
        {
            var toks = Tokens(m, null);
            if (toks == null) return null;
            // FNV-1a 64-bit offset basis and prime, folded per UTF-16 char rather than per byte.
            // The output is always 16 lowercase hex digits, ":", then the IL length, e.g.
            // "00f3a1...:42".
            ulong h = 0xcbf29ce484222325UL;
            foreach (var t in toks)
            {
                foreach (char c in t) { h = (h ^ c) * 0x100000001b3UL; }
                h = (h ^ 0x0A) * 0x100000001b3UL;   // separator: "ab"+"c" != "a"+"bc"
            }
            int ilLength;
            // The IL length is appended so two bodies with equal hashes but different sizes still
            // differ. A body that throws here reports 0 instead of failing the whole fingerprint.
            try { ilLength = m.GetMethodBody().GetILAsByteArray().Length; } catch { ilLength = 0; }
            return h.ToString("x16") + ":" + ilLength.ToString(CultureInfo.InvariantCulture);
        }

        // The string literals a method loads. Tokens() carries the same strings in its
        // stream; this pulls them out without building it.
        public static void Literals(MethodBase m, List<string> into)
        {
            // An unreadable or empty body adds nothing, and `into` is left as it was.
            Tokens(m, into);
        }

        // The token stream Compute() hashes: the `.locals` line first, then one token per
        // instruction with its operand resolved, then the `.eh` lines. With `literals`
        // non-null only the ldstr strings are collected there and no stream is built.
        static List<string> Tokens(MethodBase m, List<string> literals)
        {
            MethodBody mb;
            // Abstract, extern and some runtime-built methods have no readable body; all of them
            // map to null here.
            try { mb = m.GetMethodBody(); } catch { return null; }
            if (mb == null) return null;
            byte[] il = mb.GetILAsByteArray();
            // An empty body yields null, not the hash of a stream holding only `.locals`.
            if (il == null || il.Length == 0) return null;

            // ResolveMethod/Type/Member need the generic context: the owning type's
            // and the method's own type arguments.
            Module mod = m.Module;
            // These stay null for non-generic owners and methods, which the Resolve* calls accept.
            Type[] tArgs = null, mArgs = null;
            try { tArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null; } catch { }
            try { mArgs = m.IsGenericMethod ? m.GetGenericArguments() : null; } catch { }

            // Sized for about one instruction per two IL bytes, plus room for the `.locals` and
            // `.eh` lines.
            List<string> toks = literals == null ? new List<string>(il.Length / 2 + 8) : null;
            if (toks != null)
            {
                // Local-slot types: a retyped slot changes the fingerprint.
                var loc = new StringBuilder(".locals ");
                try
                {
                    foreach (var l in mb.LocalVariables)
                        loc.Append(ApiExtractor.TypeName(l.LocalType)).Append(',');
                }
                catch { loc.Append('?'); }
                toks.Add(loc.ToString());
            }

            // Malformed IL never throws here. The walk stops, and whatever tokens were built so
            // far are still hashed.
            int i = 0;
            while (i < il.Length)
            {
                byte b0 = il[i];
                OpCode op;
                if (b0 == 0xFE)
                {
                    if (i + 1 >= il.Length) break;   // dangling prefix: body ends mid-opcode
                    op = TwoByte[il[i + 1]];
                    i += 2;
                }
                else { op = SingleByte[b0]; i += 1; }
                // An empty table slot has a null Name, meaning the byte is not a defined opcode.
                // Past it, operand sizes are unknown, so decoding stops.
                if (op.Name == null) break;

                string operand = "";
                switch (op.OperandType)
                {
                    case OperandType.InlineNone:
                        break;
                    case OperandType.ShortInlineBrTarget:
                        // With a one-byte operand missing, i already equals the length and the
                        // loop ends after this token.
                        if (i >= il.Length) { break; }
                        // The raw displacement is recorded, relative to the next instruction and
                        // not an absolute offset.
                        operand = "->" + ((sbyte)il[i]).ToString(CultureInfo.InvariantCulture);
                        i += 1;
                        break;
                    case OperandType.ShortInlineI:
                        if (i >= il.Length) { break; }
                        operand = ((sbyte)il[i]).ToString(CultureInfo.InvariantCulture);
                        i += 1;
                        break;
                    case OperandType.ShortInlineVar:
                        if (i >= il.Length) { break; }
                        operand = "V" + il[i].ToString(CultureInfo.InvariantCulture);
                        i += 1;
                        break;
                    case OperandType.ShortInlineR:
                        // Jumping i to the end stops the loop without reading a partial operand.
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        // "R" with InvariantCulture gives round-trip text that does not depend on
                        // the machine's locale.
                        operand = BitConverter.ToSingle(il, i).ToString("R", CultureInfo.InvariantCulture);
                        i += 4;
                        break;
                    case OperandType.InlineVar:
                        if (i + 2 > il.Length) { i = il.Length; break; }
                        operand = "V" + BitConverter.ToUInt16(il, i).ToString(CultureInfo.InvariantCulture);
                        i += 2;
                        break;
                    case OperandType.InlineI:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        operand = BitConverter.ToInt32(il, i).ToString(CultureInfo.InvariantCulture);
                        i += 4;
                        break;
                    case OperandType.InlineBrTarget:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        operand = "->" + BitConverter.ToInt32(il, i).ToString(CultureInfo.InvariantCulture);
                        i += 4;
                        break;
                    case OperandType.InlineI8:
                        if (i + 8 > il.Length) { i = il.Length; break; }
                        operand = BitConverter.ToInt64(il, i).ToString(CultureInfo.InvariantCulture);
                        i += 8;
                        break;
                    case OperandType.InlineR:
                        if (i + 8 > il.Length) { i = il.Length; break; }
                        operand = BitConverter.ToDouble(il, i).ToString("R", CultureInfo.InvariantCulture);
                        i += 8;
                        break;
                    case OperandType.InlineString:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int tkStr = BitConverter.ToInt32(il, i);
                        i += 4;
                        try
                        {
                            string s = mod.ResolveString(tkStr);
                            operand = "\"" + s + "\"";
                            // In literal mode every operand is still decoded so that i advances
                            // correctly. Only strings are collected.
                            if (literals != null && s != null) literals.Add(s);
                        }
                        catch { operand = "?s"; }
                        break;
                    case OperandType.InlineMethod:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int tkM = BitConverter.ToInt32(il, i);
                        i += 4;
                        try
                        {
                            MethodBase callee = mod.ResolveMethod(tkM, tArgs, mArgs);
                            operand = callee == null ? "?m" : MethodName(callee);
                        }
                        catch { operand = "?m"; }
                        break;
                    case OperandType.InlineField:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int tkF = BitConverter.ToInt32(il, i);
                        i += 4;
                        try
                        {
                            FieldInfo f = mod.ResolveField(tkF, tArgs, mArgs);
                            operand = f == null ? "?f" : ApiExtractor.TypeName(f.DeclaringType) + "::" + f.Name;
                        }
                        catch { operand = "?f"; }
                        break;
                    case OperandType.InlineType:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int tkT = BitConverter.ToInt32(il, i);
                        i += 4;
                        try { operand = ApiExtractor.TypeName(mod.ResolveType(tkT, tArgs, mArgs)) ?? "?t"; }
                        catch { operand = "?t"; }
                        break;
                    case OperandType.InlineTok:
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int tkK = BitConverter.ToInt32(il, i);
                        i += 4;
                        try
                        {
                            MemberInfo mi = mod.ResolveMember(tkK, tArgs, mArgs);
                            operand = mi is Type tt ? ApiExtractor.TypeName(tt)
                                : mi is MethodBase mb2 ? MethodName(mb2)
                                : mi is FieldInfo f2 ? ApiExtractor.TypeName(f2.DeclaringType) + "::" + f2.Name
                                : "?k";
                        }
                        catch { operand = "?k"; }
                        break;
                    case OperandType.InlineSig:
                        // calli only; the signature token is not resolved.
                        i += 4;
                        operand = "sig";
                        break;
                    case OperandType.InlineSwitch:
                    {
                        if (i + 4 > il.Length) { i = il.Length; break; }
                        int n = BitConverter.ToInt32(il, i);
                        i += 4;
                        // Each target is read only while it still fits in the body.
                        var targets = new StringBuilder("->[");
                        // A zero or negative count reads no targets.
                        for (int k = 0; k < n && i + 4 <= il.Length; k++, i += 4) targets.Append(BitConverter.ToInt32(il, i).ToString(CultureInfo.InvariantCulture)).Append(',');
                        operand = targets.Append(']').ToString();
                        break;
                    }
                    default:
                        // Operand type this table doesn't carry: assume a four-byte token.
                        i += 4;
                        operand = "?";
                        break;
                }

                if (toks != null) toks.Add(operand.Length == 0 ? op.Name : op.Name + " " + operand);
            }
            if (toks != null && mb != null)
            {
                // Handler boundaries sit outside the IL stream; a moved catch changes
                // runtime behaviour with the same bytes.
                try
                {
                    foreach (ExceptionHandlingClause ex in mb.ExceptionHandlingClauses)
                    {
                        string ct = "";
                        // Zero is ExceptionHandlingClauseOptions.Clause. CatchType is only valid
                        // on typed catches and throws for filter, finally and fault clauses.
                        if ((int)ex.Flags == 0)   // typed catch
                        {
                            try { ct = ApiExtractor.TypeName(ex.CatchType); } catch { }
                        }
                        // Flags prints as the enum name. The catch type is empty for non-typed
                        // clauses.
                        toks.Add(".eh " + ex.Flags + " try[" + ex.TryOffset + "," + ex.TryLength + "] h[" + ex.HandlerOffset + "," + ex.HandlerLength + "] " + ct);
                    }
                }
                catch { }
            }
            return toks;
        }

        /// <summary>
        /// Builds the shape Type::Name&lt;A,&gt;(P1,P2,), keeping trailing commas. Generic
        /// arguments are included, so differently instantiated calls yield different tokens. A part
        /// that cannot be read becomes "?".
        /// </summary>
        internal static string MethodName(MethodBase m)
        {
            var sb = new StringBuilder();
            sb.Append(ApiExtractor.TypeName(m.DeclaringType)).Append("::").Append(m.Name);
            if (m.IsGenericMethod)
            {
                sb.Append('<');
                try { foreach (var a in m.GetGenericArguments()) sb.Append(ApiExtractor.TypeName(a)).Append(','); }
                catch { sb.Append('?'); }
                sb.Append('>');
            }
            sb.Append('(');
            try { foreach (var p in m.GetParameters()) sb.Append(ApiExtractor.TypeName(p.ParameterType)).Append(','); }
            catch { sb.Append('?'); }
            sb.Append(')');
            return sb.ToString();
        }
    }
}
