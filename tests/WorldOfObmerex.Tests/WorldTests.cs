/*
 * Checks World's own rules through commands issued as the player: setup, building and upgrading,
 * land claims and flattening, roads, research, a year of months, goods contract flows, and save
 * and load. Exec wraps a command as the player and returns the refusal text, or null on success.
 * Spot and Foreign find tiles to act on, and Months runs World.Tick n times. Commands.Hash
 * compares whole world states, which shows that setups and reloads are deterministic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>Issue 4: the world's own rules — setup, building, land, roads, research, months, saves.</summary>
public class WorldTests
{
    const int Seed = 1234;
    readonly List<string> notes = new List<string>();

    /// <summary>A new world with country 0 as the player, as GameManager.StartGame leaves it.</summary>
    World NewWorld(int seed = Seed)
    {
        var w = new World();
        w.onNotify = (c, m, k) => notes.Add(m);
        w.Setup(seed);
        w.player = w.countries[0];
        w.player.isPlayer = true;
        w.ApplyStartEra(0);
        return w;
    }

    static string Exec(World w, Op op, int a = 0, int b = 0, int d = 0, string s = "")
    {
        // Make takes the op, three ints, a zero and the text argument; the issuing country is set
        // afterwards.
        Command cmd = Command.Make(op, a, b, d, 0, s);
        cmd.c = w.player.id;
        return Commands.Exec(w, cmd);
    }

    static void Months(World w, int n) { for (int k = 0; k < n; k++) w.Tick(); }

    static Vector2Int Spot(World w, string id, int range)
    {
        Country c = w.player;
        // Uses FindSpot near the capital and fails the test, naming the building id, when no spot
        // is found.
        Assert.True(w.FindSpot(c, BuildingDB.Get(id), c.capital.x, c.capital.y, range, false, out Vector2Int s), "no spot for " + id);
        return s;
    }

    /// <summary>A land tile of another country with nothing on it, not on our border.</summary>
    static Vector2Int Foreign(World w)
    {
        MapData m = w.map;
        int me = w.player.id;
        for (int i = 0; i < m.owner.Length; i++)
        {
            int x = i % m.W, y = i / m.W;
            // Skips unowned, own, water, built-on and city tiles.
            if (m.owner[i] < 0 || m.owner[i] == me || m.IsWater(x, y) || m.building[i] != null || m.cityArea[i] != null) continue;
            // Tiles with an own tile on one of their four sides are skipped too, so the result is
            // not on the player's border.
            if (Mine(m, me, x + 1, y) || Mine(m, me, x - 1, y) || Mine(m, me, x, y + 1) || Mine(m, me, x, y - 1)) continue;
            return new Vector2Int(x, y);
        }
        // Throws when no tile fits.
        throw new Exception("no foreign land");
    }

    /// <summary>
    /// Sides off the map count as not ours, so edge tiles are checked without going out of range.
    /// </summary>
    static bool Mine(MapData m, int me, int x, int y) { return m.In(x, y) && m.owner[m.Idx(x, y)] == me; }

    [Fact]
    public void Setup_MakesCountriesWithCapitalsCitiesAndTerritory()
    {
        var w = new World();
        // Built without NewWorld, so no player is set and no start era is applied.
        w.onNotify = (c, m, k) => { };
        w.Setup(Seed);
        Assert.Equal(8, w.countries.Count);
        foreach (Country c in w.countries)
        {
            Assert.True(c.alive);
            Assert.NotNull(c.capital);
            Assert.Same(c, c.capital.owner);
            Assert.Contains(c.capital, c.cities);
            Assert.Contains(c.capital, w.cities);
            int i = w.map.Idx(c.capital.x, c.capital.y);
            Assert.Equal(c.id, w.map.owner[i]);
            Assert.Same(c.capital, w.map.cityArea[i]);
            int tiles = 0;
            foreach (int o in w.map.owner) if (o == c.id) tiles++;
            // Each country holds more than 50 tiles, and its tiles counter equals the map count.
            Assert.True(tiles > 50);
            Assert.Equal(tiles, c.tiles);
            Assert.True(c.population > 0f);
            Assert.Equal(1, c.Count("farm"));
            Assert.Equal(2, c.mil.units.Count);
        }
        Assert.Equal(8, w.cities.Count);

        var again = new World();
        again.onNotify = (c, m, k) => { };
        again.Setup(Seed);
        // The same seed gives the same hash, and the next seed gives a different one.
        Assert.Equal(Commands.Hash(w), Commands.Hash(again));
        var other = new World();
        other.onNotify = (c, m, k) => { };
        other.Setup(Seed + 1);
        Assert.NotEqual(Commands.Hash(w), Commands.Hash(other));
    }

    [Fact]
    public void Build_PlacesPaysAndCompletesAfterItsMonths()
    {
        World w = NewWorld();
        Country c = w.player;
        BuildingDef house = BuildingDB.Get("house");
        Vector2Int s = Spot(w, "house", 4);
        float money = c.stock[Res.Money], planks = c.stock[Res.Planks];
        int count = c.buildings.Count;

        Assert.Null(Exec(w, Op.Build, s.x, s.y, s: "house"));
        Building b = w.map.building[w.map.Idx(s.x, s.y)];
        Assert.NotNull(b);
        Assert.Same(c, b.owner);
        Assert.False(b.built);
        Assert.Equal(count + 1, c.buildings.Count);
        // MoneyCost and 8 planks are paid at placement, before the house is built.
        Assert.Equal(money - w.MoneyCost(c, house), c.stock[Res.Money], 2);
        Assert.Equal(planks - 8f, c.stock[Res.Planks], 2);

        // The house stays unbuilt until the last of its buildMonths has passed.
        Months(w, house.buildMonths - 1);
        Assert.False(b.built);
        Months(w, 1);
        Assert.True(b.built);
        Assert.Equal(1, c.Count("house"));
    }

    [Fact]
    public void Build_RefusedOnForeignAndBusyTilesAndWithoutMoney()
    {
        World w = NewWorld();
        Country c = w.player;
        Vector2Int f = Foreign(w);
        Building farm = c.buildings.Find(x => x.def.id == "farm");
        int count = c.buildings.Count;
        float money = c.stock[Res.Money];

        Assert.Equal("Это не ваша территория", Exec(w, Op.Build, f.x, f.y, s: "house"));
        // The capital tile and the starting farm are both busy.
        Assert.Equal("Клетка занята", Exec(w, Op.Build, c.capital.x, c.capital.y, s: "house"));
        Assert.Equal("Клетка занята", Exec(w, Op.Build, farm.x, farm.y, s: "house"));
        Assert.Equal(count, c.buildings.Count);
        Assert.Equal(money, c.stock[Res.Money]);

        Vector2Int s = Spot(w, "house", 4);
        c.stock[Res.Money] = 10f;
        // With 10 money the build is refused and the tile stays empty.
        Assert.Equal("Не хватает денег", Exec(w, Op.Build, s.x, s.y, s: "house"));
        Assert.Null(w.map.building[w.map.Idx(s.x, s.y)]);
    }

    [Fact]
    public void Upgrade_TakesItsMonths_AndDemolishGivesAQuarterBack()
    {
        World w = NewWorld();
        Country c = w.player;
        Vector2Int s = Spot(w, "house", 4);
        Assert.Null(Exec(w, Op.Build, s.x, s.y, s: "house"));
        Building b = w.map.building[w.map.Idx(s.x, s.y)];
        // Upgrades are refused while the building is unfinished.
        Assert.Equal("Здание ещё строится", Exec(w, Op.Upgrade, s.x, s.y));
        Months(w, b.def.buildMonths);
        Assert.True(b.built);

        float money = c.stock[Res.Money];
        int cost = w.UpgradeCost(c, b);
        Assert.Null(Exec(w, Op.Upgrade, s.x, s.y));
        Assert.True(b.upgrading);
        Assert.Equal(money - cost, c.stock[Res.Money], 2);
        Assert.Equal("Улучшение уже идёт", Exec(w, Op.Upgrade, s.x, s.y));
        Months(w, w.UpgradeMonths(b));
        Assert.False(b.upgrading);
        Assert.Equal(2, b.level);

        money = c.stock[Res.Money];
        // The refund is a quarter of the level-2 price, rounded: MoneyCost × Mult(2) × 0.25. For
        // example, a price of 100 with a multiplier of 1.5 gives 37.5, which rounds to 38.
        float back = Mathf.Round(w.MoneyCost(c, b.def) * BuildingDB.Mult(2) * 0.25f);
        Assert.Null(Exec(w, Op.Demolish, s.x, s.y));
        Assert.Equal(money + back, c.stock[Res.Money], 2);
        Assert.Null(w.map.building[w.map.Idx(s.x, s.y)]);
        Assert.DoesNotContain(b, c.buildings);
        Assert.Equal(0, c.Count("house"));
    }

    [Fact]
    public void Road_JoinsTwoOwnCities_AndIsRefusedBetweenForeignOnes()
    {
        World w = NewWorld();
        Country c = w.player;
        // A village within 14 tiles becomes a second city once built.
        Vector2Int s = Spot(w, "village", 14);
        Assert.Null(Exec(w, Op.Build, s.x, s.y, s: "village"));
        Months(w, BuildingDB.Get("village").buildMonths);
        Assert.Equal(2, c.cities.Count);
        City town = c.cities[1];
        Assert.Equal(s, new Vector2Int(town.x, town.y));
        Assert.Contains("Основан новый посёлок: " + town.name, notes);

        // Link takes a kind and two indices into w.cities; kind 2 needs the steam tech, kind 1 is
        // the road built here.
        int a = w.cities.IndexOf(c.capital), t = w.cities.IndexOf(town);
        int f1 = w.cities.IndexOf(w.countries[1].capital), f2 = w.cities.IndexOf(w.countries[2].capital);
        Assert.Equal("Можно соединять только свои города", Exec(w, Op.Link, 1, f1, f2));
        Assert.Equal("Можно соединять только свои города", Exec(w, Op.Link, 1, a, f1));
        Assert.Equal("Нужна технология: " + TechDB.Get("steam").name, Exec(w, Op.Link, 2, a, t));

        // 100 stone so the road can be paid.
        c.stock[Res.Stone] = 100f;
        float money = c.stock[Res.Money];
        Assert.Null(Exec(w, Op.Link, 1, a, t));
        Assert.Single(w.routes);
        Assert.Equal(1, c.roads);
        Assert.True(c.stock[Res.Money] < money && c.stock[Res.Stone] < 100f);
        Assert.NotEqual(0, w.map.link[w.map.Idx(c.capital.x, c.capital.y)]);
        Assert.NotEqual(0, w.map.link[w.map.Idx(town.x, town.y)]);
        Assert.Contains("Построена автодорога: " + c.capital.name + " — " + town.name, notes);
        // Linking the same pair in reverse order is refused as well.
        Assert.Equal("Эти города уже соединены", Exec(w, Op.Link, 1, t, a));
    }

    [Fact]
    public void Claim_AndFlatten_WithTheirRefusals()
    {
        World w = NewWorld();
        Country c = w.player;
        MapData m = w.map;
        Vector2Int f = Foreign(w);
        Vector2Int own = Spot(w, "house", 4);
        Vector2Int water = new Vector2Int(-1, -1);
        // First water tile in index order.
        for (int i = 0; i < m.owner.Length && water.x < 0; i++)
            if (m.IsWater(i % m.W, i / m.W)) water = new Vector2Int(i % m.W, i / m.W);

        // claim
        Assert.Equal("Здесь нельзя", Exec(w, Op.Claim, water.x, water.y));
        Assert.Equal("Это уже ваша земля", Exec(w, Op.Claim, own.x, own.y));
        Assert.Equal("Земля принадлежит другой стране", Exec(w, Op.Claim, f.x, f.y));
        // Releasing an own tile lets it be claimed back for 100 money.
        w.TransferTile(own.x, own.y, null);
        int tiles = c.tiles;
        float money = c.stock[Res.Money];
        Assert.Null(Exec(w, Op.Claim, own.x, own.y));
        Assert.Equal(c.id, m.owner[m.Idx(own.x, own.y)]);
        Assert.Equal(tiles + 1, c.tiles);
        Assert.Equal(money - 100f, c.stock[Res.Money], 2);

        // flatten
        Assert.Equal("Здесь нельзя", Exec(w, Op.Flatten, water.x, water.y));
        Vector2Int f2 = Foreign(w);
        Assert.Equal("Это не ваша территория", Exec(w, Op.Flatten, f2.x, f2.y));
        Assert.Equal("Клетка занята", Exec(w, Op.Flatten, c.capital.x, c.capital.y));
        money = c.stock[Res.Money];
        // Flattening sets the slope to 0, costs 200 and sets meshDirty.
        Assert.Null(Exec(w, Op.Flatten, own.x, own.y));
        Assert.Equal(0f, m.Slope(own.x, own.y));
        Assert.Equal(money - 200f, c.stock[Res.Money], 2);
        Assert.True(w.meshDirty);

        // At 50 money, flattening (200) and claiming (100) are both refused.
        c.stock[Res.Money] = 50f;
        Assert.Equal("Не хватает денег", Exec(w, Op.Flatten, own.x, own.y));
        w.TransferTile(own.x, own.y, null);
        Assert.Equal("Не хватает денег", Exec(w, Op.Claim, own.x, own.y));
    }

    [Fact]
    public void Research_StartsFromStoredScienceAndFinishes()
    {
        World w = NewWorld();
        Country c = w.player;
        Exec(w, Op.Research, s: "medicine");          // education not known yet
        Assert.Null(c.researching);
        c.techs.Add("metallurgy");
        Exec(w, Op.Research, s: "artillery");         // era 1 opens only in 1830
        Assert.Null(c.researching);

        // The 30 stored science moves into the project at once, leaving 0.
        c.stock[Res.Science] = 30f;
        Exec(w, Op.Research, s: "croprot");
        Assert.Same(TechDB.Get("croprot"), c.researching);
        Assert.Equal(30f, c.researchProgress);
        Assert.Equal(0f, c.stock[Res.Science]);
        // Allows up to 24 months for the tech to finish.
        for (int k = 0; k < 24 && c.researching != null; k++) w.Tick();
        Assert.Null(c.researching);
        Assert.True(c.Has("croprot"));
        Assert.Contains("Изучена технология: " + TechDB.Get("croprot").name, notes);
    }

    [Fact]
    public void Tick_AYearRunsForEveryCountry()
    {
        World w = NewWorld();
        var money = new float[w.countries.Count];
        var pop = new float[w.countries.Count];
        for (int i = 0; i < money.Length; i++) { money[i] = w.countries[i].stock[Res.Money]; pop[i] = w.countries[i].population; }
        Months(w, 12);
        Assert.Equal(12, w.month);
        // 12 months advance the year by one from the first era's start year.
        Assert.Equal(TechDB.EraYears[0] + 1, w.Year);
        foreach (Country c in w.countries)
        {
            Assert.True(c.alive, c.name);
            Assert.NotEqual(money[c.id], c.stock[Res.Money]);
            Assert.NotEqual(pop[c.id], c.population);
            // In peace nobody disbands the two starting divisions (they once went in the first months).
            Assert.True(c.mil.units.FindAll(u => !u.dead).Count >= 2, c.name + " lost its starting army");
        }
    }

    [Fact]
    public void Tick_AGoodsContractsDeliveryStaysInTheMonthsFlows()
    {
        World w = NewWorld();
        Country p = w.player, b = w.countries[1];
        p.stock[Res.IronOre] = 100f;
        // p offers b 10 iron ore priced at its market value.
        Command cmd = Command.Make(Op.ProposeGoods, b.id, (int)Res.IronOre, 1, 120, "", 10f, w.diplo.MarketValue(Res.IronOre, 10f));
        cmd.c = p.id;
        Assert.StartsWith(b.name + " соглашается", Commands.Exec(w, cmd));
        w.Tick();
        // Nobody mines ore at the start: the month's flows are the delivery alone.
        Assert.Equal(10f, b.prod[(int)Res.IronOre], 3);
        Assert.Equal(10f, p.cons[(int)Res.IronOre], 3);
    }

    [Fact]
    public void Save_ThenLoad_GivesTheSameHashAfterTheSameMonths()
    {
        // A fresh temp folder is set as WOO_DATA_PATH so the save goes there. The previous value
        // is put back at the end.
        string dir = Path.Combine(Path.GetTempPath(), "woo-worldtests-" + Guid.NewGuid().ToString("N"));
        string was = Environment.GetEnvironmentVariable("WOO_DATA_PATH");
        Environment.SetEnvironmentVariable("WOO_DATA_PATH", dir);
        World w = NewWorld();
        Months(w, 2);
        Vector2Int s = Spot(w, "house", 4);
        Assert.Null(Exec(w, Op.Build, s.x, s.y, s: "house"));    // saved while under construction
        Assert.Null(SaveSystem.Save(w, "t"));
        Assert.True(SaveSystem.Exists("t"));
        // A load from file and a round trip through bytes must both match the original hash.
        World file = SaveSystem.Load("t", out string err);
        Assert.Null(err);
        World net = SaveSystem.FromBytes(SaveSystem.ToBytes(w), out err);
        Assert.Null(err);
        Assert.Equal(Commands.Hash(w), Commands.Hash(file));
        Assert.Equal(Commands.Hash(w), Commands.Hash(net));
        Assert.Equal(w.player.name, file.player.name);

        // Three more months on each copy must keep the hashes equal, and the house finishes in the
        // loaded world too.
        Months(w, 3);
        Months(file, 3);
        Months(net, 3);
        Assert.Equal(Commands.Hash(w), Commands.Hash(file));
        Assert.Equal(Commands.Hash(w), Commands.Hash(net));
        Building b = file.map.building[file.map.Idx(s.x, s.y)];
        Assert.True(b.built && b.def == BuildingDB.Get("house") && b.owner == file.player);
        // Removes the temp folder and restores the previous data path.
        Directory.Delete(dir, true);
        Environment.SetEnvironmentVariable("WOO_DATA_PATH", was);
    }
}
