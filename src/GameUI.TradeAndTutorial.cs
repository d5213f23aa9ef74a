/*
 * Draws two parts of the player's interface: a trade window for dealing with one other country,
 * and a step-by-step tutorial panel. The trade window is rebuilt on every IMGUI pass from
 * persistent fields: direction, good, amount, price and term. It shows whether an AI partner would
 * accept, then sends proposals through gm.Exec and shows the returned text via SetDipMsg. The
 * tutorial is an array of TutStep built lazily by BuildTutorial. StartTutorial and the navigation
 * buttons set tutStep and call EnterStep, which runs the step's enter snapshot. DrawTutorial polls
 * the step's done check during Layout events and advances through NextStep 1.2 seconds after it
 * first passes. A tutStep of -1 means the tutorial is closed, and many checks compare against the
 * tutBase value captured on entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.GUILayout;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        float scale = 1f;
        /// <summary>
        /// Width of the virtual screen the panels are laid out in. The tutorial panel sits 370
        /// units from its right edge, and the trade window's width is clamped against it.
        /// </summary>
        float VW = 1280f;
        readonly List<Rect> blockers = new List<Rect>();
        readonly List<Action> deferred = new List<Action>();
        readonly List<int> topRes = new List<int>();
        int hoverRes = -1;

        // вкладки и настройки интерфейса
        static readonly string[] Months = new[] { "Янв", "Фев", "Мар", "Апр", "Май", "Июн", "Июл", "Авг", "Сен", "Окт", "Ноя", "Дек" };
        static readonly Color PanelBg = new Color(0.07f, 0.09f, 0.12f, 0.9f);
        static readonly Color PanelLine = new Color(0.35f, 0.45f, 0.6f, 0.9f);
        static readonly string[] FlagStyleNames = { "Полосы ═", "Полосы ║", "Крест", "Знак" };
        static readonly string[] MilTabs = { "Обзор", "Заводы", "Войска", "Авиа и флот", "Организация", "Технологии" };
        /// <summary>
        /// Parallel to TargetOrderNames by index: both hold six entries, so TargetOrderNames[k]
        /// labels TargetOrders[k].
        /// </summary>
        static readonly Order[] TargetOrders = { Order.Move, Order.Attack, Order.DefendRegion, Order.Patrol, Order.Recon, Order.Redeploy };
        static readonly string[] TargetOrderNames = { "Двигаться", "Наступать", "Защищать район", "Патрулировать", "Разведка", "Переброска" };
        /// <summary>
        /// Parallel to InstantOrderNames by index; both hold five entries.
        /// </summary>
        static readonly Order[] InstantOrders = { Order.Hold, Order.DefendCity, Order.GuardBorder, Order.Retreat, Order.Train };
        static readonly string[] InstantOrderNames = { "Удерживать", "Защищать город", "Охранять границу", "Отступить", "Учения" };
        static readonly string[] MissionShort = { "Резерв", "Господство", "Поддержка", "Бомбить тыл", "Разведка", "Снабжение", "Патруль", "Блокада", "Конвои" };
        int unTarget = -1, unTargetB = -1;
        string chatText = "";
        int lot = 10;

        // === дипломатия и торговля ===
        string dipMsg = "";                                       // результат последнего действия
        bool dealIPay = true;
        int dealAmt = 2;
        int dealTerm = 1;
        bool tradeSell = true;                                    // торговый договор: я продаю (поставляю)
        /// <summary>
        /// Kept as an int because it indexes ResDB.Short, W.market.price and the stock and
        /// production arrays directly; it is cast to Res only where a Res is needed.
        /// </summary>
        int tradeRes = (int)Res.Grain;                             // выбранный товар
        /// <summary>
        /// The amount and price are kept as strings because they back text fields; ParseNum
        /// converts them on every pass.
        /// </summary>
        string tradeAmount = "50";                                // количество в месяц
        string tradePrice = "";                                   // цена за месяц
        bool tradePriceAuto = true;                               // цена следует рыночной, пока её не меняли вручную
        /// <summary>
        /// An index into Diplomacy.DealTerms, not a term value; the proposal sends
        /// DealTerms[tradeTerm].
        /// </summary>
        int tradeTerm = 1;                                        // срок договора
        /// <summary>
        /// Rebuilt on every pass; maps a position in the goods grid back to a resource index.
        /// </summary>
        readonly List<int> tradeList = new List<int>();

        void DrawTradeWindow()            // отдельное окно торгового договора справа
        {
            Country other = tradeWin;
            Country p = P;
            Diplomacy d = W.diplo;
            if (other == null) return;
            // If the partner is dead or at war with the player, the window clears tradeWin and
            // draws nothing, so it closes itself instead of offering a trade that can't happen.
            if (!other.alive || d.AtWar(p, other)) { tradeWin = null; return; }
            Rect left = LeftRect(540f);
            // The window sits 8 units right of the left panel, and its width is capped so it stays
            // clear of the right edge. Example: VW 1280 and left.xMax 560 give min(520, 1280 − 196
            // − 16 − 560) = 508.
            var r = new Rect(left.xMax + 8f, 90f, Mathf.Min(520f, VW - 196f - 16f - left.xMax), 568f);
            Panel(r);
            Fill(new Rect(r.x, r.y, r.width, 3f), Color.Lerp(other.color, Color.white, 0.2f));
            UI.BeginArea(new Rect(r.x + 10, r.y + 8, r.width - 20, r.height - 14));
            UI.BeginHorizontal();
            UI.Label("Торговля: " + Col(Color.Lerp(other.color, Color.white, 0.4f), "<b>" + other.name + "</b>") + "    отношения " + Signed(d.Rel(p, other)), header);
            UI.FlexibleSpace();
            if (UI.Button("X", button, GUILayout.Width(28))) Do(() => { tradeWin = null; });
            UI.EndHorizontal();
            if (dipMsg.Length > 0) UI.Label("<color=#fc6>" + dipMsg + "</color>", richWrap);

            scTradeWin = UI.BeginScrollView(scTradeWin);
            // обычный торговый договор: без денег, растёт до +25
            UI.BeginHorizontal();
            // A plain trade treaty involves no money. Proposing it sends a ProposeTrade command,
            // and the result text is shown in dipMsg above.
            if (d.HasTrade(p, other)) UI.Label("<color=#8cf>Торговый договор действует</color> (отношения постепенно растут до +25)", rich);
            else if (UI.Button("Предложить обычный торговый договор (без платежей, нужны отношения от +5)", button))
                SetDipMsg(gm.Exec(Command.Make(Op.ProposeTrade, other.id)));
            UI.EndHorizontal();

            UI.Space(6f);
            UI.Label("<b>Поставки товара каждый месяц</b>", rich);
            UI.BeginHorizontal();
            // Switching direction turns auto-pricing back on, so the price field refills with the
            // market value instead of keeping a number typed for the other direction.
            if (UI.Button("Я продаю (поставляю им)", tradeSell ? buttonSel : button)) { tradeSell = true; tradePriceAuto = true; }
            if (UI.Button("Я покупаю (они поставляют мне)", !tradeSell ? buttonSel : button)) { tradeSell = false; tradePriceAuto = true; }
            UI.EndHorizontal();
            tradeList.Clear();
            // The direction decides whose stock and production filter the goods list: your own
            // when selling, the partner's when buying.
            Country src = tradeSell ? p : other;    // у кого находится товар (его складские остатки)
            for (int k = 0; k < ResDB.Count; k++)
                if (ResDB.Tradable((Res)k) && (tradeAllGoods || k == tradeRes || src.stock.v[k] >= 1f || src.prod[k] > 0.01f)) tradeList.Add(k);
            string[] names = new string[tradeList.Count];
            // tsel stays -1 only when the selected good fails ResDB.Tradable, because the filter
            // otherwise always keeps tradeRes; the grid then highlights nothing.
            int tsel = -1;
            for (int k = 0; k < tradeList.Count; k++) { names[k] = ResDB.Short[tradeList[k]]; if (tradeList[k] == tradeRes) tsel = k; }
            UI.BeginHorizontal();
            UI.Label("Товар" + (tradeSell ? " (из ваших запасов)" : " (из их запасов)") + ":", small);
            UI.FlexibleSpace();
            if (UI.Button(tradeAllGoods ? "Только имеющиеся" : "Все товары", button, GUILayout.Width(130))) tradeAllGoods = !tradeAllGoods;
            UI.EndHorizontal();
            scTradeRes = UI.BeginScrollView(scTradeRes, GUILayout.Height(104f));
            // Five columns inside a scroll area 104 units high.
            int picked = UI.SelectionGrid(tsel, names, 5, button);
            UI.EndScrollView();
            // A new pick is accepted only inside the list bounds, and it re-enables auto-pricing
            // so the price follows the new good.
            if (picked != tsel && picked >= 0 && picked < tradeList.Count) { tradeRes = tradeList[picked]; tradePriceAuto = true; }
            Res trs = (Res)tradeRes;
            float mp = W.market.price[tradeRes];
            UI.Label("<b>" + ResDB.Name(trs) + "</b>   рыночная цена " + mp.ToString("0.##") + " за ед.\n" +
                     "У вас: " + Flow(p, tradeRes) + "      у них: " + Flow(other, tradeRes), richWrap);

            UI.BeginHorizontal();
            UI.Label("Количество в месяц:", label, GUILayout.Width(150));
            string newAmount = UI.TextField(tradeAmount, 7, GUILayout.Width(70));
            // Editing the amount also re-enables auto-pricing, so the price tracks the quantity
            // until the player types a price.
            if (newAmount != tradeAmount) { tradeAmount = newAmount; tradePriceAuto = true; }
            foreach (int b in new[] { 10, 50, 100, 500 })
                if (UI.Button(b.ToString(), button, GUILayout.Width(46))) { tradeAmount = "" + b; tradePriceAuto = true; }
            UI.EndHorizontal();
            float amt = ParseNum(tradeAmount);
            float market = d.MarketValue(trs, amt);
            // While auto-pricing is on, the price text is overwritten on every pass with the
            // rounded market value. Example: if MarketValue returns 437.6, the field shows "438".
            if (tradePriceAuto) tradePrice = "" + Mathf.RoundToInt(market);
            UI.BeginHorizontal();
            UI.Label(tradeSell ? "Они платят в месяц:" : "Вы платите в месяц:", label, GUILayout.Width(150));
            string newPrice = UI.TextField(tradePrice, 8, GUILayout.Width(70));
            // Typing a price turns auto-pricing off, so the value survives later passes. It comes
            // back with "По рынку" or with a change of good, amount or direction.
            if (newPrice != tradePrice) { tradePrice = newPrice; tradePriceAuto = false; }
            if (UI.Button("По рынку", button, GUILayout.Width(80))) tradePriceAuto = true;
            UI.Label("стоимость товара: " + Mathf.RoundToInt(market), small);
            UI.EndHorizontal();
            float pay = ParseNum(tradePrice);
            UI.BeginHorizontal();
            UI.Label("Срок:", label, GUILayout.Width(150));
            // One button per entry in Diplomacy.DealTerms; the highlighted one is the stored
            // index.
            for (int k = 0; k < Diplomacy.DealTerms.Length; k++)
                if (UI.Button(Diplomacy.TermName(Diplomacy.DealTerms[k]), tradeTerm == k ? buttonSel : button, GUILayout.Width(70))) tradeTerm = k;
            UI.EndHorizontal();
            // согласится ли страна на эту сумму за такое количество
            string refusal = other.isPlayer ? null : d.GoodsRefusal(other, p, trs, amt, pay, tradeSell);
            UI.Label(other.isPlayer ? "<color=#8cf>Страной управляет игрок — он получит предложение и сам решит.</color>"
              : refusal == null ? "<color=#7d7>" + other.name + " согласится на эти условия.</color>" : "<color=#f99>" + refusal + "</color>", richWrap);
            if (UI.Button("<b>Предложить поставки</b>", button, GUILayout.Height(28f)))
                SetDipMsg(gm.Exec(Command.Make(Op.ProposeGoods, other.id, tradeRes, tradeSell ? 1 : 0, Diplomacy.DealTerms[tradeTerm], "", amt, pay)));
            UI.Label("Каждый месяц поставщик отдаёт товар со склада, покупатель платит. Если товара не хватает, платят только за поставленное; три месяца без поставок — договор разрывается.", smallWrap);

            // денежный договор
            UI.Space(6f);
            UI.Label("<b>Денежный договор</b> — одна страна просто платит другой каждый месяц", rich);
            // Controls for the money-only deal, drawn from the current Deal between the two
            // countries.
            DealRow(p, other, d.Deal(p, other));
            // Active treaties with this partner are listed only if there are any, each with a
            // cancel button.
            var myDeals = d.Deals(p, other);
            if (myDeals.Count > 0)
            {
                UI.Space(6f);
                UI.Label("<b>Действующие договоры</b>", rich);
                foreach (Treaty tr in myDeals)
                {
                    UI.BeginHorizontal();
                    UI.Label(tr.Describe(p) + ", осталось " + Diplomacy.TermName(tr.months), rich);
                    // The cancel lambda captures this local, which holds the treaty of this
                    // iteration.
                    Treaty t = tr;
                    if (UI.Button("Расторгнуть", button, GUILayout.Width(100))) Do(() => CancelTreatyCmd(t));
                    UI.EndHorizontal();
                }
            }
            // Closes the outer scroll view opened for scTradeWin, then the area. They must mirror
            // the Begin calls in reverse order, or the layout groups mismatch.
            UI.EndScrollView();
            UI.EndArea();
        }



        // ===================== обучение =====================
        // Пошаговое обучение: каждый шаг подсказывает, что сделать, и засчитывает действие сам.
        public int tutStep = -1;                       // -1 — закрыто или пройдено
        /// <summary>
        /// True only when tut has been built and tutStep is a valid index into it.
        /// </summary>
        public bool TutorialActive => tutStep >= 0 && tut != null && tutStep < tut.Length;
        float tutDoneTime = -1f;                       // когда шаг засчитали — вскоре переходим дальше

        /// <summary>
        /// A step with a null done check is never completed automatically and advances only by
        /// button. enter, when present, records a baseline that done later compares against.
        /// </summary>
        class TutStep
        {
            public string title;
            public string text;
            public Func<bool> done;
            public Action enter;
        }

        /// <summary>
        /// Counts the player's buildings whose def id equals the given id; used to detect a newly
        /// placed farm or house.
        /// </summary>
        int Count(string id)
        {
            int c = 0;
            foreach (Building b in P.buildings) if (b.def.id == id) c++;
            return c;
        }
        /// <summary>
        /// Counts buildings that are upgrading or above level 1. Houses above level 1 are excluded
        /// unless they are upgrading, so an already grown house raises the count only while an
        /// upgrade is in progress.
        /// </summary>
        int Upgrading()
        {
            int c = 0;
            foreach (Building b in P.buildings) if (b.upgrading || (b.level > 1 && b.def.id != "house")) c++;
            return c;
        }
        /// <summary>
        /// Builds 17 steps, 5 of them without a done check. The camera step passes once the pivot
        /// moves more than 6 units or the distance changes by more than 8. The building and save
        /// steps pass when a count rises above the tutBase captured on entry; several steps pass
        /// when panel equals 1, 3 or 4. tutBase is shared, and each step's enter overwrites it.
        /// </summary>
        void BuildTutorial() =>
            tut = new TutStep[]
            {
                new TutStep { title = "Добро пожаловать!",
                    text = "Вы управляете целой страной: строите фермы, дома и заводы, изучаете технологии, торгуете, содержите армию и ведёте дипломатию. Это обучение покажет основы по шагам. Каждый шаг засчитывается сам, когда вы сделаете то, о чём он просит. Закрыть обучение можно крестиком, вернуться — клавишей F1." },

                new TutStep { title = "Камера",
                    text = "Двигайте карту клавишами WASD или стрелками (с Shift — быстрее), приближайте колесом мыши или Z/X, вращайте клавишами Q/E или правой кнопкой мыши. Попробуйте подвигать камеру.",
                    enter = () => { tutCamPivot = gm.cam.pivot; tutCamDist = gm.cam.distance; },
                    done = () => (gm.cam.pivot - tutCamPivot).magnitude > 6f || Mathf.Abs(gm.cam.distance - tutCamDist) > 8f },

                new TutStep { title = "Верхняя панель",
                    text = "Сверху — главное о стране: деньги и месячный доход (зелёный — прибыль, красный — убыток), население, счастье, свободные рабочие, наука, безработица, энергия и запасы основных ресурсов со скоростью их прироста. Следите, чтобы доход был в плюсе: при долгах предприятия начинают закрываться." },

                new TutStep { title = "Время",
                    text = "Игра идёт по месяцам. Пробел — пауза, клавиши 1–4 или кнопки вверху — скорость. На паузе можно спокойно строить и отдавать приказы. Нажмите пробел или смените скорость.",
                    enter = () => tutBase = gm.speed,
                    done = () => gm.speed != tutBase },

                new TutStep { title = "Строительство",
                    text = "Откройте панель строительства: клавиша B или кнопка «Строительство» внизу. Здания разбиты по разделам: жильё, сельское хозяйство, добыча, промышленность и другие.",
                    done = () => panel == 1 },

                new TutStep { title = "Еда: ферма",
                    text = "Людям нужна еда. Откройте раздел «Растениеводство», выберите «Пшеничная ферма» и кликните по плодородной клетке на своей земле (зелёная подсветка — можно строить, красная — нельзя, причина пишется внизу). Стройка займёт несколько месяцев.",
                    enter = () => tutBase = Count("farm"),
                    done = () => Count("farm") > tutBase },

                new TutStep { title = "Жильё",
                    text = "Население растёт, пока есть жильё. Постройте «Жилой дом» в разделе «Жильё» — он ставится рядом с городом. Позже дома улучшаются от избы до многоэтажек и небоскрёбов.",
                    enter = () => tutBase = Count("house"),
                    done = () => Count("house") > tutBase },

                new TutStep { title = "Карточка здания и улучшение",
                    text = "Кликните левой кнопкой по любому своему зданию — внизу откроется карточка: что оно производит и потребляет, его уровень и дерево улучшений. Нажмите «Улучшить»: здание вырастет на месте и станет давать больше. Попробуйте улучшить ферму или лесопилку.",
                    enter = () => tutBase = Upgrading(),
                    done = () => Upgrading() > tutBase },

                new TutStep { title = "Исследования",
                    text = "Технологии открывают новые здания, товары и войска. Откройте дерево технологий (клавиша T) и выберите технологию для изучения. Очки науки дают университеты и лаборатории. Новые эпохи открываются и по календарю: 1850, 1900, 1950, 2000, 2050.",
                    done = () => P.researching != null },

                new TutStep { title = "Экономика и рынок",
                    text = "Откройте панель «Экономика». Здесь налоги (высокие снижают счастье), бюджет по статьям, потребности людей и мировой рынок: недостающее можно купить, лишнее — продать.",
                    done = () => panel == 3 },

                new TutStep { title = "Производственные цепочки",
                    text = "Почти всё делается по цепочкам. Например: железная руда + уголь → металлургический завод → сталь → завод оборудования → оборудование. Шахты ставятся только на месторождения (значки на карте). Заводам нужны рабочие, сырьё, а многим — электричество от электростанций. Если эффективность здания низкая, в его карточке видно, чего не хватает." },

                new TutStep { title = "Развлечения и туризм",
                    text = "В строительстве есть раздел «Развлечения»: парки, цирки, театры, кинотеатры, зоопарки, стадионы, аквапарки, отели, курорты. Они зарабатывают на билетах и кафе, радуют жителей и привлекают туристов. Кликните по такому объекту: можно менять цену билета, включать рекламу и покупать уникальные улучшения. Крупные объекты требуют большого города." },

                new TutStep { title = "Армия",
                    text = "Откройте панель «Армия». Подразделения формируются из резервистов и техники со складов: резервистов готовят казармы, технику делают военные заводы. Потом кликните левой кнопкой по своему подразделению на карте (значок с флагом у столицы).",
                    done = () => gm.selUnit != null && gm.selUnit.owner == P },

                new TutStep { title = "Приказы",
                    text = "Выбрав подразделение, кликните правой кнопкой по карте — оно пойдёт туда, по земле врага — будет наступать. Корабли так же плавают и обстреливают берег, а войска можно грузить на корабли и высаживать. Попробуйте отправить подразделение куда-нибудь.",
                    done = () => gm.selUnit != null && gm.selUnit.owner == P && (gm.selUnit.path != null || gm.selUnit.order == Order.Attack) },

                new TutStep { title = "Дипломатия",
                    text = "В панели «Дипломатия» — отношения со странами, торговые договоры, союзы, объявление войны и мирные переговоры. Предложения от других стран тоже приходят сюда (число в скобках на кнопке).",
                    done = () => panel == 4 },

                new TutStep { title = "Сохранение",
                    text = "Сохраняйте игру клавишей F5 или кнопкой «Сохр.» внизу, загружайте — F9. Каждые три минуты делается автосохранение. Сохраните игру сейчас.",
                    enter = () => tutBase = gm.saveCount,
                    done = () => gm.saveCount > tutBase },

                new TutStep { title = "Обучение пройдено!",
                    text = "Дальше — развивайте экономику: еда и жильё → лесопилки и каменоломни → шахты и сталь → заводы и электричество. Держите доход в плюсе и армию — по силам. Подробнее обо всём — в README в папке проекта. Удачи!" },
            };

        /// <summary>
        /// Builds the steps on first use and clamps the start index. Example: StartTutorial(99)
        /// with 17 steps opens the last step, index 16.
        /// </summary>
        public void StartTutorial(int step = 0)
        {
            if (tut == null) BuildTutorial();
            tutStep = Mathf.Clamp(step, 0, tut.Length - 1);
            EnterStep();
        }

        void EnterStep()
        {
            // Resets the completion timestamp so a newly entered step is not shown as already
            // done.
            tutDoneTime = -1f;
            if (TutorialActive && tut[tutStep].enter != null) tut[tutStep].enter();
        }

        void NextStep()
        {
            tutStep++;
            // Going past the last step sets tutStep to -1, which makes TutorialActive false and
            // hides the panel.
            if (tutStep >= tut.Length) { tutStep = -1; return; }
            EnterStep();
        }

        /// <summary>
        /// Vertical space other panels can reserve below the tutorial: its height plus a 6-unit
        /// gap, or zero when it is inactive.
        /// </summary>
        float TutorialOffset => TutorialActive ? tutHeight + 6f : 0f;

        void DrawTutorial()
        {
            if (!TutorialActive || P == null) return;
            TutStep st = tut[tutStep];
            // The check runs only during Layout events and only until it first succeeds, so it
            // runs once per GUI frame rather than once per event. An exception from the check is
            // swallowed and counts as not done.
            if (st.done != null && tutDoneTime < 0f && Event.current.type == EventType.Layout)
            {
                bool ok = false;
                try { ok = st.done(); } catch { }
                if (ok) tutDoneTime = Time.unscaledTime;
            }
            // Unscaled time is used, so the 1.2-second delay also elapses while the game is paused
            // or sped up.
            if (tutDoneTime >= 0f && Time.unscaledTime - tutDoneTime > 1.2f && Event.current.type == EventType.Layout) Do(NextStep);
            float th = smallWrap.CalcHeight(new GUIContent(st.text), 340f);
            // Panel height is a 30-unit title row, plus the wrapped text measured at 340 units
            // wide, plus 38 units for the button row.
            tutHeight = 30f + th + 38f;
            var r = new Rect(VW - 360f - 10f, 88f, 360f, tutHeight);
            Panel(r);
            Fill(new Rect(r.x, r.y, r.width, 3f), new Color(0.95f, 0.75f, 0.2f));
            GUI.Label(new Rect(r.x + 10, r.y + 6, 280, 22), "<b>" + st.title + "</b>" + (tutDoneTime >= 0f ? "  <color=#7d7>✓ готово</color>" : ""), rich);
            GUI.Label(new Rect(r.xMax - 70, r.y + 7, 40, 20), (tutStep + 1) + "/" + tut.Length, small);
            // Closing sets tutStep to -1 without touching the steps, so StartTutorial can reopen
            // the tutorial later.
            if (GUI.Button(new Rect(r.xMax - 26, r.y + 5, 20, 20), "X", button)) Do(() => { tutStep = -1; });
            GUI.Label(new Rect(r.x + 10, r.y + 30, 340, th), st.text, smallWrap);
            float by = r.yMax - 32f;
            // Back is offered from the second step onward. It re-runs EnterStep, so the earlier
            // step's baseline is captured again from the current state.
            if (tutStep > 0 && GUI.Button(new Rect(r.x + 10, by, 80, 24), "Назад", button)) Do(() => { tutStep--; EnterStep(); });
            // The label reads "Завершить" on the last step, "Пропустить" while a check is still
            // pending, and "Далее" otherwise. All three call NextStep.
            string label = tutStep == tut.Length - 1 ? "Завершить" : (st.done != null && tutDoneTime < 0f ? "Пропустить" : "Далее");
            if (GUI.Button(new Rect(r.xMax - 110, by, 100, 24), label, button)) Do(NextStep);
        }

    }
}
