using System;
using System.Linq;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ConfigSync;

/// <summary>Sends one message per plugin that shares settings. Each message is a protocol version byte, the plugin's version, an int count, then for each setting a key (section, newline, key) and a TOML-syntax value.</summary>
internal static class Network
{
    private const string Prefix = MyPluginInfo.Id + "/";
    private const byte ProtocolVersion = 1;

    /// <summary>
    /// Upper bound for the writer: a message that would grow past it fails to write and gets a send
    /// warning.
    /// </summary>
    private const int MaxMessageBytes = 65536;

    // A warning is for someone troubleshooting the log, so each condition prints once per session.
    private static readonly HashSet<string> warned = [];

    private static NetworkManager manager;

    internal static void Attach(NetworkManager networkManager)
    {
        // Attaching the same manager twice would subscribe every handler twice.
        if (manager == networkManager) return;
        manager = networkManager;
        networkManager.OnServerStarted += ServerStarted;
        networkManager.OnClientStarted += ClientStarted;
        // Back to the player's own values when the connection ends.
        networkManager.OnClientStopped += _ => { SyncedConfig.ClearAll(); Notice.Reset(); };
    }

    private static void ServerStarted()
    {
        if (manager == null) return;
        // Each network tick sends whatever changed.
        manager.NetworkTickSystem.Tick += Flush;
        // With scene management, joiners are caught at their synchronize event. Without it, the
        // connect callback is used.
        if (manager.SceneManager != null)
            manager.SceneManager.OnSceneEvent += SceneEvent;
        else
            manager.OnClientConnectedCallback += SendTo;
    }

    private static void ClientStarted()
    {
        // The host has nothing to receive, since its own values are the ones shared.
        if (manager == null || manager.IsServer) return;
        foreach (var config in SyncedConfig.All) Listen(config);
    }

    /// <summary>A plugin that creates its settings after the network manager starts still becomes shareable.</summary>
    internal static void Created(SyncedConfig config)
    {
        if (manager != null && manager.IsListening && manager.IsClient && !manager.IsServer) Listen(config);
    }

    private static void Listen(SyncedConfig config)
    {
        // Each handler is bound to its own plugin's sharing.
        manager.CustomMessagingManager.RegisterNamedMessageHandler(Prefix + config.Id,
            (_, reader) => Receive(config, reader));
    }

    private static void SceneEvent(SceneEvent sceneEvent)
    {
        // A joining client is sent the settings when the host starts synchronizing it.
        if (sceneEvent.SceneEventType == SceneEventType.Synchronize) SendTo(sceneEvent.ClientId);
    }

    /// <summary>The only messages sent to one client alone, covering joiners.</summary>
    private static void SendTo(ulong clientId)
    {
        // The host itself is never sent its own settings.
        if (manager == null || !manager.IsServer || clientId == NetworkManager.ServerClientId) return;
        foreach (var config in SyncedConfig.All) Send(config, [clientId]);
    }

    private static void Flush()
    {
        if (manager == null || !manager.IsServer) return;
        var clients = manager.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
        foreach (var config in SyncedConfig.All.Where(c => c.Dirty))
        {
            // Cleared first, without knowing whether the send below succeeds, so a failing value can't make this run again every tick.
            config.Dirty = false;
            if (clients.Length > 0) Send(config, clients);
        }
    }

    private static void Send(SyncedConfig config, IReadOnlyList<ulong> clientIds)
    {
        // A plugin with nothing shared sends nothing at all.
        if (config.Entries.Count == 0 || manager == null) return;
        try
        {
            using var writer = new FastBufferWriter(256, Allocator.Temp, MaxMessageBytes);
            writer.WriteValueSafe(ProtocolVersion);
            writer.WriteValueSafe(config.Version);
            writer.WriteValueSafe(config.Entries.Count);
            foreach (var entry in config.Entries)
            {
                writer.WriteValueSafe(entry.Key);
                // Sends the host's local value, never a value it may itself have received.
                writer.WriteValueSafe(entry.Value.LocalText);
            }
            manager.CustomMessagingManager.SendNamedMessage(Prefix + config.Id, clientIds, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception e)
        { WarnOnce(config.Id + "/send", config.Id + ": couldn't send its shared settings: " + e.Message); }
    }

    private static void Receive(SyncedConfig config, FastBufferReader reader)
    {
        // Unread bytes would shift every field after them, so a different version is skipped whole rather than guessed at.
        reader.ReadValueSafe(out byte protocolVersion);
        if (protocolVersion != ProtocolVersion)
        { WarnOnce(config.Id + "/protocol", config.Id + ": the host runs a different ConfigSync version, so its settings aren't used"); return; }
        reader.ReadValueSafe(out string version);
        // The chat notice is shown only when the warning was first printed, so each version
        // mismatch is announced once.
        if (version != config.Version && WarnOnce(config.Id + "/" + version, config.Id + ": the host has version " + version + " and you have " + config.Version))
            Notice.Add(config.Name + ": the host has version " + version + " and you have " + config.Version + ".");
        reader.ReadValueSafe(out int count);
        for (var i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out string key);
            reader.ReadValueSafe(out string text);
            // Keys this client doesn't share are skipped. Both strings are read first, so the
            // following fields stay aligned.
            if (!config.Entries.TryGetValue(key, out var entry)) continue;
            try
            {
                // Only a change after the first value is announced; the first ones are counted when joining.
                var before = entry.HostText;
                entry.Apply(text);
                if (before != null && before != text && entry.HostNote != null)
                    Notice.Add("The host set " + config.Name + ": " + key[(key.IndexOf('\n') + 1)..] + " to " + text + ".");
            }
            catch (Exception)
            { WarnOnce(config.Id + "/" + key, config.Id + ": couldn't read the host's value for " + key.Replace('\n', '.')); }
        }
    }

    /// <summary>Warn, unless the same condition was already reported this session. The returned bool lets a caller that shows an announcement for the same event stay quiet exactly when the warning is suppressed.</summary>
    private static bool WarnOnce(string key, string message)
    {
        if (!warned.Add(key)) return false;
        Log.Source?.LogWarning(message);
        return true;
    }
}
