/*
 * Runs World directly, with no game screen, through its commands and World.Tick. It checks spying,
 * nuclear strikes, silo production and event choices. It also checks how computer countries fight,
 * make offers, handle food and keep their armies. NewWorld builds a seeded world whose messages go
 * into notes as "country: message". Exec issues a command as a given country and returns the
 * refusal text, or null on success. Tests then assert on stocks, units, map ownership and notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>
/// WorldEvents (spying, nuclear strike, warheads, events) and MilitaryAI, at World level through
/// the game's own commands.
/// </summary>
public class WorldEventsAndAITests
{
    readonly List<string> notes = new List<string>();

    World NewWorld(int seed = 7, int difficulty = 1)
    {
        World w = new World();
        // A message to every country is recorded with "*" as its name, so tests can match who was
        // told.
        w.onNotify = (c, m, k) => notes.Add((c == null ? "*" : c.name) + ": " + m);
        w.difficulty = difficulty;
        w.Setup(seed);
        return w;
    }

    static string Exec(World w, Country c, Op op, int a = 0, int b = 0)
    {
        Command cmd = Command.Make(op, a, b);
        // Make does not set the issuing country; c carries its id.
        cmd.c = c.id;
        return Commands.Exec(w, cmd);
    }

    /// <summary>
    /// First other country that diplo.Neighbors reports as bordering c; First throws if there is
    /// none.
    /// </summary>
    static Country Neighbour(World w, Country c) => w.countries.First(o => o != c && w.diplo.Neighbors(c, o));

    [Fact]
    public void J28_SpyChargesThenTheAgentsRest_RefusedWithoutMoneyOrAnythingToSteal()
    {
        World w = NewWorld();
        Country c = w.countries[0], t = w.countries[1], u = w.countries[2];
        float money = c.stock[Res.Money], cost = WorldEvents.SpyCost(c, 0);
        // SpyReady is 0 while agents may act on a target. After an operation it counts rest months
        // for that target only.
        Assert.Equal(0, WorldEvents.SpyReady(w, c, t));

        string r = Exec(w, c, Op.Spy, t.id, 0);
        Assert.True(r.StartsWith("Разведка удалась") || r.StartsWith("Операция провалилась"), r);
        // Success or failure, the operation costs SpyCost(c, 0) exactly once.
        Assert.Equal(money - cost, c.stock[Res.Money], 2);
        Assert.True(WorldEvents.SpyReady(w, c, t) > 0);
        Assert.Equal(0, WorldEvents.SpyReady(w, c, u));

        // A second operation on the resting target is refused with the months left and charges
        // nothing.
        Assert.Equal("Агентура отдыхает ещё " + WorldEvents.SpyReady(w, c, t) + " мес.", Exec(w, c, Op.Spy, t.id, 2));
        Assert.Equal(money - cost, c.stock[Res.Money], 2);
        // Every country starts with the same techs: nothing to steal, and nothing charged.
        Assert.StartsWith("Красть нечего", Exec(w, c, Op.Spy, u.id, 1));
        // With only 10 money a new operation is refused before it starts. Money and the target's
        // readiness stay as they were.
        c.stock[Res.Money] = 10f;
        Assert.Equal("Не хватает денег", Exec(w, c, Op.Spy, u.id, 0));
        Assert.Equal(10f, c.stock[Res.Money]);
        Assert.Equal(0, WorldEvents.SpyReady(w, c, u));
    }

    [Fact]
    public void J45_NukeRefusedWithoutWarheadsOnOwnOrPeacefulLand_StrikeClearsTheRadiusAndBringsSanctions()
    {
        World w = NewWorld();
        Country c = w.countries[0], v = Neighbour(w, c);
        int x = v.capital.x, y = v.capital.y;
        // Without warheads, the strike is refused. With one warhead it is still refused on the own
        // capital or on land of a country not at war, and the warhead is kept.
        Assert.Equal("Нет ядерных боеголовок", Exec(w, c, Op.Nuke, x, y));
        c.mil.nukes = 1;
        Assert.Equal("Выберите цель ядерного удара на территории противника", WorldEvents.CanNuke(w, c, c.capital.x, c.capital.y));
        Assert.Equal("Выберите цель ядерного удара на территории противника", Exec(w, c, Op.Nuke, x, y));
        Assert.Equal(1, c.mil.nukes);

        // A barracks beside the target, inside the radius.
        BuildingDef bd = BuildingDB.Get("barracks");
        Vector2Int s;
        // A barracks within 3 tiles of the target capital.
        Assert.True(w.FindSpot(v, bd, x, y, 3, false, out s));
        Building hitB = w.PlaceBuilding(bd, s.x, s.y, v, true);
        // Things are split by Military.Dist from the target: buildings over 3 away must survive,
        // and units within 3 must die.
        List<Building> far = v.buildings.Where(b => Military.Dist(b.x, b.y, x, y) > 3).ToList();
        List<MilUnit> near = w.countries.SelectMany(o => o.mil.units).Where(m => Military.Dist(m.x, m.y, x, y) <= 3).ToList();
        Assert.NotEmpty(near);
        float pop = v.capital.population;
        var removed = new List<Building>();
        // The hooks record which buildings are removed and where the strike lands.
        w.onBuildingRemoved = b => removed.Add(b);
        int nx = -1, ny = -1;
        w.onNuke = (a, b) => { nx = a; ny = b; };

        // Once at war the same target is accepted, and the command returns null.
        w.diplo.DeclareWar(c, v);
        Assert.Null(Exec(w, c, Op.Nuke, x, y));
        Assert.Equal(0, c.mil.nukes);
        Assert.Equal(1, c.nukesUsed);
        Assert.Equal((x, y), (nx, ny));
        Assert.Contains(hitB, removed);
        Assert.DoesNotContain(hitB, v.buildings);
        Assert.Equal(0, v.Count("barracks"));
        Assert.DoesNotContain(w.countries.SelectMany(o => o.buildings), b => Military.Dist(b.x, b.y, x, y) <= 3);
        Assert.All(far, b => Assert.Contains(b, v.buildings));
        Assert.All(near, m => Assert.True(m.dead && m.formation == null));
        Assert.Equal(0f, v.mil.soldiers);
        // The target capital loses more than half its people.
        Assert.True(v.capital.population < pop * 0.5f);
        // UN: the aggression is noted and sanctions run for 60 months.
        Assert.True(w.un.Sanctioned(w, c));
        Assert.Equal(w.month + 60, w.un.sanctionUntil[c.id]);
        Assert.Same(c, w.un.lastAggressor);
        Assert.Same(v, w.un.lastVictim);
        Assert.Equal(-100f, w.diplo.Rel(v, c));
        Assert.Contains(notes, n => n.Contains("ООН ввела против нас санкции на 5 лет"));
    }

    [Fact]
    public void J45_SiloHoldsWithoutMaterial_ThenMakesAWarheadFromUraniumAndElectronics()
    {
        World w = NewWorld();
        Country c = w.countries[0];
        c.isPlayer = true;
        BuildingDef d = BuildingDB.Get("nukesilo");
        Vector2Int s;
        Assert.True(w.FindSpot(c, d, c.capital.x, c.capital.y, 12, false, out s));
        w.PlaceBuilding(d, s.x, s.y, c, true);
        // Without material the work holds at 1.
        for (int m = 0; m < 18; m++) w.Tick();
        Assert.Equal(0, c.mil.nukes);
        // siloProgress stays at 1 for 18 months while uranium or electronics are lacking.
        Assert.Equal(1f, c.mil.siloProgress);
        c.stock[Res.Uranium] = 6f;
        c.stock[Res.Electronics] = 11f;
        // With 6 uranium and 11 electronics, one month makes a warhead for 5 and 10. That leaves 1
        // of each, and progress restarts near 0.
        w.Tick();
        Assert.Equal(1, c.mil.nukes);
        Assert.Equal(1f, c.stock[Res.Uranium], 3);
        Assert.Equal(1f, c.stock[Res.Electronics], 3);
        Assert.True(c.mil.siloProgress < 0.1f);
        Assert.Contains(notes, n => n == c.name + ": Собрана ядерная боеголовка (всего 1)");
    }

    [Fact]
    public void J59_EventReachesThePlayer_ItsOptionApplies_WrongIdChangesNothing()
    {
        World w = NewWorld();
        Country c = w.countries[0];
        c.isPlayer = true;
        c.lastEventMonth = -24;   // the two-year rest is over from the start
        var shown = new List<GameEvent>();
        w.onEvent = e => shown.Add(e);
        // Ticks up to 60 months until the first event; the onEvent hook must have fired once with
        // the same object.
        for (int m = 0; m < 60 && w.events.Count == 0; m++) w.Tick();
        GameEvent ev = Assert.Single(w.events);
        Assert.Same(ev, Assert.Single(shown));
        Assert.Same(c, ev.country);
        // Tick advanced the month after the event came, so lastEventMonth is one behind.
        Assert.Equal(w.month - 1, c.lastEventMonth);
        Assert.True(ev.options.Count >= 2);

        float money = c.stock[Res.Money];
        int before = notes.Count;
        // An unknown id, an option index one past the end, and a choice by another country all
        // return null. None of them changes anything: the event stays, and money and notes are
        // untouched.
        Assert.Null(Exec(w, c, Op.EventChoice, ev.id + 1, 0));
        Assert.Null(Exec(w, c, Op.EventChoice, ev.id, ev.options.Count));
        Assert.Null(Exec(w, w.countries[1], Op.EventChoice, ev.id, 0));
        Assert.Same(ev, Assert.Single(w.events));
        Assert.Equal(money, c.stock[Res.Money]);
        Assert.Equal(before, notes.Count);

        // A valid choice removes the event and sends the player at least one note.
        Assert.Null(Exec(w, c, Op.EventChoice, ev.id, 0));
        Assert.Empty(w.events);
        Assert.Contains(notes.Skip(before), n => n.StartsWith(c.name + ": "));
    }

    [Fact]
    public void J46_ComputerCountryAtWarFormsUnitsAndGivesOrders()
    {
        World w = NewWorld();
        Country a = w.countries[0], b = Neighbour(w, a);
        List<MilUnit> start = a.mil.units.ToList();
        w.diplo.DeclareWar(a, b);
        bool formed = false, ordered = false;
        // Stops early once a new unit and a non-Hold order have both been seen, or after 36
        // months.
        for (int m = 0; m < 36 && !(formed && ordered); m++)
        {
            w.Tick();
            formed |= a.mil.units.Any(u => !start.Contains(u));
            // An order counts if it is not Hold or it has a target tile (tx >= 0).
            ordered |= a.mil.units.Any(u => !u.dead && (u.order != Order.Hold || u.tx >= 0));
        }
        Assert.True(formed, "no unit formed");
        Assert.True(ordered, "no order given");
        Assert.Equal(2, a.mil.law);
    }

    [Fact]
    public void J46_WarAfterYearsOfPeace_BothSidesAttackAndTakeLand_AWornOutRetreatGetsOrders()
    {
        World w = NewWorld(6);
        for (int m = 0; m < 24; m++) w.Tick();
        Country a = w.countries[0], b = Neighbour(w, a);
        // Ownership is snapshotted after 24 peaceful months, so tiles that change hands during the
        // war can be found.
        int[] owner = (int[])w.map.owner.Clone();
        w.diplo.DeclareWar(a, b);
        bool aAttacks = false, bAttacks = false;
        for (int m = 0; m < 36; m++)
        {
            w.Tick();
            aAttacks |= a.mil.units.Any(u => !u.dead && u.order == Order.Attack);
            bAttacks |= b.mil.units.Any(u => !u.dead && u.order == Order.Attack);
        }
        Assert.True(aAttacks && bAttacks, "attacks: " + aAttacks + ", " + bAttacks);
        // At least one tile once held by a or b now has a different owner.
        Assert.Contains(Enumerable.Range(0, owner.Length), i => owner[i] != w.map.owner[i] && (owner[i] == a.id || owner[i] == b.id));

        // Back from a retreat at 30% with no reservists to fill up: it can't recover, so it is idle.
        MilUnit worn = a.mil.units.First(u => !u.dead && u.IsLand && u.order != Order.DefendCity);
        // A land unit not defending a city is sent into retreat with no path, at 30% strength and
        // with no reservists. One month later it must have left Retreat.
        Military.SetOrder(w, worn, Order.Retreat, -1, -1);
        worn.path = null;
        worn.strength = 0.3f;
        a.mil.reservists = 0f;
        w.Tick();
        Assert.NotEqual(Order.Retreat, worn.order);
    }

    [Fact]
    public void J19_EveryComputerCountryMakesTheFriendlyPlayerAnOfferWithinTenYears()
    {
        World w = NewWorld();
        Country p = w.countries[0];
        p.isPlayer = true;
        w.player = p;
        // Every computer country starts 50 more friendly to the player. Offers are gathered every
        // month, so each sender is caught even if its offer goes away later.
        foreach (Country c in w.countries) if (c != p) w.diplo.AddRel(c, p, 50f);
        var from = new HashSet<Country>();
        for (int m = 0; m < 120; m++)
        {
            w.Tick();
            foreach (Offer o in w.diplo.offers) from.Add(o.from);
        }
        Assert.All(w.countries.Where(c => c != p), c => Assert.Contains(c, from));
    }

    [Fact]
    public void ComputerCountryFedInFull_HasFoodSatOne_AndBuildsNoFarmForFood()
    {
        World w = NewWorld();
        for (int m = 0; m < 60; m++)
        {
            // Farm counts are taken before each month, so a farm added during that month is
            // caught.
            int[] farms = w.countries.Select(c => c.Count("farm")).ToArray();
            w.Tick();
            foreach (Country c in w.countries)
                if (Economy.FoodStock(c) > c.population / 1000f * 6f)
                {
                    Assert.Equal(1f, c.foodSat);
                    Assert.Equal(farms[c.id], c.Count("farm"));
                }
        }
    }

    [Fact]
    public void J46_ComputerCountriesKeepTheirStartingArmyInPeace_EvenOnEasyAndOutOfMoney()
    {
        // Seed 7 on difficulty 0.
        World w = NewWorld(7, 0);
        w.Tick();
        Assert.All(w.countries, c => Assert.Equal(2, c.mil.units.Count(u => !u.dead)));
        // Even at -500 money, each country keeps exactly two living units after a month.
        foreach (Country c in w.countries) c.stock[Res.Money] = -500f;
        w.Tick();
        Assert.All(w.countries, c => Assert.Equal(2, c.mil.units.Count(u => !u.dead)));
    }
}
