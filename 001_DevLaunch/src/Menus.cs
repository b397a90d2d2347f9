using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using MonoMod.RuntimeDetour;
using Steamworks;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DevLaunch;

static class Menus
{
    static Hook launchModeHook;
    static Hook menuHook;
    static Hook screenModeHook;
    static Hook bootHook;
    static Hook saveHook;

    // How often a join is tried before giving up.
    const int JoinAttempts = 10;

    // How often a save file that another copy holds open is tried, 50ms apart.
    const int SaveAttempts = 40;

    static bool started;

    public static void Hook()
    {
        // Pick online or LAN from the command line instead of waiting for the launch panel.
        launchModeHook = Detour(
            typeof(PreInitSceneScript).GetMethod(nameof(PreInitSceneScript.SetLaunchPanelsEnabled)),
            new Action<Action<PreInitSceneScript>, PreInitSceneScript>(PickLaunchMode));

        // Host or join once the main menu has started.
        menuHook = Detour(
            typeof(MenuManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic),
            new Action<Action<MenuManager>, MenuManager>(StartGame));

        // Place the window again whenever the game changes its screen mode.
        screenModeHook = Detour(
            typeof(IngamePlayerSettings).GetMethod("SetFullscreenMode", BindingFlags.Instance | BindingFlags.NonPublic),
            new Action<Action<IngamePlayerSettings, int>, IngamePlayerSettings, int>(KeepTiled));

        // Skip the boot-up screen and the cold open.
        bootHook = Detour(
            typeof(InitializeGame).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic),
            new Action<Action<InitializeGame>, InitializeGame>(SkipBootUp));

        // Lets several copies share one save folder: opening a save another copy holds is retried.
        saveHook = Detour(
            typeof(ES3Internal.ES3Stream).GetMethod("CreateStream", new[] { typeof(ES3Settings), typeof(ES3Internal.ES3FileMode) }),
            new Func<Func<ES3Settings, ES3Internal.ES3FileMode, Stream>, ES3Settings, ES3Internal.ES3FileMode, Stream>(SharedSave));
    }

    static Stream SharedSave(Func<ES3Settings, ES3Internal.ES3FileMode, Stream> orig, ES3Settings settings, ES3Internal.ES3FileMode mode)
    {
        // With 40 attempts 50 ms apart, a held file is waited on for about two seconds before the
        // last attempt's exception reaches the game.
        for (int attempt = 1; ; attempt++)
        {
            try { return orig(settings, mode); }
            // Only the clash of two copies over one file is waited out; the game's own failures
            // are not ours to hide.
            catch (IOException e) when (attempt < SaveAttempts && e.Message.Contains("Sharing violation"))
            {
                Thread.Sleep(50);
            }
        }
    }

    static void SkipBootUp(Action<InitializeGame> orig, InitializeGame self)
    {
        // The original Awake runs first, so the flags set after it overwrite whatever it assigned.
        orig(self);
        self.runBootUpScreen = false;
        self.playColdOpenCinematic = false;
        self.playColdOpenCinematic2 = false;
    }

    static Hook Detour(MethodInfo method, Delegate to)
    {
        if (method == null)
        {
            Plugin.Log.LogError("Couldn't find the game method that " + to.Method.Name + " hooks. A game update may have changed it, so that part is off");
            // A null hook leaves that one feature off while the others still install.
            return null;
        }
        return new Hook(method, to);
    }

    static void KeepTiled(Action<IngamePlayerSettings, int> orig, IngamePlayerSettings self, int value)
    {
        orig(self, value);
        Tile.Apply();
    }

    static void PickLaunchMode(Action<PreInitSceneScript> orig, PreInitSceneScript self)
    {
        // Without --online or --lan the game's own launch panel is shown.
        if (Plugin.Launch.Online is bool online) self.ChooseLaunchOption(online);
        else orig(self);
    }

    static void StartGame(Action<MenuManager> orig, MenuManager self)
    {
        orig(self);
        // In LAN mode the warning about LAN hosting stays hidden.
        if (Plugin.Launch.Online == false && !self.isInitScene) self.lanWarningContainer.SetActive(false);

        // MenuManager.Start runs again each time the menu scene loads; the flag makes hosting or
        // joining happen only on the first real menu, never in the init scene.
        if (started || self.isInitScene) return;
        started = true;

        if (Plugin.Launch.Host)
        {
            self.SetLoadingScreen(true, RoomEnter.Error, "");
            self.StartCoroutine(Host(self));
            return;
        }
        string address = Plugin.Launch.JoinAddress;
        if (address != null)
        {
            // A join by address only works over the LAN transport.
            if (!GameNetworkManager.Instance.disableSteam)
            {
                Plugin.Log.LogWarning("--join needs LAN mode; online games are joined through Steam");
                return;
            }
            self.SetLoadingScreen(true, RoomEnter.Error, "");
            self.StartCoroutine(Join(self, address));
        }
    }

    static IEnumerator Host(MenuManager menu)
    {
        // Give the menu a frame to settle into its host panel.
        yield return null;
        Plugin.Log.LogInfo("Hosting a game");
        menu.ClickHostButton();
        menu.ConfirmHostButton();
    }

    // Tries the address a number of times, giving each attempt a while to connect before
    // shutting it down, so a copy started before its host still gets in.
    static IEnumerator Join(MenuManager menu, string address)
    {
        Unity.Netcode.NetworkManager.Singleton.GetComponent<UnityTransport>().ConnectionData.Address = address;

        for (int attempt = 1; attempt <= JoinAttempts; attempt++)
        {
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"Joining {address}, attempt {attempt}");
            menu.menuNotification.SetActive(false);
            // Each attempt waits 2 s, then allows 12 s to connect, so ten attempts cover about 140
            // s.
            menu.StartAClient();
            menu.SetLoadingScreen(true, RoomEnter.Error, "");

            float giveUp = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < giveUp)
            {
                if (Unity.Netcode.NetworkManager.Singleton.IsConnectedClient) yield break;
                yield return null;
            }
            // A failed attempt is shut down before the next so a fresh client can start.
            Unity.Netcode.NetworkManager.Singleton.Shutdown(false);
        }

        Plugin.Log.LogWarning("No game to join at " + address);
        menu.SetLoadingScreen(false, RoomEnter.Error, "");
    }
}
