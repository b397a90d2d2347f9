using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace DevLaunch;

static class Splash
{
    // Upper bound, so a game that never loads a scene cannot keep this thread spinning.
    static readonly TimeSpan wait = TimeSpan.FromSeconds(30);
    static volatile bool sceneLoaded;

    // Stops the splash screens until the first scene has loaded.
    public static void Stop()
    {
        SceneManager.sceneLoaded += (_, _) => sceneLoaded = true;
        new Thread(Ask){ IsBackground = true, Name = "DevLaunchSplash" }.Start();
    }

    // Asked again and again, since a stop asked before a splash starts does not hold for it.
    static void Ask()
    {
        var clock = Stopwatch.StartNew();
        while (!sceneLoaded && clock.Elapsed < wait)
        {
            SplashScreen.Stop(SplashScreen.StopBehavior.StopImmediate);
            Thread.Sleep(10);
        }
    }
}
