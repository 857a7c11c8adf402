/*
 * Applies every attribute-declared Harmony patch in this assembly through
 * HarmonyPatcher.PatchAllSafe and then logs the patched-method count the instance reports. A null
 * instance throws before anything is logged. Any other exception is logged as a warning and is not
 * rethrown.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LorbeLia.Core;
using LorbeLia.Core.Patches;

namespace LorbeLia.HarmonyPatches;

/// <summary>
/// Routes attribute-based patching through HarmonyPatcher.PatchAllSafe.
/// </summary>
internal static class HarmonyBootstrap
{
    public static void ApplyAll(HarmonyLib.Harmony harmony)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        try
        {
            // Uses the assembly that contains this class as the source of patch attributes.
            Assembly asm = typeof(HarmonyBootstrap).Assembly;
            WeldevexLogger.Info("[HarmonyBootstrap] Running PatchAllSafe for attribute-based patches...");
            HarmonyPatcher.PatchAllSafe(harmony, asm);
            int patchedCount = harmony.GetPatchedMethods().Count();
            WeldevexLogger.Info($"[HarmonyBootstrap] Total patched methods after bootstrap: {patchedCount}");
        }
        catch (Exception ex)
        {
            WeldevexLogger.Warn($"[HarmonyBootstrap] Fatal error while applying patches: {ex}");
        }
    }
}
