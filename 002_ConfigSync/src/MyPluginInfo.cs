/*
 * Plugin identity constants; Id also prefixes every network message name.
 */
namespace ConfigSync;

internal static class MyPluginInfo
{
    public const string Id = "tech.altevel.mortar.ConfigSync";
    public const string Name = "ConfigSync";
    public const string Version = "0.1.1";
}
