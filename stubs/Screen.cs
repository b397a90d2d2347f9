// Stand-in for Unity's screen, display, GUI, colours, math structs and splash screen. The display
// is a device stand-in: one 1920x1080 screen with a 1920x1040 work area.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }
    public struct Vector3 { public float x, y, z; public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct RectInt { public int x, y, width, height; public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; } }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class ColorUtility
    {
        // Reads #RGB, #RGBA, #RRGGBB and #RRGGBBAA.
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Unity also accepts colour names such as "red" without a leading #, but here anything
            // not starting with # fails.
            if (html == null || !html.StartsWith("#")) return false;
            var hex = html[1..];
            if (hex.Length is 3 or 4) hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public struct DisplayInfo
    {
        public int width, height;
        public RectInt workArea;
        public string name;
    }

    /// <summary>The game's one window on the one display.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>Where the window's top left corner is on the display.</summary>
        public static Vector2Int position { get; private set; }

        public static DisplayInfo mainWindowDisplayInfo => new() { width = 1920, height = 1080, workArea = new RectInt(0, 0, 1920, 1040), name = "Display 1" };

        /// <summary>
        /// Applies at once, so width and height read back the new size in the same frame. Unity
        /// switches the resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = mode;
            // A full screen window covers the display from its corner.
            if (mode != FullScreenMode.Windowed) position = default;
        }

        /// <summary>
        /// The display argument is ignored and the returned operation is already done. In Unity the
        /// move completes asynchronously.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int where)
        {
            position = where;
            return new AsyncOperation { isDone = true };
        }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontStyle = other.fontStyle; fontSize = other.fontSize; alignment = other.alignment; normal.textColor = other.normal.textColor; }
    }

    public class GUISkin { public GUIStyle label = new() { normal = { textColor = Color.white } }; }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();

        /// <summary>What has been drawn this frame, cleared before each frame's OnGUI.</summary>
        public static readonly List<string> drawn = new();

        public static void Label(Rect where, string text, GUIStyle style)
            => drawn.Add(FormattableString.Invariant($"\"{text}\" at {where.x},{where.y} {where.width}x{where.height}, size {style.fontSize} {style.fontStyle}, {style.alignment}, {style.normal.textColor}"));
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The splash screens, shown for about two seconds of frames unless stopped.</summary>
    public static class SplashScreen
    {
        public enum StopBehavior { StopImmediate, FadeOut }
        static volatile bool stopped;
        static float ends;

        public static bool isFinished => stopped || Time.realtimeSinceStartup >= ends;

        public static void Begin()
        {
            stopped = false;
            ends = Time.realtimeSinceStartup + 2f;
        }

        /// <summary>
        /// The behavior is ignored, so FadeOut also ends the splash at once, where Unity fades it
        /// out first.
        /// </summary>
        public static void Stop(StopBehavior behavior) => stopped = true;
    }
}
