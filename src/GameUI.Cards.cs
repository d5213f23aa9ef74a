/*
 * Draws the card-style parts of the in-game screen with Unity's immediate-mode GUI: the game-over
 * box, the bottom info card, country flags, the country editor, the event dialog, the
 * drag-selection rectangle and the multi-unit card. DrawInfo picks one card per call by priority:
 * a selected live unit, then an active tool's hint, then a selected building, city or map tile,
 * returning right after drawing it. Actions that would change the menu, world or selection
 * structure are queued with Do, so they run only after the whole GUI pass. Some buttons send
 * gm.Exec commands directly instead. Every card begins with Panel, which also records its
 * rectangle so MouseOverUI reports the pointer as over the interface.
 */
using System;
using System.Text;
using UnityEngine;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        // ==================== Карточки: общие части ====================

        void DrawGameOver()
        {
            // The box is centred on the virtual width VW and sits at a fixed height in the
            // 720-pixel-high virtual canvas.
            var r = new Rect(VW / 2 - 220, 280, 440, 160);
            Panel(r);
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 40), "Страна пала", title);
            GUI.Label(new Rect(r.x, r.y + 60, r.width, 24), "Ваше государство прекратило существование.", centered);
            // The leave or restart is queued through Do, so it runs only after DrawAll has
            // finished this pass.
            if (GUI.Button(new Rect(r.x + 120, r.y + 104, 200, 36), "В главное меню", button))
                Do(() =>
                {
                    // In multiplayer the session is left. Otherwise the menu index goes back to 0
                    // and a new game starts with a random seed; the integer Random.Range excludes
                    // its upper bound, so seeds run from 1 to 99998.
                    if (gm.net.Active) gm.LeaveMultiplayer();
                    else { gm.menu = 0; gm.NewGame(UnityEngine.Random.Range(1, 99999)); }
                });
        }

        /// <summary>Нижняя карточка: хоткеи инструмента, подсказка или данные выделенного объекта; рядом — карточка отдыха.</summary>
        void DrawInfo()
        {
            var m = W.map;
            // The card ends 204 virtual pixels from the right edge, left of the minimap. With VW =
            // 1280 it spans x 576 to 1076 and y 538 to 662.
            var rect = new Rect(VW - 196 - 508, 538, 500, 124);
            // Because && binds tighter than ||, the unit card shows with no tool, or with the
            // Order tool when no formation is being ordered.
            if (gm.selUnit != null && !gm.selUnit.dead &&
                (gm.tool == Tool.None || gm.tool == Tool.Order && gm.orderFormation == null))
            {
                // DrawGroupInfo returns false when fewer than two units are selected or the
                // focused unit is not among them, and the single-unit card is drawn instead.
                if (!DrawGroupInfo()) DrawUnitInfo();
                return;
            }
            if (gm.tool != Tool.None)
            {
                Panel(rect);
                GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 6, rect.width - 20, rect.height - 12));
                // The default arm covers every tool not listed, which the text describes as
                // annexing unclaimed land.
                string hint = gm.tool switch
                {
                    Tool.Build => $"Строительство: <b>{gm.toolDef.name}</b> — кликните по карте",
                    Tool.Link => (gm.linkType == 1 ? "Автодорога" : "Железная дорога") + ": " +
                        (gm.linkFrom == null ? "выберите первый город" : $"от города {gm.linkFrom.name} — выберите второй город"),
                    Tool.Demolish => "Снос: кликните по своему зданию (вернётся 25% стоимости)",
                    Tool.Flatten => $"Выравнивание участка: {200} денег за клетку",
                    Tool.Nuke => "<color=#f77>Ядерный удар</color>: кликните по территории противника (Esc — отмена)",
                    Tool.Order => "Приказ" + (gm.orderFormation != null ? $" соединению «{gm.orderFormation.name}»" : "") +
                        ": укажите цель на карте",
                    _ => $"Присоединение ничейной земли: {100} денег за клетку"
                };
                GUILayout.Label(hint, label);
                // A negative hoverX means no tile is hovered. A null hoverReason means the action
                // is allowed there; otherwise the reason is shown in red.
                if (gm.hoverX >= 0)
                    GUILayout.Label(gm.hoverReason == null ? "<color=#7d7>Можно</color>" : $"<color=#f77>{gm.hoverReason}</color>", label);
                if (gm.tool == Tool.Link && gm.linkFrom != null && gm.hoverX >= 0)
                {
                    // The city whose area holds the hovered tile is the candidate link end. The
                    // estimate appears only for a different city than the start.
                    var cTo = m.cityArea[m.Idx(gm.hoverX, gm.hoverY)];
                    if (cTo != null && cTo != gm.linkFrom)
                        GUILayout.Label($"Примерная стоимость: {W.LinkCostEstimate(gm.linkType, gm.linkFrom, cTo)}", small);
                }
                // FlexibleSpace pushes the cancel button to the bottom of the area.
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Отмена [Esc]", button, GUILayout.Width(120))) gm.ClearTool();
                GUILayout.EndArea();
                return;
            }
            if (gm.selBuilding != null)
            {
                var b = gm.selBuilding;
                bool mine = b.owner == P;
                // The level tree and upgrade controls appear only for the player's own buildings
                // that have more than one level.
                bool upgrades = mine && b.def.maxLevel > 1;
                // у многоуровневого здания карточка выше и левее — полное дерево уровней над статистикой
                var card = upgrades ? new Rect(rect.x - 70, rect.y - 110, rect.width + 70, rect.height + 110) : rect;
                Panel(card);
                GUILayout.BeginArea(new Rect(card.x + 10, card.y + 6, card.width - 20, card.height - 12));
                GUILayout.Label($"<b>{b.Name}</b>" + (b.def.maxLevel > 1 ? $"   <color=#fc6>уровень {b.level} из {b.def.maxLevel}</color>" : "") +
                    $"   {Col(Color.Lerp(b.owner.color, Color.white, .4f), b.owner.name)}" + (b.city != null ? $"   ({b.city.name})" : ""), rich);
                // Status is chosen in order: under construction, closed, paused, then working with
                // its efficiency percentage. Upgrade, damage and production-line notes are
                // appended after it.
                string status = !b.built ? $"Строится: {Mathf.FloorToInt(b.progress)} / {b.def.buildMonths} мес." :
                    b.closed ? "<color=#f77>Закрыто из-за финансового кризиса</color>" :
                    !b.active ? "<color=#fc6>Приостановлено</color>" :
                    $"Работает, эффективность {Mathf.RoundToInt(b.efficiency * 100)}%";
                if (b.upgrading) status += $"   <color=#8cf>идёт улучшение: {Mathf.FloorToInt(b.upProgress)} / {W.UpgradeMonths(b)} мес.</color>";
                if (b.damage > 0.02f) status += $"   <color=#f77>повреждено {Mathf.RoundToInt(b.damage * 100)}%</color>";
                if (b.built && b.def.lines != null)
                    status += $"   линия: {EqDB.Name(b.def.lines[Mathf.Clamp(b.line, 0, b.def.lines.Length - 1)])} ({b.lineStatus})";
                GUILayout.Label(status, rich);
                GUILayout.Label(FlowLine(b), smallWrap);
                // whyUp stays null unless an upgrade is possible to check. A non-null value is the
                // refusal reason, which is shown as text and also disables the upgrade button
                // below.
                string whyUp = null;
                if (upgrades)
                {
                    GUILayout.Label(LevelTree(b), smallWrap);
                    if (b.level < b.def.maxLevel)
                    {
                        whyUp = W.CanUpgrade(P, b);
                        GUILayout.Label($"Улучшение до «{b.def.LevelName(b.level + 1)}»: {UpgradeCostLine(b)}, " +
                            $"{W.UpgradeMonths(b)} мес." + (whyUp != null && !b.upgrading ? $"   <color=#f77>{whyUp}</color>" : ""), smallWrap);
                    }
                    else GUILayout.Label("<color=#7d7>Достигнут максимальный уровень.</color>", smallWrap);
                }
                GUILayout.FlexibleSpace();
                if (mine)
                {
                    GUILayout.BeginHorizontal();
                    if (upgrades)
                    {
                        // The button is disabled at maximum level or when CanUpgrade gave a
                        // reason. GUI.enabled is restored right after, so the following buttons
                        // stay clickable.
                        GUI.enabled = b.level < b.def.maxLevel && whyUp == null;
                        if (GUILayout.Button("<b>Улучшить</b>", button, GUILayout.Width(110))) gm.ToastIf(gm.Exec(Command.Make(Op.Upgrade, b.x, b.y)));
                        GUI.enabled = true;
                    }
                    // Pause and resume are offered only once the building is built.
                    if (b.built && GUILayout.Button(b.active ? "Приостановить" : "Возобновить", button, GUILayout.Width(130)))
                        gm.Exec(Command.Make(Op.ToggleActive, b.x, b.y));
                    // The selection is cleared at once, so the next pass no longer draws this
                    // building's card.
                    if (GUILayout.Button("Снести", button, GUILayout.Width(90))) { gm.Exec(Command.Make(Op.Demolish, b.x, b.y)); gm.selBuilding = null; }
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndArea();
                // The leisure card is drawn outside the layout area, next to this card. The
                // selBuilding check skips it when Demolish has just cleared the selection in this
                // pass.
                if (b.def.leisure != null && gm.selBuilding == b) DrawLeisureCard(b, card);
                return;
            }
            if (gm.selCity != null)
            {
                var c = gm.selCity;
                Panel(rect);
                GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 6, rect.width - 20, rect.height - 12));
                GUILayout.Label($"<b>{c.name}</b> — {c.LevelName.ToLower()}" + (c.owner.capital == c ? ", столица" : "") +
                    $"   {Col(Color.Lerp(c.owner.color, Color.white, .4f), c.owner.name)}", rich);
                // A NextThreshold above 0 means another city stage exists, whose name is read from
                // LevelNames at level + 1.
                GUILayout.Label($"Население: <b>{F(c.population)}</b> / жильё {F(c.housing)}" +
                    (c.NextThreshold > 0 ? $"   следующая стадия («{City.LevelNames[c.level + 1]}») — от {F(c.NextThreshold)} жителей" : ""), rich);
                // The bar shows population over housing, clamped to 0..1 by Bar. Max(1, housing)
                // avoids a division by zero; 800 residents in 1000 homes fill it to 80%.
                Bar(GUILayoutUtility.GetRect(100, 4000, 6, 6), c.population / Mathf.Max(1f, c.housing), new Color(.3f, .7f, .9f));
                // The row appears only when unrest is above 5 or a siege is under way. Unrest of
                // 60 or more is shown red, lower values amber.
                if (c.unrest > 5 || c.siege > 0)
                    GUILayout.Label((c.unrest > 5 ? $"Недовольство: {(c.unrest >= 60 ? "<color=#f77>" : "<color=#fc6>")}{Mathf.RoundToInt(c.unrest)}%</color> (при 100% — восстание)   " : "") +
                        (c.siege > 0 ? $"<color=#f77>Осада: {Mathf.RoundToInt(c.siege)}%</color>" : ""), rich);
                // The industrial count adds Industry and Extraction buildings together.
                GUILayout.Label($"Зоны: жилые {c.CountCat(BCat.Residential)}, промышленные {c.CountCat(BCat.Industry) + c.CountCat(BCat.Extraction)}, " +
                    $"коммерческие {c.CountCat(BCat.Commerce)}, сельские {c.CountCat(BCat.Agriculture)}, научные {c.CountCat(BCat.Science)}, " +
                    $"административные {c.CountCat(BCat.Admin)}, развлечения {c.CountCat(BCat.Leisure)}", small);
                // Land value is shown as at least ×1.00. Road load above 100% is coloured red.
                if (c.leisureVisits > 0f || c.attract > 0f)
                    GUILayout.Label($"Привлекательность {Mathf.RoundToInt(c.attract * 100)}%   стоимость земли ×{Mathf.Max(1f, c.landValue):0.00}   " +
                        $"туристы {F(c.tourists)}   нагрузка на дороги {(c.traffic > 1 ? "<color=#f77>" : "")}{Mathf.RoundToInt(c.traffic * 100)}%" + (c.traffic > 1 ? "</color>" : ""), rich);
                GUILayout.EndArea();
                return;
            }
            // The tile card is drawn only for a selected tile inside the map. It uses a rectangle
            // 50 pixels shorter, starting 50 pixels lower than the other cards.
            if (gm.selX >= 0 && m.In(gm.selX, gm.selY))
            {
                int i = m.Idx(gm.selX, gm.selY);
                var r2 = new Rect(rect.x, rect.y + 50, rect.width, rect.height - 50);
                Panel(r2);
                GUILayout.BeginArea(new Rect(r2.x + 10, r2.y + 6, r2.width - 20, r2.height - 12));
                // A negative owner id marks unowned land. Otherwise the id indexes W.countries for
                // the name and colour.
                int ownerId = m.owner[i];
                string own = ownerId >= 0 ? Col(Color.Lerp(W.countries[ownerId].color, Color.white, .4f), W.countries[ownerId].name) : "ничья земля";
                GUILayout.Label($"<b>{MapData.BiomeNames[(int)m.biome[i]]}</b>" + (m.river[i] ? ", река" : "") + $"   {own}", rich);
                string extra = $"Плодородие: {Mathf.RoundToInt(m.fertility[i] * 100)}%   Уклон: {m.Slope(gm.selX, gm.selY):0.0}";
                // A negative deposit value means the tile has no deposit.
                if (m.deposit[i] >= 0) extra += $"   <color=#fc6>Месторождение: {ResDB.Names[m.deposit[i]]}</color>";
                GUILayout.Label(extra, rich);
                GUILayout.EndArea();
            }
        }

        /// <summary>Дерево уровней здания: текущий — оранжевый, пройденные — зелёные, недоступные из-за науки — серые с нужной технологией.</summary>
        string LevelTree(Building b)
        {
            // Levels run from 1 to maxLevel, joined by arrows. Example: with maxLevel 3 at level
            // 2, level 1 is green, level 2 is orange and bold, and level 3 is grey with its
            // technology's name if the player lacks that technology.
            var def = b.def;
            var sb = new System.Text.StringBuilder();
            for (int lv = 1; lv <= def.maxLevel; lv++)
            {
                if (lv > 1) sb.Append(" → ");
                string nm = def.LevelName(lv), tech = def.TechFor(lv);
                if (lv == b.level) sb.Append($"<color=#fc6><b>{nm}</b></color>");
                else if (lv < b.level) sb.Append($"<color=#7d7>{nm}</color>");
                else if (tech != null && !P.Has(tech)) sb.Append($"<color=#888>{nm} ({TechDB.Get(tech).name})</color>");
                else sb.Append(nm);
            }
            return sb.ToString();
        }

        /// <summary>Итоговая стоимость улучшения: деньги и материалы, красным — чего не хватает.</summary>
        string UpgradeCostLine(Building b)
        {
            // Each part is red when the player's stock is below the amount needed. Material
            // amounts use at most one decimal place.
            var c = P;
            var sb = new System.Text.StringBuilder();
            int money = W.UpgradeCost(c, b);
            sb.Append(c.stock[Res.Money] >= money ? "<color=#fd6>" : "<color=#f77>").Append(money).Append(" ден.</color>");
            foreach (var need in W.UpgradeMaterials(b))
            {
                sb.Append(c.stock[need.res] >= need.amount ? "  <color=#cde>" : "  <color=#f77>");
                sb.Append(ResDB.Short[(int)need.res]).Append(' ').Append(need.amount.ToString("0.#")).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins resource names and amounts as "name amount" pairs separated by commas. An empty
        /// array gives an empty string.
        /// </summary>
        public static string ResList(ResAmount[] a)
        {
            var sb = new StringBuilder();
            foreach (var r in a) { if (sb.Length > 0) sb.Append(", "); sb.Append(ResDB.Name(r.res)).Append(' ').Append(r.amount.ToString("0.#")); }
            return sb.ToString();
        }

        /// <summary>Строка потока снабжения: что потребляет и производит здание с учётом уровня и загрузки.</summary>
        static string FlowLine(Building b)
        {
            var def = b.def;
            // lm scales inputs, housing, power use, workers and upkeep, while qm from
            // OutMult(level) scales outputs, extra outputs and power produced. Example: an input
            // of 2 with lm 1.5 shows as 3.
            float lm = b.LM, qm = BuildingDB.OutMult(b.level);
            var sb = new System.Text.StringBuilder();
            if (def.inputs.Length > 0)
            {
                sb.Append("Потребляет: ");
                for (int i = 0; i < def.inputs.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(ResDB.Short[(int)def.inputs[i].res]).Append(' ')
                      .Append((def.inputs[i].amount * lm).ToString("0.#"));
                sb.Append("   ");
            }
            // any records whether the "Produces" prefix is already written, so regular and extra
            // outputs share one comma-separated list.
            bool any = false;
            for (int i = 0; i < def.outputs.Length; i++)
            {
                sb.Append(any ? ", " : "Производит: ").Append(ResDB.Short[(int)def.outputs[i].res]).Append(' ')
                  .Append((def.outputs[i].amount * qm).ToString("0.#"));
                any = true;
            }
            for (int i = 0; i < def.extraOut.Length; i++)
            {
                if (b.level < def.extraLevel[i]) continue; // предметы появляются со своим уровнем
                sb.Append(any ? ", " : "Производит: ").Append(ResDB.Short[(int)def.extraOut[i].res]).Append(' ')
                  .Append((def.extraOut[i].amount * qm).ToString("0.#"));
                any = true;
            }
            // Adds a separator after the output list only if at least one output was written.
            if (any) sb.Append("   ");
            if (def.housing > 0) sb.Append("Жильё: ").Append(F(def.housing * lm)).Append("   ");
            if (def.powerMake > 0) sb.Append("Энергия: +").Append((def.powerMake * qm).ToString("0.#")).Append(" МВт   ");
            if (def.powerUse > 0) sb.Append("Энергия: −").Append((def.powerUse * lm).ToString("0.#")).Append(" МВт   ");
            if (def.workers > 0) sb.Append("Рабочих: ").Append(F(def.workers * lm)).Append("   ");
            // Upkeep is shown at 1.5 times the level-scaled base value.
            if (def.upkeep > 0) sb.Append("Содержание: ").Append(F(def.upkeep * lm * 1.5f));
            if (def.boosts.Length > 0)
            {
                // Boosters go on a second line, each with its bonus as a whole percentage.
                sb.Append("\nУскорители: ");
                for (int i = 0; i < def.boosts.Length; i++)
                    sb.Append(i > 0 ? ", " : "").Append(ResDB.Short[(int)def.boosts[i].res].ToLower()).Append(" +").Append(Mathf.RoundToInt(def.boosts[i].bonus * 100)).Append('%');
            }
            return sb.ToString();
        }

        /// <summary>Флаг страны по её стилю: горизонтальные полосы, вертикальные полосы, скандинавский крест или поле с эмблемой.</summary>
        public void DrawFlag(Rect r, Country c)
        {
            // Drawing happens only on Repaint, so layout and input events inside the flag
            // rectangle do nothing here.
            if (Event.current.type != EventType.Repaint) return;
            // A dark frame one pixel wider on each side outlines the flag.
            Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), new Color(0, 0, 0, .6f));
            switch (c.flagStyle)
            {
                // Style 0 uses three horizontal bands in flag1, flag2 and flag3 from the top down.
                case 0:
                    Fill(new Rect(r.x, r.y, r.width, r.height / 3), c.flag1);
                    Fill(new Rect(r.x, r.y + r.height / 3, r.width, r.height / 3), c.flag2);
                    Fill(new Rect(r.x, r.y + 2 * r.height / 3, r.width, r.height / 3), c.flag3);
                    break;
                // Style 1 uses three vertical bands from left to right.
                case 1:
                    Fill(new Rect(r.x, r.y, r.width / 3, r.height), c.flag1);
                    Fill(new Rect(r.x + r.width / 3, r.y, r.width / 3, r.height), c.flag2);
                    Fill(new Rect(r.x + 2 * r.width / 3, r.y, r.width / 3, r.height), c.flag3);
                    break;
                // Style 2 draws a cross whose arms are both 24% of the height thick, with a 10%
                // inner stripe centred on each arm. On a 72×48 flag the vertical arm starts at x +
                // 20.16 and is 11.52 wide.
                case 2:
                    Fill(r, c.flag1);
                    Fill(new Rect(r.x, r.y + r.height * .38f, r.width, r.height * .24f), c.flag2);
                    Fill(new Rect(r.x + r.width * .28f, r.y, r.height * .24f, r.height), c.flag2);
                    Fill(new Rect(r.x, r.y + r.height * .45f, r.width, r.height * .1f), c.flag3);
                    Fill(new Rect(r.x + r.width * .28f + r.height * .07f, r.y, r.height * .1f, r.height), c.flag3);
                    break;
                // Any other style draws a plain field with a flag3 band on the bottom fifth and a
                // flag2 square, half the height on a side, centred horizontally.
                default:
                    Fill(r, c.flag1);
                    Fill(new Rect(r.x, r.y + r.height * .8f, r.width, r.height * .2f), c.flag3);
                    float e = r.height * .5f;
                    Fill(new Rect(r.center.x - e / 2, r.y + r.height * .15f, e, e), c.flag2);
                    break;
            }
        }

        /// <summary>
        /// Lets the player rename the chosen country, set its map and flag colours, pick a flag
        /// style and pick a city style. A live flag preview is drawn at the card's right.
        /// </summary>
        void DrawCountryEditor()
        {
            var c = gm.chosen;
            if (c == null) return;
            // The text buffer is reloaded only when the chosen country changes, so typing survives
            // across frames and is not carried over to another country.
            if (nameEditFor != c) { nameEditFor = c; nameEdit = c.name; }
            var r = new Rect(VW / 2 - 290, 442, 580, 222);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 10, r.y + 6, r.width - 20, r.height - 12));
            GUILayout.BeginHorizontal();
            GUILayout.Label("Ваша страна — название:", label, GUILayout.Width(180));
            // The field holds at most 22 characters.
            nameEdit = GUILayout.TextField(nameEdit ?? "", 22, GUILayout.Width(200));
            // Only a name that is not blank after trimming is applied, and it is stored trimmed.
            if (GUILayout.Button("Применить", button, GUILayout.Width(100)) && nameEdit.Trim().Length > 0) c.name = nameEdit.Trim();
            GUILayout.EndHorizontal();
            GUILayout.Space(4);
            // The map colour also becomes the first flag colour and marks the world texture for
            // redrawing.
            ColorRow("Цвет на карте", c.color, col => { c.color = col; c.flag1 = col; W.textureDirty = true; });
            GUILayout.BeginHorizontal();
            GUILayout.Label("Флаг:", label, GUILayout.Width(110));
            for (int i = 0; i < FlagStyleNames.Length; i++)
                if (GUILayout.Button(FlagStyleNames[i], c.flagStyle == i ? buttonSel : button, GUILayout.Width(82))) c.flagStyle = i;
            GUILayout.EndHorizontal();
            ColorRow("Цвет флага 2", c.flag2, col => c.flag2 = col);
            ColorRow("Цвет флага 3", c.flag3, col => c.flag3 = col);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Стиль городов:", label, GUILayout.Width(110));
            for (int i = 0; i < CountryStyles.Count; i++)
                if (GUILayout.Button(CountryStyles.All[i].name, c.style == i ? buttonSel : button, GUILayout.Width(i == 5 ? 100 : 76)))
                {
                    // The loop variable is copied because the lambda runs later through Do, after
                    // the loop has moved on.
                    int st = i;
                    Do(() => { c.style = st; gm.RefreshCountryVisuals(c); });
                }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            // The preview is drawn after EndArea, in absolute card coordinates.
            DrawFlag(new Rect(r.xMax - 84, r.y + 40, 72, 48), c);
        }

        /// <summary>
        /// Draws one row of palette swatches from World.FlagColors and calls set with the clicked
        /// colour.
        /// </summary>
        void ColorRow(string title, Color current, Action<Color> set)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title + ":", label, GUILayout.Width(110));
            foreach (var c in World.FlagColors)
            {
                var rr = GUILayoutUtility.GetRect(24, 22, GUILayout.Width(24), GUILayout.Height(22));
                // Checking the difference in both directions bounds each colour channel to within
                // 0.02, so the swatch that matches the current colour gets a white frame.
                bool sel = (current - c).maxColorComponent < .02f && (c - current).maxColorComponent < .02f;
                if (Event.current.type == EventType.Repaint)
                {
                    Fill(rr, sel ? Color.white : new Color(0, 0, 0, .7f));
                    Fill(new Rect(rr.x + 2, rr.y + 2, rr.width - 4, rr.height - 4), c);
                }
                // An invisible button over each swatch handles the click.
                if (GUI.Button(rr, GUIContent.none, GUIStyle.none)) set(c);
            }
            GUILayout.EndHorizontal();
        }

        void DrawEventDialog()
        {
            // Only the first queued event is shown. It stays until gm.ResolveEvent handles it.
            if (gm.events.Count == 0) return;
            var ev = gm.events[0];
            // Height is 90 plus the wrapped text height at 440 pixels plus 34 per option. Text 40
            // high with 3 options gives 232.
            float h = 90 + smallWrap.CalcHeight(new GUIContent(ev.text), 440) + ev.options.Count * 34;
            // The dialog is centred around y = 320 and is 480 wide.
            var r = new Rect(VW / 2 - 240, 360 - h / 2 - 40, 480, h);
            // A dim strip below the top bar covers the play area. Block registers the same strip,
            // so the whole area counts as interface while the dialog is open.
            Fill(new Rect(0, TopH, VW, 638), new Color(0, 0, 0, .35f));
            Panel(r);
            Block(new Rect(0, TopH, VW, 638));
            Fill(new Rect(r.x, r.y, r.width, 4), new Color(.95f, .75f, .2f));
            GUILayout.BeginArea(new Rect(r.x + 16, r.y + 10, r.width - 32, r.height - 16));
            GUILayout.Label($"<b>{ev.title}</b>", header);
            GUILayout.Label(ev.text, label);
            GUILayout.Space(8);
            for (int i = 0; i < ev.options.Count; i++)
            {
                // The index is copied so each queued lambda resolves its own option.
                int k = i;
                if (GUILayout.Button(ev.options[i].text, button, GUILayout.Height(28))) Do(() => gm.ResolveEvent(k));
            }
            GUILayout.EndArea();
        }

        void DrawBox()
        {
            // Drawn only while a box selection is active, and only on Repaint.
            if (!gm.boxActive || Event.current.type != EventType.Repaint) return;
            var a = gm.boxStart; var b = In.MousePos;
            // The mouse position has y pointing up. It is flipped against Screen.height and
            // divided by the scale to get GUI coordinates, whichever corner the drag started
            // from.
            float x1 = Mathf.Min(a.x, b.x) / scale, x2 = Mathf.Max(a.x, b.x) / scale;
            float y1 = (Screen.height - Mathf.Max(a.y, b.y)) / scale, y2 = (Screen.height - Mathf.Min(a.y, b.y)) / scale;
            var rr = new Rect(x1, y1, x2 - x1, y2 - y1);
            Fill(rr, new Color(1, .9f, .3f, .12f));
            var c = new Color(1, .9f, .3f, .9f);
            // The outline is four 1.5-pixel strips along the edges of the filled rectangle.
            Fill(new Rect(rr.x, rr.y, rr.width, 1.5f), c); Fill(new Rect(rr.x, rr.yMax - 1.5f, rr.width, 1.5f), c);
            Fill(new Rect(rr.x, rr.y, 1.5f, rr.height), c); Fill(new Rect(rr.xMax - 1.5f, rr.y, 1.5f, rr.height), c);
        }

        bool DrawGroupInfo()
        {
            // The group card needs at least two selected units, with the focused unit among them.
            if (gm.selUnits.Count < 2 || !gm.selUnits.Contains(gm.selUnit)) return false;
            // This card is 20 pixels wider and 26 taller than the single-object card and sits
            // further up and left.
            var rect = new Rect(VW - 196 - 528, 512, 520, 150);
            Panel(rect);
            GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 6, rect.width - 20, rect.height - 12));
            int land = 0, sea = 0; float strengthSum = 0;
            var names = new StringBuilder();
            foreach (var u in gm.selUnits)
            {
                if (u.IsSea) sea++; else land++;
                strengthSum += u.strength;
                // Names are appended until the text reaches 260 characters. The check comes before
                // appending, so the last name can run past that.
                if (names.Length < 260) names.Append(names.Length > 0 ? ", " : "").Append(u.name);
            }
            // Average strength is the sum of unit strengths divided by the unit count, as a
            // percentage.
            GUILayout.Label($"<b>Выбрано подразделений: {gm.selUnits.Count}</b>   сухопутных {land}, кораблей {sea}   средний состав {Mathf.RoundToInt(strengthSum / gm.selUnits.Count * 100)}%", rich);
            GUILayout.Label(names + (names.Length >= 260 ? "…" : ""), smallWrap);
            GUILayout.Label("Правый клик по карте — приказ всем: войска встанут вокруг точки, по земле врага — наступают; корабли идут туда же.", smallWrap);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Стоп всем", button, GUILayout.Width(110)))
                foreach (var u in gm.selUnits)
                    if (!u.dead && u.owner == P) gm.Exec(Command.Make(Op.UnitOrder, Commands.UnitIndex(u), 0, -1, -1));
            if (GUILayout.Button("Снять выделение", button, GUILayout.Width(140)))
                Do(() => { gm.selUnits.Clear(); gm.selUnit = null; });
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            return true;
        }
    }
}
