/*
 * Builds the immediate-mode GUI panels for resource tooltips, the UN section, spy actions, leisure
 * objects and the game title. Every player action is sent as gm.Exec(Command.Make(...)) rather
 * than changing world state here. Leisure commands are wrapped in Do and followed by
 * RefreshLeisure, so figures are recomputed locally when no network session is active. Selections
 * that must last across frames, such as unKind, unTarget, unTargetB and scLeisure, live in fields
 * of the class. Strings returned from commands go through SetDipMsg, which keeps the previous
 * message when the new one is empty.
 */
using System.Text;
using UnityEngine;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the tooltip text for the hovered resource (header, producers, consumers) and then
        /// draws it next to the mouse in one pass.
        /// </summary>
        void DrawResTooltip()
        {
            // The hover index is read and reset to -1 on every call, so the tooltip only appears
            // if hoverRes has been set again since the previous call.
            int hovered = hoverRes; hoverRes = -1;
            var ev = Event.current;
            // Drawing happens only for Repaint events. The hover index has already been consumed
            // by this point, so a call for any other event type also clears it.
            if (hovered < 0 || P == null || ev.type != EventType.Repaint) return;
            // The same index is kept as an int for array lookups and as a Res for comparing
            // against building inputs and equipment costs.
            var c = P; int r = hovered; var rr = (Res)hovered;
            // кто производит и кому нужно — берём прямо из данных (иначе тысячи строк не удержать в голове)
            var sb = new StringBuilder();
            // The header shows stock, monthly production and consumption, and market price. The
            // "0.#" format keeps at most one decimal, so 12.34 becomes "12.3" and 5.0 becomes "5".
            sb.Append("<b>").Append(ResDB.Names[r]).Append("</b>   на складе ").Append(F(c.stock.v[r])).Append(", за месяц +")
              .Append(c.prod[r].ToString("0.#")).Append(" / −").Append(c.cons[r].ToString("0.#"))
              .Append("   цена на рынке ").Append(W.market.price[r].ToString("0.#")).Append('\n');
            sb.Append("<color=#7d7>Производят:</color> ");
            // The flag any controls the "; " separator, which is written only before the second
            // and later entries. The same flag is reused for the consumer list.
            bool any = false;
            // Each producer is listed whether or not it is unlocked. Locked ones are wrapped in a
            // grey colour tag, with the lock reason appended.
            foreach (var d in BuildingDB.Producers[r])
            {
                int cnt = c.Count(d.id);
                bool unlocked = W.Unlocked(c, d);
                // The grey colour tag is opened only for locked buildings. The matching close tag
                // is written on the lock-reason line below, so both must stay conditional on the
                // same unlocked flag.
                sb.Append(any ? "; " : "").Append(unlocked ? "" : "<color=#888>").Append(d.name);
                // Input resources are listed in parentheses only for buildings that actually have
                // inputs.
                if (d.inputs.Length > 0) sb.Append(" (из ").Append(ResList(d.inputs)).Append(")");
                if (d.place == Place.Deposit) sb.Append(" — на месторождении");
                // The owned count appears only when the player has at least one building of this
                // kind.
                if (cnt > 0) sb.Append(" <color=#fc6>×").Append(cnt).Append("</color>");
                if (!unlocked) sb.Append(" — ").Append(W.LockReason(c, d)).Append("</color>");
                any = true;
            }
            // This runs when the producer list for the resource is empty, meaning the resource can
            // only be bought.
            if (!any) sb.Append("не производится, только покупка на рынке");
            sb.Append('\n');
            // кто потребляет
            sb.Append("<color=#f99>Потребляют:</color> ");
            any = false; int shown = 0;
            // Consumers are found by scanning every building definition for an input matching the
            // resource, since no lookup table is used here.
            foreach (var d in BuildingDB.All)
            {
                bool uses = false;
                foreach (var i in d.inputs) if (i.res == rr) uses = true;
                if (!uses) continue;
                int cnt = c.Count(d.id);
                // Once six consumers have been listed, only buildings the player owns are still
                // added. For example, with eight consumers and none owned, the first six appear;
                // an owned one is always shown.
                if (cnt == 0 && shown >= 6) continue;
                sb.Append(any ? "; " : "").Append(d.name);
                if (cnt > 0) sb.Append(" <color=#fc6>×").Append(cnt).Append("</color>");
                any = true; shown++;
            }
            // The break adds at most one population entry, however many wants use the resource.
            foreach (var w in Economy.Wants)
                if (w.res == rr) { sb.Append(any ? "; " : "").Append("население"); any = true; break; }
            // Food resources add population and army on top of anything found in the wants list.
            if (ResDB.IsFood(r)) { sb.Append(any ? "; " : "").Append("население (еда), армия"); any = true; }
            // The break stops after the first equipment type whose cost uses the resource, so at
            // most one military factory entry is named.
            foreach (var e in EqDB.All)
            {
                bool needs = false;
                foreach (var i in e.cost) if (i.res == rr) needs = true;
                if (needs) { sb.Append(any ? "; " : "").Append("военные заводы (").Append(e.name.ToLower()).Append(")"); any = true; break; }
            }
            // A dash is shown when no building, want, food rule or equipment uses the resource.
            if (!any) sb.Append("—");
            string tx = sb.ToString();
            // The height is measured at a wrap width of 444, the 460 box minus 8 px padding on
            // each side. The extra 12 covers the top and bottom padding.
            float h = smallWrap.CalcHeight(new GUIContent(tx), 444f) + 12f;
            // Input mouse position has its origin at the bottom left and is in screen pixels;
            // flipping y and dividing by the UI scale turns it into GUI coordinates.
            var m = new Vector2(In.MousePos.x / scale, (Screen.height - In.MousePos.y) / scale);
            // The box sits 14 px right and 18 px below the cursor, with x clamped so its right
            // edge stays 6 px inside VW. With VW 1280 and mouse x 1000, x becomes min(1014, 814) =
            // 814.
            var r2 = new Rect(Mathf.Min(m.x + 14, VW - 460f - 6), m.y + 18, 460, h);
            // If the box would run past the bottom edge, it flips above the cursor instead, with
            // an 8 px gap.
            if (r2.yMax > VH - 4) r2.y = m.y - h - 8;
            Fill(r2, new Color(0.06f, 0.08f, 0.11f, 0.96f));
            // A 2 px strip in the resource's colour runs along the top edge of the box.
            Fill(new Rect(r2.x, r2.y, r2.width, 2), ResDB.Colors[r]);
            GUI.Label(new Rect(r2.x + 8, r2.y + 6, 444, h - 8), tx, smallWrap);
        }

        /// <summary>
        /// Draws the UN panel in one of two states. While a resolution is pending, it shows the
        /// vote buttons and tallies; otherwise it shows a form to propose one, followed by recent
        /// decisions.
        /// </summary>
        void UNSection()
        {
            var u = W.un; var c = P;
            GUILayout.Space(6);
            GUILayout.Label("Организация Объединённых Наций", header);
            // Before the UN is founded, only the founding year is shown, and the method returns
            // early.
            if (!u.founded) { GUILayout.Label("ООН будет основана в " + UNState.FoundYear + " году. Тогда страны смогут голосовать за санкции, мир и торговые пакты.", smallWrap); return; }
            // The months left are sanctionUntil for the player minus the current month, so
            // sanctions ending in month 50 show 8 in month 42.
            if (u.Sanctioned(W, c)) GUILayout.Label("<color=#f77>Против нас действуют санкции ООН: торговля втрое меньше (ещё " + (u.sanctionUntil[c.id] - W.month) + " мес.).</color>", richWrap);
            if (u.tradePactUntil > W.month) GUILayout.Label("<color=#7d7>Действует всемирный торговый пакт: сборы на рынке ниже.</color>", richWrap);
            var pv = u.pending;
            if (pv != null)
            {
                // The result countdown is clamped at 0 so it never shows negative months.
                GUILayout.Label("<color=#fc6>Голосование:</color> <b>" + pv.Title + "</b> — итоги через " + Mathf.Max(0, pv.voteMonth - W.month) + " мес.", richWrap);
                GUILayout.Label(pv.Effect, smallWrap);
                // A vote is stored as positive for "for", negative for "against" and 0 for
                // abstain. Because 0 is also the value before voting, a button is highlighted only
                // when Voted(c) confirms a vote was cast.
                int mine = pv.votes[c.id]; bool done = u.Voted(c);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("За", mine > 0 && done ? buttonSel : button, GUILayout.Width(90))) gm.Exec(Command.Make(Op.UNVote, 1));
                if (GUILayout.Button("Против", mine < 0 && done ? buttonSel : button, GUILayout.Width(90))) gm.Exec(Command.Make(Op.UNVote, -1));
                if (GUILayout.Button("Воздержаться", mine == 0 && done ? buttonSel : button, GUILayout.Width(120))) gm.Exec(Command.Make(Op.UNVote, 0));
                int yes = 0, no = 0;
                // The tally counts only living countries other than the player, with ids inside
                // the votes array. Abstentions and non-voters are not counted.
                foreach (var x in W.countries) if (x.alive && !x.isPlayer && x.id < pv.votes.Length) { if (pv.votes[x.id] > 0) yes++; else if (pv.votes[x.id] < 0) no++; }
                GUILayout.Label("  другие страны: за " + yes + ", против " + no, small);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label("Внести резолюцию (раз в три года):", small);
                GUILayout.BeginHorizontal();
                // Selecting a kind only stores unKind; nothing is sent until the submit button
                // below is pressed.
                for (int k = 0; k < 3; k++) if (GUILayout.Button(Resolution.KindNames[k], unKind == k ? buttonSel : button, GUILayout.Width(130))) unKind = k;
                GUILayout.EndHorizontal();
                if (unKind < 2)
                {
                    GUILayout.BeginHorizontal();
                    // Kinds 0 and 1 need target countries. Kind 0 takes one, and kind 1 takes two,
                    // labelled "between".
                    GUILayout.Label(unKind == 0 ? "против:" : "между:", small, GUILayout.Width(55));
                    // For kind 0, the player's own country is left out of the list.
                    foreach (var x in W.countries) if (x.alive && !(x == c && unKind == 0))
                    {
                        bool sel = x.id == unTarget || x.id == unTargetB;
                        if (GUILayout.Button(x.name, sel ? buttonSel : button))
                        {
                            // For kind 0, a click replaces the single target. For kind 1, clicking
                            // a selected country deselects it; otherwise slot A fills first, then
                            // B, and B is overwritten by later clicks.
                            if (unKind == 0) unTarget = x.id;
                            else if (unTarget == x.id) unTarget = -1;
                            else if (unTargetB == x.id) unTargetB = -1;
                            else if (unTarget < 0) unTarget = x.id; else unTargetB = x.id;
                        }
                    }
                    GUILayout.EndHorizontal();
                }
                if (GUILayout.Button("Внести на голосование", button, GUILayout.Width(200)))
                {
                    // A value of -1 means no country is chosen, which maps to null here and back
                    // to -1 in the command.
                    var a = unTarget >= 0 ? W.countries[unTarget] : null;
                    var b = unTargetB >= 0 ? W.countries[unTargetB] : null;
                    // Checks run before sending. Kind 0 needs a target, and kind 1 needs two
                    // countries currently at war with each other. Kind 2 is sent with both ids set
                    // to -1.
                    if (unKind == 0 && a == null) { dipMsg = "Выберите страну для санкций"; }
                    else if (unKind == 1 && (a == null || b == null || !W.diplo.AtWar(a, b))) { dipMsg = "Выберите две страны, которые воюют друг с другом"; }
                    else SetDipMsg(gm.Exec(Command.Make(Op.UNPropose, unKind, a != null ? a.id : -1, b != null ? b.id : -1)));
                }
            }
            if (u.history.Count > 0)
            {
                GUILayout.Label("Последние решения:", small);
                // At most the first four history entries are shown, starting from index 0.
                for (int i = 0; i < Mathf.Min(4, u.history.Count); i++) GUILayout.Label("  " + u.history[i], small);
            }
        }

        void SpyRow(Country c)
        {
            var p = P;
            // The returned value is the number of months until spying is available again, and 0
            // means ready.
            int cd = WorldEvents.SpyReady(W, p, c);
            GUILayout.BeginHorizontal();
            // The label width shrinks from 220 to 70 once the cooldown is over, leaving room for
            // the operation buttons.
            GUILayout.Label(cd > 0 ? "Шпионаж: агентура отдыхает " + cd + " мес." : "Шпионаж:", small, GUILayout.Width(cd > 0 ? 220 : 70));
            if (cd == 0)
                for (int k = 0; k < 3; k++)
                {
                    int kk = k;
                    // Each button shows its operation's cost for the player. The command carries
                    // the target country id and the operation index.
                    if (GUILayout.Button(WorldEvents.SpyOpNames[k] + " (" + F(WorldEvents.SpyCost(p, k)) + ")", button))
                        SetDipMsg(gm.Exec(Command.Make(Op.Spy, c.id, kk)));
                }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Re-runs the leisure tick locally, but only outside an active network session, so a card
        /// shows updated numbers right after one of its commands.
        /// </summary>
        void RefreshLeisure() { if (!gm.net.Active) Leisure.Tick(W, P, true, P.population); }

        /// <summary>
        /// Rounds the rating and clamps it to 0–5. A rating of 3.6 gives four gold stars, one grey
        /// star and "3.6"; a negative rating gives five grey stars.
        /// </summary>
        static string Stars(float rating)
        {
            int n = Mathf.Clamp(Mathf.RoundToInt(rating), 0, 5);
            return "<color=#fd5>" + new string('★', n) + "</color><color=#556>" + new string('★', 5 - n) + "</color> " + rating.ToString("0.0");
        }
        /// <summary>
        /// Values of 100 and above are formatted with F; smaller values keep one decimal, so 12.34
        /// shows as "12.3".
        /// </summary>
        static string Money(float v) => v >= 100 ? F(v) : v.ToString("0.#");

        // прибыль объекта при текущих ценах: входной сбор + магазины − содержание и реклама
        float LeisureProfit(Building b) =>
            b.incTicket + b.incShop - b.def.upkeep * b.LM * (b.closed ? 0.4f : 2f) - b.adCost;

        // карточка развлекательного объекта — рисуется над областью under
        void DrawLeisureCard(Building b, Rect under)
        {
            // d holds the leisure data of the building's definition. The card assumes it is
            // non-null, as callers only pass leisure buildings.
            var d = b.def.leisure;
            var c = P;
            bool mine = b.owner == c;
            var mods = Leisure.GetMods(b);
            // Owners get a taller card (318 px instead of 150) to fit the price, advertising and
            // upgrade controls.
            float h = mine ? 318 : 150;
            // The card is placed directly above the under rectangle with a 6 px gap and the same
            // width.
            var r = new Rect(under.x, under.y - h - 6, under.width, h);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 12));
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Развлечения и туризм</b>   " + (b.built ? Stars(b.rating) : ""), rich);
            GUILayout.FlexibleSpace();
            if (d.season != 0 && b.built) GUILayout.Label(Leisure.SeasonName(W, b), rich);
            GUILayout.EndHorizontal();
            if (!b.built)
            {
                GUILayout.Label("Объект ещё строится. Вместимость после открытия: " + F(Leisure.Capacity(b, mods)) + " посетителей в месяц.", smallWrap);
                // EndArea must be called before this early return to balance the BeginArea above.
                GUILayout.EndArea(); return;
            }
            // почему объект работает плохо — видно сразу, без изучения таблиц
            if (b.Working && b.efficiency < 0.5f)
            {
                // The listed causes are inputs with stock below amount × LM, electricity shortage
                // (powered building, electricity present, satisfaction under 0.9) and too few
                // workers (labor below jobs).
                var why = new StringBuilder();
                foreach (var inp in b.def.inputs)
                    if (c.stock[inp.res] < inp.amount * b.LM) why.Append(why.Length > 0 ? ", " : "").Append(ResDB.Name(inp.res).ToLower());
                if (b.def.powerUse > 0 && c.Has("electricity") && c.powerSat < 0.9f) why.Append(why.Length > 0 ? ", " : "").Append("электричества");
                if (c.labor < c.jobs) why.Append(why.Length > 0 ? ", " : "").Append("рабочих");
                // Efficiency is shown as a rounded percentage, so 0.42 becomes 42%.
                GUILayout.Label("<color=#f77>Работает плохо (" + Mathf.RoundToInt(b.efficiency * 100) + "%)" + (why.Length > 0 ? ": не хватает " + why : "") + "</color>", rich);
            }
            else if (!b.Working)
                GUILayout.Label("<color=#fc6>Объект закрыт или приостановлен.</color>", rich);
            // Excess demand is highlighted only when it is more than 2% over capacity. With
            // capacity 1000, demand 1021 is highlighted but 1015 is not.
            float cap = Leisure.Capacity(b, mods);
            GUILayout.Label("Посетители: <b>" + F(b.visitors) + "</b> из " + F(cap) + " мест" +
                (b.demand > cap * 1.02f ? "   <color=#fc6>желающих больше: " + F(b.demand) + "</color>" : "   желающих " + F(b.demand)) +
                "   из них туристы: <b>" + F(b.guests) + "</b>", rich);
            // This repeats the upkeep term of LeisureProfit: upkeep × LM × 0.4 when closed, or × 2
            // when open. Both must change together to keep the breakdown consistent with the
            // total.
            float keep = b.def.upkeep * b.LM * (b.closed ? 0.4f : 2);
            float profit = LeisureProfit(b);
            // Ticket or lodging income appears only for objects that charge a ticket or are
            // hotels; free-entry objects show only shop income.
            GUILayout.Label((d.hotel ? "Проживание " : d.ticket > 0 ? "Билеты " : "") + (d.ticket > 0 || d.hotel ? Signed(b.incTicket) + "   " : "") +
                "Магазины и кафе " + Signed(b.incShop) + "   Содержание " + Signed(-keep) + (b.adCost > 0 ? "   Реклама " + Signed(-b.adCost) : "") +
                "   <b>Прибыль " + Signed(profit) + "</b> в мес.", rich);
            // Safety below 60% is shown in red.
            float q = Leisure.Quality(b, mods), safe = Leisure.Safety(b, mods);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Популярность", small, GUILayout.Width(88));
            var pr = GUILayoutUtility.GetRect(90, 12, GUILayout.Width(90));
            Bar(new Rect(pr.x, pr.y + 3, pr.width, 8), b.popularity, new Color(0.95f, 0.6f, 0.25f));
            GUILayout.Label(Mathf.RoundToInt(b.popularity * 100) + "%   Качество " + Mathf.RoundToInt(q * 100) + "%   Безопасность " + (safe < 0.6f ? "<color=#f77>" : "") + Mathf.RoundToInt(safe * 100) + "%" + (safe < 0.6f ? "</color>" : ""), rich);
            GUILayout.EndHorizontal();
            var ct = b.city;
            if (ct != null)
            {
                int rivals = 0;
                // Rivals are other finished buildings of the same definition in the same city; the
                // building itself is excluded.
                foreach (var x in ct.buildings) if (x != b && x.def == b.def && x.built) rivals++;
                GUILayout.Label("Город " + ct.name + ": " + F(ct.population) + " жит., привлекательность " + Mathf.RoundToInt(ct.attract * 100) + "%, нагрузка на дороги " +
                    (ct.traffic > 1 ? "<color=#f77>" : "") + Mathf.RoundToInt(ct.traffic * 100) + "%" + (ct.traffic > 1 ? " — пробки!</color>" : "") +
                    (rivals > 0 ? "   <color=#fc6>конкурентов того же типа: " + rivals + "</color>" : ""), richWrap);
            }
            // Only the owner sees the price, advertising and upgrade controls.
            if (mine)
            {
                GUILayout.BeginHorizontal();
                if (d.ticket > 0 || d.hotel)
                {
                    // The ticket price is multiplied by 100 to show the cost per 100 visitors.
                    GUILayout.Label("Цена " + (d.hotel ? "номера" : "билета") + ": " + Money(Leisure.Ticket(c, b, mods) * 100) + " за 100 чел.", small, GUILayout.Width(190));
                    // Price button i sends level i − 1, so the first button maps to −1. The fourth
                    // button is drawn wider.
                    for (int i = 0; i < LeisureDB.PriceNames.Length; i++)
                        if (GUILayout.Button(LeisureDB.PriceNames[i], Leisure.PriceIndex(b) == i ? buttonSel : button, GUILayout.Width(i == 3 ? 104 : 74)))
                        { int lvl = i - 1; Do(() => { gm.Exec(Command.Make(Op.LeisurePrice, b.x, b.y, lvl)); RefreshLeisure(); }); }
                }
                else GUILayout.Label("Вход свободный: доход от магазинов и кафе.", small);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // The advertising command carries no value, so each press flips the current state.
                if (GUILayout.Button(b.ads ? "Реклама: <b>включена</b>" : "Реклама: выключена", b.ads ? buttonSel : button, GUILayout.Width(170)))
                    Do(() => { gm.Exec(Command.Make(Op.LeisureAds, b.x, b.y)); RefreshLeisure(); });
                GUILayout.Label("−" + Money(Leisure.AdCost(b)) + " в мес.: +15% посетителей, популярность растёт быстрее.", small);
                GUILayout.EndHorizontal();
                GUILayout.Label("<b>Уникальные улучшения</b>", rich);
                // The scroll position is stored in scLeisure so it survives between frames.
                scLeisure = GUILayout.BeginScrollView(scLeisure);
                for (int i = 0; i < d.ups.Length; i++)
                {
                    var up = d.ups[i];
                    bool has = b.HasUp(i);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((has ? "<color=#7d7>✓ " : "") + "<b>" + up.name + "</b>" + (has ? "</color>" : "") + " — " + up.desc + "\n<color=#9ab>" + up.Effects() + "</color>", smallWrap);
                    if (!has)
                    {
                        string why = Leisure.CanBuy(c, b, i);
                        int cost = Leisure.UpgradeCost(c, b, i);
                        // GUI.enabled is turned off whenever CanBuy returns a reason, and it is
                        // switched back on after the button so later controls are not greyed out.
                        GUI.enabled = why == null;
                        // If the building's level is below the upgrade's minimum, the button shows
                        // the required level instead of the price.
                        string buyText = b.level < up.minLevel ? "с ур. " + up.minLevel : "Купить\n" + F(cost);
                        int ii = i;
                        // The upgrade index is copied into ii so the deferred lambda buys the row
                        // it was drawn for.
                        if (GUILayout.Button(buyText, button, GUILayout.Width(78), GUILayout.Height(30))) Do(() => { gm.ToastIf(gm.Exec(Command.Make(Op.LeisureBuy, b.x, b.y, ii))); RefreshLeisure(); });
                        GUI.enabled = true;
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
            }
            GUILayout.EndArea();
        }

        void LeisureSection()
        {
            var p = P;
            GUILayout.Space(6);
            GUILayout.Label("Туризм и развлечения", header);
            int objs = 0;
            // Leisure buildings are counted first, so the empty-state hint can replace the whole
            // section.
            foreach (var b in p.buildings) if (b.def.leisure != null) objs++;
            if (objs == 0)
            {
                GUILayout.Label("Пока нет ни одного развлекательного объекта. Постройте парк, цирк, кинотеатр или музей (раздел «Развлечения» в строительстве): они приносят доход, делают жителей счастливее и привлекают туристов.", smallWrap);
                return;
            }
            // Country-wide tourism totals are shown first, followed by the income breakdown.
            GUILayout.Label("Туристов в месяц: <b>" + F(p.tourists) + "</b>   мест для ночлега: " + F(p.hotelBeds) + "   транспорт: ×" + p.transportScore.ToString("0.00") + "   досуг жителей: " + F(p.leisureVisitors) + " посещений", richWrap);
            GUILayout.Label("Билеты и проживание " + Signed(p.leisureTickets) + "   Магазины и кафе " + Signed(p.leisureShops) + "   Местный бизнес " + Signed(p.localBiz) + "   Стоимость земли " + Signed(p.landIncome) + "   Реклама " + Signed(-p.leisureAds) + "   <b>Итого " + Signed(p.tourismIncome) + "</b>", richWrap);
            // The war warning depends only on whether the player is at war with anyone.
            if (W.diplo.AtWarAny(p)) GUILayout.Label("<color=#f77>Идёт война: иностранные туристы почти не приезжают, жители реже ходят развлекаться, популярность объектов падает. Бомбёжки и осады городов отпугивают ещё сильнее.</color>", richWrap);
            GUILayout.Label("Счастье от досуга: <color=#7d7>+" + p.leisureHappy.ToString("0.0") + "</color>" +
                (p.trafficPenalty > 0.05f ? "   пробки: <color=#f77>−" + p.trafficPenalty.ToString("0.0") + "</color> (стройте дороги и ж/д между городами)" : ""), richWrap);
            GUILayout.Label("Содержание объектов уже учтено в строке «Содержание зданий». Туристов привлекают достопримечательности; без гостиниц большинство из них приезжает лишь на день. Дороги, железные дороги, порты и аэропорты везут больше туристов.", smallWrap);
            GUILayout.Label("<color=#fc6><b>Города</b></color>", rich);
            foreach (var ct in p.cities)
            {
                // Cities with neither leisure visits nor attractiveness are skipped.
                if (ct.leisureVisits <= 0 && ct.attract <= 0) continue;
                // Land value is shown as at least ×1.00.
                GUILayout.Label("<b>" + ct.name + "</b>: привлекательность " + Mathf.RoundToInt(ct.attract * 100) + "%, земля ×" + Mathf.Max(1f, ct.landValue).ToString("0.00") +
                    ", туристы " + F(ct.tourists) + ", дороги " + (ct.traffic > 1 ? "<color=#f77>" : "") +
                    Mathf.RoundToInt(ct.traffic * 100) + "%" + (ct.traffic > 1 ? "</color>" : ""), small);
            }
            GUILayout.Label("<color=#fc6><b>Объекты</b></color>", rich);
            foreach (var b in p.buildings)
            {
                if (b.def.leisure == null) continue;
                GUILayout.BeginHorizontal();
                // Finished objects show rating, visitors and profit; unfinished ones show that
                // they are under construction.
                GUILayout.Label("<b>" + b.Name + "</b>" + (b.city != null ? " <color=#9ab>" + b.city.name + "</color>" : "") +
                    (b.built ? "\n" + Stars(b.rating) + "   " + F(b.visitors) + " пос.   прибыль " + Signed(LeisureProfit(b)) : "\n<color=#9ab>строится</color>"), small, GUILayout.Width(330));
                if (GUILayout.Button("Показать", button, GUILayout.Width(74)))
                {
                    // Pressing the button moves the camera to the building, selects it and clears
                    // any city selection.
                    gm.cam.Focus(W.map.Center(b.x, b.y), 30f);
                    gm.selBuilding = b; gm.selCity = null;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Builds the extra description lines for a leisure building definition, including
        /// capacity, price, tourist appeal, season, city requirement and upgrade names.
        /// </summary>
        string LeisureInfo(BuildingDef d)
        {
            var lz = d.leisure;
            var sb = new StringBuilder();
            sb.Append("\n<color=#fc6>Вместимость: ").Append(F(lz.capacity)).Append(" посетителей в мес.");
            // The displayed ticket equals the definition's base ticket scaled by the player's
            // price factor and multiplied by 100.
            float pr = Leisure.PriceF(P);
            if (lz.hotel) sb.Append("   Номер: ").Append((lz.ticket * pr * 100).ToString("0.#")).Append(" за 100 гостей");
            else if (lz.ticket > 0) sb.Append("   Билет: ").Append((lz.ticket * pr * 100).ToString("0.#")).Append(" за 100 чел.");
            else sb.Append("   Вход свободный");
            // Tourism appeal is bucketed: 1.8 and above, 1 to 1.8, 0.5 to 1, and below 0.5.
            sb.Append("   Туристы: ").Append(lz.tourism >= 1.8f ? "очень много" : lz.tourism >= 1f ? "много" : lz.tourism >= 0.5f ? "есть" : "мало");
            if (lz.season == 1) sb.Append("   Сезон: зима");
            if (lz.season == 2) sb.Append("   Сезон: лето");
            // A minimum city stage is shown only when minCity is greater than zero.
            if (lz.minCity > 0) sb.Append("\nНужен город от стадии «").Append(LeisureDB.CityLevelName(lz.minCity)).Append("»");
            sb.Append("</color>\n<color=#9ab>Уникальные улучшения: ");
            for (int i = 0; i < lz.ups.Length; i++) sb.Append(i > 0 ? ", " : "").Append(lz.ups[i].name);
            sb.Append("</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty messages are ignored, so a command that returns nothing leaves the last
        /// message on screen.
        /// </summary>
        public void SetDipMsg(string msg) { if (!string.IsNullOrEmpty(msg)) dipMsg = msg; }
        void CancelTreatyCmd(Treaty t)
        {
            if (t == null) return;
            // The goods id is sent only for goods treaties; other treaties send −1.
            SetDipMsg(gm.Exec(Command.Make(Op.CancelTreaty, t.payer.id, t.receiver.id, t.IsGoods ? (int)t.goods : -1)));
        }
        /// <summary>
        /// Counts the diplomatic offers addressed to the player's country.
        /// </summary>
        int MyOffers() { int n = 0; foreach (var o in W.diplo.offers) if (W.diplo.To(o) == P) n++; return n; }

        void BigTitle(float y)
        {
            // The title box is 720 px wide and centred horizontally at the given y.
            var r = new Rect(VW / 2f - 360, y, 720, 70);
            // A new style copied from title with font size 46 is created on each call.
            var st = new GUIStyle(title) { fontSize = 46 };
            st.normal.textColor = new Color(0, 0, 0, 0.6f);
            // A semi-transparent black copy is drawn 3 px down and right as a shadow, and the
            // light-coloured title is then drawn on top.
            GUI.Label(new Rect(r.x + 3, r.y + 3, r.width, r.height), "WORLD OF OBMEREX", st);
            st.normal.textColor = new Color(1f, 0.92f, 0.7f);
            GUI.Label(r, "WORLD OF OBMEREX", st);
        }
    }
}
