using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

// The engine stand-in is one static scene: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the game the engine's way (one object with GameManager, frames run by the stand-in)
/// and drives it as the Player does: clicks, keys and map tiles. Each call is a fresh scene with
/// its own data folder.
/// </summary>
public static class Play
{
    public static GameManager GM => GameManager.I;
    public static World W => GameManager.I.world;

    /// <summary>A new scene with GameManager on a map made from the seed; the main menu is open.</summary>
    public static GameManager Start(int seed = 1234)
    {
        StandIn.Reset();
        string data = Path.Combine(Path.GetTempPath(), "woo-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("WOO_DATA_PATH", data);
        new GameObject("GameManager").AddComponent<GameManager>();
        Frames(2);
        GM.NewGame(seed);
        Frames(2);
        return GM;
    }

    /// <summary>A started single-player game as the first country (menu → country → start).</summary>
    public static Country Game(int seed = 1234, bool tutorial = false, string year = null)
    {
        Start(seed);
        Click("Играть");
        Click(W.countries[0].name);
        if (GM.tutorialOn != tutorial) Click("Обучение");
        if (year != null) Click(year);
        Click("Начать игру за страну");
        GM.SetSpeed(0);
        Frames(1);
        return W.player;
    }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandIn.RunFrame(1f / 60f);
        Assert.Empty(StandIn.Exceptions);
    }

    /// <summary>Clicks a control by its text and lets two frames run (the click, then the new screen).</summary>
    public static void Click(string text)
    {
        Assert.True(StandIn.Click(text), "no control «" + text + "» on the screen:\n" + StandIn.ScreenText());
        Frames(2);
    }

    public static void Key(params string[] names) { StandIn.Key(names); Frames(2); }

    /// <summary>Points the mouse at a map tile, as the Player's «tile X Y».</summary>
    public static void Tile(int x, int y)
    {
        Vector3 s = Camera.main.WorldToScreenPoint(W.map.Center(x, y));
        StandIn.MouseTo(new Vector2(s.x, s.y));
        Frames(1);
    }

    public static void LeftClickTile(int x, int y) { Tile(x, y); StandIn.MouseClick(0); Frames(2); }
    public static void RightClickTile(int x, int y) { Tile(x, y); StandIn.MouseClick(1); Frames(3); }

    /// <summary>
    /// Runs whole months through the game's own clock (speed 4 until the month count grows); an
    /// event that pauses the game waits in its queue while the clock goes on.
    /// </summary>
    public static void Months(int n)
    {
        int target = W.month + n;
        for (int i = 0; i < 100000 && W.month < target; i++)
        {
            if (GM.speed != 4) GM.SetSpeed(4);
            StandIn.RunFrame(0.05f);
        }
        GM.SetSpeed(0);
        Frames(1);
        Assert.True(W.month >= target);
    }

    public static string Screen => StandIn.ScreenText();
    public static bool Shows(string text) => StandIn.Controls.Any(c => (c.Text ?? "").Contains(text) || (c.Value ?? "").Contains(text));
    public static bool Noted(string text) => GM.notes.Any(n => n.text.Contains(text));
}
