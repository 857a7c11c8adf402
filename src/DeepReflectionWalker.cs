/*
 * Walks an object graph depth-first from a root and calls the callback once for each distinct
 * reachable object, passing a path such as "root.items[2].name". Each object is reported first,
 * then its instance fields are followed, then its elements if it is a non-string enumerable.
 * Objects whose runtime type, or fields whose declared type, start with a listed name prefix are
 * skipped. The visited set and item counter are static and reset by each Walk, so two walks must
 * not run at the same time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Deep object walker: reports every reachable object with its path, skipping
/// forbidden runtime types and objects already visited.
/// </summary>
public static class DeepReflectionWalker
{
    private const int MAX_DEPTH = 32;
    private const int MAX_ITEMS = 500000;

/// <summary>
/// Counts calls that pass the null and depth checks; reset to zero by Walk.
/// </summary>
private static int _count;

/// <summary>
/// Compares by reference identity, so objects whose Equals treats them as equal are still each
/// visited, and each cycle is cut at its second visit.
/// </summary>
private static readonly HashSet<object> _visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

private static readonly string[] ForbiddenTypePrefixes = new string[]
{
"PlayFab", "Steamworks", "UnityEngine.Networking",
"UnityEngine.ResourceRequest", "UnityEngine.AsyncOperation",
"System.Runtime.CompilerServices", "System.Threading",
"System.Net", "System.IO", "System.Reflection.Emit",
"System.Security", "System.Diagnostics", "System.Runtime.Remoting",
"System.Runtime.InteropServices", "System.Runtime.Serialization",
"System.Runtime.ExceptionServices", "System.Runtime.ConstrainedExecution", "System.Runtime.Versioning",
"System.Runtime.Loader", "System.Runtime.GCSettings",
"System.RuntimeType", "System.RuntimeTypeHandle", "System.RuntimeFieldHandle",
"System.RuntimeMethodHandle", "System.RuntimeArgumentHandle",
"System.RuntimeMethodInfoStub", "System.RuntimePropertyInfoStub", "System.RuntimeEventInfoStub",
"System.RuntimeConstructorInfoStub", "System.RuntimeType+",
"System.Runtime.CompilerServices.AsyncTaskMethodBuilder",
"<>", "c__DisplayClass", "d__", "PrivateImplementationDetails"
};

public static void Walk(object root, Action<string, object> onField)
    {
        // Clearing first lets the same objects be reported again on a later walk.
        _visited.Clear();
        _count = 0;
        WalkInternal(root, "root", 0, onField);
    }

private static void WalkInternal(object obj, string path, int depth, Action<string, object> onField)
{
// The root has depth 0, so depth 32 is still walked and 33 is not. Post-increment means counts 0
// through 500000 pass, which is 500001 calls in all.
if (obj == null || depth > MAX_DEPTH || _count++ > MAX_ITEMS)
return;
Type type = obj.GetType();
if (IsForbidden(type))
return;
if (obj is UnityEngine.Object)
    {
// The cast makes == use Unity's overload, which treats destroyed Unity objects as null even though
// the earlier obj == null check let them through.
if ((UnityEngine.Object)obj == null || !_visited.Add(obj))
 return;
    } else if (!_visited.Add(obj))
return;
onField(path, obj);
foreach (FieldInfo field in SafeFields(type))
{
// Only the field read is guarded: what the callback throws for a nested object reaches the caller.
object value = null;
try
 {
// A field whose read throws is treated as null and skipped.
value = field.GetValue(obj);
 }
catch
 {
}
if (value != null)
{
WalkInternal(value, path + "." + field.Name, depth + 1, onField);
}
}
IEnumerable enumerable = obj as IEnumerable;
if (enumerable == null || obj is string)
return;
int index = 0;
// The index counts only non-null elements, so [a, null, b] yields paths [0] for a and [1] for b.
foreach (object element in enumerable)
{
if (element != null)
{
WalkInternal(element, path + "[" + index + "]", depth + 1, onField);
index++;
}
}
}

private static bool IsForbidden(Type t)
{
// FullName can be null for some types, such as generic parameters, so the short name is matched
// instead.
string name = t.FullName ?? t.Name;
foreach (string prefix in ForbiddenTypePrefixes)
{
if (name.StartsWith(prefix, StringComparison.Ordinal))
return true;
}
return false;
}

private static IEnumerable<FieldInfo> SafeFields(Type t)
{
FieldInfo[] fields;
try
{
fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}
catch
{
// A type whose fields can't be listed contributes no fields, but the object itself has already
// been reported.
yield break;
}
foreach (FieldInfo fieldInfo in fields)
{
// The field's declared type is checked here; the runtime type of its value is checked again when
// it is walked.
if (!fieldInfo.IsStatic && !fieldInfo.FieldType.IsPointer && !IsForbidden(fieldInfo.FieldType))
yield return fieldInfo;
}
}

private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

public bool Equals(object x, object y)
{
return x == y;
}

public int GetHashCode(object obj)
{
// Uses the identity hash, ignoring any GetHashCode override, so it matches the reference Equals
// above.
return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}
}
}
