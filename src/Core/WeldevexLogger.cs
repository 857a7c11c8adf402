/*
 * Writes messages through the plugin's shared Plugin.Log source, adding a "[LorbeLia] " prefix and
 * optional colour tags. Info, Warn, Error and MaskedError build the same prefixed, coloured line
 * and differ only in log level, with MaskedError logging exactly as Error does. Nothing is logged
 * while Plugin.Log is null.
 */
using BepInEx.Logging;
using System;

namespace LorbeLia.Core
{
    internal static class WeldevexLogger
    {
        /// <summary>
        /// Takes a log source but keeps nothing; the methods below write through Plugin.Log.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            
        }

        private static string Colorize(string message)
        {
            try
            {
                // "[Eye]" is tested first, so a message holding both tags turns cyan; the tags are
                // Unity rich-text colour markup.
                if (message.Contains("[Eye]"))
                    return "<color=#00FFFF>" + message + "</color>";
                
                if (message.Contains("[Error]"))
                    return "<color=#FF0000>" + message + "</color>";

                return message;
            }
            catch
            {
                return message;
            }
        }

        internal static void Info(string message)
        {
            try
            {
                // The "[LorbeLia]" prefix carries no colour tag. A message is coloured only when
                // its own text contains "[Eye]" or "[Error]".
                Plugin.Log?.LogInfo(Colorize("[LorbeLia] " + message));
            }
            catch (Exception ex)
            {
                // The fallback logs the exception at error level, without the prefix or any
                // colour.
                Plugin.Log?.LogError($"[Eye] Logger Failed: {ex}");
            }
        }

        internal static void Warn(string message)
        {
            try
            {
                Plugin.Log?.LogWarning(Colorize("[LorbeLia] " + message));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[Eye] Logger Failed: {ex}");
            }
        }

        internal static void Error(string message)
        {
            try
            {
                Plugin.Log?.LogError(Colorize("[LorbeLia] " + message));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[Eye] Logger Failed: {ex}");
            }
        }
        
        internal static void MaskedError(string message)
        {
            try
            {
                Plugin.Log?.LogError(Colorize("[LorbeLia] " + message));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[Eye] Logger Failed: {ex}");
            }
        }
    }
}
