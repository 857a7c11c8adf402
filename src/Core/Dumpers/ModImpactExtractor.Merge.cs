using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Cecil;

namespace LorbeLia.Core.Dumpers
{
    public partial class ModImpactExtractor
    {
        /// <summary>
        /// Lays one <c>[HarmonyPatch]</c> attribute over a spec, as Harmony merges a class-level
        /// attribute with a method-level one: what this attribute names replaces what the spec had,
        /// and what it does not name stays. Each constructor form of the attribute is read by the
        /// types of its arguments: a Type is the declaring type, a string the method name (two
        /// strings: type name, then method name), a MethodType its int value, a Type[] the argument
        /// types, and an ArgumentType[] the argument variations. A null value names nothing, as in
        /// Harmony, where a null field never overrides. The unchecked verdict is worked out again
        /// from the merged spec, so a method type or argument types named later replace the verdict
        /// drawn from the earlier ones.
        /// </summary>
        private static void Merge(PatchSpec spec, CustomAttribute attr)
        {
            List<string> strings = new List<string>();
            // Variations belong to the argument types they came with: kept while no new types are
            // named, dropped with them when an attribute names its own.
            bool variations = spec.Unchecked && spec.UncheckedWhy != null && spec.UncheckedWhy.Contains(VariationsWhy);
            bool typesNamed = false;
            foreach (CustomAttributeArgument arg in attr.ConstructorArguments)
            {
                TypeReference t = arg.Type;
                if (t.FullName == "System.String")
                {
                    // Counted even when null, since the number of strings tells the form apart.
                    strings.Add(arg.Value as string);
                }
                else if (arg.Value == null)
                {
                    continue;
                }
                else if (t.FullName == "System.Type")
                {
                    spec.DeclaringType = arg.Value as TypeReference;
                    spec.TypeName = null;
                }
                else if (t.Name == "MethodType")
                {
                    // Beyond getter, setter and the two constructors the target is a compiler-made
                    // method (enumerator, async state machine) or an operator or event accessor.
                    spec.MethodType = System.Convert.ToInt32(arg.Value, CultureInfo.InvariantCulture);
                }
                else if (t is ArrayType array && array.ElementType.FullName == "System.Type")
                {
                    CustomAttributeArgument[] items = arg.Value as CustomAttributeArgument[] ?? new CustomAttributeArgument[0];
                    spec.ArgTypes = items.Select(x => x.Value as TypeReference).ToList();
                    typesNamed = true;
                    variations = false;
                }
                else if (t is ArrayType variationsType && variationsType.ElementType.Name == "ArgumentType" && typesNamed)
                {
                    CustomAttributeArgument[] items = arg.Value as CustomAttributeArgument[] ?? new CustomAttributeArgument[0];
                    // Normal is 0; ref, out and pointer parameters change the parameter type in a
                    // way the name comparison in Check does not follow.
                    variations = items.Any(x => System.Convert.ToInt32(x.Value, CultureInfo.InvariantCulture) != 0);
                }
            }
            if (strings.Count == 1)
            {
                if (strings[0] != null) spec.MethodName = strings[0];
            }
            else if (strings.Count >= 2)
            {
                if (strings[0] != null)
                {
                    spec.DeclaringType = null;
                    spec.TypeName = strings[0];
                }
                if (strings[1] != null) spec.MethodName = strings[1];
            }

            List<string> why = new List<string>();
            if (spec.MethodType > 4) why.Add("MethodType " + spec.MethodType + " is not resolved statically");
            if (variations) why.Add(VariationsWhy);
            spec.Unchecked = why.Count > 0;
            spec.UncheckedWhy = why.Count > 0 ? string.Join("; ", why) : null;
        }

        private const string VariationsWhy = "ref, out or pointer argument variations are not checked";
    }
}
