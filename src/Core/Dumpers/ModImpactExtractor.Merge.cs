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
        /// types, and an ArgumentType[] the argument variations.
        /// </summary>
        private static void Merge(PatchSpec spec, CustomAttribute attr)
        {
            List<string> strings = new List<string>();
            foreach (CustomAttributeArgument arg in attr.ConstructorArguments)
            {
                TypeReference t = arg.Type;
                if (t.FullName == "System.Type")
                {
                    spec.DeclaringType = arg.Value as TypeReference;
                    spec.TypeName = null;
                }
                else if (t.FullName == "System.String")
                {
                    strings.Add(arg.Value as string);
                }
                else if (t.Name == "MethodType")
                {
                    spec.MethodType = System.Convert.ToInt32(arg.Value, CultureInfo.InvariantCulture);
                    // Beyond getter, setter and the two constructors the target is a compiler-made
                    // method (enumerator, async state machine) or an operator or event accessor.
                    if (spec.MethodType > 4)
                    {
                        spec.Unchecked = true;
                        spec.UncheckedWhy = "MethodType " + spec.MethodType + " is not resolved statically";
                    }
                }
                else if (t is ArrayType array && array.ElementType.FullName == "System.Type")
                {
                    CustomAttributeArgument[] items = arg.Value as CustomAttributeArgument[] ?? new CustomAttributeArgument[0];
                    spec.ArgTypes = items.Select(x => x.Value as TypeReference).ToList();
                }
                else if (t is ArrayType variations && variations.ElementType.Name == "ArgumentType")
                {
                    CustomAttributeArgument[] items = arg.Value as CustomAttributeArgument[] ?? new CustomAttributeArgument[0];
                    // Normal is 0; ref, out and pointer parameters change the parameter type in a
                    // way the name comparison in Check does not follow.
                    if (items.Any(x => System.Convert.ToInt32(x.Value, CultureInfo.InvariantCulture) != 0))
                    {
                        spec.Unchecked = true;
                        spec.UncheckedWhy = "ref, out or pointer argument variations are not checked";
                    }
                }
            }
            if (strings.Count == 1)
            {
                spec.MethodName = strings[0];
            }
            else if (strings.Count >= 2)
            {
                spec.DeclaringType = null;
                spec.TypeName = strings[0];
                spec.MethodName = strings[1];
            }
        }
    }
}
