// Stands in for the Unity engine's player: it does the engine's part of starting the game and no
// more. It creates the scene's one object with GameManager (every other object is created by the
// game itself), runs the stand-in's frames at 60 a second of real time until Application.Quit or
// the end of its input, and carries out typed commands between frames; when it stops, it saves
// the preferences, as the engine's player does at exit. Nothing is drawn: the IMGUI interface is
// printed as a numbered text list by `screen`.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using WorldOfObmerex;

public static class Player
{
    const float Dt = 1f / 60f;

    public static void Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string s;
            while ((s = Console.In.ReadLine()) != null) lines.Add(s);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        new GameObject("GameManager").AddComponent<GameManager>();

        var clock = Stopwatch.StartNew();
        double next = 0, waitUntil = 0;
        while (!StandIn.QuitRequested)
        {
            StandIn.RunFrame(Dt);
            next += Dt;
            double ahead = next - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            if (clock.Elapsed.TotalSeconds < waitUntil) continue;
            if (lines.IsCompleted) break;
            if (!lines.TryTake(out string line)) continue;
            double wait = Run(line.Trim());
            if (wait < 0) break;
            waitUntil = clock.Elapsed.TotalSeconds + wait;
        }
        PlayerPrefs.Save();
    }

    /// <summary>Carries out one command; returns seconds to wait after it, or -1 to quit.</summary>
    static double Run(string line)
    {
        if (line.Length == 0 || line.StartsWith("//")) return 0;
        string[] p = line.Split(' ', 2);
        string arg = p.Length > 1 ? p[1].Trim() : "";
        switch (p[0])
        {
            case "screen":
                Console.WriteLine(StandIn.ScreenText());
                Console.WriteLine("----");
                return 0;
            case "click":
                if (!(arg.StartsWith("#") ? StandIn.Click(Num(arg)) : StandIn.Click(arg)))
                    Console.WriteLine("нет такого элемента: " + arg);
                return 0;
            case "type":
            {
                string[] q = arg.Split(' ', 2);
                StandIn.Type(Num(q[0]), q.Length > 1 ? q[1] : "");
                return 0;
            }
            case "slide":
            {
                string[] q = arg.Split(' ', 2);
                StandIn.Slide(Num(q[0]), float.Parse(q[1], CultureInfo.InvariantCulture));
                return 0;
            }
            case "key":
                StandIn.Key(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return 0;
            case "tile":
            {
                string[] q = arg.Split(' ');
                var map = GameManager.I.world.map;
                int x = int.Parse(q[0]), y = int.Parse(q[1]);
                // The map's mesh, which the mouse's ray hits, lies at the tile's height (the sea bed under water).
                Vector3 s = Camera.main.WorldToScreenPoint(new Vector3((x + 0.5f) * MapData.TileSize, map.TileY(x, y), (y + 0.5f) * MapData.TileSize));
                StandIn.MouseTo(new Vector2(s.x, s.y));
                return 0;
            }
            case "lclick": StandIn.MouseClick(0); return 0;
            case "rclick": StandIn.MouseClick(1); return 0;
            case "down": StandIn.MouseDown(Button(arg)); return 0;
            case "up": StandIn.MouseUp(Button(arg)); return 0;
            case "scroll": StandIn.Scroll(float.Parse(arg, CultureInfo.InvariantCulture)); return 0;
            case "wait": return double.Parse(arg, CultureInfo.InvariantCulture);
            case "quit": return -1;
        }
        Console.WriteLine("неизвестная команда: " + line);
        return 0;
    }

    static int Num(string s) { return int.Parse(s.TrimStart('#')); }

    static int Button(string name) { return name == "right" ? 1 : name == "middle" ? 2 : 0; }
}
