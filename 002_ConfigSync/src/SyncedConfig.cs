using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ConfigSync;

/// <summary>The settings one plugin has shared, kept for the rest of the session.</summary>
public sealed class SyncedConfig
{
    /// <summary>
    /// Keyed by plugin GUID, so each plugin has exactly one sharing.
    /// </summary>
    private static readonly Dictionary<string, SyncedConfig> all = [];

    internal readonly string Id;
    internal readonly string Name;
    internal readonly string Version;
    private readonly string sidecarPath;
    internal readonly Dictionary<string, ISyncedEntry> Entries = [];
    internal bool Dirty;

    /// <summary>Whether a setting a mod or its host recommends is used. A local preference only, never sent: it belongs to each player rather than to the host choosing it.</summary>
    internal static bool FollowRecommendations { get; set; } = true;

    private SyncedConfig(string id, string name, string version, string configFilePath)
    {
        Id = id;
        Name = name;
        Version = version;
        // The sidecar sits beside the plugin's config file: "a.cfg" becomes "a.sync.json".
        sidecarPath = Path.ChangeExtension(configFilePath, ".sync.json");
    }

    internal static IEnumerable<SyncedConfig> All => all.Values;

    /// <summary>The settings sharing for the given plugin, created on first use and kept for the rest of the session.</summary>
    public static SyncedConfig For(BaseUnityPlugin plugin)
    {
        var info = plugin.Info.Metadata;
        if (!all.TryGetValue(info.GUID, out var config))
        {
            config = new SyncedConfig(info.GUID, info.Name, info.Version.ToString(), plugin.Config.ConfigFilePath);
            all[info.GUID] = config;
            // Registers the handler right away in case the client is already connected.
            Network.Created(config);
        }
        return config;
    }

    /// <summary>Registers an entry to be shared. Sharing the same entry again returns the one already registered.</summary>
    public SyncedEntry<T> Share<T>(ConfigEntry<T> entry, Sync level = Sync.HostEnforced)
    {
        var id = Key(entry.Definition);
        if (Entries.TryGetValue(id, out var existing))
            if (existing is SyncedEntry<T> kept && ReferenceEquals(kept.Local, entry)) return kept;
        var synced = new SyncedEntry<T>(entry, level);
        Entries[id] = synced;
        // A local change marks the sharing dirty, so the host resends on the next tick.
        entry.SettingChanged += (_, _) => { synced.LocalChanged(); Dirty = true; };
        WriteSidecar();
        Dirty = true;
        return synced;
    }

    /// <summary>
    /// Section and key joined by a newline, which Network relies on when splitting them again.
    /// </summary>
    internal static string Key(ConfigDefinition definition) => definition.Section + '\n' + definition.Key;

    internal static event Action<ISyncedEntry> StateChanged;
    internal static void RaiseStateChanged(ISyncedEntry entry) => StateChanged?.Invoke(entry);

    /// <summary>An entry in any plugin's sharing whose local entry is this one, used by the LethalConfig integration.</summary>
    internal static ISyncedEntry Find(ConfigEntryBase entry)
        => all.Values.SelectMany(config => config.Entries.Values).FirstOrDefault(e => ReferenceEquals(e.LocalEntry, entry));

    /// <summary>Back to each entry's own value, for when the host is gone.</summary>
    internal static void ClearAll() => ForEachEntry(e => e.Clear());

    /// <summary>For when the host's recommendations are followed or not after all.</summary>
    internal static void RefreshAll() => ForEachEntry(e => e.Refresh());

    private static void ForEachEntry(Action<ISyncedEntry> action)
    {
        foreach (var config in all.Values)
            foreach (var entry in config.Entries.Values)
                action(entry);
    }

    /// <summary>Describes the sharing as JSON for external tooling.</summary>
    private void WriteSidecar()
    {
        var json = new StringBuilder(@"{""version"":1,""settings"":[");
        json.Append(string.Join(",", Entries.Select(e =>
        {
            var parts = e.Key.Split('\n');
            var level = e.Value.Level == Sync.HostEnforced ? "hostEnforced" : "hostRecommended";
            return "{\"section\":" + Quote(parts[0]) + ",\"key\":" + Quote(parts[1]) + ",\"level\":\"" + level + "\"}";
        })));
        json.Append("]}\n");
        var file = json.ToString();
        try
        { if (!File.Exists(sidecarPath) || File.ReadAllText(sidecarPath) != file) File.WriteAllText(sidecarPath, file); }
        catch (IOException e) { Log.Source?.LogWarning(Id + ": couldn't write " + sidecarPath + ": " + e.Message); }
    }

    private static string Quote(string value) => "\"" + string.Concat(value.Select(c => c switch
    {
        '\\' => @"\\",
        '"' => "\\\"",
        < ' ' => "\\u" + ((int)c).ToString("x4"),
        _ => c.ToString(),
    })) + '"';
}
