/*
 * Collects chat lines from anywhere and shows them from a persistent component's Update once the
 * player is a connected client in a game. Reset empties the queue and re-arms the join summary for
 * the next connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace ConfigSync;

/// <summary>Tells a connected player in chat about the settings the host sets.</summary>
internal sealed class Notice : MonoBehaviour
{
    private static readonly List<string> pending = [];
    private static bool joinShown;

    internal static void Add(string line) => pending.Add(line);

    internal static void Reset() { pending.Clear(); joinShown = false; }

    private void Update()
    {
        // Tried every frame until the player is in a game as a client.
        var hud = HUDManager.Instance;
        var manager = NetworkManager.Singleton;
        if (hud == null || manager == null || manager.IsServer || !manager.IsConnectedClient
            || GameNetworkManager.Instance?.localPlayerController == null) return;
        if (!joinShown)
        {
            // Set before counting, so the summary is tried once per connection even when the count
            // is zero.
            joinShown = true;
            var shared = SyncedConfig.All.Where(c => c.Entries.Values.Any(e => e.HostNote != null)).ToList();
            var count = shared.Sum(c => c.Entries.Values.Count(e => e.HostNote != null));
            if (count > 0)
                pending.Insert(0, "The host sets " + count + " of your settings (" +
                                  string.Join(", ", shared.Select(c => c.Name)) + ").");
        }
        foreach (var line in pending)
            hud.AddChatMessage(line, "", -1, false);
        pending.Clear();
    }
}
