using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Tests;

public class PostersTests
{
    /// <summary>
    /// Each picture is only a 64x64 PNG header under BepInEx/plugins. Its path sets the folder
    /// layout and the kind: poster, tip or painting.
    /// </summary>
    static string Folder(params string[] pictures)
    {
        var folder = GameRun.NewFolder();
        foreach (var picture in pictures) GameRun.Png(Path.Combine(folder, "BepInEx/plugins", picture), 64, 64);
        return folder;
    }

    static GameRun Host(string folder, string config = "")
    {
        var host = new GameRun(GameRun.WithConfig(folder, "Posters", config), "--lan", "--host");
        host.Until("Loading scene SampleSceneRelay");
        // Answered once the ship has started, so a landing comes after it, as in the game.
        host.Ask("screen");
        return host;
    }

    /// <summary>The screen once it shows what is wanted, or after five seconds: pictures go on once their files are read.</summary>
    static string Shown(GameRun game, System.Func<string, bool> done)
    {
        var screen = game.Ask("screen");
        // Takes up to 25 more looks, 200 ms apart. If the wanted screen never comes, the last one
        // is returned so the caller's assertion shows what was there.
        for (int i = 0; i < 25 && !done(screen); i++)
        {
            Thread.Sleep(200);
            screen = game.Ask("screen");
        }
        return screen;
    }

    /// <summary>
    /// The regex takes the rest of the poster line, so Equal needs an exact match, not just a
    /// prefix.
    /// </summary>
    static void ShowsPoster(GameRun game, string expected)
        => Assert.Equal(expected, Regex.Match(Shown(game, s => s.Contains("Ship poster: " + expected)), "Ship poster: (.*)").Groups[1].Value);

    /// <summary>
    /// Waits until no ": painting " text is left and the expected text shows; the empty default is
    /// always present. It then joins each painting's value, place and picture into one string that
    /// runs can compare.
    /// </summary>
    static string Paintings(GameRun game, string expected = "")
        => string.Join(",", Regex.Matches(Shown(game, s => !s.Contains(": painting ") && s.Contains(expected)), @"Painting, value \d+, at [^:]+: \S+").Select(m => m.Value));

    /// <summary>
    /// Calls a private static method of the Posters plugin by name.
    /// </summary>
    static object Call(string name, params object?[] args)
        => typeof(Posters.Plugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void PicturesAreFoundInEveryFolderAndSortedByName()
    {
        var folder = Folder("z/mortar/posters/a.png", "b/mortar/posters/c.png", "LethalPosters/posters/b.jpeg", "z/mortar/posters/notes.txt",
            "z/mortar/tips/t.png", "LethalPosters/tips/u.png", "LethalPaintings/paintings/p.png");
        using var host = Host(folder);
        // notes.txt gets the same header but isn't counted, leaving 3 posters from two folder
        // layouts, 2 tips and 1 painting.
        Assert.Contains("Posters 0.1.0 loaded 3 posters, 2 tips, 1 paintings", host.All);
        host.Send("land 1");
        // Pictures are sorted by file name, not folder: a.png, b.jpeg, c.png. Seed 1 picks index
        // 1, b.jpeg, and seed 5 gives 5 mod 3 = 2, c.png.
        ShowsPoster(host, "b.jpeg 64x64");
        host.Send("land 5");
        ShowsPoster(host, "c.png 64x64");
    }

    [Fact]
    public void ShipShowsTheSamePicturesOnEveryCopyAsTheHostSets()
    {
        string[] pictures = { "a/mortar/posters/p0.png", "a/mortar/posters/p1.png", "a/mortar/tips/t0.png" };
        using var host = Host(Folder(pictures));
        using var client = new GameRun(Folder(pictures), "--lan", "--join", "127.0.0.1");
        client.Until("Player 1 connected");
        host.Send("land 3");
        client.Until("generated with seed 3");
        // With two posters, seed 3 mod 2 = 1 picks p1.png on both copies.
        ShowsPoster(host, "p1.png 64x64");
        ShowsPoster(client, "p1.png 64x64");
        host.Send("set Posters Ship/Include game posters = true");
        client.Until("The host set Posters: Include game posters to true.");
        // The game poster becomes a third, last choice, so seed 3 mod 3 = 0 gives p0.png once the
        // host's change arrives.
        ShowsPoster(client, "p0.png 64x64");
        host.Send("land 5");
        client.Until("generated with seed 5");
        // Seed 5 mod 3 = 2 lands on the last place, the game poster.
        ShowsPoster(host, "game poster 512x512");
        ShowsPoster(client, "game poster 512x512");
        host.Send("set Posters Ship/Change = Never");
        client.Until("The host set Posters: Change to Never.");
        ShowsPoster(client, "p0.png 64x64");
    }

    [Fact]
    public void PaintingsShowAPictureByValue()
    {
        using var host = Host(Folder("a/mortar/paintings/a.png", "a/mortar/paintings/b.png", "a/mortar/paintings/c.png"));
        host.Send("land 9");
        // Seed 9 gives four items. Each painting shows the picture at its value mod 3, so a value
        // of 100 would give b.png; the other item shows airhorn.
        var items = Regex.Matches(Shown(host, s => !s.Contains(": painting ")), @"Item \d+ (\w+), value (\d+), at [^:]+: (\S+)");
        Assert.Equal(4, items.Count);
        foreach (Match item in items)
            Assert.Equal(item.Groups[1].Value == "Painting" ? "abc"[int.Parse(item.Groups[2].Value) % 3] + ".png" : "airhorn", item.Groups[3].Value);
    }

    [Fact]
    public void SavedPaintingsComeBackAndReachClients()
    {
        var folder = Folder("a/mortar/paintings/a.png", "a/mortar/paintings/b.png");
        string before;
        using (var host = Host(folder))
        {
            host.Send("land 4");
            before = Paintings(host);
            host.Send("save");
            host.Until("Saved 4 items");
        }
        // A new picture first by name changes what values pick, but not what was saved.
        GameRun.Png(Path.Combine(folder, "BepInEx/plugins/a/mortar/paintings/0.png"), 64, 64);
        using var again = Host(folder);
        // Passing before as the expected text waits for the saved pictures, and shows that the new
        // 0.png didn't change them.
        Assert.Equal(before, Paintings(again, before));
        // The client holds the same three pictures and still sees the host's saved choices.
        using var client = new GameRun(Folder("a/mortar/paintings/0.png", "a/mortar/paintings/a.png", "a/mortar/paintings/b.png"), "--lan", "--join", "127.0.0.1");
        client.Until("Player 1 connected");
        Assert.Equal(before, Paintings(client, before));
    }

    [Fact]
    public void PicturesLoadScaledAndFailuresAreLogged()
    {
        var folder = Folder();
        // A name with a space, a '#' and a '%' still has to load. The 4000x2000 picture shrinks so
        // its longer side is 1024 and the 2:1 ratio stays: 1024x512.
        GameRun.Png(Path.Combine(folder, "BepInEx/plugins/a/mortar/posters/a #1 100%.png"), 4000, 2000);
        File.WriteAllText(Path.Combine(folder, "BepInEx/plugins/a/mortar/posters/b.png"), "not a picture");
        using var host = Host(folder);
        host.Send("land 0");
        ShowsPoster(host, "a #1 100%.png 1024x512");
        host.Send("land 1");
        // The broken file is logged by name when seed 1 picks it.
        host.Until("b.png: Failed to decode the picture");
    }

    [Fact]
    public void PicturesAddedWhileRunningAreShown()
    {
        var folder = Folder("a/mortar/posters/b.png");
        using var host = Host(folder, "[Ship]\nChange = Never\n");
        ShowsPoster(host, "b.png 64x64");
        // a.png sorts ahead of b.png, so once the running host finds it, the poster switches to
        // it.
        GameRun.Png(Path.Combine(folder, "BepInEx/plugins/a/mortar/posters/a.png"), 32, 32);
        host.Until("Found 2 posters, 0 tips, 0 paintings");
        ShowsPoster(host, "a.png 32x32");
    }

    [Fact]
    public void SeedsPickInRangeWithTheGamePictureLast()
    {
        // Fills the plugin's private texture cache, keyed by file, so Show finds each picture
        // without loading anything.
        var cached = (Dictionary<string, Texture2D>)typeof(Posters.Plugin).GetField("textures", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var files = new[] { "x/0.png", "x/1.png", "x/2.png" };
        foreach (var file in files) cached[file] = new Texture2D(8, 8) { name = file };
        var material = new Material();
        var game = new Texture2D(8, 8) { name = "game" };
        // A negative seed still lands in range: -5 gives index 1, the value of -5 mod 3 taken
        // upward.
        Call("Show", material, files, -5, null);
        Assert.Equal("x/1.png", material.mainTexture.name);
        // With the game picture as a fourth choice, 7 mod 4 = 3 lands on the last place, the game
        // picture.
        Call("Show", material, files, 7, game);
        Assert.Same(game, material.mainTexture);
        // Backslashes become slashes, '%' is escaped to %25 and '#' to %23, so the %23 already in
        // the name stays literal.
        Assert.Equal("file:///C:/pics/a%2523%23b.png", Call("FileUrl", @"C:\pics\a%23#b.png"));
        // Fit keeps the name and shrinks so the longer side is 1024: 1000 × 1024 / 3000 = 341.3,
        // kept as 341.
        var tall = (Texture2D)Call("Fit", new Texture2D(1000, 3000) { name = "tall" });
        Assert.Equal(("tall", 341, 1024), (tall.name, tall.width, tall.height));
    }
}
