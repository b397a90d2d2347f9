// Stand-in for the game's own classes that the plugins hook and call, with the members they use and
// the visibility their reflection asks for. The game stand-in (stubs/Game) builds its scenes from
// them and carries their ClientRpc calls between copies.
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The init scene's launch panel: online or LAN.</summary>
public class PreInitSceneScript : MonoBehaviour
{
    /// <summary>The panel waiting for an answer, which the console gives.</summary>
    public static PreInitSceneScript Waiting { get; private set; }

    /// <summary>
    /// Stands in for the game's launch panel, menus, network start, ship saving and RPC targets,
    /// printing to the console where the game draws its interface; the managers set a static
    /// Instance in Awake, through which the other classes and the command loop reach them.
    /// </summary>
    void Start() => SetLaunchPanelsEnabled();

    public void SetLaunchPanelsEnabled()
    {
        Waiting = this;
        Console.WriteLine("Launch panel: online or LAN?");
    }

    public void ChooseLaunchOption(bool online)
    {
        Waiting = null;
        GameNetworkManager.Instance.disableSteam = !online;
        Console.WriteLine("Launch mode: " + (online ? "online" : "LAN"));
        SceneManager.LoadScene("MainMenu");
    }
}

public class InitializeGame : MonoBehaviour
{
    public bool runBootUpScreen;
    public bool playColdOpenCinematic;
    public bool playColdOpenCinematic2;

    void Awake() => runBootUpScreen = playColdOpenCinematic = true;

    void Start()
    {
        if (runBootUpScreen) Console.WriteLine("Boot-up screen");
        if (playColdOpenCinematic || playColdOpenCinematic2) Console.WriteLine("Cold open");
    }
}

/// <summary>The player's settings, read from the general save file; the screen mode is applied at once.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public const string GeneralSave = "LCGeneralSaveData";
    public static IngamePlayerSettings Instance { get; private set; }

    void Awake()
    {
        Instance = this;
        int mode = ES3.KeyExists("ScreenMode", GeneralSave) ? ES3.Load<int>("ScreenMode", GeneralSave) : (int)FullScreenMode.FullScreenWindow;
        SetFullscreenMode(mode);
    }

    // A full screen mode covers the display; windowed keeps the window's size.
    void SetFullscreenMode(int value)
    {
        var display = Screen.mainWindowDisplayInfo;
        var mode = (FullScreenMode)value;
        bool windowed = mode == FullScreenMode.Windowed;
        Screen.SetResolution(windowed ? Screen.width : display.width, windowed ? Screen.height : display.height, mode);
        Console.WriteLine($"Screen mode {mode}");
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager Instance { get; private set; }
    public bool isInitScene;
    public GameObject lanWarningContainer;
    public GameObject menuNotification;
    public bool loading;
    bool hostPanel;

    void Awake() => Instance = this;

    void Start()
    {
        Console.WriteLine("Main menu");
        lanWarningContainer.SetActive(GameNetworkManager.Instance.disableSteam);
    }

    public void SetLoadingScreen(bool isLoading, RoomEnter result = RoomEnter.Error, string overrideMessage = "") => loading = isLoading;

    public void ClickHostButton() => hostPanel = true;

    public void ConfirmHostButton()
    {
        if (hostPanel) GameNetworkManager.Instance.StartHost();
    }

    public void StartAClient() => GameNetworkManager.Instance.StartClient();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public bool disableSteam;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    /// <summary>What the ship's saved items are kept as.</summary>
    public record ShipItem(string Name, int Value, float X, float Y, float Z);

    void Awake() => Instance = this;

    public void StartHost()
    {
        if (!NetworkManager.Singleton.StartHost()) return;
        Console.WriteLine("Hosting");
        SceneManager.LoadScene("SampleSceneRelay");
    }

    public void StartClient()
    {
        Console.WriteLine("Joining " + NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>().ConnectionData.Address);
        NetworkManager.Singleton.StartClient();
    }

    public void SaveItemsInShip()
    {
        var items = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .Select(i => new ShipItem(i.itemProperties.itemName, i.scrapValue, i.transform.position.x, i.transform.position.y, i.transform.position.z)).ToArray();
        ES3.Save("shipItems", items, currentSaveFileName);
        Console.WriteLine($"Saved {items.Length} items in {currentSaveFileName}");
    }
}

public class PlayerControllerB : MonoBehaviour { }

public class Item
{
    public string itemName;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    /// <summary>Creates an item with its renderer and network object, spawned under the given id (0: the next).</summary>
    public static GrabbableObject Spawn(ulong id, string itemName, Vector3 position)
    {
        var holder = new GameObject(itemName);
        holder.transform.position = position;
        holder.AddComponent<MeshRenderer>().materials = new[] { new Material { mainTexture = new Texture2D(256, 256) { name = itemName.ToLowerInvariant() } } };
        holder.AddComponent<NetworkObject>().Spawn(id);
        var item = holder.AddComponent<GrabbableObject>();
        item.itemProperties = new Item { itemName = itemName };
        return item;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public int randomMapSeed;
    public bool isChallengeFile;

    void Awake() => Instance = this;

    // The host picks the seed and fills the ship from the save.
    void Start()
    {
        if (!NetworkManager.Singleton.IsServer) return;
        randomMapSeed = new System.Random().Next(1, 100000000);
        LoadShipGrabbableItems();
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId,
        int serverMoneyAmount, int levelID, int profitQuota, int timeUntilDeadline, int quotaFulfilled, int randomSeed, bool isChallenge)
    {
        randomMapSeed = randomSeed;
        Console.WriteLine($"Player {clientId} connected; {connectedPlayers + 1} in the game, seed {randomSeed}");
    }

    public void LoadShipGrabbableItems()
    {
        var file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists("shipItems", file)) return;
        foreach (var saved in ES3.Load<GameNetworkManager.ShipItem[]>("shipItems", file))
            GrabbableObject.Spawn(0, saved.Name, new Vector3(saved.X, saved.Y, saved.Z)).SetScrapValue(saved.Value);
        Console.WriteLine("Loaded the ship's items from " + file);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    void Awake() => Instance = this;

    public void GenerateNewLevelClientRpc(int randomSeed, int levelID, int moldIterations = 0, int moldStartPosition = 0, int[] syncDestroyedMold = null)
    {
        StartOfRound.Instance.randomMapSeed = randomSeed;
        Console.WriteLine($"Level {levelID} generated with seed {randomSeed}");
    }

    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var found) && found.TryGetComponent(out GrabbableObject item)) item.SetScrapValue(allScrapValue[i]);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public readonly List<string> chat = new();

    void Awake() => Instance = this;

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        chat.Add(chatMessage);
        Console.WriteLine("[Chat] " + chatMessage);
    }
}
