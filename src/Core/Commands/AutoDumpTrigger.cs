/*
 * Waits until a world is loaded when the auto-dump setting is on, then starts a full dump through
 * DumpManager and can quit the game afterwards. Start launches a single coroutine. That coroutine
 * polls WorldReady every two seconds, waits the configured delay, starts the dump with every
 * option on, and watches DumpManager.IsRunning until the dump ends.
 */
using System.Collections;
using UnityEngine;

namespace LorbeLia.Core.Commands
{
    /// <summary>
    /// When <c>WeldevexConfig.AutoDumpOnWorldLoad</c> is on, waits for a populated world and then
    /// runs the Streaming Dump.
    /// </summary>
    public class AutoDumpTrigger : MonoBehaviour
    {
        /// <summary>
        /// Set just before the dump starts. A pass of the routine that reaches the check after it
        /// is set ends without starting a second dump.
        /// </summary>
        private bool _fired;

        private void Start()
        {
            if (WeldevexConfig.AutoDumpOnWorldLoad != null && WeldevexConfig.AutoDumpOnWorldLoad.Value)
            {
                WeldevexLogger.Info("[Eye.Auto] AutoDumpOnWorldLoad is ON. Waiting for a populated world...");
                StartCoroutine(WaitAndDump());
            }
        }

        private IEnumerator WaitAndDump()
        {
            float waited = 0f;
            while (!WorldReady())
            {
                yield return new WaitForSeconds(2f);
                waited += 2f;
                // waited grows in steps of 2, so the remainder is below 2 only at multiples of 60.
                // The log appears at 60s, 120s and so on, never at 2s.
                if (waited % 60f < 2f)
                    WeldevexLogger.Info($"[Eye.Auto] still waiting for world ({waited:F0}s)...");
            }

            // A negative configured delay is clamped to zero.
            float delay = Mathf.Max(0f, WeldevexConfig.AutoDumpDelaySeconds.Value);
            WeldevexLogger.Info($"[Eye.Auto] World ready. Dumping in {delay:F0}s.");
            yield return new WaitForSeconds(delay);
            if (_fired) yield break;

            _fired = true;
            var options = DumpManager.DumpOptions.Everything();
            string dumpRoot = DumpManager.DefaultDumpRoot();

            WeldevexLogger.Info("[Eye.Auto] Starting dump -> " + dumpRoot);
            DumpManager.Start(dumpRoot, options);

            // If a dump was already running, Start returns without starting one, and this loop
            // waits for that other dump to end.
            while (DumpManager.IsRunning)
                yield return null;

            WeldevexLogger.Info("[Eye.Auto] Dump finished: " + DumpManager.CurrentPhase);

            if (WeldevexConfig.AutoDumpQuit.Value)
            {
                WeldevexLogger.Info("[Eye.Auto] AutoDumpQuit is ON. Quitting application.");
                yield return new WaitForSeconds(2f);
                Application.Quit();
            }
        }

        /// <summary>A real world is loaded: prefabs registered, objects in the ObjectDB and locations generated.</summary>
        private static bool WorldReady()
        {
            try
            {
                return ZNetScene.instance != null
                    && ObjectDB.instance != null
                    && ObjectDB.instance.m_items != null
                    && ObjectDB.instance.m_items.Count > 0
                    && ZDOMan.instance != null
                    && ZoneSystem.instance != null
                    && ZoneSystem.instance.LocationsGenerated;
            }
            catch
            {
                // Any exception while probing the game's singletons counts as not ready, so
                // polling tries again two seconds later.
                return false;
            }
        }
    }
}
