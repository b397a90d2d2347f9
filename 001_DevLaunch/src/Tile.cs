using System;
using System.Collections;
using UnityEngine;

namespace DevLaunch;

// Places each copy's window in its own box of a grid over the screen's work area.
sealed class Tile : MonoBehaviour
{
    /// <summary>
    /// The last Tile created, which Apply places again.
    /// </summary>
    static Tile instance;

    // The 40px is the title bar the size is reduced by.
    const int TitleBar = 40;

    public static void Add(GameObject holder) => holder.AddComponent<Tile>();

    // Places the window again, for instance after the game changed its screen mode.
    public static void Apply()
    {
        if (instance != null && Plugin.Launch.Tile is { } tile)
        {
            // A newer placement replaces one still waiting for its next frame.
            instance.StopAllCoroutines();
            instance.StartCoroutine(Place(tile.index, tile.total));
        }
    }

    void Awake()
    {
        instance = this;
        Apply();
    }

    // The window is resized first and moved a frame later.
    static IEnumerator Place(int index, int count)
    {
        var display = Screen.mainWindowDisplayInfo;

        // The part of the screen the desktop leaves free, or the whole screen when it isn't known.
        var screen = display.workArea.width > 0
            ? display.workArea
            : new RectInt(0, 0, display.width, display.height);

        // A near square grid.
        int columns = (int)Math.Ceiling(Math.Sqrt(count));
        int rows = (int)Math.Ceiling((double)count / columns);

        int width = screen.width / columns;
        int height = screen.height / rows;
        // The height is reduced by the title bar so the framed window fits its box.
        Screen.SetResolution(width, height - TitleBar, FullScreenMode.Windowed);
        // Moving in the same frame as the resize could be undone by the resize, so the move waits
        // a frame.
        yield return null;

        var where = new Vector2Int(
            screen.x + (index % columns) * width,
            screen.y + (index / columns) * height);
        Screen.MoveMainWindowTo(ref display, where);

        Plugin.Log.LogInfo($"Window {index + 1} of {count}: {width}x{height - TitleBar} at {where.x},{where.y} on {display.name}");
    }
}
