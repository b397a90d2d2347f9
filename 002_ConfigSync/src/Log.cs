/*
 * Holds the plugin's logger for the whole library, set when the plugin wakes.
 */
using BepInEx.Logging;

namespace ConfigSync;

internal static class Log
{
    public static ManualLogSource Source { get; set; }
}
