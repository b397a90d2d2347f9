using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One copy of the game stand-in, started as a user starts it in a game folder of its own.</summary>
sealed class GameRun : IDisposable
{
    public static readonly string Dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Game/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/Game.dll"));

    /// <summary>The copies running, whose output a failure shows.</summary>
    static readonly List<GameRun> running = new();
    readonly Process process;
    readonly List<string> lines = new();
    int read;
    public readonly string Folder;

    public GameRun(string folder, params string[] args)
    {
        Folder = folder;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Dll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        running.Add(this);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("game").FullName;

    /// <summary>A config file written before the game starts, as a player edits it.</summary>
    public static string WithConfig(string folder, string plugin, string text)
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx/config", "tech.altevel.mortar." + plugin + ".cfg"), text);
        return folder;
    }

    /// <summary>A picture file: only its PNG header, which is what sizes it.</summary>
    public static void Png(string path, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var header = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
        File.WriteAllBytes(path, header.Concat(BitConverter.GetBytes(width).Reverse()).Concat(BitConverter.GetBytes(height).Reverse()).Concat(new byte[9]).ToArray());
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits for a line holding the text, and gives all output up to it.</summary>
    public string Until(string text, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (lines)
                for (int i = read; i < lines.Count; i++)
                    if (lines[i].Contains(text))
                    {
                        var seen = string.Join("\n", lines.Skip(read).Take(i + 1 - read));
                        read = i + 1;
                        return seen;
                    }
            Thread.Sleep(20);
        }
        throw new Xunit.Sdk.XunitException($"No \"{text}\" within {seconds} s in:\n{All}\n\nOther copies:\n" + string.Join("\n--\n", running.Where(r => r != this).Select(r => r.All)));
    }

    /// <summary>Runs a command and gives what it printed.</summary>
    public string Ask(string command)
    {
        Send(command);
        Send("end");
        return Until("Can't end now");
    }

    public string All { get { lock (lines) return string.Join("\n", lines); } }

    public void Quit()
    {
        Send("quit");
        process.WaitForExit(10000);
    }

    public void Dispose()
    {
        running.Remove(this);
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }
}
