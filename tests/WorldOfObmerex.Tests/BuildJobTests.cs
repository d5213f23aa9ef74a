/*
 * Checks the building, upgrade, pause, demolition, road, flattening and land-claim jobs through
 * the on-screen controls and through direct commands. Each test checks stock, building state and
 * the texts shown. Each test starts a fresh game with Play.Game and, where tiles are picked by
 * screen position, first calls JobsEcon.Settle, because OnMap and Spot read the camera and a
 * moving camera would make a tile click land elsewhere. JobsEcon picks an own tile near the
 * capital in the clear part of the screen, so Play.LeftClickTile hits it. Refusals are checked
 * both in the UI (toast or card text) and by comparing Play.GM.Exec's returned message.
 */
using System;
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>Finding tiles and controls for the building and economy jobs.</summary>
static class JobsEcon
{
    /// <summary>Lets the camera's easing after the start come to rest, so map clicks hit the tile aimed at.</summary>
    public static void Settle()
    {
        // The loop waits at most 600 frames. It stops once one frame moves the camera by less than
        // 1e-4 units (squared length under 1e-8). If the camera never rests, it returns quietly
        // and the later asserts catch the failure.
        Vector3 last = Camera.main.transform.position;
        for (int k = 0; k < 600; k++)
        {
            Play.Frames(1);
            Vector3 p = Camera.main.transform.position;
            if ((p - last).sqrMagnitude < 1e-8f) return;
            last = p;
        }
    }

    /// <summary>True when the tile is on screen clear of the left panel, the top bar and the cards below.</summary>
    public static bool OnMap(int x, int y)
    {
        // WorldToScreenPoint measures y up from the bottom edge, so gy turns it into a distance
        // from the top. A z above 0 means the point is in front of the camera. Example: with a
        // screen 768 high, s = (700, 500, 10) gives gy = 268, which lies inside both windows.
        Vector3 s = Camera.main.WorldToScreenPoint(Play.W.map.Center(x, y));
        float gy = Screen.height - s.y;
        return s.z > 0 && s.x > 500 && s.x < 1060 && gy > 100 && gy < 400;
    }

    /// <summary>The own tile nearest the capital, clear on screen, that fits the test.</summary>
    public static Vector2Int Spot(Country c, Func<int, int, bool> fits)
    {
        var m = Play.W.map;
        Vector2Int best = new Vector2Int(-1, -1);
        int bd = int.MaxValue;
        // Only a 25 by 25 square around the capital (plus or minus 12) is searched. Distance is
        // counted in steps along x plus steps along y. Strict < keeps the first tile found on a
        // tie, and rows are scanned from low y: with the capital at (40,30), (40,29) wins over
        // (41,30), though both are 1 away.
        for (int y = c.capital.y - 12; y <= c.capital.y + 12; y++)
            for (int x = c.capital.x - 12; x <= c.capital.x + 12; x++)
            {
                // m.In is tested first, so OnMap and fits never see coordinates off the map.
                if (!m.In(x, y) || !OnMap(x, y) || !fits(x, y)) continue;
                int d = Math.Abs(x - c.capital.x) + Math.Abs(y - c.capital.y);
                if (d < bd) { bd = d; best = new Vector2Int(x, y); }
            }
        // best stays at (-1,-1) when nothing fits, and the assert then fails the test instead of
        // returning a bad tile.
        Assert.True(best.x >= 0, "no tile fits");
        return best;
    }

    /// <summary>A tile where the building may stand.</summary>
    public static Vector2Int Site(Country c, string id)
    {
        BuildingDef d = BuildingDB.Get(id);
        // CanPlace returns null when placing is allowed; any other value is the refusal.
        return Spot(c, (x, y) => Play.W.CanPlace(d, x, y, c) == null);
    }

    /// <summary>A finished building put on the map as the world's own setup does.</summary>
    public static Building Built(Country c, string id)
    {
        Vector2Int t = Site(c, id);
        // Passing true gives a finished building without spending stock.
        // J8_RefusesWithTheReasonOnTheCard passes false to get one still under construction.
        return Play.W.PlaceBuilding(BuildingDB.Get(id), t.x, t.y, c, true);
    }

    /// <summary>Clicks the invisible button drawn right after the label that holds the text (tech tree nodes).</summary>
    public static void ClickNode(string text)
    {
        // The first label whose text starts with the given text is chosen; a label with null text
        // counts as empty. The click goes to the control numbered one after it, and the two frames
        // let the screen react.
        var l = StandIn.Controls.First(k => k.Kind == "label" && (k.Text ?? "").StartsWith(text));
        Assert.True(StandIn.Click(l.Number + 1));
        Play.Frames(2);
    }

    /// <summary>
    /// The map's per-tile arrays are indexed by Idx; the result is null when the tile holds no
    /// building.
    /// </summary>
    public static Building At(int x, int y) => Play.W.map.building[Play.W.map.Idx(x, y)];
}

public class BuildJobTests
{
    [Fact]
    public void J7_BuildsAHouseFromTheBuildPanel()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Key("b");
        Vector2Int t = JobsEcon.Site(c, "house");
        // Stock is read before placing, so the asserts below measure exactly what placing took.
        float money = c.stock[Res.Money], planks = c.stock[Res.Planks];
        Play.Click("Жилой дом");
        // The placement texts are checked while the build tool points at the tile, before any
        // click places anything.
        Play.Tile(t.x, t.y);
        Assert.True(Play.Shows("Строительство: Жилой дом — кликните по карте"));
        Assert.True(Play.Shows("Можно"));
        Play.LeftClickTile(t.x, t.y);
        Building b = JobsEcon.At(t.x, t.y);
        Assert.Equal("house", b.def.id);
        // A house placed from the panel starts unbuilt. Its 120 money and 8 planks are taken at
        // once, not when it is finished.
        Assert.False(b.built);
        Assert.Equal(money - 120, c.stock[Res.Money]);
        Assert.Equal(planks - 8, c.stock[Res.Planks]);
        // Escape leaves the build tool, so the next click on the tile selects the site and shows
        // its card.
        Play.Key("escape");
        Play.LeftClickTile(t.x, t.y);
        Assert.True(Play.Shows("Строится: 0 / 2 мес."));
        Play.Months(2);
        Assert.True(b.built);
        Assert.True(Play.Shows("Работает"));
    }

    [Fact]
    public void J7_RefusesLockedBusyAndUnaffordableSites()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Key("b");
        Play.Click("Добыча");
        // The mining tab shows at least one disabled entry that names the technology it needs.
        Assert.Contains(StandIn.Controls, k => !k.Enabled && k.Text.Contains("Нужна технология:"));
        BuildingDef locked = BuildingDB.All.First(d => !Play.W.Unlocked(c, d));
        // The tech lock is refused even on the capital tile, and Exec returns the same text as
        // LockReason.
        Assert.Equal(Play.W.LockReason(c, locked), Play.GM.Exec(Command.Make(Op.Build, c.capital.x, c.capital.y, 0, 0, locked.id)));
        var m = Play.W.map;
        // Tiles are numbered row by row, so index i is tile (i % W, i / W): with W = 100, i = 250
        // is (50, 2). An owner below 0 means unowned land (see J13).
        int foreign = Enumerable.Range(0, m.W * m.H).First(i => m.owner[i] >= 0 && m.owner[i] != c.id && !m.IsWater(i % m.W, i / m.W));
        Assert.Equal("Это не ваша территория", Play.GM.Exec(Command.Make(Op.Build, foreign % m.W, foreign / m.W, 0, 0, "house")));
        // The tile passes every other check (own land, free, not water, not in a city, slope
        // within MaxBuildSlope) and has no city within 4 tiles. The only reason left to refuse it
        // is distance.
        int far = Enumerable.Range(0, m.W * m.H).First(i => m.owner[i] == c.id && !m.IsWater(i % m.W, i / m.W) && m.building[i] == null
            && m.cityArea[i] == null && Play.W.NearestCity(i % m.W, i / m.W, c, 4) == null && m.Slope(i % m.W, i / m.W) <= MapData.MaxBuildSlope);
        Assert.Equal("Нужно строить рядом с городом", Play.GM.Exec(Command.Make(Op.Build, far % m.W, far / m.W, 0, 0, "house")));
        Play.Click("Жильё");
        Play.Click("Жилой дом");
        Building farm = c.buildings.First(b => b.def.id == "farm");
        Play.Tile(farm.x, farm.y);
        Assert.True(Play.Shows("Клетка занята"));
        Vector2Int t = JobsEcon.Site(c, "house");
        // Planks are emptied only after the site was chosen, so Site still finds a tile that
        // CanPlace accepts. The toast then shows what is held and what is needed, and nothing is
        // placed.
        c.stock[Res.Planks] = 0;
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal("Не хватает: Доски (0 из 8)", Play.GM.toast);
        Assert.Null(JobsEcon.At(t.x, t.y));
    }

    [Fact]
    public void J8_UpgradesAHouseFromItsCard()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Building b = JobsEcon.Built(c, "house");
        // Built spends nothing, so the money read here is the baseline for the upgrade cost alone.
        float money = c.stock[Res.Money];
        Play.LeftClickTile(b.x, b.y);
        Assert.True(Play.Shows("уровень 1 из 9"));
        Play.Click("Улучшить");
        Assert.True(b.upgrading);
        Assert.Equal(money - Play.W.UpgradeCost(c, b), c.stock[Res.Money]);
        Assert.True(Play.Shows("идёт улучшение: 0 / 3 мес."));
        // A second upgrade command is refused while one is running.
        Assert.Equal("Улучшение уже идёт", Play.GM.Exec(Command.Make(Op.Upgrade, b.x, b.y)));
        Play.Months(3);
        Assert.Equal(2, b.level);
        Assert.True(Play.Shows("уровень 2 из 9"));
    }

    [Fact]
    public void J8_RefusesWithTheReasonOnTheCard()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        BuildingDef d = BuildingDB.Get("house");
        Vector2Int t = JobsEcon.Site(c, "house");
        // false leaves the house under construction, which blocks upgrading both on the card and
        // by command.
        Building site = Play.W.PlaceBuilding(d, t.x, t.y, c, false);
        Play.LeftClickTile(t.x, t.y);
        Assert.True(Play.Shows("Здание ещё строится"));
        Assert.Contains(StandIn.Controls, k => k.Text == "Улучшить" && !k.Enabled);
        Assert.Equal("Здание ещё строится", Play.GM.Exec(Command.Make(Op.Upgrade, t.x, t.y)));
        // The site is removed so the same tile can hold a finished level 3 house.
        Play.W.Demolish(site);
        Building b = Play.W.PlaceBuilding(d, t.x, t.y, c, true, 3);
        Play.LeftClickTile(t.x, t.y);
        // At level 3 the card names a missing technology before money is considered.
        Assert.True(Play.Shows("Нужна технология: Промышленная революция"));
        // Dropping back to level 1 removes the tech reason. With money at 10, two frames let the
        // card redraw with the money reason.
        b.level = 1;
        c.stock[Res.Money] = 10;
        Play.Frames(2);
        Assert.True(Play.Shows("Не хватает денег"));
        Assert.Equal("Не хватает денег", Play.GM.Exec(Command.Make(Op.Upgrade, t.x, t.y)));
        Assert.False(b.upgrading);
    }

    [Fact]
    public void J9_PausesAndResumesABuilding()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Building b = JobsEcon.Built(c, "house");
        Play.LeftClickTile(b.x, b.y);
        // The card's pause and resume buttons toggle b.active.
        Play.Click("Приостановить");
        Assert.False(b.active);
        Assert.True(Play.Shows("Приостановлено"));
        Play.Click("Возобновить");
        Assert.True(b.active);
        Assert.True(Play.Shows("Работает"));
    }

    [Fact]
    public void J10_DemolishesFromTheCardForAQuarterBack()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Building b = JobsEcon.Built(c, "house");
        float money = c.stock[Res.Money];
        Play.LeftClickTile(b.x, b.y);
        Play.Click("Снести");
        Assert.Null(JobsEcon.At(b.x, b.y));
        Assert.DoesNotContain(b, c.buildings);
        // 30 back is a quarter of the house's 120 money price seen in J7.
        Assert.Equal(money + 30, c.stock[Res.Money]);
        Assert.Equal(0, c.Count("house"));
    }

    [Fact]
    public void J10_DemolishToolRefusesTilesWithoutOwnBuilding()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Key("b");
        Play.Click("Снос");
        Vector2Int t = JobsEcon.Site(c, "house");
        // With the demolish tool, a tile with no own building gives a refusal toast. A click on a
        // real house removes it without any confirmation step.
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal("Здесь нет вашего здания", Play.GM.toast);
        Building b = JobsEcon.Built(c, "house");
        Play.LeftClickTile(b.x, b.y);
        Assert.Null(JobsEcon.At(b.x, b.y));
    }

    /// <summary>A second own city founded by a settlement, both centres on screen.</summary>
    static City SecondCity(Country c)
    {
        // Placing a finished village founds a city, and the test takes the newest entry in
        // c.cities as that city.
        BuildingDef v = BuildingDB.Get("village");
        Vector2Int t = JobsEcon.Spot(c, (x, y) => Play.W.CanPlace(v, x, y, c) == null);
        Play.W.PlaceBuilding(v, t.x, t.y, c, true);
        return c.cities.Last();
    }

    [Fact]
    public void J11_BuildsARoadBetweenTwoOwnCities()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        City a = c.capital, b = SecondCity(c);
        float stone = c.stock[Res.Stone];
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Автодорога между городами");
        // The road tool takes two clicks: the first city, then the second.
        Play.LeftClickTile(a.x, a.y);
        Assert.Equal("Теперь выберите второй город", Play.GM.toast);
        Play.LeftClickTile(b.x, b.y);
        Assert.True(Play.Noted("Построена автодорога: " + a.name + " — " + b.name));
        // Kind 1 is the road, matching Make(Op.Link, 1, ...) below. Kind 2 is rail, which needs
        // the steam engine technology.
        Assert.True(Play.W.LinkExists(a, b, 1));
        Assert.Equal(1, c.roads);
        Assert.True(c.stock[Res.Stone] < stone);
    }

    [Fact]
    public void J11_RefusesNonCitiesForeignCitiesAndRailWithoutSteam()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Key("b");
        Play.Click("Инфраструктура");
        Assert.Contains(StandIn.Controls, k => !k.Enabled && k.Text.Contains("Нужна технология: Паровая машина"));
        Play.Click("Автодорога между городами");
        Vector2Int t = JobsEcon.Site(c, "house");
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal("Кликните по своему городу", Play.GM.toast);
        // Link commands name cities by their index in Play.W.cities, not by tile.
        int own = Play.W.cities.IndexOf(c.capital), other = Play.W.cities.FindIndex(x => x.owner != c);
        Assert.Equal("Можно соединять только свои города", Play.GM.Exec(Command.Make(Op.Link, 1, own, other)));
        City b = SecondCity(c);
        Assert.Equal("Нужна технология: Паровая машина", Play.GM.Exec(Command.Make(Op.Link, 2, own, Play.W.cities.IndexOf(b))));
        Assert.Equal(0, c.rails);
    }

    [Fact]
    public void J12_FlattensASlopeFor200()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        var m = Play.W.map;
        // The tile must be free own land with slope above 0.05, so the flattening has a visible
        // effect.
        Vector2Int t = JobsEcon.Spot(c, (x, y) => { int i = m.Idx(x, y); return m.owner[i] == c.id && !m.IsWater(x, y)
            && m.building[i] == null && m.cityArea[i] == null && m.Slope(x, y) > 0.05f; });
        float money = c.stock[Res.Money];
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Выравнивание участка");
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal(money - 200, c.stock[Res.Money]);
        // Flattening costs 200 money and leaves a slope of exactly 0.
        Assert.Equal(0f, m.Slope(t.x, t.y));
    }

    [Fact]
    public void J12_RefusesWaterForeignBusyAndPoorTiles()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        var m = Play.W.map;
        int water = Enumerable.Range(0, m.W * m.H).First(i => m.IsWater(i % m.W, i / m.W));
        // This search does not skip water, unlike the one in
        // J7_RefusesLockedBusyAndUnaffordableSites.
        int foreign = Enumerable.Range(0, m.W * m.H).First(i => m.owner[i] >= 0 && m.owner[i] != c.id);
        Assert.Equal("Здесь нельзя", Play.GM.Exec(Command.Make(Op.Flatten, water % m.W, water / m.W)));
        Assert.Equal("Это не ваша территория", Play.GM.Exec(Command.Make(Op.Flatten, foreign % m.W, foreign / m.W)));
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Выравнивание участка");
        Building farm = c.buildings.First(b => b.def.id == "farm");
        Play.LeftClickTile(farm.x, farm.y);
        Assert.Equal("Клетка занята", Play.GM.toast);
        // 150 is below the 200 price, so the flatten is refused and the money stays untouched.
        c.stock[Res.Money] = 150;
        Vector2Int t = JobsEcon.Site(c, "house");
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal("Не хватает денег", Play.GM.toast);
        Assert.Equal(150, c.stock[Res.Money]);
    }

    [Fact]
    public void J13_ClaimsLandTheMapLeftToNoOne()
    {
        Country c = Play.Game();
        var m = Play.W.map;
        // The free tile may lie far from the capital, so the camera is focused on it and settled
        // before clicking, instead of using Spot.
        int free = Enumerable.Range(0, m.W * m.H).First(i => m.owner[i] < 0 && !m.IsWater(i % m.W, i / m.W));
        Vector2Int t = new Vector2Int(free % m.W, free / m.W);
        Play.GM.cam.Focus(m.Center(t.x, t.y));
        JobsEcon.Settle();
        int tiles = c.tiles;
        float money = c.stock[Res.Money];
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Присоединить ничейную землю");
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal(c.id, Play.W.map.owner[Play.W.map.Idx(t.x, t.y)]);
        Assert.Equal(tiles + 1, c.tiles);
        // Claiming costs 100 money and adds exactly one tile to c.tiles.
        Assert.Equal(money - 100, c.stock[Res.Money]);
    }

    [Fact]
    public void J13_RefusesOwnAndForeignLand()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Присоединить ничейную землю");
        Vector2Int t = JobsEcon.Site(c, "house");
        Play.LeftClickTile(t.x, t.y);
        Assert.Equal("Это уже ваша земля", Play.GM.toast);
        var m = Play.W.map;
        int foreign = Enumerable.Range(0, m.W * m.H).First(i => m.owner[i] >= 0 && m.owner[i] != c.id && !m.IsWater(i % m.W, i / m.W));
        Assert.Equal("Земля принадлежит другой стране", Play.GM.Exec(Command.Make(Op.Claim, foreign % m.W, foreign / m.W)));
        // Neither refusal charges anything, so money is still the 3000 the game starts with.
        Assert.Equal(3000, c.stock[Res.Money]);
    }
}
