using System;

namespace DevLaunch;

// Everything DevLaunch reads from the command line, in one place: which menu to use and, for
// the instances started together, what each of them should make of it.
sealed class Launch
{
    // Null when neither --online nor --lan was given: the game starts the way it would on its
    // own.
    public bool? Online { get; private set; }
    public bool Host { get; private set; }
    public string JoinAddress { get; private set; }

    // (index, total): where this instance goes within the set, the index counted from zero.
    public (int index, int total)? Tile { get; private set; }

    public static Launch From(string[] args)
    {
        var launch = new Launch();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--online": launch.Online = true; break;
                case "--lan": launch.Online = false; break;
                case "--host": launch.Host = true; break;
                case "--join":
                    // A flag missing its value at the end of the line is ignored.
                    if (i + 1 < args.Length) launch.JoinAddress = args[++i];
                    break;
                case "--tile":
                    if (i + 1 < args.Length)
                    {
                        // Expects "position/count" counted from one, e.g. "2/4" gives index 1 of
                        // 4; anything out of range leaves Tile unset.
                        var parts = args[++i].Split('/');
                        if (parts.Length == 2
                            && int.TryParse(parts[0], out var position) && int.TryParse(parts[1], out var count)
                            && count > 0 && position >= 1 && position <= count)
                            launch.Tile = (position - 1, count);
                    }
                    break;
            }
        }
        return launch;
    }
}
