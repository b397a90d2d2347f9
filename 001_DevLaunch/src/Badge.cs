/*
 * Shows which copy of the game this is, Host or a numbered Client, in the window title and as text
 * drawn in a corner over the game. Bind must run before Show, since Awake and every frame read the
 * static config entries. Show makes a hidden object that survives scene loads and carries this
 * component and the window tiling. Update recomputes the network role each frame but only relabels
 * when it changes, while OnGUI redraws the stored text with the configured corner, colour and
 * size.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace DevLaunch;

enum Corner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

sealed class Badge : MonoBehaviour
{
    static ConfigEntry<bool> inTitle;
    static ConfigEntry<bool> inHud;
    static ConfigEntry<Corner> corner;
    static ConfigEntry<string> color;
    static ConfigEntry<float> size;

    string shown = "";
    /// <summary>
    /// Update never computes long.MinValue, so the first frame always sets the label, and Awake
    /// resets to it so a title setting change is applied on the next frame.
    /// </summary>
    long state = long.MinValue;
    GUIStyle style;

    public static void Bind(ConfigFile config)
    {
        inTitle = config.Bind("Label", "Show in title", true, "Put which copy this is (Host, Client 2, ...) in the window title.");
        inHud = config.Bind("Label", "Show in game HUD", true, "Draw which copy this is over the game.");
        corner = config.Bind("Label", "Corner in HUD", Corner.TopLeft, "Which corner of the window to draw the name in.");
        color = config.Bind("Label", "Text color", "#FFFFFF", "The colour of the name drawn over the game, as a hex colour like #FFFFFF.");
        size = config.Bind("Label", "Text size", 1.0f,
            new ConfigDescription("The size of the name drawn over the game, relative to the window. At 1 it's a thirtieth of the window's height.", new AcceptableValueRange<float>(0.5f, 4f)));
    }

    public static void Show()
    {
        GameObject holder = new GameObject("DevLaunch") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(holder);
        holder.AddComponent<Badge>();
        Tile.Add(holder);
    }

    void Awake()
    {
        inTitle.SettingChanged += (_, _) => state = long.MinValue;
    }

    void Update()
    {
        var manager = Unity.Netcode.NetworkManager.Singleton;
        // Host is -1, a connected client its own id, and anything else -2.
        long id = manager != null && manager.IsHost ? -1
            : manager != null && manager.IsConnectedClient ? (long)manager.LocalClientId
            : -2;
        if (id == state) return;
        state = id;

        // Client ids count from zero, so id 0 shows "Client 1". Before connecting, the --host flag
        // decides.
        shown = id == -1 ? "Host"
            : id >= 0 ? $"Client {id + 1}"
            : Plugin.Launch.Host ? "Host" : "Client";
        Plugin.Log.LogInfo("This copy: " + shown);
        WindowTitle.Set(inTitle.Value ? "Lethal Company - " + shown : "Lethal Company");
    }

    static Color TextColor()
    {
        string html = color.Value.Trim();
        // A missing "#" is added, so "FF0000" parses like "#FF0000". Unparseable text falls back
        // to white.
        return ColorUtility.TryParseHtmlString(html.StartsWith("#") ? html : "#" + html, out Color found)
            ? found
            : Color.white;
    }

    void OnGUI()
    {
        if (!inHud.Value) return;
        // At size 1 a 1080px high window gives 36px, never below 12.
        int em = Mathf.Max(12, (int)(Screen.height / 30f * size.Value));
        style ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
        style.fontSize = em;
        style.normal.textColor = TextColor();
        bool left = corner.Value == Corner.TopLeft || corner.Value == Corner.BottomLeft;
        bool top = corner.Value == Corner.TopLeft || corner.Value == Corner.TopRight;
        style.alignment = top ? (left ? TextAnchor.UpperLeft : TextAnchor.UpperRight)
            : (left ? TextAnchor.LowerLeft : TextAnchor.LowerRight);
        float w = em * 12f, h = em * 2f;
        // The box is 12 em wide and inset one em from the side, so with em 36 on a 1920px window
        // the right corners start at x 1452.
        float x = left ? em : Screen.width - em - w;
        float y = top ? em / 2f : Screen.height - em / 2f - h;
        GUI.Label(new Rect(x, y, w, h), shown, style);
    }
}
