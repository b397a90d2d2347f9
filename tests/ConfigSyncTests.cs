using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConfigSync;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// A bare plugin whose GUID names the config and sidecar files that the in-process tests read.
/// </summary>
[BepInPlugin("test.configsync", "Test", "1.0.0")]
public class TestPlugin : BaseUnityPlugin { }

public class ConfigSyncTests : IDisposable
{
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;
    readonly TestPlugin plugin;
    readonly SyncedConfig config;

    public ConfigSyncTests()
    {
        // Deleting both files lets entries bind with their defaults. The folder is created first
        // so the delete has a path that exists.
        foreach (var file in new[] { "test.configsync.cfg", "tech.altevel.mortar.ConfigSync.cfg" })
            File.Delete(Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, file));
        // Log text ends up on the console, so capturing it here lets the assertions read
        // everything written during the test.
        Console.SetOut(log);
        // The library logs through this source, so it is set before anything is shared.
        ConfigSync.Log.Source = new ManualLogSource("ConfigSync");
        plugin = new GameObject("test").AddComponent<TestPlugin>();
        config = SyncedConfig.For(plugin);
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>
    /// Writes a host message in the layout the receiver reads: a protocol byte, a version, a pair
    /// count, then each key and value as strings. A key is its section and key joined by a newline.
    /// Passing four strings writes a count of 2. The private static Network.Receive is then called
    /// by reflection with that buffer.
    /// </summary>
    static void Receive(SyncedConfig config, byte protocol, string version, params string[] pairs)
    {
        // Starts at 256 bytes and may grow to 65536, so the test messages fit.
        var writer = new FastBufferWriter(256, Allocator.Temp, 1 << 16);
        writer.WriteValueSafe(protocol);
        writer.WriteValueSafe(version);
        writer.WriteValueSafe(pairs.Length / 2);
        foreach (var text in pairs) writer.WriteValueSafe(text);
        typeof(SyncedConfig).Assembly.GetType("ConfigSync.Network")!.GetMethod("Receive", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { config, new FastBufferReader(writer.ToArray()) });
    }

    /// <summary>
    /// The client starts only after the host has loaded the ship scene, so its join finds a host.
    /// Both configs go to the Posters plugin, whose settings are shared.
    /// </summary>
    static (GameRun host, GameRun client) Pair(string hostConfig = "", string clientConfig = "")
    {
        var host = new GameRun(GameRun.WithConfig(GameRun.NewFolder(), "Posters", hostConfig), "--lan", "--host");
        host.Until("Loading scene SampleSceneRelay");
        var client = new GameRun(GameRun.WithConfig(GameRun.NewFolder(), "Posters", clientConfig), "--lan", "--join", "127.0.0.1");
        client.Until("Joined as client 1");
        return (host, client);
    }

    [Fact]
    public void SharingIsKeptOnceAndListedBesideTheConfig()
    {
        var entry = plugin.Config.Bind("Share", "Once", 1, "");
        var first = config.Share(entry, Sync.HostRecommended);
        // Sharing the same entry again returns the first handle. As the sidecar shows, it also
        // keeps the level that was given first.
        Assert.Same(first, config.Share(entry));
        var sidecar = File.ReadAllText(Path.Combine(Paths.ConfigPath, "test.configsync.sync.json"));
        Assert.Contains("{\"section\":\"Share\",\"key\":\"Once\",\"level\":\"hostRecommended\"}", sidecar);
    }

    [Fact]
    public void HostValuesReachAJoiningClient()
    {
        // The two copies disagree, so the client's locked value can only have come from the host.
        var (host, client) = Pair("[Ship]\nChange = Never\n", "[Ship]\nChange = EachLanding\n");
        using (host)
        using (client)
        {
            client.Until("[Chat] The host sets 2 of your settings (Posters).");
            Assert.Contains("Ship/Change = Never (locked: The host sets this to Never while you're connected.)", client.Ask("config"));
            // The host's own sidecar records the entry as enforced.
            Assert.Contains("\"level\":\"hostEnforced\"", File.ReadAllText(Path.Combine(host.Folder, "BepInEx/config/tech.altevel.mortar.Posters.sync.json")));
        }
    }

    [Fact]
    public void HostChangeReachesTheClientAtTheNextTick()
    {
        var (host, client) = Pair();
        using (host)
        using (client)
        {
            // Waiting for the first sync means the change below arrives as a later update, not as
            // part of the join.
            client.Until("[Chat] The host sets 2 of your settings");
            host.Send("set Posters Ship/Change = Never");
            client.Until("[Chat] The host set Posters: Change to Never.");
        }
    }

    [Fact]
    public void LeavingGivesBackTheOwnValues()
    {
        // The client's config is empty, so EachLanding after leaving is its own default coming
        // back.
        var (host, client) = Pair("[Ship]\nChange = Never\n");
        using (client)
        {
            // Disposing kills the host, which the client sees as leaving the game.
            using (host) client.Until("[Chat] The host sets 2");
            client.Until("Left the game");
            Assert.Contains("Ship/Change = EachLanding\n", client.Ask("config"));
        }
    }

    [Fact]
    public void LethalConfigLocksWhatTheHostSets()
    {
        var (host, client) = Pair("[Ship]\nChange = Never\n");
        using (client)
        {
            using (host)
            {
                client.Until("[Chat] The host sets 2");
                Assert.Contains("tooltip: <b>Modifying this entry is currently disabled:</b> <b>The host sets this to Never while you're connected.</b>", client.Ask("config"));
                // While connected, a console change to a host-set entry is refused with the same
                // note.
                Assert.Contains("Can't change it: The host sets this to Never while you're connected.", client.Ask("set Posters Ship/Change = EachLanding"));
            }
            client.Until("Left the game");
            // Once the client has left, the same entry can be set again.
            Assert.Contains("Posters: Ship/Change = Never", client.Ask("set Posters Ship/Change = Never"));
        }
    }

    [Fact]
    public void WithoutLethalConfigNothingFails()
    {
        // A copy of the build output without LethalConfig.dll, so the game starts as if that mod
        // were missing.
        var bin = Directory.CreateTempSubdirectory("bin").FullName;
        var built = Path.GetDirectoryName(GameRun.Dll)!;
        foreach (var file in Directory.GetFiles(built))
            if (!file.EndsWith("LethalConfig.dll")) File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(bin, "Game.dll") + " --lan --host")
            { WorkingDirectory = GameRun.NewFolder(), RedirectStandardInput = true, RedirectStandardOutput = true };
        using var game = System.Diagnostics.Process.Start(start)!;
        game.StandardInput.WriteLine("config");
        // Input is closed after the one command, and ReadToEnd waits for the output to end, so the
        // whole run is read at once.
        game.StandardInput.Close();
        var output = game.StandardOutput.ReadToEnd();
        Assert.Contains("LethalConfig isn't installed", output);
        Assert.Contains("ConfigSync 0.1.1 loaded", output);
        // Any error line would show that something failed for lack of the library.
        Assert.DoesNotContain("[Error", output);
    }

    [Fact]
    public void RecommendationsFollowThePlayersSetting()
    {
        // The library's own plugin provides the player's follow switch.
        var follow = new GameObject("configsync").AddComponent<ConfigSync.Plugin>().Config.Bind("General", "Follow host recommendations", true, "");
        var recommended = config.Share(plugin.Config.Bind("Follow", "Recommended", 1, ""), Sync.HostRecommended);
        var enforced = config.Share(plugin.Config.Bind("Follow", "Enforced", 1, ""));
        // One message sets both entries.
        Receive(config, 1, "1.0.0", "Follow\nRecommended", "5", "Follow\nEnforced", "6");
        Assert.Equal((5, 6), (recommended.Value, enforced.Value));
        follow.Value = false;
        // Turning the switch off brings back the local value only for the recommended entry. The
        // enforced entry keeps the host's value.
        Assert.Equal((1, 6, false), (recommended.Value, enforced.Value, recommended.FromHost));
        follow.Value = true;
        // Turning the switch back on restores 5 without a new message, so the host's value was
        // kept while it was not followed.
        Assert.Equal(5, recommended.Value);
    }

    [Fact]
    public void EntryIsClampedClearedAndRefreshed()
    {
        // A range of 0.5 to 4, so a host value of 9 must be clamped.
        var local = plugin.Config.Bind("Entry", "Size", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0.5f, 4f)));
        var shared = config.Share(local);
        int changes = 0;
        shared.Changed += () => changes++;
        ((ISyncedEntry)shared).Apply("9");
        // A value of 9 clamps to 4, is marked as coming from the host and raises Changed once.
        Assert.Equal((4f, true, 1), (shared.Value, shared.FromHost, changes));
        // The note quotes the value the host sent, not the clamped one.
        Assert.Contains("The host sets this to 9", ((ISyncedEntry)shared).HostNote);
        ((ISyncedEntry)shared).Clear();
        // Clearing returns the local 1, raises Changed a second time and drops the note.
        Assert.Equal((1f, false, 2, null), (shared.Value, shared.FromHost, changes, ((ISyncedEntry)shared).HostNote));
        ((ISyncedEntry)shared).Refresh();
        // Refreshing with nothing changed raises no further event.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void MessagesAreReadByTheirRules()
    {
        var number = config.Share(plugin.Config.Bind("Message", "Number", 1, ""));
        var name = config.Share(plugin.Config.Bind("Message", "Name", "own", ""));
        // Protocol 2 is not read: a warning is logged and the value is left alone.
        Receive(config, 2, "1.0.0", "Message\nNumber", "7");
        Assert.Contains("the host runs a different ConfigSync version", log.ToString());
        Assert.False(number.FromHost);
        // Version 9.9.9 is still read. The unknown key is passed over, and the unreadable number
        // does not stop the later Name pair from applying.
        Receive(config, 1, "9.9.9", "Message\nUnknown", "x", "Message\nNumber", "many", "Message\nName", "host's");
        // Repeating the bad number lets the checks below show that the version note and the read
        // failure are each logged only once.
        Receive(config, 1, "9.9.9", "Message\nNumber", "many");
        var text = log.ToString();
        Assert.Equal("host's", name.Value);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "the host has version 9.9.9"));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "couldn't read the host's value for Message.Number"));
    }

    [Fact]
    public void TooLargeAMessageIsWarned()
    {
        // A 40000-character value too large for the send buffer.
        config.Share(plugin.Config.Bind("Large", "Text", new string('x', 40000), ""));
        var network = typeof(SyncedConfig).Assembly.GetType("ConfigSync.Network")!;
        network.GetMethod("Attach", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { new GameObject("net").AddComponent<NetworkManager>() });
        // Sends to client 1. A throw would make Invoke fail the test, so the assertion shows the
        // failure is logged under the plugin's GUID instead.
        network.GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { config, new ulong[] { 1 } });
        Assert.Contains("test.configsync: couldn't send its shared settings: Writing past the end of the buffer", log.ToString());
    }
}
