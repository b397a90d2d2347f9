using System.IO;
using System.Threading;
using DevLaunch;
using Xunit;

namespace Tests;

public class DevLaunchTests
{
    [Fact]
    public void PlainStartLeavesTheGameAlone()
    {
        // With no flags the usual start runs: two splash screens, the boot-up screen, then the
        // panel asking for online or LAN.
        using var game = new GameRun(GameRun.NewFolder());
        var start = game.Until("Launch panel: online or LAN?");
        Assert.Contains("Splash screens ended after 2.", start);
        Assert.Contains("Boot-up screen", start);
        // Answering the panel by hand also hosts, but unlike the flagged runs no label or "This
        // copy" line appears.
        game.Send("lan");
        game.Send("host");
        game.Until("Loading scene SampleSceneRelay");
        Assert.DoesNotContain("Label", game.Ask("screen"));
        Assert.DoesNotContain("This copy", game.All);
    }

    [Fact]
    public void LanModeSkipsThePanelAndHidesTheWarning()
    {
        using var game = new GameRun(GameRun.NewFolder(), "--lan");
        var start = game.Until("Main menu");
        Assert.Contains("Launch mode: LAN", start);
        Assert.DoesNotContain("Launch panel", start);
        // The screen reports the menu with the LAN warning hidden.
        Assert.Contains("Menu, LAN warning hidden", game.Ask("screen"));
    }

    [Fact]
    public void AnyFlagSkipsSplashAndBootUp()
    {
        using var game = new GameRun(GameRun.NewFolder(), "--online");
        var start = game.Until("Main menu");
        // Any flag, here --online, ends the splash after 0 screens and skips both the boot-up
        // screen and the cold open.
        Assert.Contains("Splash screens ended after 0.", start);
        Assert.Contains("Launch mode: online", start);
        Assert.DoesNotContain("Boot-up screen", start);
        Assert.DoesNotContain("Cold open", start);
    }

    [Fact]
    public void HostFlagHostsFromTheMenu()
    {
        using var game = new GameRun(GameRun.NewFolder(), "--lan", "--host");
        game.Until("Hosting a game");
        game.Until("Loading scene SampleSceneRelay");
        game.Until("This copy: Host");
    }

    /// <summary>
    /// On the 1920x1080 screen, 1/2 is the left half, 960 wide. For 3/3 the third window starts a
    /// second row at y 520, so three windows take two columns. 5/4 names a place past the count and
    /// is ignored.
    /// </summary>
    [Theory]
    [InlineData("1/2", "Window 1 of 2: 960x1000 at 0,0")]
    [InlineData("3/3", "Window 3 of 3: 960x480 at 0,520")]
    [InlineData("5/4", null)]
    public void TileSizesThePlaceInANearSquareGrid(string tile, string placed)
    {
        using var game = new GameRun(GameRun.NewFolder(), "--tile", tile);
        game.Until("Launch panel");
        if (placed == null)
        {
            // An unusable tile leaves the window full-screen at the screen's own size.
            Assert.Contains("Window \"Lethal Company\" 1920x1080 at 0,0, FullScreenWindow", game.Ask("screen"));
            return;
        }
        game.Until(placed);
        // A change of screen mode puts the window back in its box.
        game.Send("fullscreen 0");
        game.Until("Screen mode ExclusiveFullScreen");
        // After the mode change the window is placed in the same box again and returns to
        // windowed.
        game.Until(placed);
        Assert.Contains("Windowed", game.Ask("screen"));
    }

    /// <summary>
    /// A text size of 2 doubles both the box, from 432x72 to 864x144, and the font, from 36 to 72.
    /// A colour that doesn't parse falls back to white.
    /// </summary>
    [Theory]
    [InlineData("BottomRight", "00FF00", "\"Host\" at 984,900 864x144, size 72 Bold, LowerRight, RGBA(0.000, 1.000, 0.000, 1.000)")]
    [InlineData("TopRight", "not a colour", "\"Host\" at 1452,18 432x72, size 36 Bold, UpperRight, RGBA(1.000, 1.000, 1.000, 1.000)")]
    public void LabelIsDrawnAsTheConfigSays(string corner, string color, string label)
    {
        // The size follows the corner, so each case covers a different size.
        var size = corner == "BottomRight" ? 2 : 1;
        using var game = new GameRun(GameRun.WithConfig(GameRun.NewFolder(), "DevLaunch",
            $"[Label]\nCorner in HUD = {corner}\nText color = {color}\nText size = {size}\n"), "--lan", "--host");
        game.Until("Loading scene SampleSceneRelay");
        game.Until("This copy: Host");
        Assert.Contains("Label " + label, game.Ask("screen"));
        // The title switch applies at once: the label is written again.
        game.Send("set DevLaunch Label/Show in title = false");
        game.Until("This copy: Host");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HeldSaveFileIsWaitedOutWithAFlag(bool flag)
    {
        var folder = GameRun.NewFolder();
        var path = Path.Combine(folder, "LCGeneralSaveData");
        File.WriteAllText(path, "{\"ScreenMode\":3}");
        // The save file is held with no sharing before the game starts and released half a second
        // into the launch scene.
        var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
        using var game = flag ? new GameRun(folder, "--lan") : new GameRun(folder);
        game.Until("Loading scene InitSceneLaunchOptions");
        Thread.Sleep(500);
        held.Dispose();
        // With a flag, the game waits out the lock and reads the file. Without one, the settings
        // component's Awake fails, and the engine logs the exception with the method it came from.
        if (flag) Assert.DoesNotContain("Sharing violation", game.Until("Screen mode Windowed"));
        else Assert.Contains("IOException in IngamePlayerSettings.Awake: Sharing violation on path", game.Until("Sharing violation"));
    }

    [Fact]
    public void JoinGetsInOnceTheHostIsUp()
    {
        using var client = new GameRun(GameRun.NewFolder(), "--lan", "--join", "127.0.0.1");
        client.Until("Joining 127.0.0.1, attempt 1");
        // The client starts first, so its first attempt finds no host.
        client.Until("No connection to 127.0.0.1:7777");
        using var host = new GameRun(GameRun.NewFolder(), "--lan", "--host");
        // The client keeps trying and gets in once the host is up; 40 seconds leaves room for the
        // retries.
        client.Until("This copy: Client 2", 40);
        Assert.Contains("Label \"Client 2\"", client.Ask("screen"));
        using var online = new GameRun(GameRun.NewFolder(), "--online", "--join", "127.0.0.1");
        // Joining needs LAN mode, so --online with --join is refused.
        online.Until("--join needs LAN mode");
    }

    [Fact]
    public void LaunchReadsItsFlags()
    {
        // The first argument is the program, not a flag. The tile 2/4 becomes place 1 of 4,
        // counted from zero.
        var launch = Launch.From(new[] { "Game.dll", "--lan", "--host", "--join", "lan-host", "--tile", "2/4" });
        Assert.Equal((false, true, "lan-host", (1, 4)), (launch.Online, launch.Host, launch.JoinAddress, launch.Tile));
        // A --join with nothing after it gives no address, and a place of 0 gives no tile, so
        // places in the flag start at 1.
        var loose = Launch.From(new[] { "--online", "--tile", "0/3", "--join" });
        Assert.Equal((true, false, null, null), (loose.Online, loose.Host, loose.JoinAddress, loose.Tile));
        // A count that isn't a number gives no tile either.
        Assert.Null(Launch.From(new[] { "--tile", "2/x" }).Tile);
    }
}
