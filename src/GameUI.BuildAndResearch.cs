/*
 * Draws two immediate-mode GUI panels of the game UI: a building catalogue with a description box,
 * and a scrollable technology tree with a detail card. BuildPanel lists the buildings of the shown
 * category and greys out locked ones. It records which button the cursor is over during the
 * Repaint pass and shows DefInfo for that building, or for the currently chosen build tool.
 * ResearchPanel places tech nodes in a grid by era and row, joins each node to its prerequisites
 * with right-angled lines drawn by HLine and VLine, and sends a Research command through gm.Exec
 * from the card's button. State carried between frames lives in partial-class fields such as
 * buildCat, shownCat, hoverDef, selTech and the scroll positions.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Builds a rich-text description of a building definition. Each optional section is
        /// written only when its value is positive or its array is non-empty, so a definition with
        /// no effects gets no "Влияние" line at all.
        /// </summary>
        string DefInfo(BuildingDef d)
        {
            StringBuilder s = new StringBuilder();
            // The category name is found by using the cat enum's integer value as an index into
            // CatNames, so the enum order and the array order must match.
            s.Append("<b>").Append(d.name).Append("</b>  <color=#9ab>(").Append(BuildingDB.CatNames[(int)d.cat]).Append(")</color>\n");
            if (d.desc.Length > 0) s.Append(d.desc).Append('\n');
            s.Append("Стоимость: ").Append(CostLine(d)).Append('\n');
            s.Append("Время строительства: ").Append(d.buildMonths).Append(" мес.");
            if (d.workers > 0) s.Append("   Рабочих мест: ").Append(d.workers);
            if (d.upkeep > 0) s.Append("   Содержание: ").Append(d.upkeep).Append("/мес");
            s.Append('\n');
            if (d.inputs.Length > 0) s.Append("Потребляет в месяц: ").Append(ResList(d.inputs)).Append('\n');
            if (d.outputs.Length > 0) s.Append("Производит в месяц: ").Append(ResList(d.outputs)).Append('\n');
            if (d.powerMake > 0) s.Append("Вырабатывает ").Append(d.powerMake).Append(" МВт\n");
            if (d.powerUse > 0) s.Append("Потребляет ").Append(d.powerUse).Append(" МВт\n");
            // Effects go into a separate builder so that their heading is added only when at least
            // one effect exists. Each entry ends with two spaces, which act as the separator.
            StringBuilder eff = new StringBuilder();
            if (d.housing > 0) eff.Append("жильё +").Append(d.housing).Append("  ");
            if (d.storage > 0) eff.Append("склады +").Append(d.storage).Append("  ");
            if (d.science > 0) eff.Append("наука +").Append(d.science).Append("  ");
            if (d.commerce > 0) eff.Append("доход +").Append(d.commerce).Append("  ");
            if (d.happiness > 0) eff.Append("счастье +").Append(d.happiness).Append("  ");
            if (d.eduCap > 0) eff.Append("образование для ").Append(d.eduCap).Append(" жителей  ");
            if (d.healthCap > 0) eff.Append("медицина для ").Append(d.healthCap).Append(" жителей  ");
            if (d.tradeCap > 0) eff.Append("лимит торговли +").Append(d.tradeCap).Append("  ");
            // admin is a fraction shown as a rounded percent: 0.15 becomes "налоги +15%".
            if (d.admin > 0) eff.Append("налоги +").Append(Mathf.RoundToInt(d.admin * 100)).Append("%  ");
            if (eff.Length > 0) s.Append("Влияние: ").Append(eff).Append('\n');
            // Exactly one placement line is always written. Any Place value without its own case
            // falls to the default flat-land text.
            switch (d.place)
            {
                case Place.Fertile: s.Append("Место: плодородная земля"); break;
                case Place.Forest: s.Append("Место: лес"); break;
                case Place.Hills: s.Append("Место: холмы или горы"); break;
                case Place.River: s.Append("Место: река"); break;
                case Place.Coast: s.Append("Место: берег"); break;
                case Place.Deposit: s.Append("Место: месторождение — ").Append(ResDB.Name(d.deposit)); break;
                default: s.Append("Место: ровная суша"); break;
            }
            // These conditions extend the placement line with comma-separated clauses rather than
            // starting new lines.
            if (d.needsCity) s.Append(", рядом с городом");
            if (d.warm) s.Append(", тёплый климат (юг карты)");
            // extraLevel is read with the same index as extraOut, so it must be at least as long
            // as extraOut. Each extra output starts on its own line.
            for (int i = 0; i < d.extraOut.Length; i++) s.Append("\nС уровня ").Append(d.extraLevel[i]).Append(" также даёт: ").Append(ResDB.Name(d.extraOut[i].res));
            if (d.boosts.Length > 0)
            {
                s.Append("\nУскорители: ");
                // The separator is added before every boost except the first, and each bonus
                // fraction is shown as a percent: a bonus of 0.25 prints "+25%".
                for (int i = 0; i < d.boosts.Length; i++) s.Append(i > 0 ? ", " : "").Append(ResDB.Name(d.boosts[i].res).ToLower()).Append(" +").Append(Mathf.RoundToInt(d.boosts[i].bonus * 100)).Append('%');
            }
            // Leisure buildings get extra text here, and BuildPanel switches to the smallWrap
            // style for them.
            if (d.leisure != null) s.Append(LeisureInfo(d));
            if (d.maxLevel > 1)
            {
                s.Append("\n<color=#9ab>Улучшается: ");
                // Joins levels 1 through maxLevel inclusive with arrows, so maxLevel 3 gives three
                // names separated by two arrows.
                for (int i = 1; i <= d.maxLevel; i++) s.Append(i > 1 ? " → " : "").Append(d.LevelName(i));
                s.Append("</color>");
            }
            return s.ToString();
        }
        // ПОСТРОЙКА
        void BuildPanel()
        {
            Country pl = P;
            Rect r = LeftRect(480);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 6, r.width - 16, r.height - 12));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Строительство", header);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Снос", gm.tool == Tool.Demolish ? buttonSel : button, GUILayout.Width(70))) gm.SetTool(Tool.Demolish);
            GUILayout.EndHorizontal();
            buildCat = GUILayout.SelectionGrid(buildCat, BuildingDB.CatNames, 4, button);
            GUILayout.Space(4);
            // The scroll list's height is the panel height minus 370 px, which leaves room below
            // it for the description label.
            scBuild = GUILayout.BeginScrollView(scBuild, GUILayout.Height(r.height - 370));
            BuildingDef hoverNow = null;
            // GetLastRect only returns real rectangles during Repaint, so hover detection is done
            // only in that pass.
            bool repaint = Event.current.type == EventType.Repaint;
            foreach (BuildingDef d in BuildingDB.All)
            {
                if ((int)d.cat != shownCat) continue;
                bool ok = W.Unlocked(pl, d);
                string btxt = "<b>" + d.name + "</b>\n" + (ok ? CostLine(d) : "<color=#f77>" + W.LockReason(pl, d) + "</color>");
                // Disabling GUI greys the button out and blocks its clicks. The flag is reset
                // right after the button so that later controls stay enabled.
                GUI.enabled = ok;
                if (GUILayout.Button(btxt, gm.toolDef == d ? buttonSel : button, GUILayout.Height(40)))
                    gm.SetBuildTool(d);
                GUI.enabled = true;
                // hoverNow stays null when the cursor is over no building button, which clears the
                // hover on this frame.
                if (repaint && GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition)) hoverNow = d;
            }
            // Road, rail, flattening and land-claim tools are not building definitions, so they
            // are appended only under the Infrastructure category.
            if (shownCat == (int)BCat.Infrastructure)
            {
                if (GUILayout.Button("<b>Автодорога между городами</b>\n12 ден. и 0.5 камня за клетку",
                    gm.tool == Tool.Link && gm.linkType == 1 ? buttonSel : button, GUILayout.Height(40))) gm.SetLinkTool(1);
                // Rail needs the "steam" tech. Without it the button is disabled and its second
                // line names the missing technology. Link type 1 is the road and 2 is the railway.
                GUI.enabled = pl.Has("steam");
                if (GUILayout.Button("<b>Железная дорога между городами</b>\n" + (pl.Has("steam")
                    ? "35 ден. и 0.5 стали за клетку"
                    : "<color=#f77>Нужна технология: Паровая машина</color>"),
                    gm.tool == Tool.Link && gm.linkType == 2 ? buttonSel : button, GUILayout.Height(40))) gm.SetLinkTool(2);
                GUI.enabled = true;
                if (GUILayout.Button("<b>Выравнивание участка</b>\n200 ден. — подготовка гор и склонов к застройке",
                    gm.tool == Tool.Flatten ? buttonSel : button, GUILayout.Height(40))) gm.SetTool(Tool.Flatten);
                if (GUILayout.Button("<b>Присоединить ничейную землю</b>\n100 ден. за клетку у вашей границы",
                    gm.tool == Tool.Claim ? buttonSel : button, GUILayout.Height(40))) gm.SetTool(Tool.Claim);
            }
            GUILayout.EndScrollView();
            // Updating hoverDef only after the Repaint pass keeps the description text the same
            // between the Layout and Repaint passes of a frame.
            if (repaint) hoverDef = hoverNow;
            // A hovered building takes priority over the selected build tool. With neither, the
            // placeholder hint is shown.
            BuildingDef show = hoverDef ?? gm.toolDef;
            GUILayout.Space(4);
            GUILayout.Label(show != null ? DefInfo(show) : "Наведите курсор на здание, чтобы увидеть описание. Выберите здание и кликните по карте.",
                show != null && show.leisure != null ? smallWrap : label);
            GUILayout.EndArea();
        }
        // ТЕХНОЛОГИИ
        Rect NodeRect(TechDef t)
        {
            // Each era is a column CW wide and each row is RH tall, offset by 12 and 28 px to
            // leave room for the era headings. For example, era 2, row 3 sits at x = 12 + 2·CW and
            // y = 28 + 3·RH.
            return new Rect(12 + t.era * CW, 28 + t.row * RH, NW, NH);
        }
        /// <summary>
        /// Collects everything a tech unlocks into a comma-separated list: buildings whose tech
        /// matches, military techs whose civ matches, and the railway for "steam". Returns an empty
        /// string when nothing matches.
        /// </summary>
        string Unlocks(TechDef t)
        {
            StringBuilder u = new StringBuilder();
            foreach (BuildingDef d in BuildingDB.All)
                if (d.tech == t.id) { if (u.Length > 0) u.Append(", "); u.Append(d.name); }
            foreach (MilTechDef m in MilTechDB.All)
                if (m.civ == t.id) { if (u.Length > 0) u.Append(", "); u.Append("воен. технология «").Append(m.name).Append('»'); }
            // The railway is not a BuildingDef, so it is named here by hand, matching the "steam"
            // check in BuildPanel.
            if (t.id == "steam") { if (u.Length > 0) u.Append(", "); u.Append("Железная дорога"); }
            return u.ToString();
        }
        void ResearchPanel()
        {
            Country pl = P;
            Rect rp = LeftRect(Mathf.Min(VW - 16, 1110));
            Panel(rp);
            // полоска текущего исследования
            GUI.Label(new Rect(rp.x + 10, rp.y + 6, 200, 22), "Дерево технологий", header);
            if (pl.researching != null)
            {
                float need = W.TechCost(pl.researching);
                // The estimate is remaining science divided by the monthly rate. For example, need
                // 300, progress 120 and 30 per month gives 6 months. A rate of 0.01 or below shows
                // 999.
                float eta = pl.sciencePerMonth > 0.01f ? (need - pl.researchProgress) / pl.sciencePerMonth : 999;
                GUI.Label(new Rect(rp.x + 190, rp.y + 7, rp.width - 200, 20),
                    "Изучается: <b>" + pl.researching.name + "</b>  " + F(pl.researchProgress) + " / " + F(need) + "  (ещё ~" + Mathf.CeilToInt(eta) + " мес.)", rich);
                Bar(new Rect(rp.x + 10, rp.y + 30, rp.width - 20, 7), pl.researchProgress / need, new Color(0.3f, 0.8f, 1f));
            }
            else GUI.Label(new Rect(rp.x + 190, rp.y + 7, rp.width - 200, 20), "<color=#fc6>Исследование не выбрано</color> — выберите технологию. Накоплено науки: " + F(pl.stock[Res.Science]), rich);
            // The view leaves 42 px at the top for the title and progress bar, and 108 px at the
            // bottom for the card and its divider.
            Rect view = new Rect(rp.x + 6, rp.y + 42, rp.width - 12, rp.height - 42 - 104 - 4);
            int maxRow = 0;
            // The content height is taken from the highest row over all techs, so the scroll area
            // fits the tallest column.
            foreach (TechDef t in TechDB.All) if (t.row > maxRow) maxRow = t.row;
            Rect content = new Rect(0, 0, CW * TechDB.EraCount + 12, 28 + (maxRow + 1) * RH + 6);
            scTech = GUI.BeginScrollView(view, scTech, content);
            // заголовки эпох
            for (int e = 0; e < TechDB.EraCount; e++)
            {
                // Even-numbered eras get a faint background band, which visually separates the
                // columns.
                if (e % 2 == 0) Fill(new Rect(6 + e * CW, 0, CW, content.height), new Color(1, 1, 1, 0.04f));
                GUI.Label(new Rect(12 + e * CW, 4, NW, 20), "<color=#fc6><b>" + TechDB.EraShort[e] + "</b></color>", rich);
            }
            // связи
            foreach (TechDef t in TechDB.All)
            {
                Rect r = NodeRect(t);
                for (int i = 0; i < t.req.Length; i++)
                {
                    TechDef rq = TechDB.Get(t.req[i]);
                    Rect pr = NodeRect(rq);
                    // A line is green when its prerequisite is learned and grey otherwise. Links
                    // are drawn before the nodes so that the nodes cover the line ends.
                    Color lc = pl.techs.Contains(rq.id) ? new Color(0.4f, 0.85f, 0.5f, 0.9f) : new Color(0.55f, 0.6f, 0.7f, 0.7f);
                    float fromY = pr.y + NH / 2;
                    // Incoming lines fan out around the target's vertical centre in 8 px steps.
                    // Three prerequisites land at -8, 0 and +8; two land at -4 and +4.
                    float toY = r.y + NH / 2 + (i - (t.req.Length - 1) / 2f) * 8;
                    // A same-era prerequisite is in the same column. Its line leaves the
                    // prerequisite's left edge, runs down a bus just left of the column, and
                    // enters the target from the left. The row-based offset staggers the buses of
                    // different targets.
                    if (rq.era == t.era)
                    {
                        float busX = pr.x - 4 - (t.row % 3) * 2;
                        HLine(busX, pr.x, fromY, lc);
                        VLine(busX, fromY, toY, lc);
                        HLine(busX, r.x, toY, lc);
                    }
                    else
                    {
                        // A cross-era line runs from the prerequisite's right edge to a bus 10 px
                        // or more left of the target. The bus is staggered by row modulo 4 in 2.5
                        // px steps.
                        float busX = r.x - 10 - (t.row % 4) * 2.5f;
                        HLine(pr.xMax, busX, fromY, lc);
                        VLine(busX, fromY, toY, lc);
                        HLine(busX, r.x, toY, lc);
                    }
                }
            }
            // узлы
            foreach (TechDef t in TechDB.All)
            {
                Rect r = NodeRect(t);
                bool done = pl.techs.Contains(t.id);
                bool cur = pl.researching == t;
                bool yearOk = W.TechYearOk(t);
                bool can = pl.CanResearch(t) && yearOk;
                // Colour priority is learned, then in progress, then researchable, then locked.
                Color c = done ? new Color(0.14f, 0.4f, 0.22f) : cur ? new Color(0.55f, 0.42f, 0.1f) : can ? new Color(0.2f, 0.32f, 0.5f) : new Color(0.17f, 0.18f, 0.21f);
                // The selection highlight is filled first, so the node fill leaves only a 2 px
                // border around it.
                if (selTech == t) Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(1, 0.9f, 0.4f));
                Fill(r, c);
                // Year-locked techs show their era's start year minus 20. For example, an era year
                // of 1800 shows "с 1780 года".
                string sub = done ? "изучено" : cur ? (Mathf.RoundToInt(pl.researchProgress / W.TechCost(t) * 100) + "%") : yearOk ? (F(W.TechCost(t)) + " науки") : ("с " + (TechDB.EraYears[t.era] - 20) + " года");
                GUI.Label(r, "<b>" + t.name + "</b>\n<size=10>" + sub + "</size>", centered);
                // An invisible button over the whole node makes it clickable. It is drawn after
                // the label so that it receives the click.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) selTech = t;
            }
            GUI.EndScrollView();
            // карточка выбранной технологии
            Rect card = new Rect(rp.x + 10, rp.yMax - 104, rp.width - 20, 98);
            Fill(new Rect(card.x, card.y - 2, card.width, 1), PanelLine);
            if (selTech == null) { GUI.Label(card, "Кликните по технологии, чтобы увидеть описание. Зелёные изучены, синие доступны, серые требуют предшественников.", label); return; }
            TechDef st = selTech;
            StringBuilder info = new StringBuilder();
            info.Append("<b>").Append(st.name).Append("</b>   ").Append(TechDB.EraNames[st.era]).Append("   стоимость: ").Append(F(W.TechCost(st))).Append('\n');
            info.Append(st.desc).Append('\n');
            if (st.req.Length > 0) { info.Append("Требуется: "); for (int i = 0; i < st.req.Length; i++) info.Append(i > 0 ? ", " : "").Append(TechDB.Get(st.req[i]).name); info.Append('\n'); }
            string un = Unlocks(st);
            if (un.Length > 0) info.Append("Открывает: ").Append(un);
            GUI.Label(new Rect(card.x, card.y + 2, card.width - 170, card.height), info.ToString(), label);
            Rect bt = new Rect(card.xMax - 160, card.y + 20, 160, 40);
            // The card's action area checks states in this order: learned, in progress,
            // year-locked, researchable, otherwise unavailable. Only the researchable state issues
            // a command, and its label warns that switching resets progress.
            if (pl.techs.Contains(st.id)) GUI.Label(bt, "<color=#7d7>Изучено</color>", centered);
            else if (pl.researching == st) GUI.Label(bt, "<color=#fc6>Изучается…</color>", centered);
            else if (!W.TechYearOk(st)) GUI.Label(bt, "<color=#fc6>Станет доступно\nс " + (TechDB.EraYears[st.era] - 20) + " года</color>", centered);
            else if (pl.CanResearch(st)) { if (GUI.Button(bt, pl.researching == null ? "Исследовать" : "Переключиться\n(прогресс сбросится)", button)) gm.Exec(Command.Make(Op.Research, 0, 0, 0, 0, st.id)); }
            else GUI.Label(bt, "<color=#f77>Недоступно</color>", centered);
        }
        /// <summary>
        /// The endpoints are swapped when reversed, so callers may pass them in either order. The
        /// line is 2 px thick, centred on y, and one extra pixel wide so that the end pixel is
        /// included.
        /// </summary>
        void HLine(float x0, float x1, float y, Color c) { if (x1 < x0) { float t = x0; x0 = x1; x1 = t; } Fill(new Rect(x0, y - 1, x1 - x0 + 1, 2), c); }
        /// <summary>
        /// The segment extends one pixel past each end, so it overlaps the horizontal lines it
        /// meets at the corners.
        /// </summary>
        void VLine(float x, float y0, float y1, Color c) { if (y1 < y0) { float t = y0; y0 = y1; y1 = t; } Fill(new Rect(x - 1, y0 - 1, 2, y1 - y0 + 2), c); }
        /// <summary>
        /// Draws one row: a 130 px name, a 150 px bar filled by value01 (expected 0 to 1), then the
        /// text label.
        /// </summary>
        void StatBar(string name, float value01, string text, Color c)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, small, GUILayout.Width(130));
            Rect r = GUILayoutUtility.GetRect(150, 14, GUILayout.Width(150));
            Bar(new Rect(r.x, r.y + 3, r.width, 9), value01, c);
            GUILayout.Space(8);
            GUILayout.Label(text, small);
            GUILayout.EndHorizontal();
        }
    }
}
