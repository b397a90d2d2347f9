using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConfigSync;
using MonoMod.RuntimeDetour;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Posters;

/// <summary>
/// Every player needs this add-on and the ConfigSync one, so the locked settings and the painting
/// message reach them all.
/// </summary>
[BepInPlugin(MyPluginInfo.Id, MyPluginInfo.Name, MyPluginInfo.Version)]
[BepInProcess("Lethal Company.exe")]
[BepInDependency("tech.altevel.mortar.ConfigSync", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set first in Awake, before the watcher or the file search can log.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;

    // The most a picture's longest side is kept at.
    private const int MaxSide = 1024;

    /// <summary>
    /// The hooks are kept here so the detours stay in place for the whole game.
    /// </summary>
    private static readonly List<Hook> hooks = new();
    /// <summary>
    /// Loaded pictures by full path; a changed file's entry is destroyed and dropped so the next
    /// showing reads it again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new();
    /// <summary>
    /// The last file asked for on each material, so a late download can't cover a newer choice.
    /// </summary>
    private static readonly Dictionary<Material, string> wanted = new();
    private static Loader? runner;

    // The pictures the host chose for paintings, by their network id,
    // and the picture each painting in the world shows.
    private static readonly Dictionary<ulong, string> saved = new();
    /// <summary>
    /// Weakly keyed, so a painting that's destroyed drops out without being removed by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<GrabbableObject, string> shown = new();

    // The pictures, and the game's own ones for the ship's plane.
    private static string[] posters = System.Array.Empty<string>();
    private static string[] tips = System.Array.Empty<string>();
    private static string[] paintings = System.Array.Empty<string>();
    /// <summary>
    /// Kept so a settings change or a file change can show the ship again with the seed it last
    /// had.
    /// </summary>
    private static int lastSeed;
    /// <summary>
    /// Compared with the plane found each time, to tell when the game has built a new ship.
    /// </summary>
    private static GameObject? artPlane;
    private static Texture? gamePoster;
    private static Texture? gameTips;

    private static SyncedEntry<Change> change = null!;
    private static SyncedEntry<bool> mixGame = null!;

    public enum Change { EachLanding, Never }

    private void Awake()
    {
        Log = Logger;

        // One hidden object that outlives scene loads runs the downloads and the file watcher.
        var holder = new GameObject($"{MyPluginInfo.Name} loader");
        DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;
        runner = holder.AddComponent<Loader>();
        Watch.Start(holder, Reload, Paths.PluginPath);
        Find();
        Log.LogInfo($"{MyPluginInfo.Name} {MyPluginInfo.Version} loaded {posters.Length} posters, {tips.Length} tips, {paintings.Length} paintings");

        var sync = SyncedConfig.For(this);
        change = sync.Share(Config.Bind("Ship", "Change", Change.EachLanding,
            "When the ship's posters and tips change: each landing, or never (the same pictures every game)."),
            Sync.HostEnforced);
        mixGame = sync.Share(Config.Bind("Ship", "Include game posters", false,
            "Keep the game's own poster and tips pictures in the mix."), Sync.HostEnforced);
        // A host's change to either setting reshows the ship at once, with the seed already in
        // use.
        change.Changed += () => Ship(lastSeed);
        mixGame.Changed += () => Ship(lastSeed);

        hooks.Add(new Hook(
            typeof(StartOfRound).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            ShipLoaded));
        hooks.Add(new Hook(
            typeof(StartOfRound).GetMethod("OnPlayerConnectedClientRpc", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            PlayerConnected));
        hooks.Add(new Hook(
            typeof(RoundManager).GetMethod("GenerateNewLevelClientRpc")!,
            LevelGenerated));

        // A painting's value picks its picture.
        hooks.Add(new Hook(typeof(GrabbableObject).GetMethod("SetScrapValue")!, ValueSet));

        // Paintings are shown again once the scrap values are synced.
        hooks.Add(new Hook(
            typeof(RoundManager).GetMethod("SyncScrapValuesClientRpc")!,
            ScrapSynced));

        hooks.Add(new Hook(
            typeof(GameNetworkManager).GetMethod("SaveItemsInShip", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            ItemsSaved));
        hooks.Add(new Hook(
            typeof(StartOfRound).GetMethod("LoadShipGrabbableItems", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            ItemsLoaded));
    }

    // Changed files drop their loaded pictures, and the ship and the
    // paintings are shown again.
    private static void Reload(IReadOnlyCollection<string> changed)
    {
        // A file with no extension may be a folder, whose files come and go with it.
        if (!changed.Any(f => IsImage(f) || Path.GetExtension(f) == "")) return;

        // The file lists are built again first, so a removed picture can no longer be picked.
        Find();
        foreach (var file in changed)
            if (textures.Remove(file, out var stale)) Object.Destroy(stale);
        Log.LogInfo($"Found {posters.Length} posters, {tips.Length} tips, {paintings.Length} paintings");

        Ship(lastSeed);
        foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            Paint(item);
    }

    private static bool IsImage(string file)
    {
        return file.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".jpeg", System.StringComparison.OrdinalIgnoreCase);
    }

    // Pictures in every "mortar" folder under plugins, and in the older
    // packs' folders too.
    private static void Find()
    {
        posters = Images("posters", "LethalPosters", "posters");
        tips = Images("tips", "LethalPosters", "tips");
        paintings = Images("paintings", "LethalPaintings", "paintings");
    }

    private static string[] Images(string kind, string oldPack, string oldKind)
    {
        // Distinct keeps a folder found twice from doubling its files; sorting by name alone gives
        // every player the same order, so the same seed picks the same picture. Two files of one
        // name in different folders both stay, and a saved name finds the first.
        return Folders("mortar", kind).Concat(Folders(oldPack, oldKind))
            .SelectMany(Directory.GetFiles).Where(IsImage)
            .Distinct().OrderBy(f => Path.GetFileName(f), System.StringComparer.Ordinal).ToArray();
    }

    private static IEnumerable<string> Folders(string parent, string kind)
    {
        return Directory.GetDirectories(Paths.PluginPath, parent, SearchOption.AllDirectories)
            .Select(dir => Path.Combine(dir, kind))
            .Where(Directory.Exists);
    }

    // A new ship starts with no chosen paintings; its art is shown with
    // the map seed once the game has started it.
    private static void ShipLoaded(System.Action<StartOfRound> orig, StartOfRound self)
    {
        // Cleared before the game starts the new ship, so nothing left from the last ship is used.
        saved.Clear();
        wanted.Clear();
        orig.Invoke(self);
        Listen();
        Ship(self.randomMapSeed);
    }

    // A client asks the host for the paintings it chose.
    private static void Listen()
    {
        var net = NetworkManager.Singleton;
        if (net == null || net.CustomMessagingManager == null) return;
        net.CustomMessagingManager.RegisterNamedMessageHandler(Message, Received);
        // Only a client asks; the host already holds the choices.
        if (!net.IsServer)
            using (var request = new FastBufferWriter(1, Allocator.Temp))
                net.CustomMessagingManager.SendNamedMessage(Message, NetworkManager.ServerClientId, request);
    }

    private static void Received(ulong sender, FastBufferReader reader)
    {
        var net = NetworkManager.Singleton;
        if (net.IsServer)
        {
            // Starts at 256 bytes and may grow to 1 MiB, room for many file names.
            using var writer = new FastBufferWriter(256, Allocator.Temp, 1 << 20);
            // The layout is a count, then a network id and a file name for each painting; the
            // client reads it back in the same order.
            writer.WriteValueSafe(saved.Count);
            foreach (var pair in saved)
            {
                writer.WriteValueSafe(pair.Key);
                writer.WriteValueSafe(pair.Value, false);
            }
            // Fragmented, since the list can be larger than one packet.
            net.CustomMessagingManager.SendNamedMessage(Message, sender, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        else
        {
            // Only the host's reply comes this way, as the host alone is sent the empty request.
            reader.ReadValueSafe(out int count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong spawn);
                reader.ReadValueSafe(out string file);
                saved[spawn] = file;
            }
            // Every painting is shown again, since the choices may arrive after the paintings have
            // spawned.
            foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                Paint(item);
        }
    }

    // Where an item is, written the same way when saving and when loading.
    private static string Where(Vector3 position) => $"{position.x:F2},{position.y:F2},{position.z:F2}";

    private const string Message = MyPluginInfo.Id;
    private const string SaveKey = $"{MyPluginInfo.Id}.paintings";

    // Saves which picture each painting shows, by where it is.
    private static void ItemsSaved(System.Action<GameNetworkManager> orig, GameNetworkManager self)
    {
        orig.Invoke(self);
        // Challenge files keep no paintings.
        if (StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile) return;

        var positions = new Dictionary<string, string>();
        foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            if (shown.TryGetValue(item, out var file)) positions[Where(item.transform.position)] = file;

        ES3.Save(SaveKey, positions, self.currentSaveFileName);
    }

    // The paintings are set back once the game has the ship filled again.
    private static void ItemsLoaded(System.Action<StartOfRound> orig, StartOfRound self)
    {
        orig.Invoke(self);

        string file = GameNetworkManager.Instance.currentSaveFileName;
        // Saves made without this add-on have no key and are left as the game made them.
        if (!ES3.KeyExists(SaveKey, file)) return;
        var positions = ES3.Load<Dictionary<string, string>>(SaveKey, file);

        foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            if (!IsPainting(item)) continue;
            if (positions.TryGetValue(Where(item.transform.position), out var which))
            {
                // Kept under the network id too, so a client that joins later is sent it.
                saved[item.NetworkObjectId] = which;
                Paint(item);
            }
        }
    }

    // The ship's art is shown again when a player connects.
    private static void PlayerConnected(System.Action<StartOfRound, ulong, int, ulong[], int, int, int, int, int, int, int, bool> orig,
        StartOfRound self, ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId,
        int serverMoneyAmount, int levelID, int profitQuota, int timeUntilDeadline, int quotaFulfilled, int randomSeed, bool isChallenge)
    {
        orig.Invoke(self, clientId, connectedPlayers, connectedPlayerIdsOrdered, assignedPlayerObjectId, serverMoneyAmount, levelID,
            profitQuota, timeUntilDeadline, quotaFulfilled, randomSeed, isChallenge);
        Ship(self.randomMapSeed);
    }

    private static void LevelGenerated(System.Action<RoundManager, int, int, int, int, int[]> orig, RoundManager self,
        int randomSeed, int levelID, int moldIterations, int moldStartPosition, int[] syncDestroyedMold)
    {
        orig.Invoke(self, randomSeed, levelID, moldIterations, moldStartPosition, syncDestroyedMold);
        Ship(randomSeed);
    }

    // The two materials of the ship's plane carry the posters and the
    // tips; the game's own pictures are remembered for each new plane,
    // so they can stay in the mix.
    private static void Ship(int seed)
    {
        lastSeed = seed;
        // No plane, as outside a game, means there's nothing to show yet.
        var plane = GameObject.Find("HangarShip/Plane.001");
        if (plane == null) return;
        var materials = plane.GetComponent<MeshRenderer>().materials;
        if (plane != artPlane)
        {
            artPlane = plane;
            // The game's own pictures are read before any are swapped in, so a later swap can't
            // take their place.
            gamePoster = materials[0].mainTexture;
            gameTips = materials[1].mainTexture;
        }

        // Never means the same pictures every game, whatever the save's seed.
        if (change.Value == Change.Never) seed = 0;
        Show(materials[0], posters, seed, mixGame.Value ? gamePoster : null);
        Show(materials[1], tips, seed, mixGame.Value ? gameTips : null);
    }

    // And the picture is shown again at once when the value's put on -
    // whichever order the game arranges the items and decides the scrap.
    private static void ValueSet(System.Action<GrabbableObject, int> orig, GrabbableObject self, int value)
    {
        orig.Invoke(self, value);
        Paint(self);
    }

    // And again once the scrap values are synced.
    private static void ScrapSynced(System.Action<RoundManager, NetworkObjectReference[], int[]> orig, RoundManager self,
        NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        orig.Invoke(self, spawnedScrap, allScrapValue);
        foreach (var item in spawnedScrap)
            if (item.TryGet(out var obj) && obj.TryGetComponent(out GrabbableObject grabbable))
                Paint(grabbable);
    }

    // Only the game's painting item gets pictures.
    private static bool IsPainting(GrabbableObject item)
    {
        // Matched by the item's name.
        return item.itemProperties != null && item.itemProperties.itemName == "Painting";
    }

    // A painting the host chose, or else whichever one the item's value says.
    private static void Paint(GrabbableObject item)
    {
        if (!IsPainting(item) || !item.TryGetComponent(out MeshRenderer renderer)) return;
        string? file = null;
        // A host's choice is looked up by file name; if that file is gone, the value picks a
        // picture.
        if (item.IsSpawned && saved.TryGetValue(item.NetworkObjectId, out var name))
            file = System.Array.Find(paintings, f => Path.GetFileName(f) == name);
        file = file != null
            ? ShowFile(renderer.material, file)
            : Show(renderer.material, paintings, item.scrapValue);
        // Removed first, as the table refuses to add a key it already holds.
        shown.Remove(item);
        if (file != null) shown.Add(item, Path.GetFileName(file));
    }

    // A seed that points past the files shows the game's own picture.
    private static string? Show(Material material, string[] files, int seed, Texture? game = null)
    {
        int total = files.Length + (game != null ? 1 : 0);
        // No files and no game picture leaves the material as it is.
        if (total == 0) return null;
        // Keeps a negative seed in range: with 3 files and no game picture, -5 gives ((-5 % 3) +
        // 3) % 3 = 1.
        int pick = ((seed % total) + total) % total;
        // The one slot past the files means the game's own picture.
        if (pick == files.Length)
        {
            // No file is wanted there now, so a download still running can't cover it.
            wanted.Remove(material);
            material.mainTexture = game;
            return null;
        }
        return ShowFile(material, files[pick]);
    }

    // The material is remembered over the download, so a downloaded
    // picture only goes on if it's still the one wanted there.
    private static string ShowFile(Material material, string file)
    {
        wanted[material] = file;
        if (textures.TryGetValue(file, out var cached))
            material.mainTexture = cached;
        else
            runner!.StartCoroutine(Load(file, material));
        return file;
    }

    // Loads a picture from disk and keeps it for the next time.
    private static IEnumerator Load(string file, Material material)
    {
        using var request = UnityWebRequestTexture.GetTexture(FileUrl(file), true);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            Log.LogError($"{file}: {request.error}");
            yield break;
        }
        // Two loads of the same file can run at once; the first to finish keeps its texture, so
        // the other's isn't cached.
        if (!textures.TryGetValue(file, out var texture))
        {
            texture = Fit(DownloadHandlerTexture.GetContent(request));
            textures[file] = texture;
        }
        // The material may be destroyed during the download, and compares equal to null once it
        // is.
        if (material != null && wanted.TryGetValue(material, out var want) && want == file)
            material.mainTexture = texture;
    }

    // A picture with a side longer than MaxSide is scaled down to fit,
    // keeping its shape, with mipmaps.
    private static Texture2D Fit(Texture2D full)
    {
        int longest = System.Math.Max(full.width, full.height);
        if (longest <= MaxSide) return full;

        // Each side is scaled by the same ratio: a 4000 × 2000 picture becomes 1024 × 512.
        int width = full.width * MaxSide / longest, height = full.height * MaxSide / longest;
        var temp = RenderTexture.GetTemporary(width, height);
        Graphics.Blit(full, temp);
        // The active render texture is given back afterwards, so the game's rendering isn't left
        // drawing to the temporary one.
        var active = RenderTexture.active;
        RenderTexture.active = temp;
        var smaller = new Texture2D(width, height, TextureFormat.RGBA32, true);
        smaller.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // Builds the mipmaps, then frees the CPU copy, so the texture can't be read again.
        smaller.Apply(true, true);
        RenderTexture.active = active;
        RenderTexture.ReleaseTemporary(temp);
        Destroy(full);
        return smaller;
    }

    private static string FileUrl(string file)
    {
        // The percent sign is escaped first, so the percent signs added for '#' aren't escaped
        // twice.
        return "file:///" + file.Replace('\\', '/').Replace("%", "%25").Replace("#", "%23");
    }

    private sealed class Loader : MonoBehaviour { }
}

// Watches the plugin folder, so pictures can be dropped in while a game's up.
internal sealed class Watch : MonoBehaviour
{
    // Changes are handled once they've been still for a moment.
    private static readonly System.TimeSpan quiet = System.TimeSpan.FromSeconds(1);

    private readonly List<FileSystemWatcher> watchers = new();
    private readonly object gate = new();
    private readonly HashSet<string> changed = new();
    private System.DateTime last;
    private System.Action<IReadOnlyCollection<string>> onChange = _ => { };

    // Asked for once, when the files have changed and been still a moment.
    public static void Start(GameObject holder, System.Action<IReadOnlyCollection<string>> onChange, params string[] dirs)
    {
        var watch = holder.AddComponent<Watch>();
        watch.onChange = onChange;
        foreach (var dir in dirs.Where(Directory.Exists))
        {
            try
            {
                // The watchers are kept, so they can be disposed of.
                var watcher = new FileSystemWatcher(dir) { IncludeSubdirectories = true };
                watcher.Created += (_, e) => watch.Note(e.FullPath);
                watcher.Changed += (_, e) => watch.Note(e.FullPath);
                watcher.Deleted += (_, e) => watch.Note(e.FullPath);
                watcher.Renamed += (_, e) => { watch.Note(e.OldFullPath); watch.Note(e.FullPath); };
                watcher.EnableRaisingEvents = true;
                watch.watchers.Add(watcher);
            }
            // Files there when the game starts are still found; only changing them needs a restart.
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Can't watch {dir} for new files, so they need a restart: {ex.Message}");
            }
        }
    }

    // Arrives on another thread.
    private void Note(string path)
    {
        lock (gate)
        {
            changed.Add(path);
            last = System.DateTime.UtcNow;
        }
    }

    private void Update()
    {
        string[] files;
        lock (gate)
        {
            // Nothing happens until no change has come for a full second, so a file still being
            // copied is read only once.
            if (changed.Count == 0 || System.DateTime.UtcNow - last < quiet) return;
            files = changed.ToArray();
            changed.Clear();
        }
        // An error in handling the files is logged, so the watcher keeps running.
        try { onChange(files); }
        catch (System.Exception ex) { Plugin.Log.LogError($"Couldn't pick up changed files: {ex}"); }
    }

    private void OnDestroy()
    {
        // Stops the watchers' events once the holder object is gone.
        foreach (var watcher in watchers) watcher.Dispose();
    }
}
