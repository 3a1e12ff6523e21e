// The start: plays the Unity player's part for the game's scripts, and nothing more (README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class Player
{
    public static int Main()
    {
        // Ctrl+C closes the window: the player quits after this frame, with code 0.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; Application.Quit(0); };
        var typed = new ConcurrentQueue<string>();
        new Thread(() => { for (string line; (line = Console.In.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true }.Start();
        Start();
        var pace = Stopwatch.StartNew();
        while (Application.exitCode == null)
        {
            Frame(typed.TryDequeue(out var line) ? line : null);
            if (Application.targetFrameRate > 0)
            {
                int wait = (int)(1000.0 / Application.targetFrameRate - pace.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            pace.Restart();
        }
        return Quit();
    }

    /// <summary>Calls each [RuntimeInitializeOnLoadMethod] of the game's assembly.</summary>
    public static void Start()
    {
        const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var method in Assembly.Load("StrideLab").GetTypes().SelectMany(t => t.GetMethods(statics)))
            if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) method.Invoke(null, null);
    }

    /// <summary>
    /// One frame: the typed line (a KeyCode name, or "click X Y" in screen pixels), then Update and
    /// OnGUI on every MonoBehaviour of every active GameObject.
    /// </summary>
    public static void Frame(string line)
    {
        Time.Frame();
        var words = line?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        Input.typed = words.Length == 1 && Enum.GetNames<KeyCode>().Contains(words[0]) ? Enum.Parse<KeyCode>(words[0]) : null;
        Event.current.clicked = false;
        if (words.Length == 3 && words[0] == "click"
            && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            Event.current.mousePosition = new Vector2(x, y);
            Event.current.clicked = true;
        }
        foreach (var behaviour in MonoBehaviour.Active()) MonoBehaviour.Send(behaviour, "Update");
        foreach (var behaviour in MonoBehaviour.Active()) MonoBehaviour.Send(behaviour, "OnGUI");
        GUI.Present();
    }

    /// <summary>OnApplicationQuit, then OnDestroy on every MonoBehaviour; returns Quit's exit code.</summary>
    public static int Quit()
    {
        var behaviours = GameObject.all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
        foreach (var behaviour in behaviours) MonoBehaviour.Send(behaviour, "OnApplicationQuit");
        foreach (var behaviour in behaviours) MonoBehaviour.Send(behaviour, "OnDestroy");
        foreach (var gameObject in GameObject.all.Where(g => g.transform.parent == null).ToArray()) UnityEngine.Object.DestroyImmediate(gameObject);
        int code = Application.exitCode ?? 0;
        Application.exitCode = null;
        return code;
    }
}
