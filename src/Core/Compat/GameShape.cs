/*
 * Resolves game methods, fields and properties by name and parameter count through reflection, and
 * returns null instead of throwing when a member is absent. Typed readers are built on those
 * lookups. Handles for ZDO sectors and ZDOExtraData key/value reads are resolved lazily on first
 * use and cached in static fields that the public readers share, so each reader calls its Init
 * step before touching a handle. ZDO key/value reads choose one of three access strategies once
 * and reuse it. Probe collects presence and parameter-shape reports into a JObject, which
 * MemberCount, Missing and ShapeSummary read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorbeLia.Core.Compat;

/// <summary>
/// The single reflection isolation layer. Every Valheim type, method and private field the mod
/// touches is resolved HERE by name and shape, so a game update degrades Eye to "unavailable"
/// rather than a hard TypeLoadException at patch-resolution time.
/// </summary>
internal static class GameShape
{
    /// <summary>
    /// Covers public and non-public, static and instance members in one lookup, so callers need not
    /// know a member's visibility. FlattenHierarchy is not set, so inherited static members are not
    /// found.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Returns the first method in GetMethods order whose name matches; a paramCount of -1 accepts
    /// any overload. For example, Method(t, "GetConnection", 1) skips a two-parameter
    /// GetConnection.
    /// </summary>
    public static MethodInfo Method(Type t, string name, int paramCount = -1)
    {
        if (t == null) return null;
        // A null type or any reflection exception yields null, so callers only have to test for
        // null.
        try { return t.GetMethods(All).FirstOrDefault(m => m.Name == name && (paramCount < 0 || m.GetParameters().Length == paramCount)); }
        catch { return null; }
    }

    public static FieldInfo Field(Type t, string name)
    {
        if (t == null) return null;
        // GetField and GetProperty can throw (for example AmbiguousMatchException when several
        // members share a name); the catch turns that into a miss.
        try { return t.GetField(name, All); } catch { return null; }
    }

    public static PropertyInfo Property(Type t, string name)
    {
        if (t == null) return null;
        try { return t.GetProperty(name, All); } catch { return null; }
    }

    /// <summary>Read a static (pass instance==null) or instance field/property; null on any miss.</summary>
    public static object Get(object instance, string name, Type staticType = null)
    {
        // staticType wins over the instance's runtime type. Pass instance == null with staticType
        // to read a static member.
        var t = staticType ?? instance?.GetType();
        if (t == null) return null;
        try
        {
            // Fields are tried before properties, so a field and a property with the same name
            // resolve to the field.
            var f = Field(t, name);
            // When an instance field is asked for with a null instance, GetValue throws; the
            // surrounding catch returns null.
            if (f != null) return f.GetValue(f.IsStatic ? null : instance);
            var p = Property(t, name);
            // GetGetMethod(true) also finds a non-public getter, so the static test works on
            // private properties.
            if (p != null && p.CanRead) return p.GetValue(p.GetGetMethod(true).IsStatic ? null : instance, null);
        }
        catch { }
        return null;
    }

    /// <summary>Render a game value as a JSON-safe scalar/collection. Enums are converted to their
    /// string NAME. Anything unrenderable becomes its ToString.</summary>
    public static JToken Scalar(object v)
    {
        // A null value becomes an explicit JSON null rather than a missing token.
        if (v == null) return JValue.CreateNull();
        // Enums are caught before FromObject, which would otherwise emit the numeric value.
        if (v is Enum) return v.ToString();
        // If serialization throws, the string result is implicitly converted to a JToken string
        // value.
        try { return JToken.FromObject(v); } catch { return v.ToString(); }
    }

    /// <summary>
    /// Invariant culture keeps numbers such as -2 free of locale-specific signs and separators in
    /// output strings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private static void InitSector()
    {
        // The flag is set before resolving, so resolution is attempted once; a missing member
        // stays null for the process lifetime.
        if (_sectorInit) return;
        _sectorInit = true;
        _getSector = Method(typeof(ZDO), "GetSector", 0);
        // The x and y fields are looked up on whatever struct GetSector returns, so they are found
        // even when that struct type changes.
        if (_getSector != null) { _secX = Field(_getSector.ReturnType, "x"); _secY = Field(_getSector.ReturnType, "y"); }
        _getSectorIndex = Method(typeof(ZDO), "GetSectorIndex", 0);
        // The Sector field is read from whatever type GetSectorIndex returns.
        if (_getSectorIndex != null) _sectorIndexField = Field(_getSectorIndex.ReturnType, "Sector");
    }

    private static bool _sectorInit;
    private static MethodInfo _getSector, _getSectorIndex;
    private static FieldInfo _secX, _secY, _sectorIndexField;

    /// <summary>A ZDO's sector as "x,y", read from the returned struct's x/y fields.
    /// Null when the member is absent or fails.</summary>
    public static string Sector(ZDO zdo)
    {
        InitSector();
        // All three handles are needed; a build that has GetSector but whose struct lacks x or y
        // reports null.
        if (_getSector == null || _secX == null || _secY == null) return null;
        try
        {
            var s = _getSector.Invoke(zdo, null);
            if (s == null) return null;
            // Convert.ToInt32 accepts whatever integer type the fields have. A struct with x=3 and
            // y=-2 renders as "3,-2".
            return Convert.ToInt32(_secX.GetValue(s), Inv).ToString(Inv) + "," + Convert.ToInt32(_secY.GetValue(s), Inv).ToString(Inv);
        }
        catch { return null; }
    }

    /// <summary>ZDO.GetSectorIndex().Sector rendered as a scalar. Null when unavailable.</summary>
    public static JToken SectorIndex(ZDO zdo)
    {
        InitSector();
        if (_getSectorIndex == null || _sectorIndexField == null) return null;
        try
        {
            var si = _getSectorIndex.Invoke(zdo, null);
            // The field value goes through Scalar, so an enum or other type still becomes a JSON
            // value.
            return si == null ? null : Scalar(_sectorIndexField.GetValue(si));
        }
        catch { return null; }
    }

    /// <summary>
    /// Names the strategy chosen by InitData for diagnostics and log messages; reading it triggers
    /// resolution.
    /// </summary>
    public static string ZdoDataStrategy
    {
        get
        {
            InitData();
            switch (_dataStrategy)
            {
                case 0: return "ZDOExtraData.GetData(out ...)";
                case 1: return "ZDOExtraData.Get*s(ZDOID)";
                case 2: return "ZDOExtraData.s_* dictionaries";
                // Strategy 3 is set when none of the three access paths resolved.
                default: return "none (ZDO key/values unavailable on this build)";
            }
        }
    }

    /// <summary>
    /// Typed reads of one ZDO's stored key/values. Three strategies in priority order:
    ///  0. GetData(ZDOID, out typed lists..., out connection) in a single call.
    ///  1. The Get*s(ZDOID) getters (GetFloats/GetVec3s/GetQuaternions/GetInts/GetLongs/
    ///     GetStrings/GetByteArrays) plus GetConnection.
    ///  2. The static s_* ZDOID-keyed dictionaries read directly, plus GetConnection.
    /// Connection is the raw value returned by the game (null when unset).
    /// </summary>
    public sealed class ZdoData
    {
        /// <summary>
        /// All lists start empty, so a failed or partial read still returns usable, non-null
        /// collections.
        /// </summary>
        public List<KeyValuePair<int, float>> Floats = new List<KeyValuePair<int, float>>();
        public List<KeyValuePair<int, Vector3>> Vec3s = new List<KeyValuePair<int, Vector3>>();
        public List<KeyValuePair<int, Quaternion>> Quats = new List<KeyValuePair<int, Quaternion>>();
        public List<KeyValuePair<int, int>> Ints = new List<KeyValuePair<int, int>>();
        public List<KeyValuePair<int, long>> Longs = new List<KeyValuePair<int, long>>();
        public List<KeyValuePair<int, string>> Strings = new List<KeyValuePair<int, string>>();
        public List<KeyValuePair<int, byte[]>> ByteArrays = new List<KeyValuePair<int, byte[]>>();
        /// <summary>
        /// Holds whatever the game returned unconverted; it stays null for strategy 3 or when no
        /// connection lookup exists.
        /// </summary>
        public object Connection;
    }

    /// <summary>
    /// Index-aligned with DictFields and with the ZdoData lists: 0 floats, 1 Vector3, 2
    /// quaternions, 3 ints, 4 longs, 5 strings, 6 byte arrays. Data relies on this order.
    /// </summary>
    private static readonly string[] ListGetters =
        { "GetFloats", "GetVec3s", "GetQuaternions", "GetInts", "GetLongs", "GetStrings", "GetByteArrays" };
    private static readonly string[] DictFields =
        { "s_floats", "s_vec3", "s_quats", "s_ints", "s_longs", "s_strings", "s_byteArrays" };
    /// <summary>
    /// Values 0 to 2 select a strategy and 3 means none; only -1 makes InitData resolve again.
    /// </summary>
    private static int _dataStrategy = -1; // -1 unresolved
    private static MethodInfo _getData, _getConnection, _getTimeCreated;
    private static MethodInfo[] _listGetters;
    private static FieldInfo[] _dictFields;

    private static void InitData()
    {
        // Once any strategy number is stored, later calls return at once.
        if (_dataStrategy >= 0) return;
        var extraDataType = typeof(ZDOExtraData);
        // Connection and creation-time getters are resolved before the strategy test so they are
        // available whichever strategy wins.
        _getConnection = Method(extraDataType, "GetConnection", 1);
        _getTimeCreated = Method(extraDataType, "GetTimeCreated", 1);
        // GetData(ZDOID, out ...) with 9 parameters: everything in 1 call.
        _getData = extraDataType.GetMethods(All).FirstOrDefault(m => m.Name == "GetData" && m.GetParameters().Length == 9
                                                          && m.GetParameters()[0].ParameterType == typeof(ZDOID));
        // The single-call form is preferred; when it exists the fallback handles stay unresolved.
        if (_getData != null) { _dataStrategy = 0; return; }
        _listGetters = ListGetters.Select(n => Method(extraDataType, n, 1)).ToArray();
        // Strategy 1 requires all seven getters; one missing getter drops to the dictionary path.
        if (_listGetters.All(m => m != null)) { _dataStrategy = 1; return; }
        _dictFields = DictFields.Select(n => Field(extraDataType, n)).ToArray();
        // The fields must be static because FromDict reads them with GetValue(null).
        if (_dictFields.All(f => f != null && f.IsStatic)) { _dataStrategy = 2; return; }
        _dataStrategy = 3;
    }

    /// <summary>
    /// Never returns null: an unresolved strategy or a failed invocation yields the empty or
    /// partially filled ZdoData.
    /// </summary>
    public static ZdoData Data(ZDOID id)
    {
        InitData();
        var d = new ZdoData();
        try
        {
            switch (_dataStrategy)
            {
                case 0:
                {
                    // One id slot plus eight out slots; Invoke writes the out values back into
                    // this array.
                    var args = new object[] { id, null, null, null, null, null, null, null, null };
                    _getData.Invoke(null, args);
                    // When an out slot is null or of another list type, the empty default list is
                    // kept.
                    d.Floats = args[1] as List<KeyValuePair<int, float>> ?? d.Floats;
                    d.Vec3s = args[2] as List<KeyValuePair<int, Vector3>> ?? d.Vec3s;
                    d.Quats = args[3] as List<KeyValuePair<int, Quaternion>> ?? d.Quats;
                    d.Ints = args[4] as List<KeyValuePair<int, int>> ?? d.Ints;
                    d.Longs = args[5] as List<KeyValuePair<int, long>> ?? d.Longs;
                    d.Strings = args[6] as List<KeyValuePair<int, string>> ?? d.Strings;
                    d.ByteArrays = args[7] as List<KeyValuePair<int, byte[]>> ?? d.ByteArrays;
                    // The ninth parameter already carries the connection, so this case returns
                    // without calling GetConnection.
                    d.Connection = args[8];
                    return d;
                }
                case 1:
                {
                    var arg = new object[] { id };
                    // The same one-element argument array is reused for all seven static getters.
                    d.Floats = _listGetters[0].Invoke(null, arg) as List<KeyValuePair<int, float>> ?? d.Floats;
                    d.Vec3s = _listGetters[1].Invoke(null, arg) as List<KeyValuePair<int, Vector3>> ?? d.Vec3s;
                    d.Quats = _listGetters[2].Invoke(null, arg) as List<KeyValuePair<int, Quaternion>> ?? d.Quats;
                    d.Ints = _listGetters[3].Invoke(null, arg) as List<KeyValuePair<int, int>> ?? d.Ints;
                    d.Longs = _listGetters[4].Invoke(null, arg) as List<KeyValuePair<int, long>> ?? d.Longs;
                    d.Strings = _listGetters[5].Invoke(null, arg) as List<KeyValuePair<int, string>> ?? d.Strings;
                    d.ByteArrays = _listGetters[6].Invoke(null, arg) as List<KeyValuePair<int, byte[]>> ?? d.ByteArrays;
                    break;
                }
                case 2:
                    // Each field is read as a dictionary keyed by ZDOID; an absent id yields an
                    // empty list.
                    d.Floats = FromDict<float>(_dictFields[0], id);
                    d.Vec3s = FromDict<Vector3>(_dictFields[1], id);
                    d.Quats = FromDict<Quaternion>(_dictFields[2], id);
                    d.Ints = FromDict<int>(_dictFields[3], id);
                    d.Longs = FromDict<long>(_dictFields[4], id);
                    d.Strings = FromDict<string>(_dictFields[5], id);
                    d.ByteArrays = FromDict<byte[]>(_dictFields[6], id);
                    break;
                // Strategy 3 returns the empty ZdoData without logging.
                default: return d;
            }
            // Only strategies 1 and 2 reach this point, because strategy 0 returns earlier.
            if (_getConnection != null)
                d.Connection = _getConnection.Invoke(null, new object[] { id });
        }
        catch (Exception e) { WeldevexLogger.Warn($"[Eye.Compat] ZDO data read failed ({ZdoDataStrategy}): {e.GetType().Name}"); }
        // After a logged failure, the lists filled before the exception are returned as they are.
        return d;
    }

    /// <summary>
    /// Copies one ZDO's entries out of a static dictionary field into a new list.
    /// </summary>
    private static List<KeyValuePair<int, T>> FromDict<T>(FieldInfo f, ZDOID id)
    {
        var list = new List<KeyValuePair<int, T>>();
        // The non-generic IDictionary view lets the dictionary's exact generic type vary between
        // builds.
        if (!(f.GetValue(null) is IDictionary dict) || !dict.Contains(id)) return list;
        // A value that is not a sequence of int-keyed pairs of T gives an empty list rather than
        // an error.
        if (dict[id] is IEnumerable<KeyValuePair<int, T>> entries) list.AddRange(entries);
        return list;
    }

    /// <summary>ZDOExtraData.GetTimeCreated(ZDOID) rendered as a scalar; null when unavailable.</summary>
    public static JToken TimeCreated(ZDOID id)
    {
        InitData();
        if (_getTimeCreated == null) return null;
        // The creation time comes back as a scalar JToken, or null if the invoke throws.
        try { return Scalar(_getTimeCreated.Invoke(null, new object[] { id })); } catch { return null; }
    }

    /// <summary>
    /// Presence probe: every member Eye depends on, by static shape. Missing entries become an
    /// explicit "MISSING" value so it is visible exactly what this game build lacks, rather
    /// than guessing.
    /// </summary>
    public static JObject Probe()
    {
        // Flat result: each Check writes a string, either "MISSING" or "present" with optional
        // detail; BuildShape is added later as a nested object.
        var into = new JObject();
        // Localization can fail to resolve; a missing lookup must mark those members MISSING
        // (Check handles null), never abort the whole probe.
        Type loc = null;
        try { loc = typeof(Localization); } catch { }
        Check(into, "ZDO.GetSector()", () => Method(typeof(ZDO), "GetSector", 0), m => "returns " + ((MethodInfo)m).ReturnType.Name);
        Check(into, "ZDO.GetSectorIndex()", () => Method(typeof(ZDO), "GetSectorIndex", 0), m => "returns " + ((MethodInfo)m).ReturnType.Name);
        // _getData may still be null here because InitData first runs at the ZdoDataStrategy read
        // below; the fallback then accepts any nine-parameter GetData.
        Check(into, "ZDOExtraData.GetData(out...)", () => _getData ?? Method(typeof(ZDOExtraData), "GetData", 9), null);
        Check(into, "ZDOExtraData.GetFloats(ZDOID)", () => Method(typeof(ZDOExtraData), "GetFloats", 1), null);
        Check(into, "ZDOExtraData.s_floats", () => Field(typeof(ZDOExtraData), "s_floats"), null);
        Check(into, "ZDOExtraData.GetConnection(ZDOID)", () => Method(typeof(ZDOExtraData), "GetConnection", 1), null);
        Check(into, "ZDOExtraData.GetTimeCreated(ZDOID)", () => Method(typeof(ZDOExtraData), "GetTimeCreated", 1), null);
        Check(into, "ZDOMan.m_objectsByID", () => Field(typeof(ZDOMan), "m_objectsByID"), null);
        // Reports the count of int fields on ZDOVars, for example "present (120 int fields)".
        Check(into, "ZDOVars", () => typeof(ZDOVars), t => ((Type)t).GetFields(All).Count(f => f.FieldType == typeof(int)) + " int fields");
        Check(into, "ZNetScene.m_prefabs", () => Field(typeof(ZNetScene), "m_prefabs"), null);
        // If the first overload has no parameters, describe throws; Check catches it and records
        // plain "present".
        Check(into, "ZNetScene.InActiveArea", () => typeof(ZNetScene).GetMethods(All).FirstOrDefault(m => m.Name == "InActiveArea"),
            m => Overloads(typeof(ZNetScene), "InActiveArea") + ", first param " + ((MethodInfo)m).GetParameters()[0].ParameterType.Name);
        Check(into, "ZNetScene.OutsideActiveArea", () => typeof(ZNetScene).GetMethods(All).FirstOrDefault(m => m.Name == "OutsideActiveArea"),
            m => Overloads(typeof(ZNetScene), "OutsideActiveArea"));
        Check(into, "ObjectDB.m_items", () => Field(typeof(ObjectDB), "m_items"), null);
        Check(into, "ObjectDB.m_recipes", () => Field(typeof(ObjectDB), "m_recipes"), null);
        Check(into, "Terminal.commands", () => Field(typeof(Terminal), "commands"), null);
        Check(into, "ZoneSystem.GetGlobalKeys()", () => Method(typeof(ZoneSystem), "GetGlobalKeys", 0), null);
        Check(into, "ZoneSystem.LocationsGenerated", () => Property(typeof(ZoneSystem), "LocationsGenerated"), null);
        Check(into, "ZoneSystem.m_locations", () => Field(typeof(ZoneSystem), "m_locations"), null);
        Check(into, "ZoneSystem.m_vegetation", () => Field(typeof(ZoneSystem), "m_vegetation"), null);
        // FieldType.Name keeps the generic arity suffix, so the detail reads like
        // "Dictionary`2<...>" with the argument names inside.
        Check(into, "ZoneSystem.m_zones", () => Field(typeof(ZoneSystem), "m_zones"),
            f => ((FieldInfo)f).FieldType.Name + "<" + string.Join(",", ((FieldInfo)f).FieldType.GetGenericArguments().Select(a => a.Name)) + ">");
        Check(into, "World.m_worldVersion", () => Field(typeof(World), "m_worldVersion"), f => ((FieldInfo)f).FieldType.Name);
        Check(into, "World.m_chunkedSave", () => Field(typeof(World), "m_chunkedSave"), null);
        Check(into, "Version.GetVersionString(bool)", () => Method(typeof(Version), "GetVersionString", 1), null);
        // The object cast lets ?? fall back from a FieldInfo to a PropertyInfo.
        Check(into, "Version.CurrentVersion", () => (object)Field(typeof(Version), "CurrentVersion") ?? Property(typeof(Version), "CurrentVersion"), null);
        // The substring match finds either capitalisation of the first letter and reports the
        // field's actual name.
        Check(into, "Version.*networkVersion", () => typeof(Version).GetFields(All).FirstOrDefault(f => f.Name.IndexOf("etworkVersion", StringComparison.Ordinal) >= 0), f => ((FieldInfo)f).Name);
        Check(into, "EnvMan.m_environments", () => Field(typeof(EnvMan), "m_environments"), null);
        Check(into, "EnvMan.m_biomes", () => Field(typeof(EnvMan), "m_biomes"), null);
        Check(into, "RandEventSystem.m_events", () => Field(typeof(RandEventSystem), "m_events"), null);
        Check(into, "SpawnSystemList.m_spawners", () => Field(typeof(SpawnSystemList), "m_spawners"), null);
        Check(into, "Skills.m_skills", () => Field(typeof(Skills), "m_skills"), null);
        Check(into, "PieceTable.m_pieces", () => Field(typeof(PieceTable), "m_pieces"), null);
        Check(into, "Piece.m_category", () => Field(typeof(Piece), "m_category"), null);
        Check(into, "Localization.m_translations", () => Field(loc, "m_translations"), null);
        Check(into, "ZNetView.Register", () => typeof(ZNetView).GetMethods(All).FirstOrDefault(m => m.Name == "Register"), null);
        // Reading this property runs InitData if no earlier call did.
        into["ZdoDataStrategy"] = ZdoDataStrategy;
        // Member-SHAPE receipts: presence alone is not enough, since a member can exist with a
        // different parameter shape. Parameter-shape checks tell the sector API generations apart.
        var shape = new JObject();
        // With -1, the first FindSectorObjects overload found is described; SectorApi depends on
        // its parameter shape.
        Shape(shape, "ZDOMan.FindSectorObjects", () => Method(typeof(ZDOMan), "FindSectorObjects", -1), m => ParamShape((MethodInfo)m));
        // Looked up by name in the assembly that holds ZDOMan, so this works even on builds where
        // the type does not exist.
        Shape(shape, "SimulationDistance", () => typeof(ZDOMan).Assembly.GetType("SimulationDistance"),
            t => (((Type)t).IsValueType ? "struct, " : "class, ") + string.Join(",", ((Type)t).GetProperties(All).Select(x => x.Name)));
        Shape(shape, "ZoneSystem.m_activeArea", () => Field(typeof(ZoneSystem), "m_activeArea"), null);
        Shape(shape, "ZoneSystem.m_activeDistantArea", () => Field(typeof(ZoneSystem), "m_activeDistantArea"), null);
        Shape(shape, "ZNet.GetSyncedSimulationDistance()", () => Method(typeof(ZNet), "GetSyncedSimulationDistance", 0), m => "returns " + ((MethodInfo)m).ReturnType.Name);
        // For nested types only the Public and NonPublic flags matter; the Instance and Static
        // flags in All have no effect.
        Shape(shape, "ZoneSystem.SectorIndex", () => typeof(ZoneSystem).GetNestedType("SectorIndex", All), null);
        Shape(shape, "ZoneSystem.GetSectorIndex(Vector3)", () => Method(typeof(ZoneSystem), "GetSectorIndex", 1), m => "returns " + ((MethodInfo)m).ReturnType.Name);
        Shape(shape, "ZoneSystem.GetZone(Vector3)", () => Method(typeof(ZoneSystem), "GetZone", 1), m => "returns " + ((MethodInfo)m).ReturnType.Name);
        Shape(shape, "ZDOMan.SectorToIndex", () => Method(typeof(ZDOMan), "SectorToIndex", -1),
            m => Overloads(typeof(ZDOMan), "SectorToIndex") + ", " + ParamShape((MethodInfo)m) + ", returns " + ((MethodInfo)m).ReturnType.Name);
        Shape(shape, "ZoneSystem.SectorToIndex", () => Method(typeof(ZoneSystem), "SectorToIndex", -1),
            m => Overloads(typeof(ZoneSystem), "SectorToIndex") + ", " + ParamShape((MethodInfo)m) + ", returns " + ((MethodInfo)m).ReturnType.Name);
        // Must run after the FindSectorObjects and m_activeArea nodes are written, because
        // SectorApi reads them from this object.
        shape["SectorApi"] = SectorApi(shape);
        into["BuildShape"] = shape;
        return into;
    }

    /// <summary>
    /// Example result: "2 overloads (1 static)".
    /// </summary>
    private static string Overloads(Type t, string name)
    {
        var ms = t.GetMethods(All).Where(x => x.Name == name).ToList();
        return ms.Count + " overloads (" + ms.Count(x => x.IsStatic) + " static)";
    }

    private static string ParamShape(MethodInfo m)
    {
        var ps = m.GetParameters();
        // Type names are CLR names, so (int, List<ZDO>) renders as "2 params, [0]=Int32,
        // [1]=List`1".
        return ps.Length + " params" + string.Concat(ps.Select((q, i) => ", [" + i.ToString(Inv) + "]=" + q.ParameterType.Name));
    }

    /// <summary>{Present,Shape} node for one member. Presence-only members simply omit Shape.</summary>
    private static void Shape(JObject into, string name, Func<object> find, Func<object, string> describe)
    {
        // Unlike Check, this writes an object node with a Present boolean, so these entries are
        // neither counted by MemberCount nor listed by Missing.
        object m = null;
        try { m = find(); } catch { }
        var node = new JObject { ["Present"] = m != null };
        // A describe that throws or returns null leaves the node with Present only.
        if (m != null && describe != null) { try { var s = describe(m); if (s != null) node["Shape"] = s; } catch { } }
        into[name] = node;
    }

    /// <summary>Pre-1.0 vs playtest vs 1.0 release, inferred from the FindSectorObjects parameter
    /// shape and the presence of ZoneSystem.m_activeArea.</summary>
    private static string SectorApi(JObject shape)
    {
        // An absent member, or one whose describe failed, gives an empty string and leads to the
        // unknown result.
        var fs = (string)shape["ZDOMan.FindSectorObjects"]?["Shape"] ?? "";
        bool area = (bool?)shape["ZoneSystem.m_activeArea"]?["Present"] ?? false;
        // The SimulationDistance test must come first, because that shape also has [0]=Vector2s
        // and would otherwise match the next branch.
        if (fs.IndexOf("SimulationDistance", StringComparison.Ordinal) >= 0)
            return "1.0 release: Vector2s sectors, SimulationDistance" + (area ? " (m_activeArea unexpectedly present)" : ", no m_activeArea");
        if (fs.IndexOf("[0]=Vector2s", StringComparison.Ordinal) >= 0) return "0.221.13 playtest: Vector2s sectors, int area/distantArea";
        if (fs.IndexOf("[0]=Vector2i", StringComparison.Ordinal) >= 0) return "pre-1.0: Vector2i sectors, int area/distantArea";
        // Example: when FindSectorObjects is absent this returns "unknown (FindSectorObjects
        // absent)".
        return "unknown (" + (fs.Length > 0 ? fs : "FindSectorObjects absent") + ")";
    }

    /// <summary>Count of checked members in a Probe (string-valued entries minus strategy metadata).</summary>
    public static int MemberCount(JObject probe)
        => probe.Properties().Count(x => x.Value.Type == JTokenType.String && x.Name != "ZdoDataStrategy");

    /// <summary>One-line human summary for the finding message.</summary>
    public static string ShapeSummary(JObject probe)
    {
        // A probe built elsewhere without BuildShape yields "not probed" rather than an exception.
        var buildShape = probe["BuildShape"] as JObject;
        if (buildShape == null) return "not probed";
        // A missing node or Present=false both render as "absent".
        Func<string, string> present = n => (bool?)buildShape[n]?["Present"] == true ? "present" : "absent";
        return "sector API = " + (string)buildShape["SectorApi"]
            + "; ZDOMan.FindSectorObjects " + ((string)buildShape["ZDOMan.FindSectorObjects"]?["Shape"] ?? "absent")
            + "; ZoneSystem.m_activeArea " + present("ZoneSystem.m_activeArea")
            + "; ZNet.GetSyncedSimulationDistance() " + present("ZNet.GetSyncedSimulationDistance()")
            + "; ZoneSystem.SectorIndex " + present("ZoneSystem.SectorIndex");
    }

    /// <summary>Stable 32-bit hash of a key string. NOT GetHashCode (string hashes can be
    /// process-randomised, so a GetHashCode value can never dedup or be diffed across runs).
    /// Two interleaved shift-add-xor accumulators over the characters, stopping at a NUL.</summary>
    public static int StableHash(string str)
    {
        // unchecked lets the shifts, additions and the final multiply wrap around silently instead
        // of throwing under checked arithmetic.
        unchecked
        {
            // Even-indexed characters feed a and odd-indexed characters feed b.
            int a = 5381, b = 5381;
            // Each iteration consumes two characters. Example: for "A", a becomes
            // ((5381<<5)+5381)^65 = 177573^65 = 177636; the loop then breaks and b stays 5381.
            for (int i = 0; i < str.Length && str[i] != 0; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                // Stops before reading past the end on odd-length strings, or when the next
                // character is NUL.
                if (i == str.Length - 1 || str[i + 1] == 0) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + (b * 1566083941);
        }
    }

    /// <summary>
    /// Records one flat string entry per member; find and describe failures are swallowed so one
    /// bad member never aborts Probe.
    /// </summary>
    private static void Check(JObject into, string name, Func<object> find, Func<object, string> describe)
    {
        object o = null;
        try { o = find(); } catch { }
        // "MISSING" is the exact marker that Missing filters on.
        if (o == null) { into[name] = "MISSING"; return; }
        string extra = null;
        if (describe != null) { try { extra = describe(o); } catch { } }
        into[name] = extra != null ? "present (" + extra + ")" : "present";
    }

    /// <summary>Members of a probe that failed resolution, by name.</summary>
    public static List<string> Missing(JObject probe)
        => probe.Properties().Where(x => x.Value.Type == JTokenType.String && (string)x.Value == "MISSING").Select(x => x.Name).ToList();
}
