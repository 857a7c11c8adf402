using UnityEngine;

namespace LorbeLia.Core.Patches
{
    /// <summary>
    /// Harmony prefixes forcing every object to count as inside the active area.
    /// </summary>
    public static class ZDOExistencePatch
    {
        // Return false to skip the original method
        public static bool PrefixOutsideActiveArea(ref bool __result)
        {
            __result = false; // Always in active area
            return false; // Skip original
        }

        public static bool PrefixInActiveArea(ref bool __result)
        {
            __result = true; // Always in active zone
            return false; // Skip original
        }
    }
}
