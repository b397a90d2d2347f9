// Stand-in for the game's executable: loads the plugins as BepInEx does, shows the splash screens,
// then runs the game's scenes frame by frame (init, menu, ship), carries the game's ClientRpc calls
// between copies, and takes typed commands, one a line, in place of the game's mouse and keyboard.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Runs one copy of the game: plugins are loaded before the splash screens, then the three scene
/// builders are registered under the names the game's scripts load, and frames are stepped until
/// quit. Typed lines are read on a background thread and handed to the engine with Engine.Post
/// rather than run on that thread. The host relays its RPCs as named messages, whose handlers are
/// registered when a copy's client side starts. A copy that joined as a client goes back to the
/// menu when its client stops.
/// </summary>
static class Program
{
    const string Title = "Lethal Company";
    static volatile bool quit;
    /// <summary>Whether this copy is a client in a game, so losing the host takes it back to the menu.</summary>
    static bool inGame;

    static void Main()
    {
        Chainloader.Start();
        Console.WriteLine("Splash screens");
        SplashScreen.Begin();
        var began = Time.realtimeSinceStartup;
        while (!SplashScreen.isFinished) Frame();
        Console.WriteLine($"Splash screens ended after {Time.realtimeSinceStartup - began:F1} s");

        SceneManager.Builders["InitSceneLaunchOptions"] = InitScene;
        SceneManager.Builders["MainMenu"] = MenuScene;
        SceneManager.Builders["SampleSceneRelay"] = ShipScene;
        SceneManager.LoadScene("InitSceneLaunchOptions");

        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                var command = line.Trim();
                Engine.Post(() => Command(command));
            }
            Engine.Post(() => quit = true);
        }) { IsBackground = true }.Start();
        while (!quit) Frame();
        NetworkManager.Singleton?.Shutdown();
        Console.WriteLine("Quit");
    }

    static void Frame()
    {
        Engine.Step();
        Thread.Sleep(15);
    }

    static GameObject Kept(string name)
    {
        var holder = new GameObject(name);
        Object.DontDestroyOnLoad(holder);
        return holder;
    }

    static void InitScene()
    {
        var holder = Kept("NetworkManager");
        holder.AddComponent<UnityTransport>();
        Connect(holder.AddComponent<NetworkManager>());
        Kept("GameNetworkManager").AddComponent<GameNetworkManager>();
        Kept("PlayerSettings").AddComponent<IngamePlayerSettings>();
        new GameObject("InitializeGame").AddComponent<InitializeGame>();
        new GameObject("LaunchPanel").AddComponent<PreInitSceneScript>();
    }

    static void MenuScene()
    {
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        menu.lanWarningContainer = new GameObject("LANWarning");
        menu.menuNotification = new GameObject("MenuNotification");
        menu.menuNotification.SetActive(false);
    }

    // The ship's plane carries the game's own poster and tips pictures.
    static void ShipScene()
    {
        var plane = new GameObject("Plane.001");
        plane.transform.SetParent(new GameObject("HangarShip").transform);
        plane.AddComponent<MeshRenderer>().materials = new[]
        {
            new Material { mainTexture = new Texture2D(512, 512) { name = "game poster" } },
            new Material { mainTexture = new Texture2D(512, 512) { name = "game tips" } },
        };
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUD").AddComponent<HUDManager>();
        GameNetworkManager.Instance.localPlayerController = new GameObject("Player").AddComponent<PlayerControllerB>();
    }

    // The game's RPCs, as named messages from the host to its clients.
    static void Connect(NetworkManager net)
    {
        net.OnClientStarted += () =>
        {
            var messages = net.CustomMessagingManager;
            messages.RegisterNamedMessageHandler("game/connected", (_, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int players); r.ReadValueSafe(out int seed);
                PlayerConnected(id, players, seed);
            });
            messages.RegisterNamedMessageHandler("game/level", (_, r) => { r.ReadValueSafe(out int seed); RoundManager.Instance.GenerateNewLevelClientRpc(seed, 0); });
            messages.RegisterNamedMessageHandler("game/spawn", (_, r) =>
            {
                r.ReadValueSafe(out ulong id); r.ReadValueSafe(out string name); r.ReadValueSafe(out int value);
                r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z);
                var item = GrabbableObject.Spawn(id, name, new Vector3(x, y, z));
                if (value > 0) item.SetScrapValue(value);
            });
            messages.RegisterNamedMessageHandler("game/scrap", (_, r) =>
            {
                r.ReadValueSafe(out int count);
                var ids = new NetworkObjectReference[count];
                var values = new int[count];
                for (int i = 0; i < count; i++)
                {
                    r.ReadValueSafe(out ulong id); r.ReadValueSafe(out values[i]);
                    if (NetworkObject.spawned.TryGetValue(id, out var found)) ids[i] = found;
                }
                RoundManager.Instance.SyncScrapValuesClientRpc(ids, values);
            });
        };
        net.OnClientConnectedCallback += id =>
        {
            if (!net.IsServer) { inGame = true; Console.WriteLine($"Joined as client {id}"); SceneManager.LoadScene("SampleSceneRelay"); return; }
            if (id == NetworkManager.ServerClientId) return;
            // A joiner is sent the items there are, then every copy is told it connected.
            foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)) SendSpawn(item, id);
            int players = net.ConnectedClientsIds.Count - 1, seed = StartOfRound.Instance.randomMapSeed;
            Send("game/connected", w => { w.WriteValueSafe(id); w.WriteValueSafe(players); w.WriteValueSafe(seed); });
            PlayerConnected(id, players, seed);
        };
        net.OnClientStopped += wasHost =>
        {
            if (!inGame) return;
            inGame = false;
            Console.WriteLine("Left the game");
            SceneManager.LoadScene("MainMenu");
        };
    }

    static void PlayerConnected(ulong id, int players, int seed)
        => StartOfRound.Instance.OnPlayerConnectedClientRpc(id, players, NetworkManager.Singleton.ConnectedClientsIds.ToArray(), (int)id, 0, 0, 0, 0, 0, seed, false);

    static void Send(string name, Action<FastBufferWriter> write, params ulong[] to)
    {
        var net = NetworkManager.Singleton;
        using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 16);
        write(writer);
        net.CustomMessagingManager.SendNamedMessage(name, to.Length > 0 ? to : net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToArray(), writer);
    }

    static void SendSpawn(GrabbableObject item, params ulong[] to) => Send("game/spawn", w =>
    {
        var p = item.transform.position;
        w.WriteValueSafe(item.NetworkObjectId); w.WriteValueSafe(item.itemProperties.itemName); w.WriteValueSafe(item.scrapValue);
        w.WriteValueSafe(p.x); w.WriteValueSafe(p.y); w.WriteValueSafe(p.z);
    }, to);

    // The host lands: the level is generated with the seed on every copy, a few scrap items are
    // spawned into the ship, then their values are synced.
    static void Land(int seed)
    {
        Send("game/level", w => w.WriteValueSafe(seed));
        RoundManager.Instance.GenerateNewLevelClientRpc(seed, 0);
        var random = new System.Random(seed);
        int already = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Length;
        var items = Enumerable.Range(already, 4).Select(i => GrabbableObject.Spawn(0, i % 3 == 2 ? "Airhorn" : "Painting", new Vector3(i * 0.5f, 0.5f, -2f))).ToArray();
        foreach (var item in items) SendSpawn(item);
        var values = items.Select(_ => random.Next(10, 200)).ToArray();
        Send("game/scrap", w =>
        {
            w.WriteValueSafe(items.Length);
            for (int i = 0; i < items.Length; i++) { w.WriteValueSafe(items[i].NetworkObjectId); w.WriteValueSafe(values[i]); }
        });
        RoundManager.Instance.SyncScrapValuesClientRpc(items.Select(i => (NetworkObjectReference)i.NetworkObject).ToArray(), values);
    }

    static void Command(string line)
    {
        var word = line.Split(' ', 2)[0];
        var rest = line.Length > word.Length ? line[(word.Length + 1)..].Trim() : "";
        var net = NetworkManager.Singleton;
        switch (word)
        {
            case "online" or "lan" when PreInitSceneScript.Waiting != null:
                PreInitSceneScript.Waiting.ChooseLaunchOption(word == "online");
                break;
            case "host" when MenuManager.Instance != null && !net.IsListening:
                MenuManager.Instance.ClickHostButton();
                MenuManager.Instance.ConfirmHostButton();
                break;
            case "join" when MenuManager.Instance != null && !net.IsListening && GameNetworkManager.Instance.disableSteam && rest != "":
                net.GetComponent<UnityTransport>().ConnectionData.Address = rest;
                MenuManager.Instance.StartAClient();
                break;
            case "land" when net.IsServer:
                Land(int.TryParse(rest, out var seed) ? seed : new System.Random().Next(1, 100000000));
                break;
            case "save" when net.IsServer:
                GameNetworkManager.Instance.SaveItemsInShip();
                break;
            case "fullscreen" when int.TryParse(rest, out var mode):
                typeof(IngamePlayerSettings).GetMethod("SetFullscreenMode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(IngamePlayerSettings.Instance, new object[] { mode });
                break;
            case "screen":
                Screen();
                break;
            case "config" or "set":
                try { Console.Write(word == "config" ? Menu.Show() : Menu.Edit(rest) + "\n"); }
                catch (FileNotFoundException) { Console.WriteLine("LethalConfig isn't installed"); }
                break;
            case "quit":
                quit = true;
                break;
            default:
                Console.WriteLine($"Can't {line} now. Commands: online, lan, host, join ADDRESS, land [SEED], save, fullscreen MODE, screen, config, set MOD SECTION/KEY = VALUE, quit");
                break;
        }
    }

    // What the window shows.
    static void Screen()
    {
        var s = UnityEngine.Screen.position;
        Console.WriteLine($"Window \"{Title}\" {UnityEngine.Screen.width}x{UnityEngine.Screen.height} at {s.x},{s.y}, {UnityEngine.Screen.fullScreenMode}");
        if (MenuManager.Instance != null) Console.WriteLine("Menu, LAN warning " + (MenuManager.Instance.lanWarningContainer.activeSelf ? "shown" : "hidden"));
        foreach (var label in GUI.drawn) Console.WriteLine("Label " + label);
        if (HUDManager.Instance != null) foreach (var chat in HUDManager.Instance.chat) Console.WriteLine("Chat: " + chat);
        if (GameObject.Find("HangarShip/Plane.001") is { } plane && plane)
        {
            var materials = plane.GetComponent<MeshRenderer>().materials;
            Console.WriteLine($"Ship poster: {materials[0].mainTexture}");
            Console.WriteLine($"Ship tips: {materials[1].mainTexture}");
        }
        foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).OrderBy(i => i.NetworkObjectId))
        {
            var p = item.transform.position;
            Console.WriteLine(FormattableString.Invariant($"Item {item.NetworkObjectId} {item.itemProperties.itemName}, value {item.scrapValue}, at {p.x:F2},{p.y:F2},{p.z:F2}: {item.GetComponent<MeshRenderer>().material.mainTexture}"));
        }
    }
}

// LethalConfig's menu, kept apart so that a game without its dll fails only here.
static class Menu
{
    public static string Show() => LethalConfig.LethalConfigManager.Show();

    // "MOD SECTION/KEY = VALUE"
    public static string Edit(string text)
    {
        var mod = text.Split(' ', 2)[0];
        var setting = text[mod.Length..].Split('=', 2);
        return setting.Length < 2 ? "set MOD SECTION/KEY = VALUE" : LethalConfig.LethalConfigManager.Edit(mod, setting[0].Trim(), setting[1].Trim());
    }
}
