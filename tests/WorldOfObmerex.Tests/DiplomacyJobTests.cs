using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>J19–J30: the diplomacy panel (bottom-bar «Дипломатия»), its trade window and the UN section.</summary>
public class DiplomacyJobTests
{
    static Diplomacy D => Play.W.diplo;

    /// <summary>A started game with the diplomacy panel open. No random event comes for two years:
    /// its dialog would pause the clock that Play.Months runs.</summary>
    static Country Open(string year = null)
    {
        Country p = Play.Game(year: year);
        // Restarts the random-event timer from the current month, so the two-year quiet period
        // counts from here.
        p.lastEventMonth = Play.W.month;
        Play.Click("Дипломатия");
        return p;
    }

    /// <summary>
    /// Adds the gap between the target and the current relation. With a current relation of 3 and v
    /// = 10 it adds 7, so the relation ends at v without any other path being needed to set it.
    /// </summary>
    static void SetRel(Country a, Country b, float v) { D.AddRel(a, b, v - D.Rel(a, b)); }

    /// <summary>Clicks the button containing text in country c's row of the panel.</summary>
    static void ClickFor(Country c, string text)
    {
        var cs = StandIn.Controls;
        // A row is found by its label, whose trimmed text starts with the country name followed by
        // four spaces. The loop stops at the first match, so row is the index of the earliest such
        // label.
        int row = -1;
        for (int i = 0; i < cs.Count && row < 0; i++)
            if (cs[i].Kind == "label" && cs[i].Text.Trim().StartsWith(c.name + "    ")) row = i;
        Assert.True(row >= 0, "no row for " + c.name + ":\n" + Play.Screen);
        // Only controls after the row label are searched, so a button with the same text in an
        // earlier row is never taken.
        for (int i = row + 1; i < cs.Count; i++)
            if (cs[i].Kind == "button" && cs[i].Text.Contains(text))
            {
                Assert.True(StandIn.Click(cs[i].Number));
                // Two frames let the panel rebuild after the click before the next Shows or Click
                // reads the screen.
                Play.Frames(2);
                return;
            }
        Assert.Fail("no «" + text + "» for " + c.name + ":\n" + Play.Screen);
    }

    static void TypeField(string label, string text)
    {
        // Picks the first field whose text contains label, so a label must identify a single field
        // in the open window.
        var f = StandIn.Controls.First(c => c.Kind == "field" && c.Text.Contains(label));
        StandIn.Type(f.Number, text);
        Play.Frames(2);
    }

    /// <summary>
    /// Sends a command for the player's country as if a control had issued it. The string argument
    /// is always empty, and the return value is the refusal or result message the UI would show.
    /// </summary>
    static string Exec(Op op, int a = 0, int b = 0, int d = 0, int e = 0, float f0 = 0, float f1 = 0) =>
        Play.GM.Exec(Command.Make(op, a, b, d, e, "", f0, f1));

    // ---------- J19 offers ----------

    [Fact]
    public void J19_AcceptsAndDeclinesOffers()
    {
        Country p = Play.Game(), a = Play.W.countries[1], b = Play.W.countries[2];
        // Queues two offers to the player with kinds 0 and 1. The panel badge then counts both,
        // and the kind-0 offer is listed first.
        D.AddOffer(a, 0, p);
        D.AddOffer(b, 1, p);
        Play.Frames(2);
        Assert.True(Play.Shows("Дипломатия (2)"));
        Play.Click("Дипломатия");
        Assert.True(Play.Shows(a.name + " предлагает торговый договор"));
        // Accepting the first offer signs the trade treaty with a. The second Click then declines
        // b's offer, so no offers remain and no alliance with b appears.
        Play.Click("Принять");
        Assert.True(D.HasTrade(p, a));
        Assert.True(Play.Noted("Торговый договор заключён: " + a.name));
        Play.Click("Отклонить");
        Assert.Empty(D.offers);
        Assert.False(D.Allied(p, b));
        Assert.False(Play.Shows("Принять"));
    }

    // ---------- J20 trade treaty ----------

    [Fact]
    public void J20_SignsATradeTreatyInTheTradeWindow()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 10);
        ClickFor(a, "Торговый договор…");
        Play.Click("Предложить обычный торговый договор");
        Assert.True(Play.Shows("Торговый договор заключён: " + a.name));
        Assert.True(Play.Shows("Торговый договор действует"));
        Assert.True(D.HasTrade(p, a));
        // A treaty signed at relation 10 leaves it at 15, so signing adds 5.
        Assert.Equal(15, D.Rel(p, a));
    }

    [Fact]
    public void J20_TradeTreatyRefusals()
    {
        Country p = Open(), a = Play.W.countries[1], b = Play.W.countries[2];
        SetRel(p, a, 0);
        ClickFor(a, "Торговый договор…");
        Play.Click("Предложить обычный торговый договор");
        Assert.True(Play.Shows(a.name + " отклоняет предложение (нужны отношения от +5)"));
        // Setting the trade flag in both directions is enough for ProposeTrade to treat the treaty
        // as existing.
        D.trade[p.id, b.id] = D.trade[b.id, p.id] = true;
        Assert.Equal("Договор уже действует", Exec(Op.ProposeTrade, b.id));
        D.DeclareWar(p, a);
        // A war declared after the failed proposal makes any later proposal return the war message
        // before other checks.
        Assert.Equal("Мы воюем", Exec(Op.ProposeTrade, a.id));
        Assert.False(D.HasTrade(p, a));
    }

    // ---------- J21 goods contract ----------

    [Fact]
    public void J21_SignsAGoodsContractThatDeliversMonthly()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        ClickFor(a, "Торговый договор…");
        Play.Click("Я продаю");
        // Picks the preset quantity 10. The window then previews a's answer before anything is
        // proposed.
        Play.Click("10");
        Assert.True(Play.Shows(a.name + " согласится на эти условия."));
        Play.Click("Предложить поставки");
        Assert.True(Play.Shows(a.name + " соглашается: вы поставляете зерно 10 в месяц"));
        Treaty t = D.treaties.Single(x => x.IsGoods);
        // The player sells grain, so a is the payer and the player is the receiver of money.
        Assert.Same(a, t.payer);
        Assert.Same(p, t.receiver);
        Assert.True(Play.Shows("вы поставляете зерно 10/мес"));
        Play.Months(1);
        // A 120-month contract drops to 119 after one month. shortMonths stays 0 because the full
        // 10 grain was delivered.
        Assert.Equal(119, t.months);
        Assert.Equal(0, t.shortMonths);
        Assert.True(Play.Noted("Договор о поставках: " + p.name + " поставляет " + a.name + " зерно 10"));
    }

    [Fact]
    public void J21_TradeWindowShowsWhyTheContractIsRefused()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        ClickFor(a, "Торговый договор…");
        Play.Click("Я продаю");
        // A quantity of 0 is rejected in the preview before any price check.
        TypeField("Количество", "0");
        Assert.True(Play.Shows("Укажите количество товара"));
        TypeField("Количество", "100");
        Assert.True(Play.Shows(a.name + " отказывается: ей не по карману больше ~"));
        TypeField("Количество", "10");
        TypeField("платят", "500");
        Assert.True(Play.Shows(a.name + " отказывается: готова платить не больше ~"));
        // With a's grain stock at storageCap, the refusal reason becomes full storage even though
        // quantity and price were acceptable.
        a.stock[Res.Grain] = a.storageCap;
        Play.Frames(2);
        Assert.True(Play.Shows(a.name + " отказывается: её склады этим товаром и так полны"));
        Play.Click("Я покупаю");
        TypeField("Количество", "500");
        Assert.True(Play.Shows(a.name + " отказывается: может поставлять не больше ~"));
        TypeField("Количество", "10");
        TypeField("платите", "1");
        Assert.True(Play.Shows(a.name + " отказывается: хочет не меньше ~"));
        // At relation −50 the panel shows only the general refusal below −40 instead of a
        // contract-specific reason.
        SetRel(p, a, -50);
        Play.Frames(2);
        Assert.True(Play.Shows(a.name + " не желает иметь с вами дел (отношения ниже −40)"));
    }

    [Fact]
    public void J21_GoodsProposalsRefusedOnSigning()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        ClickFor(a, "Торговый договор…");
        Play.Click("Я продаю");
        Play.Click("10");
        // The preview accepted the terms, but emptying the grain stock makes the signing step
        // refuse them. Stock is checked again when the proposal is sent.
        p.stock[Res.Grain] = 0;
        Play.Click("Предложить поставки");
        Assert.True(Play.Shows("У вас нет столько товара: зерно"));
        Play.Click("Я покупаю");
        TypeField("Количество", "5");
        p.stock[Res.Money] = 0;
        Play.Click("Предложить поставки");
        Assert.True(Play.Shows("Не хватает денег даже на первый платёж"));
        // Arguments are target id, resource, 1, 120 months, quantity 10 and price. A negative
        // price is refused before stock or money checks.
        Assert.Equal("Цена не может быть отрицательной", Exec(Op.ProposeGoods, a.id, (int)Res.Grain, 1, 120, 10, -5));
        p.stock[Res.Money] = 3000;
        p.stock[Res.Grain] = 200;
        Exec(Op.ProposeGoods, a.id, (int)Res.Grain, 1, 120, 10, 30);
        // The first contract signs, so a second one for the same resource with the same country is
        // refused.
        Assert.Equal("Договор на поставки этого товара уже действует", Exec(Op.ProposeGoods, a.id, (int)Res.Grain, 1, 120, 10, 30));
        D.DeclareWar(p, a);
        Assert.Equal("Мы воюем", Exec(Op.ProposeGoods, a.id, (int)Res.Grain, 1, 120, 10, 30));
        // Declaring war ends the contract signed above, so no treaties remain.
        Assert.Empty(D.treaties);
    }

    // ---------- J22 cash deal ----------

    [Fact]
    public void J22_SignsACashDeal()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        ClickFor(a, "Торговый договор…");
        // The default offer has the player paying 50 a month for 120 months, which the
        // confirmation shows as 10 years.
        Play.Click("Предложить");
        Assert.True(Play.Shows(a.name + " соглашается: вы платите 50 в месяц, срок 10 лет"));
        Treaty t = D.Deal(p, a);
        Assert.Same(p, t.payer);
        Assert.True(D.HasTrade(p, a));
        Play.Months(1);
        Assert.True(Play.Shows("Платежи по договорам: -50 в месяц"));
        // After one month the payment shows as −50 in the monthly summary, and the term drops from
        // 120 to 119.
        Assert.Equal(119, t.months);
    }

    [Fact]
    public void J22_CashDealRefusals()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        ClickFor(a, "Торговый договор…");
        Play.Click("Я плачу");
        Assert.True(Play.Shows(a.name + " готова платить вам до ~"));
        // Each press raises the amount a would pay. Three presses go past the ceiling shown after
        // «Я плачу», so the deal is refused and Deal returns null.
        Play.Click("+");
        Play.Click("+");
        Play.Click("+");
        Play.Click("Предложить");
        Assert.True(Play.Shows(a.name + " отказывается: готова платить не больше ~"));
        Assert.Null(D.Deal(p, a));
        // A paid deal started in the other direction, with a paying, still blocks a new
        // ProposeDeal between the same pair.
        D.StartDeal(a, p, 10, 60);
        Assert.Equal("Платный договор уже действует", Exec(Op.ProposeDeal, a.id, 1, 120, 0, 50));
    }

    // ---------- J23 cancel ----------

    [Fact]
    public void J23_CancelsATreatyFromThePanel()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 20);
        D.StartDeal(p, a, 50, 120);
        Play.Frames(2);
        Assert.True(Play.Shows("Договор: вы платите 50/мес"));
        ClickFor(a, "Расторгнуть");
        // Cancelling removes the deal and the trade flag it set. The relation ends at 13, as
        // asserted below.
        Assert.True(Play.Shows("Договор с " + a.name + " расторгнут (−15 к отношениям)"));
        Assert.Empty(D.treaties);
        Assert.False(D.HasTrade(p, a));
        Assert.Equal(13, D.Rel(p, a));
        // Once the treaty is gone, a second cancel of the same pair returns the no-treaty message.
        Assert.Equal("Договора нет", Exec(Op.CancelTreaty, p.id, a.id, -1));
    }

    // ---------- J24 alliance ----------

    [Fact]
    public void J24_MakesAnAlliance()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 60);
        ClickFor(a, "Союз");
        Assert.True(Play.Shows("Заключён союз: " + a.name));
        Assert.True(D.Allied(p, a));
        Assert.True(Play.Shows("Союз    Отношения"));
    }

    [Fact]
    public void J24_AllianceRefusals()
    {
        Country p = Open(), a = Play.W.countries[1];
        // At 50 the alliance is refused because the threshold is +55. Raising the relation to 60
        // lets the first of the next two clicks succeed, and the second reports the existing
        // alliance.
        SetRel(p, a, 50);
        ClickFor(a, "Союз");
        Assert.True(Play.Shows(a.name + " не готова к союзу (нужны отношения от +55)"));
        Assert.False(D.Allied(p, a));
        SetRel(p, a, 60);
        ClickFor(a, "Союз");
        ClickFor(a, "Союз");
        Assert.True(Play.Shows("Союз уже заключён"));
    }

    // ---------- J25 gift ----------

    [Fact]
    public void J25_GivesAGift()
    {
        Country p = Open(), a = Play.W.countries[1];
        SetRel(p, a, 0);
        float mine = p.stock[Res.Money], theirs = a.stock[Res.Money];
        ClickFor(a, "Подарок 500");
        Assert.True(Play.Shows("Подарок принят, отношения улучшились"));
        Assert.Equal(mine - 500, p.stock[Res.Money]);
        Assert.Equal(theirs + 500, a.stock[Res.Money]);
        // From relation 0 a 500 gift raises it to 12. The money moves one for one between the two
        // stocks.
        Assert.Equal(12, D.Rel(p, a));
        p.stock[Res.Money] = 100;
        ClickFor(a, "Подарок 500");
        Assert.True(Play.Shows("Не хватает денег"));
        // A refused gift leaves the player's money untouched at 100.
        Assert.Equal(100, p.stock[Res.Money]);
    }

    // ---------- J26 war ----------

    [Fact]
    public void J26_DeclaresWarAlliesJoinTreatiesEnd()
    {
        Country p = Open(), a = Play.W.countries[1], b = Play.W.countries[2];
        // b is allied with a, and the player has both a trade flag and a paid deal with a. The
        // test checks that war pulls b in and ends both the flag and the deal.
        D.ally[a.id, b.id] = D.ally[b.id, a.id] = true;
        D.trade[p.id, a.id] = D.trade[a.id, p.id] = true;
        D.StartDeal(a, p, 20, 60);
        ClickFor(a, "Объявить войну");
        Assert.True(Play.Shows("Война объявлена"));
        Assert.True(Play.Shows(a.name + "    ВОЙНА (0 мес.)"));
        Assert.True(D.AtWar(p, a) && D.AtWar(p, b));
        Assert.True(Play.Noted(b.name + " вступает в войну на стороне союзника: " + a.name));
        Assert.False(D.HasTrade(p, a));
        Assert.Empty(D.treaties);
        // Declaring war sets the relation with a to −80.
        Assert.Equal(-80, D.Rel(p, a));
    }

    [Fact]
    public void J26_WarRefusals()
    {
        Country p = Open(), a = Play.W.countries[1], b = Play.W.countries[2];
        // A 10-month truce with b blocks war, and the refusal shows the months left.
        D.truce[p.id, b.id] = D.truce[b.id, p.id] = 10;
        ClickFor(b, "Объявить войну");
        Assert.True(Play.Shows("Действует перемирие (ещё 10 мес.)"));
        Assert.False(D.AtWar(p, b));
        D.DeclareWar(p, a);
        Assert.Equal("Война уже идёт", Exec(Op.DeclareWar, a.id));
    }

    // ---------- J27 peace ----------

    [Fact]
    public void J27_MakesPeaceAfterThreeMonths()
    {
        Country p = Open(), a = Play.W.countries[1];
        ClickFor(a, "Объявить войну");
        // Asking for a truce right after the declaration is refused. Three months of war and war
        // exhaustion of 60 make a accept.
        ClickFor(a, "Перемирие");
        Assert.True(Play.Shows(a.name + " пока не готова к переговорам"));
        Play.Months(3);
        a.warExhaustion = 60;
        ClickFor(a, "Перемирие");
        Assert.True(Play.Shows("Договор подписан: Перемирие"));
        Assert.False(D.AtWar(p, a));
        // The truce lasts 24 months and is stored in the truce matrix.
        Assert.Equal(24, D.truce[p.id, a.id]);
        Assert.True(Play.Shows("перемирие 24 мес."));
    }

    [Fact]
    public void J27_PeaceRefusals()
    {
        Country p = Open(), a = Play.W.countries[1];
        Assert.Equal("Мы не воюем", Exec(Op.ProposePeace, a.id, 0));
        D.DeclareWar(p, a);
        // Three months of war are set directly, so the refusal below comes from the added terms
        // and not from the war being too young.
        D.warMonths[p.id, a.id] = D.warMonths[a.id, p.id] = 3;
        Play.Frames(2);
        Play.Click("демилитар. зона");
        Play.Click("репарации");
        Play.Click("союз после мира");
        ClickFor(a, "Мир: сохранить занятое");
        // The score in the refusal can be negative, which the pattern allows with -?.
        Assert.Matches(a.name + @" отвергает условия \(счёт войны -?\d+, нужно \d+\)", Play.Screen);
        Assert.True(D.AtWar(p, a));
    }

    [Fact]
    public void J27_PeaceTermsReachAHumanOpponent()
    {
        Country p = Open(), a = Play.W.countries[1];
        // With a marked as a player, the peace terms are queued as an offer to a instead of being
        // judged by a.
        a.isPlayer = true;   // another player's country, as in a network game
        D.DeclareWar(p, a);
        Play.Frames(2);
        Play.Click("репарации");
        ClickFor(a, "Мир: сохранить занятое");
        Assert.True(Play.Shows("Предложение отправлено игроку страны " + a.name));
        Assert.Equal("предлагает мир: сохранить занятое, репарации", D.offers.Single(o => D.To(o) == a).Text);
        // The acceptance is issued as a by setting the command's c field. The extra argument 2 is
        // passed as it stands.
        var accept = Command.Make(Op.AcceptOffer, p.id, 2);
        accept.c = a.id;
        Commands.Exec(Play.W, accept);
        Assert.False(D.AtWar(p, a));
        // Accepted reparations become a 120-month treaty paid by a to the player.
        Assert.Contains(D.treaties, t => t.payer == a && t.receiver == p && t.months == 120);
    }

    // ---------- J28 espionage ----------

    [Fact]
    public void J28_RunsASpyOperation()
    {
        Country p = Open(), a = Play.W.countries[1];
        float money = p.stock[Res.Money];
        ClickFor(a, "Разведка (400)");
        Assert.True(Play.Shows("Разведка удалась") || Play.Shows("Операция провалилась"));
        // The 400 cost is charged whether the operation succeeds or fails, and the agents then
        // rest for 6 months.
        Assert.Equal(money - 400, p.stock[Res.Money]);
        Assert.True(Play.Shows("Шпионаж: агентура отдыхает 6 мес."));
        Assert.Equal(6, WorldEvents.SpyReady(Play.W, p, a));
    }

    [Fact]
    public void J28_SpyRefusals()
    {
        Country p = Open(), a = Play.W.countries[1], b = Play.W.countries[2];
        ClickFor(a, "Разведка");
        // A second operation against a during the rest period is refused with the remaining
        // months.
        Assert.Equal("Агентура отдыхает ещё 6 мес.", Exec(Op.Spy, a.id, 0));
        ClickFor(b, "Кража технологий");
        Assert.True(Play.Shows("Красть нечего: " + b.name + " не знает ничего, что можно изучить нам"));
        p.stock[Res.Money] = 100;
        ClickFor(b, "Диверсия");
        Assert.True(Play.Shows("Не хватает денег"));
        // A refusal for lack of money does not start the rest period, so operations against b stay
        // ready.
        Assert.Equal(0, WorldEvents.SpyReady(Play.W, p, b));
    }

    // ---------- J29, J30 UN ----------

    [Fact]
    public void J29_VotesOnAResolution()
    {
        // A 1950 start puts the game past UN founding. One month of play lets the founding take
        // effect.
        Country p = Open("1950");
        Play.Months(1);
        Assert.True(Play.W.un.founded);
        Play.Click("Торговый пакт");
        Play.Click("Внести на голосование");
        Play.Click("За");
        Assert.True(Play.W.un.Voted(p));
        // A yes vote is stored as 1 under the voter's id.
        Assert.Equal(1, Play.W.un.pending.votes[p.id]);
        // The vote falls due three months after the proposal. Four months later the resolution is
        // settled and listed in the panel history.
        Play.Months(4);
        Assert.Null(Play.W.un.pending);
        Assert.True(Play.Shows("«Всемирный торговый пакт на 10 лет» — "));
        Assert.True(Play.Noted("ООН: "));
    }

    [Fact]
    public void J29_ResolutionAndSanctionsOutlastANewCountry()
    {
        Country p = Open("1950"), a = Play.W.countries[1];
        Play.Months(1);
        UNState un = Play.W.un;
        un.Sanction(Play.W, a, 60);
        Assert.StartsWith("Резолюция внесена", un.PlayerPropose(Play.W, p, 2, null, null));
        // A country is added between the proposal and the vote. Setting the month to voteMonth and
        // calling Tick directly settles the vote with the longer country list, and the sanction
        // laid on a before it stays in force.
        Play.W.countries.Add(new Country { id = Play.W.countries.Count });
        Play.W.month = un.pending.voteMonth;
        un.Tick(Play.W);
        Assert.Null(un.pending);
        Assert.Contains("«Всемирный торговый пакт на 10 лет» — ", un.history[0]);
        Assert.True(un.Sanctioned(Play.W, a));
    }

    [Fact]
    public void J30_ProposesSanctions()
    {
        Country p = Open("1950"), a = Play.W.countries[1];
        Play.Months(1);
        Play.Click("Санкции");
        Play.Click(a.name);
        Play.Click("Внести на голосование");
        Assert.True(Play.Shows("Резолюция внесена. Голосование через 3 месяца."));
        Assert.True(Play.Shows("Голосование: Санкции против страны " + a.name));
        Assert.Same(a, Play.W.un.pending.target);
        Assert.Same(p, Play.W.un.pending.author);
        // Only one resolution can be pending, so a second proposal is refused while this vote
        // runs.
        Assert.Equal("Сейчас уже идёт голосование", Exec(Op.UNPropose, 2, -1, -1));
    }

    [Fact]
    public void J30_ProposalRefusals()
    {
        Open();
        // The default start year is before UN founding, so proposals are refused and the panel
        // names the founding year.
        Assert.Equal("ООН ещё не основана (появится в 1945 году)", Exec(Op.UNPropose, 2, -1, -1));
        Assert.True(Play.Shows("ООН будет основана в 1945 году"));
    }

    [Fact]
    public void J30_ProposalNeedsTargetsAndWaitsThreeYears()
    {
        Country p = Open("1950"), a = Play.W.countries[1], b = Play.W.countries[2];
        Play.Months(1);
        Play.Click("Санкции");
        Play.Click("Внести на голосование");
        // Sanctions need a target country. A call for peace needs two chosen countries at war with
        // each other, so it is refused until a and b are put at war and then accepted.
        Assert.True(Play.Shows("Выберите страну для санкций"));
        Play.Click("Призыв к миру");
        Play.Click(a.name);
        Play.Click(b.name);
        Play.Click("Внести на голосование");
        Assert.True(Play.Shows("Выберите две страны, которые воюют друг с другом"));
        Assert.Null(Play.W.un.pending);
        D.DeclareWar(a, b);
        Play.Click("Внести на голосование");
        Assert.True(Play.Shows("Призыв к миру: " + a.name + " и " + b.name));
        Play.Months(4);
        Assert.Null(Play.W.un.pending);
        // After the vote is settled, a new proposal is refused with the time left before the
        // player may propose again.
        Assert.StartsWith("Вносить резолюции можно не чаще раза в три года (ещё ", Exec(Op.UNPropose, 2, -1, -1));
    }
}
