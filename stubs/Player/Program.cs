// Stand-in for the Unity player: loads the game assembly, calls its start the way Unity does
// ([RuntimeInitializeOnLoadMethod]), runs frames at Application.targetFrameRate and takes typed
// lines for what a person's mouse does (see the README for the commands).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Kirurobo;
using UnityEngine;

static class Program
{
    static UniWindowController.MouseButton _buttons;

    static int Main()
    {
        EngineHost.Boot();
        EngineHost.ModelImporter = GLTFast.GltfImport.ImportPrefab;
        var game = Assembly.Load("Assembly-CSharp");
        // The socket can't be mapped like the web requests, so the site's origin itself is pointed here.
        var origin = Environment.GetEnvironmentVariable("PIP_ORIGIN");
        if (!string.IsNullOrEmpty(origin))
        {
            game.GetType("DordaRia.Net.SellalorApi")?.GetField("Origin")?.SetValue(null, origin.TrimEnd('/'));
        }
        EngineHost.RunStartup(game);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var simulated = Environment.GetEnvironmentVariable("PIP_SIMCLOCK") == "1";
        while (!EngineHost.QuitRequested)
        {
            // On the simulated clock time stands still between typed lines; on the real one frames run on.
            if (lines.TryTake(out var line, simulated ? Timeout.Infinite : 0))
            {
                Do(line.Trim());
            }
            else if (lines.IsCompleted)
            {
                break;
            }
            else
            {
                Frame();
            }
        }
        EngineHost.Shutdown();
        // The process always exits with 0, whereas a Unity player quit through Application.Quit
        // with an exit code ends with that code.
        return 0;
    }

    // One frame, paced to the target frame rate when the clock is real.
    static void Frame()
    {
        var started = Stopwatch.GetTimestamp();
        EngineHost.Frame();
        // When PIP_SIMCLOCK is 1, a frame returns at once with no sleep, unlike a Unity player,
        // which holds its frames to the target rate.
        if (Environment.GetEnvironmentVariable("PIP_SIMCLOCK") == "1") return;
        // Any targetFrameRate of zero or below gives 60 frames a second here, while in Unity the
        // default of -1 means the platform's own default rate.
        var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        var left = 1000.0 / fps - Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (left > 0) Thread.Sleep((int)left);
    }

    static void Do(string line)
    {
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("== " + line);
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "move":
                var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                UniWindowController.SetCursorPosition(new Vector2(Num(xy[0]), Num(xy[1])));
                Frame();
                break;
            case "down":
            case "up":
                Button(rest, parts[0] == "down");
                Frame();
                break;
            case "click":
                Button(rest, true);
                Frame();
                Button(rest, false);
                Frame();
                break;
            case "button":
                EngineHost.QueueClick(rest);
                for (var i = 0; i < 120 && EngineHost.ClickPending; i++) Frame();
                if (EngineHost.ClickPending) Console.WriteLine("no button: " + rest);
                break;
            case "wait":
                var until = Time.realtimeSinceStartup + Num(rest);
                while (Time.realtimeSinceStartup < until && !EngineHost.QuitRequested) Frame();
                break;
            case "print":
                Console.Write(Screen());
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("unknown: " + line);
                break;
        }
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Button(string which, bool down)
    {
        var b = which == "right" ? UniWindowController.MouseButton.Right : UniWindowController.MouseButton.Left;
        _buttons = down ? _buttons | b : _buttons & ~b;
        UniWindowController.SetMouseButtons(_buttons);
    }

    // What a person sees: the window, each model with its clip, gear and look, and what IMGUI drew.
    static string Screen()
    {
        var s = new StringBuilder();
        var uwc = UnityEngine.Object.FindAnyObjectByType<UniWindowController>();
        if (uwc != null)
            s.AppendLine($"window at {V(uwc.windowPosition)} size {V(uwc.windowSize)} clickThrough {uwc.isClickThrough} fps {Application.targetFrameRate}");
        foreach (var anim in UnityEngine.Object.FindObjectsByType<Animation>(FindObjectsSortMode.None))
        {
            var go = anim.gameObject;
            var clips = string.Join(",", anim.Cast<AnimationState>().Where(a => anim.IsPlaying(a.name)).Select(a => a.name));
            s.AppendLine($"model {go.name} shown {go.activeInHierarchy} clip {clips} at {V(go.transform.position)} scale {go.transform.lossyScale.x.ToString("0.###", CultureInfo.InvariantCulture)}");
            var parts = go.GetComponentsInChildren<MeshRenderer>(true);
            if (uwc != null && Camera.main != null && parts.Length > 0) s.AppendLine("  on screen " + OnScreen(parts, uwc));
            s.AppendLine("  parts " + string.Join(", ", parts.Where(r => r.gameObject.activeInHierarchy).Select(r => r.gameObject.name)));
            var turned = go.GetComponentsInChildren<Transform>(true).Where(t => t != go.transform && t.localRotation != Quaternion.identity);
            s.AppendLine("  turned " + string.Join(", ", turned.Select(t => t.name)));
            var looks = parts.SelectMany(r => r.sharedMaterials).Where(m => m != null)
                .Select(m => m.name + " #" + ColorUtility.ToHtmlStringRGB(m.GetColor("baseColorFactor"))).Distinct();
            s.AppendLine("  look " + string.Join(", ", looks));
        }
        foreach (var g in EngineHost.GuiLog)
        {
            if (g.Kind == "texture")
            {
                s.AppendLine("  texture " + g.Texture);
            }
            else if (!string.IsNullOrEmpty(g.Text))
            {
                s.AppendLine($"  {g.Kind} {g.Text.Replace("\n", " / ")}{(g.Enabled ? "" : " (disabled)")}");
            }
        }
        return s.ToString();
    }

    // Where the model's parts are on the desktop: their bounds through the camera, then the window.
    static string OnScreen(MeshRenderer[] parts, UniWindowController uwc)
    {
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (var r in parts.Where(r => r.gameObject.activeInHierarchy))
            for (var i = 0; i < 8; i++)
            {
                var b = r.bounds;
                var p = Camera.main.WorldToScreenPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2f - 1)));
                var d = uwc.windowPosition + new Vector2(p.x * uwc.windowSize.x / UnityEngine.Screen.width, p.y * uwc.windowSize.y / UnityEngine.Screen.height);
                x0 = Math.Min(x0, d.x); y0 = Math.Min(y0, d.y); x1 = Math.Max(x1, d.x); y1 = Math.Max(y1, d.y);
            }
        return V(new Vector2(x0, y0)) + "-" + V(new Vector2(x1, y1));
    }

    static string V(Vector2 v) => $"({v.x.ToString("0", CultureInfo.InvariantCulture)}, {v.y.ToString("0", CultureInfo.InvariantCulture)})";
    static string V(Vector3 v) => V(new Vector2(v.x, v.y));
}
