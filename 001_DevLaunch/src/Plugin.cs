using System;
using BepInEx;
using BepInEx.Logging;

namespace DevLaunch;

static class MyPluginInfo
{
    public const string Id = "tech.altevel.mortar.DevLaunch";
    public const string Name = "DevLaunch";
    public const string Version = "0.1.1";
}

[BepInPlugin(MyPluginInfo.Id, MyPluginInfo.Name, MyPluginInfo.Version)]
[BepInProcess("Lethal Company.exe")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log { get; private set; } = null!;
    /// <summary>
    /// Starts as an empty Launch so reads before Awake see no flags rather than null.
    /// </summary>
    internal static Launch Launch { get; private set; } = new Launch();

    void Awake()
    {
        Log = Logger;
        Badge.Bind(Config);
        // Badge.Bind comes first: Badge reads its config entries as soon as it is added.
        Launch = Launch.From(Environment.GetCommandLineArgs());
        Log.LogInfo(MyPluginInfo.Name + " " + MyPluginInfo.Version + " loaded");

        // Without a launch flag this is a normal game: don't take over the menus, don't skip
        // the splash screens or the intro, and don't add a label over the game.
        if (Launch.Online == null && !Launch.Host && Launch.JoinAddress == null && Launch.Tile == null) return;

        // Only reached with at least one launch flag, so a plain start is left untouched.
        Splash.Stop();
        Menus.Hook();
        Badge.Show();
    }
}
