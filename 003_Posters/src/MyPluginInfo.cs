/*
 * Holds the plugin's identity as compile-time constants.
 */
namespace Posters;

internal static class MyPluginInfo
{
    /// <summary>
    /// Also names the network message and prefixes the save key.
    /// </summary>
    public const string Id = "tech.altevel.mortar.Posters";
    public const string Name = "Posters";
    public const string Version = "0.1.0";
}
