using System;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace ConfigSync;

/// <summary>A library for settings a host chooses for everyone and settings the host recommends; this plugin only sets it up.</summary>
[BepInPlugin(MyPluginInfo.Id, MyPluginInfo.Name, MyPluginInfo.Version)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("Lethal Company.exe")]
public class Plugin : BaseUnityPlugin
{
    private void Awake()
    {
        Log.Source = Logger;
        // A player's own preference, so it is never shared.
        var follow = Config.Bind("General", "Follow host recommendations", true,
                                 "Use the host's value for settings a mod shares as a recommendation. Settings the host enforces apply either way.");
        // Read before anything is shared, so the first values received already respect it.
        SyncedConfig.FollowRecommendations = follow.Value;
        // Re-evaluates every entry at once, so the switch applies without reconnecting.
        follow.SettingChanged += (_, _) => { SyncedConfig.FollowRecommendations = follow.Value; SyncedConfig.RefreshAll(); };
        // Every network manager that is created is attached; one that already exists is attached now.
        NetworkManager.OnInstantiated += Network.Attach;
        if (NetworkManager.Singleton != null) Network.Attach(NetworkManager.Singleton);
        LethalConfigNotes.Attach();
        // Hidden and kept across scene loads, so the notice component runs for the whole session.
        var holder = new GameObject("ConfigSync notices") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(holder);
        holder.AddComponent<Notice>();
        Logger.LogInfo("ConfigSync " + MyPluginInfo.Version + " loaded");
    }
}
