/*
 * Drives the military features through the game's own interface in a headless run, asserting on
 * the world model, the toast line and the text on screen. Each test starts a seeded game as
 * country 0 through Start, then clicks drawn controls, points the mouse at map tiles and runs
 * frames or whole months. The helpers build on one another: Settle waits out camera motion, Aim
 * projects a tile's ground to the screen and checks the hovered tile, and LeftClick, RightClick
 * and Drag go through Aim. Look moves the camera first for tiles far from view. Put and Formed
 * create buildings and units directly, so a test skips steps it does not cover. All state lives in
 * Play.W and Play.GM and is shared by the helpers, so call order matters: a unit must be selected
 * before a right-click can order it.
 */
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>Military jobs J33-J46: the army panel, map selection and orders, formations, the nuke and war over months.</summary>
public class MilitaryJobTests
{
    // Map of seed 1234: country 0 (the player) has its capital at 38,107, the sea south of it
    // (row 118, x 31..45) and its only land neighbour, country 2, to the west (x ≤ 13 at row 100).

    static Country P => Play.W.player;

    /// <summary>A game from 1900 as country 0; no world event for two years (its dialog would pause the clock).</summary>
    static Country Start()
    {
        // Seed 1234 fixes the map that the coordinates throughout these tests rely on. Setting
        // lastEventMonth to the current month is what holds off the world event.
        Country p = Play.Game(1234, false, "1900");
        p.lastEventMonth = Play.W.month;
        // Settling here means the first Aim in every test projects against a camera at rest.
        Settle();
        return p;
    }

    /// <summary>Lets the camera finish its glide, so a tile stays under the mouse between aiming and the click.</summary>
    static void Settle()
    {
        // Starts from a position the camera is not at, so the loop runs at least once. It stops
        // when a frame moves the camera by less than 0.001 units (squared distance 1e-6), or after
        // 600 frames, so a camera that never settles cannot hang the test.
        Vector3 last = new Vector3(-1, -1, -1);
        for (int i = 0; i < 600 && (Camera.main.transform.position - last).sqrMagnitude > 1e-6f; i++)
        {
            last = Camera.main.transform.position;
            Play.Frames(1);
        }
    }

    /// <summary>A finished building of the player's near the capital (or near x, y).</summary>
    static Building Put(string id, int x = -1, int y = -1)
    {
        BuildingDef d = BuildingDB.Get(id);
        // FindSpot searches within 12 tiles of the point for a legal site. x and y default to -1,
        // and each is checked on its own, so passing only x still takes y from the capital.
        // Asserting the result stops the test before PlaceBuilding gets an unusable spot.
        Assert.True(Play.W.FindSpot(P, d, x < 0 ? P.capital.x : x, y < 0 ? P.capital.y : y, 12, false, out Vector2Int s));
        return Play.W.PlaceBuilding(d, s.x, s.y, P, true);
    }

    /// <summary>Opens the army panel from the bottom bar (if closed) and one of its tabs.</summary>
    static void Army(string tab)
    {
        // The bottom-bar button toggles the panel, so it is clicked only while the panel title is
        // absent; clicking it while open would close the panel before the tab click.
        if (!Play.Shows("Вооружённые силы")) Play.Click("Армия");
        Play.Click(tab);
    }

    /// <summary>
    /// The same toggle in reverse: it clicks only while the title shows, so calling it on a closed
    /// panel does nothing.
    /// </summary>
    static void CloseArmy() { if (Play.Shows("Вооружённые силы")) Play.Click("Армия"); }

    /// <summary>
    /// Index into the player's unit list; the tests expect a new game to give the player two
    /// starting units at 0 and 1.
    /// </summary>
    static MilUnit Unit(int k) => P.mil.units[k];

    /// <summary>Clicks the first enabled button with this text drawn after the control that shows «after».</summary>
    static void ClickAfter(string after, string text)
    {
        // Controls are numbered in drawing order. The first control containing «after» marks a
        // row, and the first enabled button with a higher number whose text matches is taken. With
        // several rows sharing a button text, this picks the nearest one after the label.
        StandIn.Control label = StandIn.Controls.FirstOrDefault(c => (c.Text ?? "").Contains(after));
        Assert.True(label != null, "no «" + after + "»:\n" + Play.Screen);
        int from = label.Number;
        StandIn.Control b = StandIn.Controls.FirstOrDefault(c => c.Number > from && c.Kind == "button" && c.Enabled && c.Text.Contains(text));
        Assert.True(b != null, "no «" + text + "» after «" + after + "»:\n" + Play.Screen);
        // The click must land, and two frames let the interface act on it before the caller
        // asserts.
        Assert.True(StandIn.Click(b.Number));
        Play.Frames(2);
    }

    /// <summary>Forms a unit through the world (set-up for jobs that need one).</summary>
    static MilUnit Formed(string id)
    {
        // Supplies everything the template needs before forming: its military tech (basicinf when
        // it names none), its manpower as reservists, its equipment, and the money FormCost asks.
        // Form can then fail only for reasons the test did not supply, such as a missing base.
        UnitTemplate t = TemplateDB.Get(id);
        P.mil.techs.Add(t.milTech ?? "basicinf");
        P.mil.reservists += t.manpower;
        foreach (EqAmount e in t.equip) P.mil[e.eq] += e.amount;
        P.stock[Res.Money] += Military.FormCost(P, t);
        MilUnit u = Military.Form(Play.W, P, t);
        // The assertion message is CanForm's refusal text, so a failure says why the unit could
        // not form.
        Assert.True(u != null, Military.CanForm(Play.W, P, t, out _));
        return u;
    }

    /// <summary>
    /// A null toast reads as empty, so StartsWith and Equal fail with an assertion message instead
    /// of a null exception.
    /// </summary>
    static string Toast => Play.GM.toast ?? "";

    /// <summary>A land tile of the player next to a ship (for boarding).</summary>
    static void NextToShip(MilUnit u, MilUnit ship)
    {
        MapData m = Play.W.map;
        // Searches the square at distance 1, then at distance 2, around the ship for an in-map
        // land tile the player owns, and moves the unit there directly. Distance 2 matches the
        // loading range that J40's refusal text names.
        for (int d = 1; d <= 2; d++)
            for (int y = ship.y - d; y <= ship.y + d; y++)
                for (int x = ship.x - d; x <= ship.x + d; x++)
                    if (m.In(x, y) && !m.IsWater(x, y) && m.owner[m.Idx(x, y)] == P.id) { u.x = x; u.y = y; return; }
        Assert.Fail("no land by the ship");
    }

    /// <summary>
    /// Points the mouse at a tile's ground. Play.Tile aims at the water surface, but the map's
    /// collider is the seabed, so on water the ray would land on a farther tile.
    /// </summary>
    static void Aim(int x, int y)
    {
        // Uses the tile centre, (x + 0.5, y + 0.5) times TileSize on world X and Z, at the height
        // TileY gives. Map y therefore runs along world Z.
        Vector3 s = Camera.main.WorldToScreenPoint(new Vector3((x + 0.5f) * MapData.TileSize, Play.W.map.TileY(x, y), (y + 0.5f) * MapData.TileSize));
        StandIn.MouseTo(new Vector2(s.x, s.y));
        Play.Frames(1);
        // Comparing x*1000+y as one number checks both coordinates at once, and this holds while y
        // stays below 1000. The check fails when the tile is off screen or under a panel, which is
        // why far tiles go through Look first.
        Assert.True(x * 1000 + y == Play.GM.hoverX * 1000 + Play.GM.hoverY, "tile " + x + "," + y + " is not under the mouse (off the map view or under a panel)");
    }

    /// <summary>Moves the camera over a tile (as the minimap does) and waits for it to stop.</summary>
    static void Look(int x, int y)
    {
        // Focus starts a glide to the tile centre. Settle waits until it stops; otherwise Aim
        // would project against a moving camera.
        Play.GM.cam.Focus(Play.W.map.Center(x, y));
        Settle();
    }

    static void LeftClick(int x, int y) { Aim(x, y); StandIn.MouseClick(0); Play.Frames(2); }
    /// <summary>
    /// A right-click gets one more frame than a left-click before the caller reads the toast.
    /// </summary>
    static void RightClick(int x, int y) { Aim(x, y); StandIn.MouseClick(1); Play.Frames(3); }

    /// <summary>A left-button drag on the map from one tile to another (box selection).</summary>
    static void Drag(int x0, int y0, int x1, int y1)
    {
        // The button goes down over the first tile and comes up over the second, with a frame in
        // between. The game therefore sees a press spanning both tiles.
        Aim(x0, y0);
        StandIn.MouseDown(0);
        Play.Frames(1);
        Aim(x1, y1);
        StandIn.MouseUp(0);
        Play.Frames(2);
    }

    // ---------- J33 policy ----------

    [Fact]
    public void J33_BudgetMobilisationAndServiceLawFromTheOverview()
    {
        Country p = Start();
        Army("Обзор");
        StandIn.Control slider = StandIn.Controls.First(c => c.Kind == "slider" && c.Text.Contains("Финансирование"));
        // A slider value of 1.2 must come back as a budget of 1.2 and as the 120% label.
        StandIn.Slide(slider.Number, 1.2f);
        Play.Frames(2);
        Play.Click("Частичная мобилизация");
        Play.Click("Призыв на 1 год");
        // Compared to three decimal places, since the slider value is a float.
        Assert.Equal(1.2f, p.mil.budget, 3);
        Assert.Equal(1, p.mil.mobilization);
        Assert.Equal(1, p.mil.law);
        Assert.True(Play.Shows("Финансирование: 120%"));
        // Reservists are read after the law and mobilisation change, so one month's growth is
        // measured under the new settings.
        float reservists = p.mil.reservists;
        Play.Months(1);
        Assert.True(p.mil.reservists > reservists);
    }

    // ---------- J34 factory lines ----------

    [Fact]
    public void J34_FactoryLineChangedOnTheFactoriesTab()
    {
        Country p = Start();
        Army("Заводы");
        // Checked before Put: the tab's empty message must show while the player has no arms
        // plant.
        Assert.True(Play.Shows("Военных заводов пока нет"));
        Building b = Put("armsplant");
        // Steel in stock gives the new line input to work with over the two months.
        p.stock[Res.Steel] = 500;
        Play.Frames(2);
        Play.Click(EqDB.Get(Eq.Guns).name);
        Assert.Equal(1, b.line);
        Assert.Equal(0f, b.lineProgress);
        Assert.True(Play.Shows("Военный завод №1"));
        Play.Months(2);
        // The plant's lineStatus is the failure message, so a failure shows why nothing was
        // produced.
        Assert.True(p.mil[Eq.Guns] > 0, b.lineStatus);
    }

    [Fact]
    public void J34_LockedLinesAndIdleFactoryStatus()
    {
        Country p = Start();
        Building b = Put("armsplant");
        // With no steel the plant stays idle, and after a month the tab must name steel as the
        // missing resource.
        p.stock[Res.Steel] = 0;
        Army("Заводы");
        string aa = EqDB.Get(Eq.AAGuns).name;
        // The anti-aircraft line is locked: its button is drawn disabled and a click on it is
        // refused.
        Assert.False(StandIn.Controls.First(c => c.Text == aa).Enabled);
        Assert.False(StandIn.Click(aa));
        Play.Months(1);
        Assert.True(Play.Shows("нет ресурса: Сталь"));
        CloseArmy();
        // The panel is closed first so it does not cover the plant's tile. The pause button sits
        // on the building's own card.
        LeftClick(b.x, b.y);
        Play.Click("Приостановить");
        Play.Months(1);
        Army("Заводы");
        Assert.True(Play.Shows("остановлен"));
        // After pausing, the plant shows as stopped and its line is back at 0.
        Assert.Equal(0, b.line);
    }

    // ---------- J35 form a unit ----------

    [Fact]
    public void J35_FormsAnEngineerBrigadeOnTheUnitsTab()
    {
        Country p = Start();
        Put("barracks");
        // With a barracks and 300 reservists the engineer template can form. The result is checked
        // as a third unit after the two starting ones, with reservists down to 100, meaning it
        // used 200.
        p.mil.reservists = 300;
        Army("Войска");
        ClickAfter("Инженерная бригада", "Сформировать");
        Assert.Equal(3, p.mil.units.Count);
        Assert.Equal("1-я инженерная бригада", p.mil.units[2].name);
        Assert.Equal(100f, p.mil.reservists, 1);
        Assert.True(Play.Shows("1-я инженерная бригада"));
    }

    [Fact]
    public void J35_RefusalsShowUnderEachTemplate()
    {
        Country p = Start();
        Army("Войска");
        Assert.True(Play.Shows("Нужно здание: Казармы или Армейская база"));
        Assert.True(Play.Shows("Нужна военная технология: " + MilTechDB.Get("mechinf").name));
        Put("barracks");
        Play.Frames(2);
        // Each requirement is supplied in turn so the next refusal becomes visible. First come the
        // building and tech messages, then the reservist count (the floored current value against
        // 600), then artillery and the army-size limit once there are 5000 reservists, then money.
        Assert.True(Play.Shows("Не хватает резервистов (" + Mathf.FloorToInt(p.mil.reservists) + " из 600)"));
        p.mil.reservists = 5000;
        Play.Frames(2);
        Assert.True(Play.Shows("Не хватает: Артиллерийские орудия (0 из 12)"));
        Assert.True(Play.Shows("Предел численности армии: нужен более высокий уровень мобилизации"));
        p.stock[Res.Money] = 0;
        Play.Frames(2);
        Assert.True(Play.Shows("Не хватает денег"));
        Army("Авиа и флот");
        Assert.True(Play.Shows("Нет свободной базы: Военно-морская база или Порт"));
        // On the air and navy tab, with no naval base or port, no form button may be enabled
        // anywhere on screen.
        Assert.False(StandIn.Controls.Any(c => c.Kind == "button" && c.Text == "Сформировать" && c.Enabled), Play.Screen);
    }

    // ---------- J36 select units ----------

    [Fact]
    public void J36_SelectsByClickStackBoxAndList()
    {
        Country p = Start();
        MilUnit a = Unit(0), b = Unit(1);
        LeftClick(a.x, a.y);
        Assert.Same(a, Play.GM.selUnit);
        Assert.True(Play.Shows("Приказ: Удерживает позицию"));
        // With b on a's tile, a second click on the same tile selects the other unit of the stack.
        b.x = a.x; b.y = a.y;
        LeftClick(a.x, a.y);
        Assert.Same(b, Play.GM.selUnit);
        Play.Key("escape");
        Assert.Null(Play.GM.selUnit);
        // b is moved one tile up and left, so both units lie inside the box from (a.x-3, a.y-3) to
        // (a.x+2, a.y+2).
        b.x = a.x - 1; b.y = a.y - 1;
        Drag(a.x - 3, a.y - 3, a.x + 2, a.y + 2);
        Assert.Equal(2, Play.GM.selUnits.Count);
        Assert.Equal("Выбрано подразделений: 2. Правый клик — приказ всем.", Toast);
        Assert.True(Play.Shows("Выбрано подразделений: 2"));
        Play.Click("Снять выделение");
        Army("Войска");
        // A unit's name in the list also selects it.
        Play.Click(b.name);
        Assert.Same(b, Play.GM.selUnit);
    }

    // ---------- J37 order one unit ----------

    [Fact]
    public void J37_RightClickSendsTheSelectedDivision()
    {
        Country p = Start();
        MilUnit u = Unit(0);
        int x0 = u.x;
        LeftClick(u.x, u.y);
        // The target is six tiles east. After a month the unit must be east of where it started.
        RightClick(u.x + 6, u.y);
        Assert.Equal(Order.Move, u.order);
        Assert.StartsWith(u.name + ": выдвигается, ", Toast);
        Play.Months(1);
        Assert.True(u.x > x0);
    }

    [Fact]
    public void J37_LandOrderRefusals()
    {
        Country p = Start();
        MilUnit u = Unit(0);
        LeftClick(u.x, u.y);
        // Right-clicking the unit's own tile is refused as already there.
        RightClick(u.x, u.y);
        Assert.StartsWith(u.name + " уже на месте", Toast);
        RightClick(38, 119);
        Assert.Equal("Сухопутные войска не ходят по воде. Чтобы переправиться, кликните правой кнопкой по своему кораблю.", Toast);
        // The camera has to move first so the distant tile is on screen for Aim.
        Look(20, 90);
        RightClick(20, 90);   // deep inside a country we are not at war with
        Assert.StartsWith(u.name + ": туда нет сухопутного пути (вода или чужая страна, с которой нет войны)", Toast);
        // After all three refusals the unit is still holding.
        Assert.Equal(Order.Hold, u.order);
    }

    // ---------- J38 group order ----------

    [Fact]
    public void J38_GroupRightClickOrdersEveryBoxedUnit()
    {
        Country p = Start();
        MilUnit a = Unit(0), b = Unit(1);
        Drag(a.x - 3, a.y - 3, a.x + 2, a.y + 2);
        RightClick(a.x + 6, a.y);
        Assert.StartsWith("Приказ выполняют 2 из 2 подразделений", Toast);
        Assert.Equal(Order.Move, a.order);
        Assert.Equal(Order.Move, b.order);
        // Units sent to the same point get distinct targets; the combined key compares the tx,ty
        // pairs.
        Assert.NotEqual(a.tx * 1000 + a.ty, b.tx * 1000 + b.ty);
        // A water target is refused for both land units, which is reported as 0 of 2.
        RightClick(38, 119);
        Assert.StartsWith("Приказ выполняют 0 из 2 подразделений", Toast);
    }

    // ---------- J39 card orders ----------

    [Fact]
    public void J39_OrdersFromTheUnitCard()
    {
        Country p = Start();
        MilUnit u = Unit(0);
        LeftClick(u.x, u.y);
        // The card's move button switches to the order tool, so the next left click picks the
        // target rather than selecting something.
        Play.Click("Двигаться");
        Assert.Equal(Tool.Order, Play.GM.tool);
        Assert.True(Play.Shows("Укажите цель на карте"));
        // In this path the water refusal has no boarding hint, unlike the right-click message in
        // J37.
        LeftClick(38, 119);
        Assert.Equal("Сухопутные войска не ходят по воде", Toast);
        Play.Click("Двигаться");
        LeftClick(u.x + 5, u.y);
        Assert.StartsWith(u.name + ": приказ принят, в пути ", Toast);
        Assert.Equal(Order.Move, u.order);
        // Train and defend-city replace the move order at once from the card, and defend-city
        // names the capital as its city.
        Play.Click("Учения");
        Assert.Equal(Order.Train, u.order);
        Play.Click("Защищать город");
        Assert.Equal(Order.DefendCity, u.order);
        Assert.True(Play.Shows("Приказ: Защищает город — " + p.capital.name));
    }

    [Fact]
    public void J39_ShipStopsOnTheCard()
    {
        Country p = Start();
        // A port on the coast south of the capital gives the patrol boat somewhere to form.
        Put("port", 38, 116);
        MilUnit ship = Formed("patrol");
        LeftClick(ship.x, ship.y);
        RightClick(ship.x, ship.y + 3);
        Assert.StartsWith(ship.name + ": курс проложен", Toast);
        Assert.NotNull(ship.path);
        // Stop clears the course and returns the ship to holding.
        Play.Click("Стоп");
        Assert.Null(ship.path);
        Assert.Equal(Order.Hold, ship.order);
    }

    // ---------- J40 load and unload ----------

    [Fact]
    public void J40_LoadsTroopsSailsAndLandsThem()
    {
        Country p = Start();
        Put("port", 38, 116);
        MilUnit ship = Formed("sealift");
        MilUnit inf = Unit(0);
        // The infantry is moved next to the ship, because loading takes only land units within two
        // tiles.
        NextToShip(inf, ship);
        LeftClick(ship.x, ship.y);
        Play.Click("Погрузить");
        Assert.Equal("Погружено подразделений: 1", Toast);
        Assert.Same(ship, inf.carrier);
        Assert.True(Play.Shows("Десант на борту (1 из 4)"));
        Play.Click("Высадить");
        Assert.Equal("Высажено подразделений: 1", Toast);
        Assert.Null(inf.carrier);
        // Unloading must put the unit on a land tile.
        Assert.False(Play.W.map.IsWater(inf.x, inf.y));
    }

    [Fact]
    public void J40_LoadAndUnloadRefusals()
    {
        Country p = Start();
        Put("port", 38, 116);
        MilUnit ship = Formed("patrol");
        LeftClick(ship.x, ship.y);
        // The empty ship refuses to unload, and with no troops in reach it refuses to load.
        Play.Click("Высадить");
        Assert.Equal("На борту нет войск", Toast);
        Play.Click("Погрузить");
        Assert.StartsWith("Рядом с кораблём (до 2 клеток) нет ваших сухопутных войск.", Toast);
        NextToShip(Unit(0), ship);
        Play.Click("Погрузить");
        // The first press loads unit 0. The second is refused because the patrol boat holds only
        // one unit.
        Play.Click("Погрузить");
        Assert.Equal("На корабле нет места (вмещает 1)", Toast);
        // Moved out to sea, the ship has no shore in reach, so unloading is refused and the unit
        // stays aboard.
        ship.x = 38; ship.y = 125;   // out at sea
        Play.Click("Высадить");
        Assert.StartsWith("Рядом нет берега для высадки", Toast);
        Assert.Same(ship, Unit(0).carrier);
    }

    [Fact]
    public void J37_BoardingByRightClickAndItsRefusals()
    {
        Country p = Start();
        Put("navalbase", 38, 116);
        MilUnit ship = Formed("patrol"), far = Formed("patrol"), sub = Formed("sub");
        far.x = 38; far.y = 125;   // out at sea
        MilUnit a = Unit(0), b = Unit(1);
        LeftClick(b.x, b.y);
        // b is not next to the ship, so the order sends it to walk there, recorded as its
        // boardTarget.
        RightClick(ship.x, ship.y);
        Assert.StartsWith(b.name + " идёт на погрузку, ", Toast);
        Assert.Same(ship, b.boardTarget);
        // a stands next to the ship, so the same right-click boards it at once.
        NextToShip(a, ship);
        LeftClick(a.x, a.y);
        RightClick(ship.x, ship.y);
        Assert.StartsWith(a.name + " поднялась на борт", Toast);
        Army("Войска");
        // a is selected through the unit list. A right-click on land then tells it to unload
        // through the ship's button.
        Play.Click(a.name);
        CloseArmy();
        RightClick(38, 110);
        Assert.StartsWith(a.name + " на борту корабля: выберите корабль и нажмите «Высадить»", Toast);
        // Selection is set directly. b's boarding is then refused because the patrol boat already
        // holds a.
        Play.GM.selUnit = b;
        RightClick(ship.x, ship.y);
        Assert.StartsWith("На корабле нет места (вмещает 1)", Toast);
        // The submarine is placed beside the ship and refuses troops because of its type.
        sub.x = ship.x; sub.y = ship.y + 1;
        RightClick(sub.x, sub.y);
        Assert.StartsWith(sub.name + " не берёт войска на борт", Toast);
        // far sits out at sea, which brings up the distance-from-shore refusal.
        RightClick(far.x, far.y);
        Assert.StartsWith("Корабль далеко от берега: подведите его вплотную к суше, где стоят войска", Toast);
    }

    [Fact]
    public void J37_ShipOrdersAndRefusals()
    {
        Country p = Start();
        Put("port", 38, 116);
        MilUnit ship = Formed("patrol"), lift = Formed("sealift");
        LeftClick(ship.x, ship.y);
        // A coastal tile of the player's own country gives an attack order to approach, with a
        // reminder that firing needs a war.
        RightClick(40, 116);
        Assert.StartsWith(ship.name + " подходит к берегу. Стрелять можно только по стране, с которой идёт война.", Toast);
        Assert.Equal(Order.Attack, ship.order);
        // This tile lies inland near the capital, so the ship cannot reach it by sea.
        RightClick(38, 110);
        Assert.StartsWith(ship.name + ": Туда не подойти с моря", Toast);
        Country t = Play.W.countries[2];
        // War with country 2 makes its coast a fire target, and ax records the target's x.
        Play.W.diplo.DeclareWar(p, t);
        Look(7, 90);
        RightClick(7, 90);
        Assert.StartsWith(ship.name + ": подойти и открыть огонь по берегу.", Toast);
        Assert.Equal(7, ship.ax);
        // The sealift has no guns, so the same target only brings it to the shore.
        Play.GM.selUnit = lift;
        RightClick(7, 90);
        Assert.StartsWith(lift.name + " подходит к берегу (орудий нет).", Toast);
        Look(43, 45);
        // An inland lake is water with no sea route to it.
        RightClick(43, 45);   // an inland lake
        Assert.StartsWith(lift.name + ": Туда нет морского пути", Toast);
    }

    [Fact]
    public void J37_AirStrikeRebaseAndRefusals()
    {
        Country p = Start();
        Building home = Put("airbase");
        MilUnit wing = Formed("bomber");
        // Forming sets the wing's home to the only airbase.
        Assert.Same(home, wing.home);
        LeftClick(home.x, home.y);
        Assert.Same(wing, Play.GM.selUnit);
        RightClick(home.x, home.y);
        Assert.StartsWith(wing.name + " уже базируется здесь", Toast);
        // The player's own land away from an airbase is neither a rebase nor a strike target.
        RightClick(p.capital.x - 4, p.capital.y + 4);
        Assert.StartsWith("Авиации нужна цель: своя база (перебазирование) или территория противника (удар)", Toast);
        Building second = Put("airbase", 44, 110);
        RightClick(second.x, second.y);
        Assert.StartsWith(wing.name + " перебазируется: Авиабаза", Toast);
        Assert.Same(second, wing.home);
        // Four recon wings formed after the rebase must all go to the first base, filling it. The
        // next rebase to it is then refused.
        for (int k = 0; k < 4; k++) Assert.Same(home, Formed("reconair").home);
        RightClick(home.x, home.y);
        Assert.Equal("На этой базе нет свободных мест", Toast);
        Country t = Play.W.countries[2];
        Play.W.diplo.DeclareWar(p, t);
        Look(20, 90);
        RightClick(20, 90);
        Assert.StartsWith(wing.name + ": бомбардировка", Toast);
        Assert.Equal(Mission.Bombing, wing.mission);
        Assert.Equal(20, wing.ax);
        // The target is a finished enemy building within 35 tiles of the wing; 35 is the range the
        // out-of-range message names.
        Building target = t.buildings.First(b => b.built && Military.Dist(b.x, b.y, wing.x, wing.y) <= 35);
        Look(target.x, target.y);
        RightClick(target.x, target.y);
        Assert.StartsWith(wing.name + " наносит удары по зданию «" + target.Name + "»", Toast);
        Country far = Play.W.countries[3];
        Play.W.diplo.DeclareWar(p, far);
        Look(far.capital.x, far.capital.y);
        // Country 3's capital must lie beyond that range, and the test asserts the refusal.
        RightClick(far.capital.x, far.capital.y);
        Assert.StartsWith("Цель вне радиуса действия (35 кл.) — перебазируйтесь ближе", Toast);
    }

    // ---------- J41 air mission ----------

    [Fact]
    public void J41_AirMissionButtonsOnTheAirTab()
    {
        Country p = Start();
        Put("airbase");
        MilUnit wing = Formed("fighter");
        Army("Авиа и флот");
        Assert.True(Play.Shows(wing.name));
        // The superiority button on the wing's row of the air tab.
        ClickAfter(wing.name, "Господство");
        Assert.Equal(Mission.Superiority, wing.mission);
        // Clicking the wing's name selects it, so after the panel closes the card's support button
        // applies to it.
        Play.Click(wing.name);
        CloseArmy();
        Play.Click("Поддержка");
        Assert.Equal(Mission.GroundSupport, wing.mission);
    }

    // ---------- J42 disband ----------

    [Fact]
    public void J42_DisbandFromTheCardAndTheAirTab()
    {
        Country p = Start();
        MilUnit u = Unit(0);
        float reservists = p.mil.reservists;
        LeftClick(u.x, u.y);
        Play.Click("Расформировать");
        Assert.True(u.dead);
        Assert.Single(p.mil.units);
        Assert.Null(Play.GM.selUnit);
        // Disbanding returns 600 reservists, as the assertion expects for the starting unit.
        Assert.Equal(reservists + 600f, p.mil.reservists, 1);
        Put("airbase");
        MilUnit wing = Formed("fighter");
        Army("Авиа и флот");
        // The X on the wing's row disbands it. With nothing left, the tab shows its empty message.
        ClickAfter(wing.name, "X");
        Assert.True(wing.dead);
        Assert.True(Play.Shows("Авиации и флота пока нет."));
    }

    [Fact]
    public void J42_ShipWithTroopsAboardIsNotDisbanded()
    {
        Country p = Start();
        Put("port", 38, 116);
        MilUnit ship = Formed("sealift");
        NextToShip(Unit(0), ship);
        // Loading goes straight through Military.LoadNearby, which returns the toast text.
        Assert.Equal("Погружено подразделений: 1", Military.LoadNearby(Play.W, ship));
        LeftClick(ship.x, ship.y);
        Play.Click("Расформировать");
        Assert.False(ship.dead);
        // The refusal goes to the notification log, checked with Noted, and the ship survives.
        Assert.True(Play.Noted(ship.name + ": сначала высадите войска с борта"));
    }

    // ---------- J43 formations and commanders ----------

    [Fact]
    public void J43_BuildsAnArmyUnderAFrontWithCommanders()
    {
        Country p = Start();
        MilUnit u = Unit(0);
        Army("Организация");
        Play.Click("+ Армия");
        Play.Click("+ Группа армий");
        // Level 1 is the army and level 2 the front created just before.
        Formation army = p.mil.formations.First(f => f.level == 1), front = p.mil.formations.First(f => f.level == 2);
        Assert.Equal("1-я армия", army.name);
        Assert.Equal("Северный фронт", front.name);
        ClickAfter("1-я армия", "Назначить командира");
        Assert.Same(p.mil.commanders[0], army.commander);
        Assert.Same(army, p.mil.commanders[0].assigned);
        // After this click the army must have the front as its parent and appear among its
        // children.
        ClickAfter("1-я армия", "Без фронта");
        Assert.Same(front, army.parent);
        Assert.Contains(army, front.children);
        ClickAfter(u.name, "в соединение");
        Assert.Same(army, u.formation);
        Assert.True(Play.Shows(p.mil.commanders[0].name));
        // Deleting the front detaches the army without deleting it. Deleting the army then frees
        // its unit and its commander.
        ClickAfter("Северный фронт", "X");
        Assert.DoesNotContain(front, p.mil.formations);
        Assert.Null(army.parent);
        ClickAfter("1-я армия", "X");
        Assert.Null(u.formation);
        Assert.Null(p.mil.commanders[0].assigned);
        Assert.True(Play.Shows("в резерве"));
    }

    // ---------- J44 formation order ----------

    [Fact]
    public void J44_OrdersAWholeArmy()
    {
        Country p = Start();
        // The formation is built with direct calls so the test starts at the order step.
        Formation army = Military.CreateFormation(p, 1, Domain.Land);
        Military.AssignUnit(Unit(0), army);
        Military.AssignUnit(Unit(1), army);
        Army("Организация");
        ClickAfter("1-я армия", "Двигаться");
        // The formation waiting for a target is held in orderFormation until the map is clicked.
        Assert.Same(army, Play.GM.orderFormation);
        CloseArmy();
        Assert.True(Play.Shows("Приказ соединению «1-я армия»: укажите цель на карте"));
        // One click moves every unit of the army, each with its own path.
        LeftClick(44, 107);
        Assert.All(army.units, u => Assert.Equal(Order.Move, u.order));
        Assert.All(army.units, u => Assert.NotNull(u.path));
        Army("Организация");
        ClickAfter("1-я армия", "Защищать город");
        Assert.All(army.units, u => Assert.Equal(Order.DefendCity, u.order));
    }

    // ---------- J45 nuclear strike ----------

    [Fact]
    public void J45_NuclearStrikeOnAnEnemyCity()
    {
        Country p = Start();
        Country t = Play.W.countries[2];
        Play.W.diplo.DeclareWar(p, t);
        p.mil.nukes = 1;
        float pop = t.capital.population;
        Army("Обзор");
        Play.Click("Ядерный удар");
        Assert.Equal(Tool.Nuke, Play.GM.tool);
        Assert.StartsWith("Выберите цель ядерного удара", Toast);
        CloseArmy();
        // The player's own capital is refused, and the warhead count stays at 1.
        LeftClick(p.capital.x, p.capital.y);
        Assert.Equal("Выберите цель ядерного удара на территории противника", Toast);
        Assert.Equal(1, p.mil.nukes);
        Army("Обзор");
        Play.Click("Ядерный удар");
        CloseArmy();
        Look(t.capital.x, t.capital.y);
        // The strike must cut the capital's population below 30% of its earlier value and kill
        // every enemy unit within 3 tiles.
        LeftClick(t.capital.x, t.capital.y);
        Assert.Equal(0, p.mil.nukes);
        Assert.True(t.capital.population < pop * 0.3f);
        Assert.True(Play.Noted(p.name + " нанесла ядерный удар по территории страны " + t.name));
        Assert.All(t.mil.units.Where(u => Military.Dist(u.x, u.y, t.capital.x, t.capital.y) <= 3), u => Assert.True(u.dead));
        Army("Обзор");
        // With no warheads left, the strike button is no longer drawn.
        Assert.False(Play.Shows("Ядерный удар"));
    }

    // ---------- J46 combat and the computer's armies ----------

    [Fact]
    public void J46_WarOverMonthsFightsCapturesBombsAndMovesArmies()
    {
        Country p = Start();
        Country t = Play.W.countries[2];
        // Here country 2 declares war, so the player is the defender.
        Play.W.diplo.DeclareWar(t, p);
        Put("airbase");
        MilUnit wing = Formed("bomber");
        wing.mission = Mission.Bombing;
        MilUnit u = Unit(0);
        // The unit is placed deep in enemy land, and Look brings the area onto the screen for the
        // clicks.
        u.x = 21; u.y = 80;     // landed near the enemy capital
        Look(21, 72);
        LeftClick(u.x, u.y);
        RightClick(t.capital.x, t.capital.y);
        Assert.StartsWith(u.name + ": наступает, ", Toast);
        int tiles = p.tiles;
        // Three months of war must show captured tiles, losses on both sides, the enemy defending
        // its capital with at least two units under orders, a bomber strike, and a damaged
        // building.
        Play.Months(3);
        Assert.True(p.tiles > tiles);
        Assert.True(u.strength < 1f);
        Assert.Contains(t.mil.units, e => e.strength < 1f);
        Assert.Contains(t.mil.units, e => e.order == Order.DefendCity && e.targetCity == t.capital);
        Assert.True(t.mil.units.Count(e => e.order != Order.Hold) >= 2);
        Assert.True(wing.hitMonth > 0);
        Assert.Contains(t.buildings, b => b.damage > 0);
    }
}
