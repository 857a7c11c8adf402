using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorbeLia;
using LorbeLia.Core;
using LorbeLia.Core.Commands;
using LorbeLia.Core.Compat;
using LorbeLia.Core.Patches;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace LorbeLia
{
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
public const string PluginGuid = "weldevex.theeye";

public const string PluginName = "Weldevex's Eye";

public const string PluginVersion = "2.3.3";

private Harmony _harmony;

private static ManualLogSource _log;

public static ManualLogSource Log => _log;

/// <summary>
/// Runs plugin startup. Any exception from config binding onward is logged once as an error and
/// skips every later step, including patching and creating the UI object.
/// </summary>
private void Awake()
{
_log = base.Logger;
WeldevexLogger.Initialize(base.Logger);
try
{
WeldevexConfig.Bind(base.Config);
_log.LogInfo("[Eye] WeldevexConfig bound.");
// UnpatchSelf in OnDestroy removes only patches under this id.
_harmony = new Harmony(PluginGuid);
// The probe has its own try, so a probe failure logs only the exception type name and startup
// continues.
try
 {
 JObject shape = GameShape.Probe();
 List<string> missing = GameShape.Missing(shape);
 int memberCount = GameShape.MemberCount(shape);
 // Reports either the full member count or a list of missing members, and in both cases the chosen
 // ZDO data strategy.
 if (missing.Count == 0)
WeldevexLogger.Info($"[Eye.Compat] All {memberCount} expected game members present. ZDO data via {shape["ZdoDataStrategy"]}.");
 else
WeldevexLogger.Warn($"[Eye.Compat] {missing.Count} of {memberCount} expected game members MISSING on this build: {string.Join(", ", missing)}. ZDO data via {shape["ZdoDataStrategy"]}. A member with no fallback leaves its field out of the dump; see Manifest.json Compatibility.");
 WeldevexLogger.Info("[Eye.Compat] Build shape: " + GameShape.ShapeSummary(shape));
 }
 catch (Exception ex)
 {
 WeldevexLogger.Warn("[Eye.Compat] probe failed: " + ex.GetType().Name);
 }
// The active-area override uses the same Harmony instance as PatchAll, so UnpatchSelf in OnDestroy
// removes both.
if (WeldevexConfig.ForceGlobalActiveArea.Value)
 {
 ApplyActiveAreaOverride();
 }
 else
 {
 WeldevexLogger.Info("[Eye] ZNetScene active-area override is OFF (config [ZDO] ForceGlobalActiveArea). ZDO dumps read ZDOMan directly.");
 }
// The parameterless PatchAll scans the calling assembly for patch classes.
_harmony.PatchAll();
WeldevexLogger.Info("[Eye] General Harmony patches applied.");
EyeCommands.Initialize(base.Logger);
// One persistent object hosts both components; DontDestroyOnLoad keeps it and them alive across
// scene loads.
GameObject uiObject = new GameObject("EyeUIManager");
uiObject.AddComponent<Core.UI.EyeUIManager>();
uiObject.AddComponent<AutoDumpTrigger>();
Object.DontDestroyOnLoad(uiObject);
_log.LogInfo("[Eye] Plugin 2.3.3 initialization complete. Weldevex's Eye is now watching.");
}
catch (Exception ex)
{
_log.LogError($"[Eye] Plugin initialization failed: {ex}");
}
}

private void ApplyActiveAreaOverride()
{
try
{
WeldevexLogger.Info("[Eye] Applying ZNetScene Area Overrides to force global ZDO existence...");
HarmonyMethod inActivePrefix = new HarmonyMethod(AccessTools.Method(typeof(ZDOExistencePatch), "PrefixInActiveArea"));
HarmonyMethod outsidePrefix = new HarmonyMethod(AccessTools.Method(typeof(ZDOExistencePatch), "PrefixOutsideActiveArea"));
int patched = 0;
// DeclaredOnly limits the search to methods declared on ZNetScene itself, but covers both static
// and instance, public and non-public.
MethodInfo[] methods = typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
foreach (MethodInfo methodInfo in methods)
{
// Every overload with either name that returns bool is patched, each with the prefix matching its
// name.
if ((methodInfo.Name == "InActiveArea" || methodInfo.Name == "OutsideActiveArea") && methodInfo.ReturnType == typeof(bool))
{
_harmony.Patch(methodInfo, (methodInfo.Name == "InActiveArea") ? inActivePrefix : outsidePrefix);
patched++;
}
}
// Throwing sends the no-match case to the same error and impact logging as a failed patch; the
// exception never leaves this method.
if (patched == 0)
throw new Exception("No ZNetScene.InActiveArea / OutsideActiveArea overloads found.");
WeldevexLogger.Info($"[Eye] <color=#00FF00>ZNetScene Area Overrides applied to {patched} overloads. Every ZDO in the world will be instantiated this session.</color>");
}
catch (Exception ex)
{
WeldevexLogger.Error("[Eye] FAILED to apply ZNetScene Area Overrides. Exception: " + ex.Message);
WeldevexLogger.Warn("[Eye] IMPACT: scene/prefab instantiation stays vanilla. ZDO dumps are unaffected. Game will continue to load normally.");
}
}

private void OnDestroy()
{
try
{
// _harmony stays null if Awake failed before creating it, for example when config binding threw.
if (_harmony != null)
{
_harmony.UnpatchSelf();
_log.LogInfo("[Eye] Harmony patches unpatched on destroy.");
}
}
catch (Exception ex)
{
_log.LogError($"[Eye] Failed during OnDestroy: {ex}");
}
}
}
}
