using System;
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

public class EconomyJobTests
{
    [Fact]
    public void J14_SetsTheTaxRateWithTheSlider()
    {
        Country c = Play.Game();
        Play.Click("Экономика");
        var slider = StandIn.Controls.First(k => k.Kind == "slider" && k.Text.StartsWith("Налоги"));
        // 0.35 on the slider becomes a tax rate of 0.35. A month later, tax income is higher than
        // the figure from before the change.
        StandIn.Slide(slider.Number, 0.35f);
        Play.Frames(2);
        Assert.Equal(0.35f, c.taxRate, 3);
        Assert.True(Play.Shows("Налоги: 35%"));
        float before = c.taxIncome;
        Play.Months(1);
        Assert.True(c.taxIncome > before);
    }

    [Fact]
    public void J15_InspectsTopBarTooltipPanelAndCards()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Assert.True(Play.Shows("Деньги: 3000"));
        Assert.True(Play.Shows("Население: " + Mathf.RoundToInt(c.population)));
        // The mouse is placed near the top-left of the screen, over the wood entry in the top bar,
        // so its tooltip shows the stock of 80.
        StandIn.MouseTo(new Vector2(30, Screen.height - 65));
        Play.Frames(2);
        Assert.True(Play.Shows("Дерево   на складе 80"));
        Assert.True(Play.Shows("Производят:"));
        Play.Click("Экономика");
        Assert.True(Play.Shows("Экономика и население"));
        Assert.True(Play.Shows("Рабочая сила:"));
        Play.Click("Экономика");
        var m = Play.W.map;
        // Looks for a tile in the capital's city area with no living unit on it, so the click
        // opens the city card and not a unit.
        Vector2Int ct = JobsEcon.Spot(c, (x, y) => m.cityArea[m.Idx(x, y)] == c.capital
            && !c.mil.units.Any(u => !u.dead && u.x == x && u.y == y));
        Play.LeftClickTile(ct.x, ct.y);
        Assert.True(Play.Shows(c.capital.name + " — деревня, столица"));
        Building farm = c.buildings.First(b => b.def.id == "farm");
        Play.LeftClickTile(farm.x, farm.y);
        Assert.True(Play.Shows("Работает, эффективность"));
        Vector2Int t = JobsEcon.Site(c, "house");
        Play.LeftClickTile(t.x, t.y);
        Assert.True(Play.Shows("Плодородие:"));
        Assert.True(Play.Shows(MapData.BiomeNames[(int)Play.W.map.biome[Play.W.map.Idx(t.x, t.y)]]));
    }

    [Fact]
    public void J16_ResearchesAndSwitchesACivilTech()
    {
        Country c = Play.Game();
        Play.Key("t");
        JobsEcon.ClickNode("Севооборот");
        Play.Click("Исследовать");
        Assert.Equal("Севооборот", c.researching.name);
        Assert.True(Play.Shows("Изучается: Севооборот"));
        Assert.True(Play.Shows("мес.)"));
        Play.Months(1);
        Assert.True(c.researchProgress > 0);
        JobsEcon.ClickNode("Металлургия");
        // Switching to another tech resets research progress to 0.
        Play.Click("Переключиться");
        Assert.Equal("Металлургия", c.researching.name);
        Assert.Equal(0f, c.researchProgress);
    }

    [Fact]
    public void J17_ResearchesAMilitaryTech()
    {
        Country c = Play.Game();
        Play.Click("Армия");
        Play.Click("Технологии");
        JobsEcon.ClickNode("Строевая подготовка");
        Play.Click("Исследовать");
        Assert.Equal("Строевая подготовка", c.mil.researching.name);
        Assert.True(Play.Shows("Изучается: Строевая подготовка"));
        Play.Months(1);
        Assert.True(c.mil.researchProgress > 0);
    }

    [Fact]
    public void J16_J17_ShowWhyATechCannotBeResearched()
    {
        Country c = Play.Game(year: "1850");
        Play.Key("t");
        JobsEcon.ClickNode("Севооборот");
        Assert.True(Play.Shows("Изучено"));
        JobsEcon.ClickNode("Электричество");
        Assert.True(Play.Shows("Станет доступно"));
        // Chooses a tech allowed for the year but neither known nor researchable. The panel marks
        // it unavailable, and the Research command leaves researching null.
        TechDef blocked = TechDB.All.First(t => Play.W.TechYearOk(t) && !c.techs.Contains(t.id) && !c.CanResearch(t));
        JobsEcon.ClickNode(blocked.name);
        Assert.True(Play.Shows("Недоступно"));
        Play.GM.Exec(Command.Make(Op.Research, 0, 0, 0, 0, blocked.id));
        Assert.Null(c.researching);
        Play.Key("t");
        Play.Click("Армия");
        Play.Click("Технологии");
        // A military tech whose year has not come is shown as coming later and cannot be started
        // either.
        MilTechDef late = MilTechDB.All.First(t => !Military.TechYearOk(Play.W, t));
        JobsEcon.ClickNode(late.name);
        Assert.True(Play.Shows("Станет доступно"));
        Play.GM.Exec(Command.Make(Op.MilResearch, 0, 0, 0, 0, late.id));
        Assert.Null(c.mil.researching);
    }

    [Fact]
    public void J18_BuysAndSellsOnTheWorldMarket()
    {
        Country c = Play.Game();
        Play.Click("Экономика");
        // Sets the trade amount to 50. Wood goes from 80 to 130, money falls by 50 times the buy
        // price, and the trade limit of 100 is half used.
        Play.Click("50");
        float money = c.stock[Res.Money], price = Play.W.market.BuyPrice(Play.W, c, Res.Wood);
        Play.Click("Купить");
        Assert.Equal(130f, c.stock[Res.Wood], 2);
        Assert.Equal(money - 50 * price, c.stock[Res.Money], 1);
        Assert.True(Play.Shows("Лимит: 50 / 100"));
        // Buying pushes the wood price above its base price.
        Assert.True(Play.W.market.price[(int)Res.Wood] > ResDB.BasePrice[(int)Res.Wood]);
        money = c.stock[Res.Money];
        Play.Click("Продать");
        Assert.Equal(80f, c.stock[Res.Wood], 2);
        Assert.True(c.stock[Res.Money] > money);
        // Selling 50 wood uses the rest of the limit, so tradeUsed reaches 100.
        Assert.Equal(100f, c.tradeUsed, 2);
    }

    [Fact]
    public void J18_RefusesPastTheTradeLimitAndWithoutGoods()
    {
        Country c = Play.Game();
        Play.Click("Экономика");
        // With the amount at 200, selling steel is refused. Buying is capped at the limit of 100,
        // so a second purchase and a sale are both refused.
        Play.Click("200");
        Play.Click("Все товары");
        int steel = StandIn.Controls.First(k => k.Text.Contains("Сталь")).Number;
        Assert.True(StandIn.Click(StandIn.Controls.First(k => k.Number > steel && k.Text == "Продать").Number));
        Play.Frames(2);
        Assert.Equal("Продажа невозможна: нет товара или исчерпан лимит торговли", Play.GM.toast);
        Play.Click("Купить");
        Assert.Equal(100f, c.tradeUsed, 2);
        Play.Click("Купить");
        Assert.Equal("Покупка невозможна: проверьте деньги, место на складе и лимит торговли", Play.GM.toast);
        Play.Click("Продать");
        Assert.Equal("Продажа невозможна: нет товара или исчерпан лимит торговли", Play.GM.toast);
    }

    [Fact]
    public void J31_RunsAHotelPricesAdsAndUpgrades()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Vector2Int t = JobsEcon.Site(c, "hotel");
        Play.Key("b");
        Play.Click("Развлечения");
        Play.Click("Гостиница");
        Play.LeftClickTile(t.x, t.y);
        Building b = JobsEcon.At(t.x, t.y);
        Assert.Equal("hotel", b.def.id);
        // Escape closes the build menu. Pressing b again and clicking the tile shows the card of
        // the hotel still being built.
        Play.Key("escape");
        Play.Key("b");
        Play.LeftClickTile(t.x, t.y);
        Assert.True(Play.Shows("Объект ещё строится"));
        // Four months complete construction, and only then do the price, ads and upgrade controls
        // act.
        Play.Months(4);
        Assert.True(b.built);
        Play.Click("Высокая");
        Assert.Equal(1, b.priceLvl);
        Play.Click("Реклама: выключена");
        Assert.True(b.ads);
        float money = c.stock[Res.Money];
        Play.Click("Купить");
        Assert.True(b.HasUp(0));
        Assert.Equal("Куплено: Больше номеров", Play.GM.toast);
        Assert.True(c.stock[Res.Money] < money);
        Play.Months(1);
        Assert.True(b.visitors > 0);
        Assert.True(Play.Shows("Посетители:"));
        Assert.True(Play.Shows("Реклама: включена"));
    }

    [Fact]
    public void J31_RefusesUnknownUnbuiltOwnedAndUnaffordableUpgrades()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Vector2Int t = JobsEcon.Site(c, "hotel");
        // The last argument false places the hotel unbuilt. The first purchase is refused until
        // Complete finishes it.
        Building b = Play.W.PlaceBuilding(BuildingDB.Get("hotel"), t.x, t.y, c, false);
        Assert.Equal("Объект ещё строится", Play.GM.Exec(Command.Make(Op.LeisureBuy, t.x, t.y, 0)));
        Play.W.Complete(b);
        // Upgrade index 9 does not exist. Index 0 is bought once, and buying it again is refused.
        Assert.Equal("Нет такого улучшения", Play.GM.Exec(Command.Make(Op.LeisureBuy, t.x, t.y, 9)));
        Play.GM.Exec(Command.Make(Op.LeisureBuy, t.x, t.y, 0));
        Assert.Equal("Уже есть", Play.GM.Exec(Command.Make(Op.LeisureBuy, t.x, t.y, 0)));
        c.stock[Res.Money] = 1;
        Play.LeftClickTile(t.x, t.y);
        // With money at 1, the card disables the buy buttons, and the command itself refuses
        // upgrade 1.
        Assert.Contains(StandIn.Controls, k => k.Text.StartsWith("Купить") && !k.Enabled);
        Assert.Equal("Не хватает денег", Play.GM.Exec(Command.Make(Op.LeisureBuy, t.x, t.y, 1)));
        Assert.False(b.HasUp(1));
    }

    [Fact]
    public void J32_ReviewsTourismInTheEconomyPanel()
    {
        Country c = Play.Game();
        JobsEcon.Settle();
        Play.Click("Экономика");
        Assert.True(Play.Shows("Пока нет ни одного развлекательного объекта"));
        // The hotel is placed only after the empty-tourism message is checked. A month later the
        // panel shows tourist counts and a row for the hotel.
        Building b = JobsEcon.Built(c, "hotel");
        Play.Months(1);
        Assert.True(Play.Shows("Туристов в месяц:"));
        var row = StandIn.Controls.First(k => k.Text.StartsWith(b.Name + " " + c.capital.name));
        Assert.Contains("пос.   прибыль", row.Text);
        // «Показать» after the hotel's row selects that building in the game manager.
        Assert.True(StandIn.Click(StandIn.Controls.First(k => k.Number > row.Number && k.Text == "Показать").Number));
        Play.Frames(2);
        Assert.Same(b, Play.GM.selBuilding);
    }
}
