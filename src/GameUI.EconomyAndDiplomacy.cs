/*
 * Draws two immediate-mode side panels for the player's country, an economy view and a diplomacy
 * view, along with helpers for a paid-treaty row, toggling the trade window, parsing numbers and
 * formatting a resource flow. Each frame the panels read from the player country P and the world
 * W. Player actions are passed to gm.Exec as commands built with Command.Make, and diplomatic
 * results are shown through SetDipMsg. Scroll positions, lot size, peace-term toggles and deal
 * indices are kept in fields, so they persist from one frame to the next.
 */
using System;
using UnityEngine;
using Op = WorldOfObmerex.Op;

namespace WorldOfObmerex {
    public partial class GameUI : MonoBehaviour {
        // ---------- Economy ----------
        private void EconomyPanel() {
            // C is the player country for this frame. r is the panel rectangle that LeftRect
            // returns for 480.
            var C = P; var r = LeftRect(480);
            Panel(r);
            // The layout area is inset 8 horizontally and 6 vertically, so it is 16 narrower and
            // 12 shorter than the drawn panel.
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 6, r.width - 16, r.height - 12));
            GUILayout.Label("Экономика и население", header);
            // scEco keeps the scroll offset between frames. The two flags turn off the horizontal
            // scrollbar and always show the vertical one.
            scEco = GUILayout.BeginScrollView(scEco, false, true);
            // The column is 40 narrower than the panel, which leaves room for the vertical
            // scrollbar and the inset.
            GUILayout.BeginVertical(GUILayout.Width(r.width - 40));
            GUILayout.Label($"Население: <b>{F(C.population)}</b>  /  жильё {F(C.housing)}     Городов: {C.cities.Count}", rich);
            var hi = new Color(0.35f, 0.75f, 0.4f);
            var mid = new Color(0.3f, 0.65f, 0.95f);
            // living, happiness, health and education are on a 0–100 scale, so they are divided by
            // 100 to get the bar fraction. The later satisfaction and unemployment values are
            // already fractions and are multiplied by 100 for the label: foodSat 0.73 shows as
            // "73%".
            StatBar("Уровень жизни", C.living/100f, Mathf.RoundToInt(C.living) + "%", hi);
            StatBar("Счастье", C.happiness/100f, Mathf.RoundToInt(C.happiness) + "%", hi);
            StatBar("Здоровье", C.health/100f, Mathf.RoundToInt(C.health) + "%", hi);
            StatBar("Образование", C.education/100f, Mathf.RoundToInt(C.education) + "%", mid);
            StatBar("Обеспечение едой", C.foodSat, Mathf.RoundToInt(C.foodSat*100) + "%", hi);
            StatBar("Обеспечение товарами", C.goodsSat, Mathf.RoundToInt(C.goodsSat*100) + "%", mid);
            StatBar("Электроснабжение", C.powerSat, Mathf.RoundToInt(C.powerSat*100) + "%", new Color(0.95f, 0.8f, 0.2f));
            StatBar("Безработица", C.unemployment, Mathf.RoundToInt(C.unemployment*100) + "%", new Color(0.9f, 0.4f, 0.3f));
            GUILayout.Label($"Рабочая сила: {F(C.labor)}, рабочих мест: {F(C.jobs)}     Доход на душу: {C.income:0.00}     Эффективность логистики: +{Mathf.RoundToInt(C.Logistics*100)}%", smallWrap);
            GUILayout.Label($"Рацион: разных продуктов <b>{C.foodVariety}</b> (разнообразие даёт до +8 к счастью и +12 к здоровью). Сырое зерно едят, когда нет ничего лучше: хлеб из него вдвое питательнее.", smallWrap);
            var cons = new System.Text.StringBuilder("Потребительская корзина: ");
            bool any = false;
            // Builds one comma-separated line for the consumer basket. A want with negative
            // satisfaction is skipped, and any makes sure a separator appears only between entries
            // that were actually written.
            foreach (var w in Economy.Wants) {
                float sat = C.wantSat[(int)w.res];
                if (sat < 0f) continue;
                if (any) cons.Append(", ");
                // The colour thresholds are 0.8 and above green, 0.3 and above amber, and red
                // otherwise. A satisfaction of 0.55 shows as amber "55%".
                cons.Append(ResDB.Short[(int)w.res].ToLower()).Append(' ')
                    .Append(sat >= 0.8f ? "<color=#7d7>" : sat >= 0.3f ? "<color=#fc6>" : "<color=#f77>")
                    .Append(Mathf.RoundToInt(sat * 100)).Append("%</color>");
                any = true;
            }
            GUILayout.Label(cons.ToString(), smallWrap);

            GUILayout.Space(6);
            GUILayout.Label("Бюджет (в месяц)", header);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Налоги: <b>{Mathf.RoundToInt(C.taxRate * 100)}%</b>", rich, GUILayout.Width(110));
            // The slider covers 0 to 0.5 and is rounded to whole percent, so 0.237 becomes 0.24.
            float tax = Mathf.Round(GUILayout.HorizontalSlider(C.taxRate, 0f, 0.5f, GUILayout.Width(200)) * 100f) / 100f;
            // The command is sent only when the rounded value moves by more than 0.001, so an
            // untouched slider sends nothing each frame.
            if (Mathf.Abs(tax - C.taxRate) > 0.001f) gm.Exec(Command.Make(Op.Tax, 0, 0, 0, 0, "", tax));
            GUILayout.EndHorizontal();
            GUILayout.Label("Высокие налоги снижают счастье.", small);
            // The treaty net is added to lastBalance in the total. It is listed as its own item
            // only when its magnitude exceeds 0.01.
            GUILayout.Label("Налоги " + Signed(C.taxIncome) + "    Коммерция " + Signed(C.commerceIncome) + "    Туризм " + Signed(C.tourismIncome) +
                "    Содержание зданий " + Signed(-C.upkeepCost) + "    Армия " + Signed(-C.armyCost) +
                (Mathf.Abs(W.diplo.TreatyNet(C)) > 0.01f ? "    Договоры " + Signed(W.diplo.TreatyNet(C)) : "") +
                "    Госрасходы " + Signed(-C.socialCost) + "    <b>Итого " + Signed(C.lastBalance + W.diplo.TreatyNet(C)) + "</b>", richWrap);
            if (C.bankrupt) GUILayout.Label("<color=#f77>Финансовый кризис: предприятия закрываются, стройки замедлены!</color>", rich);

            LeisureSection();

            GUILayout.Space(6);
            GUILayout.Label("Мировой рынок", header);
            GUILayout.BeginHorizontal();
            // The market fee is shown as a percent. The buttons that follow set lot, the batch
            // size that every Buy and Sell button below uses.
            GUILayout.Label($"Лимит: {F(C.tradeUsed)} / {F(C.tradeCap)} в мес.   Комиссия: {Mathf.RoundToInt(W.market.Fee(W, C) * 100)}%   Партия:", small);
            foreach (int n in new[] { 10, 50, 200 })
                if (GUILayout.Button(n.ToString(), lot == n ? buttonSel : button, GUILayout.Width(44))) lot = n;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Показаны товары, которые есть на складе, производятся или расходуются.", smallWrap);
            if (GUILayout.Button(showAllGoods ? "Только свои" : "Все товары", button, GUILayout.Width(100))) Do(delegate { showAllGoods = !showAllGoods; });
            GUILayout.EndHorizontal();
            // Goods are grouped by category: for each category name, all resources are scanned and
            // only those with that category index are drawn.
            for (int c = 0; c < ResDB.CategoryNames.Length; c++) {
                GUILayout.Label("<color=#fc6><b>" + ResDB.CategoryNames[c] + "</b></color>", rich);
                for (int i = 0; i < ResDB.Count; i++) {
                    if (ResDB.Category[i] != c) continue;
                    var res = (Res)i;
                    float netRate = C.prod[i] - C.cons[i];
                    // A good stays hidden unless showAllGoods is on or it has stock of at least
                    // 0.5, or production or consumption of at least 0.01.
                    if (!showAllGoods && C.stock.v[i] < 0.5f && C.prod[i] < 0.01f && C.cons[i] < 0.01f) continue;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Col(Color.Lerp(ResDB.Colors[i], Color.white, 0.4f), "■ ") + ResDB.Short[i], small, GUILayout.Width(104));
                    // The hovered resource is recorded only on Repaint, because GetLastRect gives
                    // a real rectangle only after layout has run.
                    if (Event.current.type == EventType.Repaint && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) hoverRes = i;
                    // stock is indexed here by the Res enum, while the filter above reads the raw
                    // array v by integer index.
                    GUILayout.Label("<b>" + F(C.stock[res]) + "</b> / " + F(C.storageCap), small, GUILayout.Width(84));
                    GUILayout.Label(Signed(netRate), small, GUILayout.Width(44));
                    float tr = W.market.trend[i];
                    // The arrow appears only when the trend is beyond ±0.02: a rise shows a red ▲
                    // and a fall a green ▼.
                    string trend = tr > 0.02f ? " <color=#f77>▲</color>" : tr < -0.02f ? " <color=#7d7>▼</color>" : "";
                    GUILayout.Label("цена " + W.market.price[i].ToString("0.#") + trend, small, GUILayout.Width(74));
                    // Buy and Sell pass the result of Exec to gm.ToastIf, and both use the current
                    // lot.
                    if (GUILayout.Button("Купить", button, GUILayout.Width(58))) gm.ToastIf(gm.Exec(Command.Make(Op.MarketBuy, i, 0, 0, 0, "", lot)));
                    if (GUILayout.Button("Продать", button, GUILayout.Width(62))) gm.ToastIf(gm.Exec(Command.Make(Op.MarketSell, i, 0, 0, 0, "", lot)));
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.Space(6);
            GUILayout.Label("Города", header);
            foreach (var c in C.cities) {
                GUILayout.BeginHorizontal();
                // A star marks the country's capital in front of the city name.
                GUILayout.Label((C.capital == c ? "★ " : "") + "<b>" + c.name + "</b>  " + c.LevelName.ToLower(), small, GUILayout.Width(210));
                GUILayout.Label(F(c.population) + " / " + F(c.housing), small, GUILayout.Width(130));
                // Focuses the camera on the city centre with 40, selects the city and clears any
                // selected building.
                if (GUILayout.Button("Показать", button, GUILayout.Width(74))) { gm.cam.Focus(W.map.Center(c.x, c.y), 40); gm.selCity = c; gm.selBuilding = null; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // ---------- Diplomacy ----------
        private void DiplomacyPanel() {
            // The local W shadows the field for the rest of the method. d is the diplomacy state
            // that every query below uses.
            var C = P; var W = this.W; var d = W.diplo;
            var r = LeftRect(540);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 6, r.width - 16, r.height - 12));
            GUILayout.Label("Дипломатия", header);
            if (dipMsg.Length > 0) GUILayout.Label("<color=#fc6>" + dipMsg + "</color>", rich);
            scDip = GUILayout.BeginScrollView(scDip);
            // The clicked offer is only remembered during the loop. Its command runs after the
            // enumeration of d.offers has finished.
            Offer accept = null, decline = null;
            // Only offers that d.To resolves to the player are listed.
            foreach (var o in d.offers)
                if (d.To(o) == C) {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Col(Color.Lerp(o.from.color, Color.white, 0.4f), "<b>" + o.from.name + "</b>") + " " + o.Text, rich);
                    if (GUILayout.Button("Принять", button, GUILayout.Width(80))) accept = o;
                    if (GUILayout.Button("Отклонить", button, GUILayout.Width(80))) decline = o;
                    GUILayout.EndHorizontal();
                }
            // Accept and decline both identify the offer by the sender's id and the offer kind.
            if (accept != null) gm.Exec(Command.Make(Op.AcceptOffer, accept.from.id, accept.kind, 0, 0, ""));
            if (decline != null) gm.Exec(Command.Make(Op.DeclineOffer, decline.from.id, decline.kind, 0, 0, ""));

            float net = d.TreatyNet(C);
            if (Mathf.Abs(net) > 0.01f) GUILayout.Label("Платежи по договорам: " + Signed(net) + " в месяц", rich);
            UNSection();
            foreach (var c in W.countries) {
                if (c == C) continue;
                GUILayout.Space(6);
                // Reserves a 1-pixel-high rectangle that stretches from 10 up to 4000 wide and
                // fills it as a separator line.
                var sep = GUILayoutUtility.GetRect(10, 4000, 1, 1);
                Fill(sep, PanelLine);
                // A destroyed country gets a single line and no actions.
                if (!c.alive) {
                    GUILayout.Label(Col(Color.Lerp(c.color, Color.white, 0.4f), "<b>" + c.name + "</b>") + "  <color=#888>— государство уничтожено</color>", rich);
                    continue;
                }
                float rel = d.Rel(C, c);
                bool war = d.AtWar(C, c);
                // The state is chosen in this order: war (with its months), then alliance, then
                // trade treaty, otherwise peace.
                string state = war ? "<color=#f55><b>ВОЙНА</b> (" + d.warMonths[C.id, c.id] + " мес.)</color>" :
                    d.Allied(C, c) ? "<color=#7d7>Союз</color>" : d.HasTrade(C, c) ? "<color=#8cf>Торговый договор</color>" : "Мир";
                d.Deal(C, c);
                // A truce counter is appended only when the two countries are not at war and the
                // counter is positive.
                if (!war && d.truce[C.id, c.id] > 0) state = state + "  <color=#9ab>перемирие " + d.truce[C.id, c.id] + " мес.</color>";
                GUILayout.Label("       " + Col(Color.Lerp(c.color, Color.white, 0.4f), "<b>" + c.name + "</b>") + "    " + state +
                    "    Отношения: " + Signed(rel) +
                    (d.Neighbors(C, c) ? "    сосед" : "") + (W.un.Sanctioned(W, c) ? "    <color=#f77>под санкциями</color>" : "") +
                    (c.nukesUsed > 0 ? "    <color=#f55>применяла ядерное оружие</color>" : ""), rich);
                // The flag is drawn over the leading spaces of the label just laid out, 4 below
                // its top.
                var fr = GUILayoutUtility.GetLastRect();
                DrawFlag(new Rect(fr.x + 2, fr.y + 4, 21, 14), c);
                // The army strength goes through Military.Fuzzy using the player's intel on that
                // country.
                GUILayout.Label("Население " + F(c.population) + "   " + TechDB.EraShort[c.era] + "   Армия " + Military.Fuzzy(c.militaryPower, C.mil.intel[c.id]) +
                    "   Городов " + c.cities.Count + "   Казна " + F(c.stock[Res.Money]) + "   Стиль: " + CountryStyles.Get(c).name.ToLower() + "   " + c.trait, small);
                GUILayout.BeginHorizontal();
                if (!war) {
                    // cc is a copy of the loop variable for the delegate. Clicking the open
                    // country's button again closes the window (see OpenTrade).
                    if (GUILayout.Button(tradeWin == c ? "<b>Торговый договор…</b>" : "Торговый договор…", tradeWin == c ? buttonSel : button)) { var cc = c; Do(delegate { OpenTrade(cc); }); }
                    if (GUILayout.Button("Союз", button)) SetDipMsg(gm.Exec(Command.Make(Op.ProposeAlliance, c.id, 0, 0, 0, "")));
                    if (GUILayout.Button("Подарок 500", button)) SetDipMsg(gm.Exec(Command.Make(Op.Gift, c.id, 0, 0, 0, "", 500)));
                    if (GUILayout.Button("<color=#f77>Объявить войну</color>", button)) SetDipMsg(gm.Exec(Command.Make(Op.DeclareWar, c.id, 0, 0, 0, "")));
                } else {
                    // Three peace kinds are offered. Demilitarised zone, reparations and trade
                    // limits apply only to kind 2, and alliance applies to kinds 1 and 2. A button
                    // is green when the other side is a human player or WouldAccept returns true.
                    for (int k = 0; k < 3; k++) {
                        var t = new PeaceTerms { kind = k, dmz = k == 2 && tDmz, reparations = k == 2 && tRep, tradeLimit = k == 2 && tLimit, alliance = k != 0 && tAlly };
                        bool will = c.isPlayer || d.WouldAccept(C, c, t);
                        // Packs the terms as bits: dmz 1, reparations 2, trade limit 4, alliance
                        // 8. Reparations plus alliance gives 10.
                        int flags = (t.dmz ? 1 : 0) | (t.reparations ? 2 : 0) | (t.tradeLimit ? 4 : 0) | (t.alliance ? 8 : 0);
                        if (GUILayout.Button((will ? "<color=#7d7>" : "<color=#f99>") + PeaceTerms.KindNames[k] + "</color>", button))
                            SetDipMsg(gm.Exec(Command.Make(Op.ProposePeace, c.id, k, flags, 0, "")));
                    }
                }
                // The camera moves only if the country still has a capital.
                if (GUILayout.Button("Показать", button, GUILayout.Width(74))) { if (c.capital != null) gm.cam.Focus(W.map.Center(c.capital.x, c.capital.y), 110); }
                GUILayout.EndHorizontal();
                // Existing treaties are listed only in peacetime. Each cancel closure captures its
                // own copy dl.
                if (!war) {
                    foreach (var deal in d.Deals(C, c)) {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("<color=#8cf>Договор:</color> " + deal.Describe(C) + ", осталось " + Diplomacy.TermName(deal.months), rich);
                        var dl = deal;
                        if (GUILayout.Button("Расторгнуть", button, GUILayout.Width(100))) Do(delegate { CancelTreatyCmd(dl); });
                        GUILayout.EndHorizontal();
                    }
                }
                SpyRow(c);
                if (war) {
                    // The score is rounded, and occupied cells are counted both ways. The toggles
                    // below are shared by all enemies and feed the peace buttons on the next
                    // frame.
                    GUILayout.Label("Счёт войны: <b>" + Mathf.RoundToInt(d.WarScore(C, c)) + "</b>   занято нами " + d.Occupied(C, c) + " кл., противником " + d.Occupied(c, C) +
                        " кл.   Зелёные условия противник примет. Требования к миру с сохранением занятого:", small);
                    GUILayout.BeginHorizontal();
                    tDmz = GUILayout.Toggle(tDmz, " демилитар. зона", GUILayout.Width(130));
                    tRep = GUILayout.Toggle(tRep, " репарации", GUILayout.Width(100));
                    tLimit = GUILayout.Toggle(tLimit, " торговые ограничения", GUILayout.Width(160));
                    tAlly = GUILayout.Toggle(tAlly, " союз после мира", GUILayout.Width(130));
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // The trade window is drawn after the panel's area is closed, so it is not clipped to
            // the scroll view.
            DrawTradeWindow();
        }

        /// <summary>
        /// Shows either an existing paid treaty with a cancel button or, when deal is null, an
        /// editor for proposing a new one.
        /// </summary>
        private void DealRow(Country C, Country c, Treaty deal) {
            var d = W.diplo;
            GUILayout.BeginHorizontal();
            if (deal != null) {
                // When the player is the payer, the monthly amount is shown negated.
                bool iPay = deal.payer == C;
                GUILayout.Label("Платный договор: " + (iPay ? "вы платите " + Signed(-deal.monthly) : "вам платят " + Signed(deal.monthly)) + " в месяц, осталось " + Diplomacy.TermName(deal.months), rich);
                if (GUILayout.Button("Расторгнуть", button, GUILayout.Width(100))) CancelTreatyCmd(deal);
                GUILayout.EndHorizontal();
                // Returns only after closing the horizontal group, so Begin and End calls stay
                // balanced.
                return;
            }
            GUILayout.Label("Платный договор:", small, GUILayout.Width(100));
            if (GUILayout.Button(dealIPay ? "Я плачу" : "Платят мне", button, GUILayout.Width(86))) dealIPay = !dealIPay;
            // dealAmt is an index into Diplomacy.DealAmounts, kept between 0 and the last index by
            // this button and the + button.
            if (GUILayout.Button("−", button, GUILayout.Width(22))) dealAmt = Mathf.Max(0, dealAmt - 1);
            int amt = Diplomacy.DealAmounts[dealAmt];
            GUILayout.Label("<b>" + amt + "</b>/мес", rich, GUILayout.Width(62));
            if (GUILayout.Button("+", button, GUILayout.Width(22))) dealAmt = Mathf.Min(Diplomacy.DealAmounts.Length - 1, dealAmt + 1);
            // Cycles through the terms and wraps to the first after the last.
            if (GUILayout.Button(Diplomacy.TermName(Diplomacy.DealTerms[dealTerm]), button, GUILayout.Width(62))) dealTerm = (dealTerm + 1) % Diplomacy.DealTerms.Length;
            // A null from DealRefusal means the other side would accept. The command carries who
            // pays as 1 or 0, the term value and the amount.
            if (GUILayout.Button((c.isPlayer || d.DealRefusal(c, C, amt, !dealIPay) == null ? "<color=#7d7>" : "<color=#f99>") + "Предложить</color>", button, GUILayout.Width(92)))
                SetDipMsg(gm.Exec(Command.Make(Op.ProposeDeal, c.id, dealIPay ? 1 : 0, Diplomacy.DealTerms[dealTerm], 0, "", amt)));
            GUILayout.EndHorizontal();
            // The hint appears only when the other country would pay and is not a human player.
            // MaxPay is rounded down.
            if (!dealIPay && !c.isPlayer) GUILayout.Label("<color=#9ab>" + c.name + " готова платить вам до ~" + Mathf.FloorToInt(d.MaxPay(c, C)) + " в месяц (зависит от отношений, её доходов и казны)</color>", rich);
        }

        private void OpenTrade(Country c) {
            // Toggles the window for this country, so a second click closes it. Automatic pricing
            // and the scroll offset are reset on every call.
            tradeWin = tradeWin == c ? null : c;
            tradePriceAuto = true;
            scTradeWin = Vector2.zero;
        }

        /// <summary>
        /// Treats a comma as a decimal point and parses with the invariant culture, so "12,5" gives
        /// 12.5. Empty or unparsable text gives 0, and negative results are clamped to 0.
        /// </summary>
        private static float ParseNum(string s) {
            if (string.IsNullOrEmpty(s)) return 0f;
            float v;
            if (!float.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return 0f;
            return Mathf.Max(0f, v);
        }

        /// <summary>
        /// Net is production minus consumption. A "+" is added only when net is 0 or more, so
        /// production 12 and consumption 4.5 give "+7.5/мес", and a negative value keeps its own
        /// minus sign.
        /// </summary>
        private static string Flow(Country c, int i) {
            float net = c.prod[i] - c.cons[i];
            return "запас " + F(c.stock.v[i]) + ", " + (net >= 0f ? "+" : "") + net.ToString("0.#") + "/мес";
        }
    }
}
