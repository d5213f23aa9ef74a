/*
 * Draws the army screens of the game UI with immediate-mode GUI: the formation and commander
 * lists, the scrollable military tech tree with its description pane, the panel for the selected
 * unit, and the left-panel dispatch and building cost text. Every frame these methods read the
 * player's country `P`, its `MilState` and the world `W`. Player actions never change that state
 * directly; they become `Command.Make(...)` values passed to `gm.Exec`, or they change selection
 * and tool fields on `gm` or this class. Layout and click handling happen in the same pass, so the
 * order of drawing calls decides which element sits on top.
 */
using System;
using System.Text;
using UnityEngine;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the organization tab: buttons to create formations, then every group of armies
        /// before any army, then live units outside formations, then all commanders. The first
        /// number after `Op.CreateFormation` is the level (1 army, 2 group of armies). The second
        /// number, 1 or 2, picks the air-army or fleet variant of a level-1 formation.
        /// </summary>
        void OrganizationTab()
        {
            MilState m = P.mil;
            GUILayout.Label("Подразделение → армия → группа армий (фронт). Командир армии действует на её части, командир фронта — вполсилы на все армии фронта.", smallWrap);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Армия", button)) Do(() => gm.Exec(Command.Make(Op.CreateFormation, 1)));
            if (GUILayout.Button("+ Группа армий", button)) Do(() => gm.Exec(Command.Make(Op.CreateFormation, 2)));
            if (GUILayout.Button("+ Воздушная армия", button)) Do(() => gm.Exec(Command.Make(Op.CreateFormation, 1, 1)));
            if (GUILayout.Button("+ Флот", button)) Do(() => gm.Exec(Command.Make(Op.CreateFormation, 1, 2)));
            GUILayout.EndHorizontal();
            // Two passes over the same list put every level-2 block above every level-1 block
            // whatever their list order; formations with any other level are not drawn here.
            foreach (Formation f in m.formations) if (f.level == 2) FormationBlock(f);
            foreach (Formation f in m.formations) if (f.level == 1) FormationBlock(f);

            Line();
            GUILayout.Label("Вне соединений", header);
            // Counts only units that are alive and have no formation, so the "all units assigned"
            // note can still appear while dead, unassigned units remain in the list.
            int loose = 0;
            foreach (MilUnit u in m.units)
            {
                if (!u.dead && u.formation == null) { loose++; UnitRow(u); }
            }
            if (loose == 0) GUILayout.Label("Все подразделения распределены.", small);

            Line();
            GUILayout.Label("Командиры", header);
            foreach (Commander c in m.commanders)
            {
                // Experience is rounded for display, and the status shows the assigned formation's
                // name in green or "in reserve" when `assigned` is null.
                GUILayout.Label($"<b>{c.Rank} {c.name}</b>   опыт {Mathf.RoundToInt(c.exp)}%   до {c.MaxUnits} частей   " +
                    (c.assigned != null ? $"<color=#7d7>{c.assigned.name}</color>" : "<color=#9ab>в резерве</color>") +
                    $"\n<size=10>    {Skills(c)}</size>", richWrap);
            }
            GUILayout.Label("Командиры набирают опыт в боях и на учениях. Командный центр даёт ещё двоих.", smallWrap);
        }

        /// <summary>
        /// Node position in the tech grid: the column comes from the era and the line from `row`,
        /// e.g. era 2, row 3 gives x = 12 + 2·CW, y = 28 + 3·RH. Edges, node fills and click areas
        /// all use this method, so they stay aligned; the 28 px offset leaves room for the era
        /// headers drawn at y = 4.
        /// </summary>
        Rect MilNodeRect(MilTechDef t) => new(12 + t.era * CW, 28 + t.row * RH, NW, NH);

        /// <summary>
        /// Collects the names of equipment, unit templates and buildings whose `milTech` equals
        /// this tech's id, joined with ", " (the separator goes in only once the builder is
        /// non-empty). Returns an empty string when nothing matches, and the description pane then
        /// omits its "Opens" line.
        /// </summary>
        string MilUnlocks(MilTechDef t)
        {
            var sb = new System.Text.StringBuilder();
            foreach (EqDef e in EqDB.All) if (e.milTech == t.id) sb.Append(sb.Length > 0 ? ", " : "").Append(e.name);
            foreach (UnitTemplate u in TemplateDB.All) if (u.milTech == t.id) sb.Append(sb.Length > 0 ? ", " : "").Append(u.name);
            foreach (BuildingDef b in BuildingDB.All) if (b.milTech == t.id) sb.Append(sb.Length > 0 ? ", " : "").Append(b.name);
            return sb.ToString();
        }

        /// <summary>
        /// Lays out three vertical zones in `body`: a 32 px status strip, the scrolling tech grid,
        /// and a 104 px description pane at the bottom.
        /// </summary>
        void MilTechTab(Rect body)
        {
            // полоска состояния исследования
            Country p = P;
            MilState m = p.mil;
            if (m.researching != null)
            {
                float cost = Military.TechCost(W, m.researching);
                // Months left = remaining points / points per month; at a rate of 0.01 or less it
                // shows 999 instead of dividing by near zero. Example: cost 200, progress 50, rate
                // 30 gives 5, shown as "~5".
                float left = m.sciencePerMonth > 0.01f ? (cost - m.researchProgress) / m.sciencePerMonth : 999;
                GUI.Label(new Rect(body.x, body.y, body.width, 20),
                    $"Изучается: <b>{m.researching.name}</b>  {F(m.researchProgress)} / {F(cost)}  (ещё ~{Mathf.CeilToInt(left)} мес.)   военная наука +{m.sciencePerMonth:0.0}",
                    richWrap);
                Bar(new Rect(body.x, body.y + 22, body.width, 6), m.researchProgress / cost, new Color(0.9f, 0.5f, 0.3f));
            }
            else GUI.Label(new Rect(body.x, body.y, body.width, 20), $"<color=#fc6>Военное исследование не выбрано.</color> Очки дают военные исследовательские центры и часть общей науки: +{m.sciencePerMonth:0.0}", richWrap);

            // сетка с прокруткой
            Rect view = new(body.x - 2, body.y + 32, body.width + 4, body.height - 32 - 104);
            // The scroll content must fit the lowest row: with a highest `row` of 5 the height is
            // 28 + 6·RH + 6. The width uses the civil `TechDB.EraCount`, so military techs share
            // the civil era columns.
            int maxRow = 0;
            foreach (MilTechDef t in MilTechDB.All) maxRow = Mathf.Max(maxRow, t.row);
            Rect content = new(0, 0, TechDB.EraCount * CW + 12, 28 + (maxRow + 1) * RH + 6);
            // `scMilTech` keeps the scroll offset between frames; it must be written back from
            // `BeginScrollView` each call or scrolling would not stick.
            scMilTech = GUI.BeginScrollView(view, scMilTech, content);
            for (int e = 0; e < TechDB.EraCount; e++)
            {
                // Only even-numbered era columns get a faint fill, giving alternating stripes.
                if (e % 2 == 0) Fill(new Rect(6 + e * CW, 0, CW, content.height), new Color(1, 1, 1, 0.04f));
                GUI.Label(new Rect(12 + e * CW, 4, NW, 20), $"<color=#fc6><b>{TechDB.EraShort[e]}</b></color>", richWrap);
            }
            // линии предшественников
            foreach (MilTechDef t in MilTechDB.All)
            {
                // Edges are drawn before any node so the node fills drawn later cover line ends.
                Rect a = MilNodeRect(t);
                for (int i = 0; i < t.req.Length; i++)
                {
                    MilTechDef q = MilTechDB.Get(t.req[i]);
                    Rect b = MilNodeRect(q);
                    Color c = m.techs.Contains(q.id) ? new Color(0.4f, 0.85f, 0.5f, 0.9f) : new Color(0.55f, 0.6f, 0.7f, 0.7f);
                    // `y1` leaves the predecessor at a fixed height, while `y2` spreads incoming
                    // edges around the target: with three predecessors, i = 0, 1, 2 gives offsets
                    // −8, 0 and +8 px.
                    float y1 = b.y + 22, y2 = a.y + 22 + (i - (t.req.Length - 1) / 2f) * 8;
                    // Same-era predecessors sit in the same column, so the edge runs out to a
                    // vertical channel just left of the predecessor, down, then right into the
                    // target. Otherwise it leaves the predecessor's right edge and uses a channel
                    // just left of the target. The `row % 3` and `row % 4` shifts separate
                    // vertical segments that would overlap.
                    if (q.era == t.era)
                    {
                        float vx = b.x - 4 - (t.row % 3) * 2;
                        HLine(vx, b.x, y1, c); VLine(vx, y1, y2, c); HLine(vx, a.x, y2, c);
                    }
                    else
                    {
                        float rx = a.x - 10 - (t.row % 4) * 2.5f;
                        HLine(b.xMax, rx, y1, c); VLine(rx, y1, y2, c); HLine(rx, a.x, y2, c);
                    }
                }
            }
            // узлы
            foreach (MilTechDef t in MilTechDB.All)
            {
                Rect r = MilNodeRect(t);
                // A node can be started only if `CanResearch` allows it and the calendar year has
                // been reached. The fill color is chosen in priority order: researched, then in
                // progress, then available, then locked.
                bool done = m.techs.Contains(t.id), cur = m.researching == t, yearOk = Military.TechYearOk(W, t);
                bool can = m.CanResearch(t, p) && yearOk;
                Color bg = done ? new Color(0.14f, 0.4f, 0.22f) : cur ? new Color(0.55f, 0.42f, 0.1f)
                    : can ? new Color(0.45f, 0.25f, 0.2f) : new Color(0.17f, 0.18f, 0.21f);
                // The highlight is a fill 2 px larger on every side drawn before the node fill, so
                // only a border stays visible.
                if (selMilTech == t) Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(1, 0.9f, 0.4f));
                Fill(r, bg);
                // Text under the name: percent done for the current tech, point cost once the year
                // allows it, otherwise the year it opens, which is the era start year minus 20 (an
                // era year of 1940 would show "from 1920").
                string info = done ? "изучено" : cur ? $"{Mathf.RoundToInt(m.researchProgress / Military.TechCost(W, t) * 100)}%"
                    : yearOk ? $"{F(Military.TechCost(W, t))} очков" : $"с {TechDB.EraYears[t.era] - 20} года";
                GUI.Label(r, $"<b>{t.name}</b>\n<size=10>{info}</size>", centered);
                // An invisible button over the node only selects it; starting research happens
                // through the button in the description pane.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) selMilTech = t;
            }
            GUI.EndScrollView();

            // нижняя панель с описанием выбранной технологии
            Rect bot = new(body.x, body.yMax - 104 + 4, body.width, 98);
            Fill(new Rect(bot.x, bot.y - 2, bot.width, 1), PanelLine);
            // Returning here is fine because the scroll view has already been closed above.
            if (selMilTech == null)
            {
                GUI.Label(bot, "Кликните по технологии, чтобы увидеть описание. Зелёные изучены, красно-коричневые доступны, серые требуют предшественников.", label);
                return;
            }
            MilTechDef st = selMilTech;
            var sb = new System.Text.StringBuilder();
            sb.Append("<b>").Append(st.name).Append("</b>   ").Append(TechDB.EraNames[st.era]).Append("   стоимость: ").Append(F(Military.TechCost(W, st))).Append('\n');
            sb.Append(st.desc).Append('\n');
            // Lists predecessor names and then the required civil tech; `first` decides whether a
            // comma goes before each entry.
            if (st.req.Length > 0 || st.civ != null)
            {
                sb.Append("Требуется: ");
                bool first = true;
                foreach (string rq in st.req) { sb.Append(first ? "" : ", ").Append(MilTechDB.Get(rq).name); first = false; }
                if (st.civ != null) sb.Append(first ? "" : ", ").Append("гражданская технология «").Append(TechDB.Get(st.civ).name).Append('»');
                sb.Append('\n');
            }
            string unl = MilUnlocks(st);
            if (unl.Length > 0) sb.Append("Открывает: ").Append(unl);
            GUI.Label(new Rect(bot.x, bot.y + 2, bot.width - 170, bot.height), sb.ToString(), label);
            // The action area takes the right 160 px, and the text label is 170 px narrower so the
            // two do not overlap.
            Rect br = new(bot.xMax - 160, bot.y + 20, 160, 40);
            // Checked in order: researched, in progress, year not reached, researchable,
            // unavailable. Because of `&&` the research button is drawn only when `CanResearch` is
            // true. The last branch re-checks `CanResearch`, so an available but unclicked tech
            // shows only the button. The id travels as the string argument of `Op.MilResearch`.
            if (m.techs.Contains(st.id)) GUI.Label(br, "<color=#7d7>Изучено</color>", centered);
            else if (m.researching == st) GUI.Label(br, "<color=#fc6>Изучается…</color>", centered);
            else if (!Military.TechYearOk(W, st)) GUI.Label(br, $"<color=#fc6>Станет доступно\nс {TechDB.EraYears[st.era] - 20} года</color>", centered);
            else if (m.CanResearch(st, p) && GUI.Button(br, m.researching == null ? "Исследовать" : "Переключиться\n(прогресс сбросится)", button))
                gm.Exec(Command.Make(Op.MilResearch, 0, 0, 0, 0, st.id));
            else if (!m.CanResearch(st, p)) GUI.Label(br, "<color=#f77>Недоступно</color>", centered);
        }

        /// <summary>Окно выбранного подразделения: состав и приказы.</summary>
        void DrawUnitInfo()
        {
            // Requires `gm.selUnit` to be non-null; the method reads its fields without a check.
            MilUnit u = gm.selUnit;
            Country p = P;
            bool own = u.owner == p;
            // The panel normally ends 196 px from the right edge. When the army panel is open on a
            // tab other than 5, it moves to x = 616 and shrinks, to no less than 300. Example: VW
            // = 1280 gives left = 556, which moves to 616 with width max(300, 460) = 460, so the
            // narrow layout is used.
            float left = VW - 196 - 528, width = 520;
            if (shownPanel == 5 && shownTab != 5 && left < 616)
            {
                left = 616;
                width = Mathf.Max(300, VW - 196 - 8 - left);
            }
            bool narrow = width < 500;
            // Height depends on the branch drawn below: own ship 262, own aircraft 196, embarked
            // troops 130, other own unit 250, foreign 114. Narrow panels get taller (300, 230,
            // 300, 140) to fit wrapped text, and the bottom edge stays at y = 662.
            float h = own ? (u.IsSea ? (narrow ? 300 : 262) : u.IsAir ? (narrow ? 230 : 196) : u.carrier != null ? 130 : narrow ? 300 : 250) : narrow ? 140 : 114;
            Rect r = new(left, 662 - h, width, h);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 12));
            // Formation and commander names appear only for the player's own units.
            GUILayout.Label($"<b>{u.name}</b>   {Col(Color.Lerp(u.owner.color, Color.white, 0.4f), u.owner.name)}" +
                (u.formation != null && own ? $"   {u.formation.name}" + (u.formation.commander != null ? $", {u.formation.commander.name}" : "") : ""), richWrap);
            if (own && u.IsSea)
            {
                // Naval power is `naval × strength` rounded; a gun range appears only when both
                // `gunRange` and `naval` are positive.
                GUILayout.Label($"Состав {ColorPct(u.strength)} ({F(u.Men)} чел.)   Опыт: <b>{u.ExpName}</b> ({Mathf.RoundToInt(u.exp)})" +
                    $"   Морская мощь: <b>{Mathf.RoundToInt(u.t.naval * u.strength)}</b>   Орудия: " + (u.t.gunRange > 0 && u.t.naval > 0 ? $"до {u.t.gunRange} кл." : "нет"), richWrap);
                GUILayout.Label("Сейчас: <b>" + SeaStatus(u) + "</b>" + (u.inCombat ? "   <color=#f77>ведёт огонь</color>" : ""), richWrap);
                GUILayout.Label("Правый клик по воде — плыть туда. Правый клик по берегу противника (город, здание, войска) — подойти и обстреливать. Во время войны корабль сам стреляет по всему вражескому в пределах дальности. Чинится у своей базы или порта.", smallWrap);
                // Ships with capacity above zero list embarked troops by scanning the player's
                // living units for those whose `carrier` is this ship.
                int cap = Military.Capacity(u.t);
                if (cap > 0)
                {
                    string names = "";
                    foreach (MilUnit x in p.mil.units) if (!x.dead && x.carrier == u) names += (names.Length > 0 ? ", " : "") + x.name;
                    GUILayout.Label($"<color=#fc6>Десант на борту ({Military.CargoCount(u)} из {cap}):</color> {(names.Length > 0 ? names : "пусто")}. Подведите корабль вплотную к берегу: «Погрузить» берёт ваши войска в двух клетках, «Высадить» ставит их на берег.", smallWrap);
                }
                else GUILayout.Label("Войска на борт не берёт.", small);
                GUILayout.BeginHorizontal();
                // Stop uses the same `UnitOrder` op as the instant-order buttons, with order value
                // 0 and both target values −1.
                if (GUILayout.Button("Стоп", button, GUILayout.Width(70))) gm.Exec(Command.Make(Op.UnitOrder, Commands.UnitIndex(u), 0, -1, -1));
                if (cap > 0)
                {
                    // The results of load and unload are passed to `gm.ToastIf`.
                    if (GUILayout.Button("Погрузить", button, GUILayout.Width(96))) Do(() => gm.ToastIf(gm.Exec(Command.Make(Op.LoadNearby, Commands.UnitIndex(u), 0, 0, 0))));
                    if (GUILayout.Button("<b>Высадить</b>", button, GUILayout.Width(96))) Do(() => gm.ToastIf(gm.Exec(Command.Make(Op.Unload, Commands.UnitIndex(u), 0, 0, 0))));
                }
                GUILayout.FlexibleSpace();
                // Clearing `gm.selUnit` after disbanding stops the panel from being drawn for that
                // unit on the next frame.
                if (GUILayout.Button("Расформировать", button, GUILayout.Width(120))) Do(() => { gm.Exec(Command.Make(Op.Disband, Commands.UnitIndex(u), 0, 0, 0)); gm.selUnit = null; });
                GUILayout.EndHorizontal();
            }
            else if (own && u.IsAir)
            {
                GUILayout.Label($"Состав {ColorPct(u.strength)} ({F(u.Men)} чел.)   Опыт: <b>{u.ExpName}</b> ({Mathf.RoundToInt(u.exp)})" +
                    $"   База: <b>{(u.home != null ? u.home.def.name : "нет")}</b>   Радиус: {Mathf.RoundToInt(u.t.range)} кл.", richWrap);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Задача:", small, GUILayout.Width(50));
                // Only the missions `MissionsFor` returns for this template are offered;
                // `MissionShort` is indexed by the enum's integer value and the current mission is
                // highlighted.
                foreach (Mission ms in MissionsFor(u.t))
                {
                    if (GUILayout.Button(MissionShort[(int)ms], u.mission == ms ? buttonSel : button, GUILayout.Height(24)))
                        gm.Exec(Command.Make(Op.UnitMission, Commands.UnitIndex(u), (int)ms));
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("Правый клик по земле противника в радиусе действия — удар по этому району. Правый клик по своей авиабазе — перебазироваться.", smallWrap);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Расформировать", button, GUILayout.Width(120))) Do(() => { gm.Exec(Command.Make(Op.Disband, Commands.UnitIndex(u), 0, 0, 0)); gm.selUnit = null; });
                GUILayout.EndHorizontal();
            }
            else if (own && u.carrier != null)
            {
                // Войска на борту не действуют отдельно: они на корабле, а не на земле.
                MilUnit ship = u.carrier;
                GUILayout.Label($"Состав {ColorPct(u.strength)} ({F(u.Men)} чел.)   Опыт: <b>{u.ExpName}</b>" +
                    $"   Мораль: <b>{Mathf.RoundToInt(u.morale)}</b>", richWrap);
                GUILayout.Label($"<color=#fc6>На борту корабля:</color> <b>{ship.name}</b>. Подведите корабль вплотную к берегу и высаживайтесь.", smallWrap);
                GUILayout.BeginHorizontal();
                // Sends the same `Unload` command as the ship's own button, with the carrier's
                // index rather than the embarked unit's.
                if (GUILayout.Button("<b>Высадить</b>", button, GUILayout.Width(110))) Do(() => gm.ToastIf(gm.Exec(Command.Make(Op.Unload, Commands.UnitIndex(ship), 0, 0, 0))));
                if (GUILayout.Button("Выбрать корабль", button, GUILayout.Width(130))) Do(() => gm.selUnit = ship);
                GUILayout.EndHorizontal();
            }
            else if (own)
            {
                GUILayout.Label($"Состав {ColorPct(u.strength)} ({F(u.Men)} чел.)   Опыт: <b>{u.ExpName}</b> ({Mathf.RoundToInt(u.exp)})" +
                    $"   Мораль: <b>{Mathf.RoundToInt(u.morale)}</b>   Окопы: {Pct(u.entrench)}", richWrap);
                GUILayout.Label($"Приказ: <b>{MilUnit.OrderNames[(int)u.order]}</b>" + (u.targetCity != null ? $" — {u.targetCity.name}" : "") + (u.inCombat ? "   <color=#f77>ведёт бой</color>" : ""), richWrap);
                // Two rows of up to three buttons, bounded by array length. Target orders only arm
                // the map tool through `SetOrderTool` and are highlighted while that order is
                // pending; instant orders run at once with target −1, −1.
                for (int i = 0; i < 2; i++)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i * 3; j < i * 3 + 3 && j < TargetOrders.Length; j++)
                    {
                        if (GUILayout.Button(TargetOrderNames[j], (gm.tool == Tool.Order && gm.pendingOrder == TargetOrders[j]) ? buttonSel : button, GUILayout.Height(24)))
                            gm.SetOrderTool(TargetOrders[j]);
                    }
                    GUILayout.EndHorizontal();
                }
                for (int i = 0; i < 2; i++)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i * 3; j < i * 3 + 3 && j < InstantOrders.Length; j++)
                    {
                        if (GUILayout.Button(InstantOrderNames[j], u.order == InstantOrders[j] ? buttonSel : button, GUILayout.Height(24)))
                            gm.Exec(Command.Make(Op.UnitOrder, Commands.UnitIndex(u), (int)InstantOrders[j], -1, -1));
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                // While a target is being picked, the hint line also shows `gm.hoverReason` when
                // it is set.
                GUILayout.Label(gm.tool == Tool.Order ? "<color=#fc6>Укажите цель на карте" + (gm.hoverReason != null ? ": " + gm.hoverReason : "") + "</color>" : "Правый клик по карте — идти туда, по своему кораблю — грузиться.", small);
                GUILayout.FlexibleSpace();
                // Cancel replaces Disband while the order tool is active.
                if (gm.tool == Tool.Order)
                {
                    if (GUILayout.Button("Отмена", button, GUILayout.Width(80))) gm.ClearTool();
                }
                else if (GUILayout.Button("Расформировать", button, GUILayout.Width(120))) Do(() => { gm.Exec(Command.Make(Op.Disband, Commands.UnitIndex(u), 0, 0, 0)); gm.selUnit = null; });
                GUILayout.EndHorizontal();
            }
            else
            {
                // чужие войска — только свои разведсведения
                float inf = p.mil.intel[u.owner.id];
                // War is checked before alliance, so only one tag is shown.
                GUILayout.Label(u.t.name + (W.diplo.AtWar(p, u.owner) ? "   <color=#f55>противник</color>" : W.diplo.Allied(p, u.owner) ? "   <color=#7d7>союзник</color>" : ""), richWrap);
                string s = $"Сведения о стране: {Mathf.RoundToInt(inf)}%.   ";
                if (inf >= 50) s += $"Состав {Pct(Mathf.Round(u.strength * 4) / 4)}, {u.ExpName}";
                else s += "Численность и подготовка неизвестны.";
                if (inf >= 70 && u.IsLand) s += $", {MilUnit.OrderNames[(int)u.order]}";
                GUILayout.Label(s, label);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Fixed left-panel frame: x 8, y 90, height 576, caller-chosen width.
        /// </summary>
        Rect LeftRect(float w) => new(8, 90, w, 576);

        /// <summary>
        /// Dispatches on `shownPanel` 1 to 5; any other value draws no panel.
        /// </summary>
        void DrawPanel()
        {
            switch (shownPanel)
            {
                case 1: BuildPanel(); break;
                case 2: ResearchPanel(); break;
                case 3: EconomyPanel(); break;
                case 4: DiplomacyPanel(); break;
                case 5: ArmyPanel(); break;
            }
        }

        /// <summary>
        /// Builds the cost text for a building: the money cost from `W.MoneyCost` for this country,
        /// then each resource with the `0.#` format (2.5 stays "2.5", 3 shows "3"). Each item turns
        /// red when the country's stock is below the amount.
        /// </summary>
        string CostLine(BuildingDef d)
        {
            Country p = P;
            var sb = new StringBuilder();
            int money = W.MoneyCost(p, d);
            sb.Append(p.stock[Res.Money] >= money ? "<color=#fd6>" : "<color=#f77>").Append(money).Append(" ден.</color>");
            foreach (ResAmount a in d.buildCost)
            {
                sb.Append(p.stock[a.res] >= a.amount ? "  <color=#cde>" : "  <color=#f77>");
                sb.Append(ResDB.Name(a.res)).Append(' ').Append(a.amount.ToString("0.#")).Append("</color>");
            }
            return sb.ToString();
        }
    }
}
