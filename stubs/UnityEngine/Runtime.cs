// Part of the UnityEngine stand-in (not Unity): application, time, log, JSON, and a screen that is
// the text OnGUI puts on it, with the input that the player types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool runInBackground;
        public static int targetFrameRate = -1;
        /// <summary>Set by Quit: the player ends after the current frame with this code.</summary>
        internal static int? exitCode;

        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".config", "unity3d", "StrideLab")).FullName;

        public static void Quit(int exitCode) => Application.exitCode = exitCode;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>Real time, read once at the start of each frame.</summary>
        internal static void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Screen
    {
        public static int width => 1600;
        public static int height => 900;
    }

    /// <summary>Public fields only, never properties; NaN and infinities allowed.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions
        {
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions(plain) { WriteIndented = true };

        static void FieldsOnly(JsonTypeInfo info)
        {
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is not FieldInfo) info.Properties.RemoveAt(i);
        }

        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : plain);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, plain);
    }

    public enum KeyCode { Space, C, S, Escape }

    public static class Input
    {
        /// <summary>The key typed in this frame, set by the player.</summary>
        internal static KeyCode? typed;
        public static bool GetKeyDown(KeyCode key) => typed == key;
    }

    public sealed class Event
    {
        public static Event current { get; } = new Event();
        /// <summary>Screen pixels from the top left.</summary>
        public Vector2 mousePosition;
        /// <summary>Whether the mouse was clicked in this frame, set by the player.</summary>
        internal bool clicked;
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public sealed class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>The screen is the text that GUI.Label puts on it, one line a label with its rect.</summary>
    public static class GUI
    {
        public static Color color = new Color(1f, 1f, 1f);
        public static Matrix4x4 matrix = new Matrix4x4 { m = System.Numerics.Matrix4x4.Identity };
        public static GUISkin skin { get; } = new GUISkin();
        internal static List<string> drawing = new List<string>(), drawn = new List<string>();

        static Rect OnScreen(Rect rect)
        {
            var a = matrix.MultiplyPoint(new Vector3(rect.x, rect.y, 0));
            var b = matrix.MultiplyPoint(new Vector3(rect.x + rect.width, rect.y + rect.height, 0));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        public static void Label(Rect position, string text, GUIStyle style) => drawing.Add(OnScreen(position) + " " + text);
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>True when this frame's click lies inside the rect.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) =>
            Event.current.clicked && OnScreen(position).Contains(Event.current.mousePosition);

        /// <summary>Ends a drawn frame: its labels become the screen.</summary>
        internal static void Present()
        {
            (drawn, drawing) = (drawing, drawn);
            drawing.Clear();
            matrix = new Matrix4x4 { m = System.Numerics.Matrix4x4.Identity };
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one)
                * Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0), Quaternion.identity, Vector3.one) * GUI.matrix;
    }

    public static class ScreenCapture
    {
        /// <summary>With no renderer, the screen written is the last drawn frame's labels.</summary>
        public static void CaptureScreenshot(string filename)
        {
            try { File.WriteAllLines(filename, GUI.drawn); }
            catch (Exception error) { Debug.LogError(error); }
        }
    }
}
