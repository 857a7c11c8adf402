using System;
using System.Collections.Generic;
using System.Linq;

namespace LorbeLia.Core
{
    internal static class ApiDumpWriter
    {
        public static void WriteTypeApi(System.IO.TextWriter w, Type type)
        {
            // A null type writes nothing at all, not even the BEGIN and END markers.
            if (type == null) return;
            var assemblyName = type.Assembly.GetName();

            w.WriteLine("=== API BEGIN ===");
            w.WriteLine("Type: " + type.FullName);
            w.WriteLine("Namespace: " + (type.Namespace ?? "<none>"));
            w.WriteLine("Assembly: " + assemblyName.Name);
            w.WriteLine($"AssemblyVersion: {assemblyName.Version}");
            w.WriteLine("Kind: " + GetTypeKind(type));

            w.WriteLine($"IsAbstract: {type.IsAbstract}");
            w.WriteLine($"IsSealed: {type.IsSealed}");
            w.WriteLine($"IsGenericType: {type.IsGenericType}");

            // A generic type definition lists its type parameters, which have no FullName and fall
            // back to Name; a constructed generic type lists its concrete argument types.
            var genericArgs = type.IsGenericType ? type.GetGenericArguments() : Type.EmptyTypes;
            w.WriteLine("GenericArguments:");
            if (genericArgs.Length == 0) w.WriteLine("<none>");
            else foreach (var g in genericArgs) w.WriteLine(g.FullName ?? g.Name);

            w.WriteLine("InheritanceChain:");
            // The chain starts with the type itself and walks BaseType upward. For example, a
            // MonoBehaviour subclass lists itself, MonoBehaviour, Behaviour, Component,
            // UnityEngine.Object and System.Object, while an interface lists only itself.
            foreach (var t in GetInheritanceChain(type))
                w.WriteLine(t.FullName ?? t.Name);

            w.WriteLine("Implements:");
            // GetInterfaces also returns interfaces inherited from base types and from other
            // interfaces, unlike the member sections below, which are limited to declared members.
            var interfaces = type.GetInterfaces();
            if (interfaces.Length == 0) w.WriteLine("<none>");
            else foreach (var i in interfaces.OrderBy(x => x.FullName))
                w.WriteLine(i.FullName);

            w.WriteLine("Attributes:");
            var attrs = SafeGetCustomAttributes(type);
            if (attrs.Count == 0) w.WriteLine("<none>");
            else foreach (var a in attrs) w.WriteLine(a);

            w.WriteLine("EnumValues:");
            if (type.IsEnum)
            {
                // Each value is converted to the enum's underlying type, so it prints as a number
                // whatever that type is.
                var names  = Enum.GetNames(type);
                // GetNames and GetValues return the same order, so index i pairs each name with
                // its own value.
                var values = Enum.GetValues(type);
                for (int i = 0; i < names.Length; i++)
                    w.WriteLine($"{names[i]} = {Convert.ChangeType(values.GetValue(i), Enum.GetUnderlyingType(type))}");
            }
            else w.WriteLine("<none>");

            // DeclaredOnly keeps inherited members out, so each type's block lists only what it
            // declares itself, while the other flags take in every visibility and both static and
            // instance members.
            const System.Reflection.BindingFlags bf =
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly;

            w.WriteLine("Fields:");
            var fields = type.GetFields(bf);
            if (fields.Length == 0) w.WriteLine("<none>");
            else foreach (var f in fields.OrderBy(f => f.Name))
                w.WriteLine(f.FieldType.FullName + " " + f.Name + " " + GetFieldModifiers(f));

            w.WriteLine("Properties:");
            var properties = type.GetProperties(bf);
            if (properties.Length == 0) w.WriteLine("<none>");
            else foreach (var p in properties.OrderBy(p => p.Name))
                w.WriteLine(p.PropertyType.FullName + " " + p.Name + " " +
                            GetPropertyModifiers(p) + " " + GetPropertyAccessorFlags(p));

            w.WriteLine("Events:");
            var events = type.GetEvents(bf);
            if (events.Length == 0) w.WriteLine("<none>");
            else foreach (var e in events.OrderBy(e => e.Name))
                w.WriteLine(e.EventHandlerType.FullName + " " + e.Name + " " +
                            GetMethodModifiers(e.GetAddMethod(true)));

            w.WriteLine("Methods:");
            // IsSpecialName drops property and event accessors, which already appear in their own
            // sections, and operator methods as well.
            var methods = type.GetMethods(bf)
                              .Where(m => !m.IsSpecialName)
                              .OrderBy(m => m.Name)
                              .ThenBy(m => m.GetParameters().Length)
                              .ToArray();
            if (methods.Length == 0) w.WriteLine("<none>");
            else foreach (var m in methods) w.WriteLine(FormatFullMethodSignature(m));

            w.WriteLine("UnityMetadata:");
            // IsAssignableFrom is true for the Unity class itself as well as for any subclass.
            w.WriteLine($"IsMonoBehaviour: {typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type)}");
            w.WriteLine($"IsScriptableObject: {typeof(UnityEngine.ScriptableObject).IsAssignableFrom(type)}");

            w.WriteLine("RequiredComponents:");
            // RequireComponent is matched with inherit=true, so attributes declared on base
            // classes are listed too. Attribute types that cannot be resolved list none, as in
            // SafeGetCustomAttributes.
            UnityEngine.RequireComponent[] reqs;
            try
            {
                reqs = type.GetCustomAttributes(true)
                           .OfType<UnityEngine.RequireComponent>()
                           .ToArray();
            }
            catch { reqs = new UnityEngine.RequireComponent[0]; }
            if (reqs.Length == 0) w.WriteLine("<none>");
            else foreach (var r in reqs)
            {
                // One RequireComponent can name up to three component types in these fields; unset
                // slots are null and are skipped.
                if (r.m_Type0 != null) w.WriteLine(r.m_Type0.FullName);
                if (r.m_Type1 != null) w.WriteLine(r.m_Type1.FullName);
                if (r.m_Type2 != null) w.WriteLine(r.m_Type2.FullName);
            }

            w.WriteLine("=== API END ===");
        }

        internal static string GetTypeKind(Type t)
        {
            // The order matters because an enum is also a value type, so IsEnum must be tested
            // before IsValueType; a delegate reports "class".
            if (t.IsInterface) return "interface";
            if (t.IsEnum)      return "enum";
            if (t.IsValueType) return "struct";
            return "class";
        }

        internal static IEnumerable<Type> GetInheritanceChain(Type t)
        {
            // Yields lazily and stops once BaseType returns null, after System.Object or after an
            // interface.
            while (t != null)
            {
                yield return t;
                t = t.BaseType;
            }
        }

        internal static List<string> SafeGetCustomAttributes(System.Reflection.MemberInfo m)
        {
            // Any exception while loading attributes, such as an attribute whose assembly cannot
            // be resolved, yields an empty list instead of stopping the dump.
            try { return m.GetCustomAttributes(true).Select(a => a.GetType().FullName).ToList(); }
            catch { return new List<string>(); }
        }

        internal static string GetFieldModifiers(System.Reflection.FieldInfo f)
        {
            // Visibility is tested as public, protected, internal, then private; a protected
            // internal or private protected field matches none of these and shows "unknown". A
            // private static readonly field gives "[private static readonly ]".
            var mods = new List<string>
            {
                "[" + (f.IsPublic    ? "public"    :
                       f.IsFamily    ? "protected" :
                       f.IsAssembly  ? "internal"  :
                       f.IsPrivate   ? "private"   : "unknown")
            };
            if (f.IsStatic)                mods.Add("static");
            if (f.IsInitOnly)              mods.Add("readonly");
            // A const has IsLiteral set and IsInitOnly clear, and constants are also static in
            // metadata, so a public const prints "[public static const ]".
            if (f.IsLiteral && !f.IsInitOnly) mods.Add("const");
            mods.Add("]");
            return string.Join(" ", mods);
        }

        internal static string GetPropertyModifiers(System.Reflection.PropertyInfo p)
        {
            // Passing true finds non-public accessors too; a write-only property takes its
            // modifiers from its setter.
            var m = p.GetGetMethod(true) ?? p.GetSetMethod(true);
            return m != null ? GetMethodModifiers(m) : "";
        }

        internal static string GetPropertyAccessorFlags(System.Reflection.PropertyInfo p)
        {
            var g = p.GetGetMethod(true);
            var s = p.GetSetMethod(true);
            // When neither accessor is found, an empty string is returned and the property line
            // just ends in spaces.
            if (g == null && s == null) return "";

            var parts = new List<string>();
            if (g != null) parts.Add(GetVisibility(g) + " get");
            if (s != null) parts.Add(GetVisibility(s) + " set");
            return "{" + string.Join(", ", parts) + "}";
        }

        internal static string GetVisibility(System.Reflection.MethodBase m)
        {
            if (m.IsPublic)   return "public";
            if (m.IsFamily)   return "protected";
            if (m.IsAssembly) return "internal";
            if (m.IsPrivate)  return "private";
            return "unknown";
        }

        internal static string GetMethodModifiers(System.Reflection.MethodBase m)
        {
            var mods = new List<string>();
            mods.Add("[" + GetVisibility(m));
            if (m.IsStatic) mods.Add("static");
            if (m is System.Reflection.MethodInfo mi)
            {
                // Only one of these can apply. An abstract method gets "abstract"; failing that, a
                // virtual method whose base definition is a different method gets "override";
                // failing that, a non-sealed virtual method gets "virtual". Sealed virtuals such
                // as implicit interface implementations get none of these.
                if      (mi.IsAbstract)                                            mods.Add("abstract");
                else if (mi.IsVirtual && mi.GetBaseDefinition() != mi && !mi.IsFinal) mods.Add("override");
                else if (mi.IsVirtual && !mi.IsAbstract && !mi.IsFinal)            mods.Add("virtual");
            }
            mods.Add("]");
            return string.Join(" ", mods);
        }

        /// <summary>
        /// Produces text such as "[public static ] System.Boolean TryParse(System.String s, out
        /// System.Int32&amp; result)".
        /// </summary>
        internal static string FormatFullMethodSignature(System.Reflection.MethodInfo m)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(GetMethodModifiers(m));
            sb.Append(' ');
            sb.Append(m.ReturnType.FullName);
            sb.Append(' ');
            sb.Append(m.Name);

            if (m.IsGenericMethod)
            {
                // A generic method definition lists its type parameters by name; a constructed
                // method lists its actual argument types.
                var args = m.GetGenericArguments();
                sb.Append('<');
                sb.Append(string.Join(", ", args.Select(a => a.FullName ?? a.Name)));
                sb.Append('>');
            }

            sb.Append('(');
            var ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                var p = ps[i];
                // out is tested first because out parameters are also by-ref; ref and in
                // parameters both print "ref", and the type name keeps its trailing &.
                if      (p.IsOut)             sb.Append("out ");
                else if (p.ParameterType.IsByRef) sb.Append("ref ");
                sb.Append(p.ParameterType.FullName ?? p.ParameterType.Name);
                sb.Append(' ');
                sb.Append(p.Name);
            }
            sb.Append(')');
            return sb.ToString();
        }
    }
}
