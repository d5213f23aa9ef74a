/*
 * Draws the player's military panels each frame with immediate-mode GUILayout calls: a force
 * overview with budget, mobilization, service law, research and a power comparison; factory
 * production lines and equipment depots; per-domain unit lists with forming of new units; and
 * formation blocks with commander, army group and orders. Changes to game state go out as Command
 * objects through gm.Exec, often wrapped in Do, while unit selection, camera focus and map tools
 * are set on gm directly. The Next* helpers give the cycling buttons their target by finding the
 * entry after the current one, or null past the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    // Player panels: overview, factories and the equipment depot, land/air/naval units, formations
    // and formation orders. None of this influences the simulation except through commands.
    public partial class GameUI
    {
        // ---------- overview ----------
        void OverviewTab()
        {
            Country c = P;
            MilState m = c.mil;
            // Tally living units per domain plus summed experience and morale, which become
            // averages below.
            int land = 0, air = 0, naval = 0;
            float exp = 0, mor = 0;
            foreach (MilUnit u in m.units)
            {
                // Dead units stay in m.units, so they are skipped here to keep counts and averages
                // to living units only.
                if (u.dead) continue;
                if (u.t.domain == Domain.Land) land++;
                else if (u.t.domain == Domain.Air) air++;
                else naval++;
                exp += u.exp;
                mor += u.morale;
            }
            int tot = land + air + naval;
            // With no living units both sums stay 0, so the division is skipped and morale shows
            // as 0.
            if (tot > 0) { exp /= tot; mor /= tot; }

            GUILayout.Label("Военнослужащих: <b>" + F(m.soldiers) + "</b> из " + F(Military.ArmyCap(c)) +
                " возможных      Резервистов: <b>" + F(m.reservists) + "</b>      Военная мощь: <b>" + F(c.militaryPower) + "</b>", richWrap);
            // The training label buckets average experience by 20 and clamps it to 0..4; for
            // example 47 gives 2.35, truncated to index 2, and 100 gives 5, clamped to 4. With no
            // units a dash is shown instead.
            GUILayout.Label("Соединений: сухопутных " + land + ", авиационных " + air + ", морских " + naval +
                "      Подготовка: <b>" + (tot > 0 ? MilUnit.ExpNames[Mathf.Clamp((int)(exp / 20f), 0, 4)] : "—") +
                "</b>      Мораль: " + Mathf.RoundToInt(mor), richWrap);

            // Local shorthand for the amount of one equipment type held by units, used for the
            // per-branch sums below.
            float inBranch(Eq e) { return InUnits(m, e); }
            // Armour sums three vehicle types; the aircraft and navy lines below likewise add
            // several equipment types into one figure.
            float armor = inBranch(Eq.Tanks) + inBranch(Eq.HeavyTanks) + inBranch(Eq.APC);
            float arty = inBranch(Eq.Guns);
            float aircraft = inBranch(Eq.Fighters) + inBranch(Eq.Bombers) + inBranch(Eq.ReconPlanes) + inBranch(Eq.Helicopters) + inBranch(Eq.Drones);
            float navy = inBranch(Eq.PatrolBoats) + inBranch(Eq.Corvettes) + inBranch(Eq.Frigates) + inBranch(Eq.Destroyers) + inBranch(Eq.Submarines) + inBranch(Eq.Carriers) + inBranch(Eq.TransportShips);
            GUILayout.Label("Техника в войсках:  бронетехника <b>" + F(armor) + "</b>   артиллерия <b>" + F(arty) + "</b>   самолёты <b>" + F(aircraft) + "</b>   корабли <b>" + F(navy) + "</b>   автомобили <b>" + F(inBranch(Eq.Trucks)) + "</b>", richWrap);

            if (m.blockaded)
                GUILayout.Label("<color=#f77>Порты блокированы вражеским флотом: морская торговля нарушена</color>", richWrap);

            // The nuclear block appears when m.Has("nukes") is true or warheads are already held,
            // so stock stays visible either way.
            if (m.Has("nukes") || m.nukes > 0)
            {
                GUILayout.BeginHorizontal();
                // Silo progress is shown as a percentage only when the country has at least one
                // "nukesilo"; otherwise a hint names the building that is needed.
                GUILayout.Label("<color=#f77>Ядерные боеголовки: <b>" + m.nukes + "</b></color>" +
                    (c.Count("nukesilo") != 0 ? "   следующая: " + Mathf.RoundToInt(m.siloProgress * 100f) + "%" : "   (нужен «Ядерный арсенал»)"), richWrap);
                // The strike button is greyed out with zero warheads; GUI.enabled is restored
                // straight after so later controls are not disabled too.
                GUI.enabled = m.nukes > 0;
                if (GUILayout.Button("<color=#f77>Ядерный удар</color>", button, GUILayout.Width(140)))
                    Do(() => gm.SetNukeTool());
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Label("Удар разрушает всё в радиусе 3 клеток, но весь мир отвернётся от вас и ООН введёт санкции.", smallWrap);
            }

            GUILayout.Label("Войскам не нужно снабжение: они всегда боеспособны, потери пополняются из резерва и со складов техники. Любое подразделение выбирается кликом, правый клик по карте отдаёт приказ.", smallWrap);

            Line();
            GUILayout.Label("Военный бюджет", header);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Финансирование: <b>" + Mathf.RoundToInt(m.budget * 100f) + "%</b>", rich, GUILayout.Width(170));
            // The slider spans 0.6 to 1.5 and snaps to steps of 0.05: 1.23 × 20 = 24.6, rounded to
            // 25, divided by 20 gives 1.25.
            float nb = Mathf.Round(GUILayout.HorizontalSlider(m.budget, 0.6f, 1.5f, GUILayout.Width(200)) * 20f) / 20f;
            // A command is sent only when the snapped value differs from the current budget, so an
            // untouched slider sends nothing each frame.
            if (Mathf.Abs(nb - m.budget) > 0.001f)
                gm.Exec(Command.Make(Op.MilBudget, 0, 0, 0, 0, "", nb));
            GUILayout.Label("   расходы: <b>" + F(m.upkeep) + "</b> ден./мес", richWrap);
            GUILayout.EndHorizontal();
            GUILayout.Label("Бюджет влияет на подготовку резервистов и войск, мораль и военную науку.", smallWrap);

            Line();
            GUILayout.Label("Мобилизация", header);
            GUILayout.BeginHorizontal();
            // Three mobilization buttons; the current level is drawn with buttonSel, and a click
            // sends its index.
            for (int i = 0; i < 3; i++)
            {
                if (GUILayout.Button(Military.MobNames[i], m.mobilization == i ? buttonSel : button))
                    gm.Exec(Command.Make(Op.Mobilization, i, 0, 0, 0, "", 0));
            }
            GUILayout.EndHorizontal();
            // The current mobilization level indexes the MobProd, MobGoods, MobUpkeep and MobHappy
            // tables, so each needs at least three entries.
            int mb = m.mobilization;
            GUILayout.Label("Предел армии: " + F(Military.ArmyCap(c)) + " чел.   Военные заводы: ×" + Military.MobProd[mb].ToString("0.0") +
                "   Гражданские товары: ×" + Military.MobGoods[mb].ToString("0.0") + "   Содержание армии: ×" + Military.MobUpkeep[mb].ToString("0.00") +
                "   Счастье: −" + Military.MobHappy[mb] + "   Отвлечено от работы: " + F(Military.LaborDrain(c)) + " чел.", label);
            GUILayout.Label("Закон о военной службе", header);
            GUILayout.BeginHorizontal();
            // Service law buttons work the same way as the mobilization row, sending the chosen
            // index with Op.Law.
            for (int i = 0; i < 3; i++)
            {
                if (GUILayout.Button(Military.LawNames[i], m.law == i ? buttonSel : button))
                    gm.Exec(Command.Make(Op.Law, i, 0, 0, 0, "", 0));
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Резервистов готовят казармы и армейские базы. Чем дольше служба, тем больше резерв и тем опытнее новые части.", smallWrap);

            Line();
            GUILayout.Label("Военные технологии: изучено <b>" + m.TechLevel + "</b> из " + MilTechDB.All.Count +
                "      Военная наука: +" + m.sciencePerMonth.ToString("0.0") + " в мес." +
                (m.researching != null ? "      Изучается: " + m.researching.name : "      <color=#fc6>исследование не выбрано</color>"), richWrap);

            Line();
            GUILayout.Label("Соотношение сил (точность зависит от разведки)", header);
            // top starts at 1, so the bar fraction below never divides by zero and powers under 1
            // give short bars.
            float top = 1f;
            foreach (Country d in W.countries) if (d.alive) top = Mathf.Max(top, d.militaryPower);
            foreach (Country d in W.countries)
            {
                if (!d.alive) continue;
                // The player's own country counts as fully known (100); other countries take their
                // intel level by id.
                float info = d == c ? 100f : m.intel[d.id];
                string title = d.name + (d == c ? " (вы)" : W.diplo.AtWar(c, d) ? " <color=#f55>война</color>" : W.diplo.Allied(c, d) ? " <color=#7d7>союзник</color>" : "");
                // Below 25 intel the bar stays empty, while the note still shows the Fuzzy
                // estimate and the intel percentage.
                float frac = info >= 25f ? d.militaryPower / top : 0;
                string note = Military.Fuzzy(d.militaryPower, info) + (d != c ? "   сведения " + Mathf.RoundToInt(info) + "%" : "");
                StatBar(title, frac, note, Color.Lerp(d.color, Color.white, 0.2f));
            }
        }

        // ---------- factories ----------
        void FactoriesTab()
        {
            Country c = P;
            MilState m = c.mil;
            // the player's own factories, numbered by type so every factory's line can be changed
            Dictionary<string, int> countByType = new Dictionary<string, int>();
            bool any = false;
            foreach (Building b in c.buildings)
            {
                // Only building types with production lines are factories; others are skipped
                // before numbering.
                if (b.def.lines == null) continue;
                // The per-type counter is raised before the built check, so unfinished factories
                // still use up a number; if the second factory of a type is still under
                // construction, the next finished one is labelled №3.
                int k; countByType.TryGetValue(b.def.id, out k); k++; countByType[b.def.id] = k;
                if (!b.built) continue;
                any = true;
                Line();
                // The stored line index is clamped into the definition's range before it is used
                // to look up the current product.
                int cur = Mathf.Clamp(b.line, 0, b.def.lines.Length - 1);
                EqDef cd = EqDB.Get(b.def.lines[cur]);
                GUILayout.BeginHorizontal();
                GUILayout.Label("<b>" + b.def.name + " №" + k + "</b>  →  " + cd.name + "    <color=#9ab>" + b.lineStatus + "</color>" +
                    (b.damage > 0.05f ? "   <color=#f77>повреждён " + Pct(b.damage) + "</color>" : ""), richWrap);
                if (GUILayout.Button("Показать", button, GUILayout.Width(74))) gm.cam.Focus(W.map.Center(b.x, b.y), 35f);
                GUILayout.EndHorizontal();
                // The progress bar fills by lineProgress divided by the current product's work; a
                // line with work 20 and progress 5 shows a quarter full.
                Bar(GUILayoutUtility.GetRect(10, 4000, 6, 6), b.lineProgress / cd.work, new Color(0.85f, 0.6f, 0.2f));
                // Line buttons are laid out four per row; the inner loop stops at the row end or
                // the last line.
                for (int i = 0; i < b.def.lines.Length; i += 4)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i; j < i + 4 && j < b.def.lines.Length; j++)
                    {
                        EqDef e = EqDB.Get(b.def.lines[j]);
                        // Products whose military tech has not been researched are greyed out and
                        // cannot be chosen.
                        GUI.enabled = m.Has(e.milTech);
                        // A for-loop variable is one variable shared across iterations, so the
                        // lambda gets its own copies of the building and index to keep this
                        // button's line.
                        Building bb = b; int jj = j;
                        if (GUILayout.Button(e.name, j == cur ? buttonSel : button, GUILayout.Width(138), GUILayout.Height(30)))
                            Do(() => gm.Exec(Command.Make(Op.SetLine, bb.x, bb.y, jj, 0, "", 0)));
                        GUI.enabled = true;
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("На единицу: " + ResList(cd.cost) + "   трудоёмкость " + cd.work, smallWrap);
            }
            if (!any) GUILayout.Label("Военных заводов пока нет. Постройте «Военный завод» (раздел «Строительство» → «Военные»), он требует технологию «Металлургия».", label);

            Line();
            GUILayout.Label("Склады военного имущества", header);
            // Depot stock is listed by the four equipment groups, each under its own heading.
            for (int g = 0; g < 4; g++)
            {
                GUILayout.Label("<color=#fc6>" + EqDB.GroupNames[g] + "</color>", richWrap);
                for (int i = 0; i < EqDB.Count; i++)
                {
                    EqDef e = EqDB.All[i];
                    if (e.group != g) continue;
                    // Items of unknown tech are hidden unless at least 0.5 of them is in stock, so
                    // captured or leftover stock still shows.
                    if (!m.Has(e.milTech) && m.eq[i] < 0.5f) continue;
                    // Ammunition, parts, medicine and transport planes are never listed in the
                    // depot table.
                    if (e.id == Eq.Ammo || e.id == Eq.Parts || e.id == Eq.Meds || e.id == Eq.TransportPlanes) continue;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(e.name, small, GUILayout.Width(210));
                    GUILayout.Label("на складе <b>" + F(m.eq[i]) + "</b>", small, GUILayout.Width(120));
                    GUILayout.Label("в войсках " + F(InUnits(m, e.id)), small, GUILayout.Width(110));
                    GUILayout.Label(Signed(m.eqProd[i]) + " в мес.", small);
                    GUILayout.EndHorizontal();
                }
            }
        }

        // ---------- units ----------
        static Mission[] MissionsFor(UnitTemplate t)
        {
            // Missions offered depend on the template id; templates not named here get only
            // Reserve and GroundSupport.
            if (t.id == "fighter") return new[] { Mission.Reserve, Mission.Superiority, Mission.GroundSupport };
            if (t.id == "bomber") return new[] { Mission.Reserve, Mission.GroundSupport, Mission.Bombing };
            if (t.id == "reconair") return new[] { Mission.Reserve, Mission.Recon };
            if (t.id == "drone") return new[] { Mission.Reserve, Mission.GroundSupport, Mission.Recon };
            return new[] { Mission.Reserve, Mission.GroundSupport };
        }

        void UnitsTab(Domain tab)
        {
            Country c = P;
            MilState m = c.mil;
            // The land tab shows land units; any other tab value shows air and sea units together.
            bool land = tab == Domain.Land;
            int shown = 0;
            foreach (MilUnit u in m.units)
            {
                if (u.dead) continue;
                if ((u.t.domain == Domain.Land) != land) continue;
                shown++;
                Line();
                GUILayout.BeginHorizontal();
                // Clicking a unit name makes it the only selection, clearing building and city,
                // and moves the camera to it.
                if (GUILayout.Button("<b>" + u.name + "</b>", gm.selUnit == u ? buttonSel : button, GUILayout.Width(270)))
                {
                    gm.selUnit = u; gm.selBuilding = null; gm.selCity = null;
                    gm.cam.Focus(W.map.Center(u.x, u.y), 45f);
                }
                GUILayout.Label("состав " + ColorPct(u.strength) + "  " + u.ExpName + "  мораль " + Mathf.RoundToInt(u.morale), small);
                GUILayout.EndHorizontal();
                if (land)
                {
                    // Land status uses the first that applies: aboard a carrier, heading to board,
                    // then the name of the current order.
                    GUILayout.Label("    " + (u.carrier != null ? "<color=#fc6>на борту: " + u.carrier.name + "</color>" : u.boardTarget != null ? "идёт на погрузку" : MilUnit.OrderNames[(int)u.order]) +
                        (u.inCombat ? "   <color=#f77>в бою</color>" : "") + (u.formation != null ? "      " + u.formation.name : ""), small);
                }
                else if (u.IsSea)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("    " + SeaStatus(u) + (u.inCombat ? "   <color=#f77>ведёт огонь</color>" : ""), small);
                    GUILayout.FlexibleSpace();
                    // Copy captured by the disband lambda.
                    MilUnit su = u;
                    if (GUILayout.Button("X", button, GUILayout.Width(26))) Do(() => gm.Exec(Command.Make(Op.Disband, Commands.UnitIndex(su), 0, 0, 0, "", 0)));
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("    " + (u.home != null ? u.home.def.name : "без базы") + (u.inCombat ? "  <color=#f77>в бою</color>" : ""), small, GUILayout.Width(150));
                    // Mission buttons send the mission at once; the current mission is
                    // highlighted.
                    foreach (Mission ms in MissionsFor(u.t))
                    {
                        if (GUILayout.Button(MissionShort[(int)ms], u.mission == ms ? buttonSel : button, GUILayout.Width(92)))
                            gm.Exec(Command.Make(Op.UnitMission, Commands.UnitIndex(u), (int)ms, 0, 0, "", 0));
                    }
                    MilUnit uu = u;
                    if (GUILayout.Button("X", button, GUILayout.Width(26))) Do(() => gm.Exec(Command.Make(Op.Disband, Commands.UnitIndex(uu), 0, 0, 0, "", 0)));
                    GUILayout.EndHorizontal();
                }
            }
            if (shown == 0) GUILayout.Label(land ? "Сухопутных войск нет." : "Авиации и флота пока нет.", label);

            Line();
            GUILayout.Label("Сформировать", header);
            GUILayout.Label("Резервистов: <b>" + F(m.reservists) + "</b>      В строю: " + F(m.soldiers) + " из " + F(Military.ArmyCap(c)), richWrap);
            foreach (UnitTemplate t in TemplateDB.All)
            {
                if ((t.domain == Domain.Land) != land) continue;
                Building need;
                // CanForm returns null when the template can be formed, otherwise the reason text
                // that is shown in red.
                string why = Military.CanForm(W, c, t, out need);
                GUILayout.BeginHorizontal();
                GUILayout.Label("<b>" + t.name + "</b>\n<size=10>" + EquipList(t) + "; " + Military.FormCost(c, t) + " ден.</size>" + (why != null ? "\n<size=10><color=#f77>" + why + "</color></size>" : ""), rich, GUILayout.Width(420));
                // The form button is enabled only when no reason was returned.
                GUI.enabled = why == null;
                UnitTemplate tt = t;
                if (GUILayout.Button("Сформировать", button, GUILayout.Width(110), GUILayout.Height(30)))
                    Do(() => gm.ToastIf(gm.Exec(Command.Make(Op.Form, 0, 0, 0, 0, tt.id, 0))));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Label(t.desc + StatLine(t), smallWrap);
            }
        }

        /// <summary>
        /// Builds the bracketed stat summary: land units show combat values and mobility, air units
        /// air, ground and range, all others naval power.
        /// </summary>
        static string StatLine(UnitTemplate t)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder("  ");
            if (t.domain == Domain.Land)
            {
                b.Append("[атака ").Append(t.attack).Append(", защита ").Append(t.defense).Append(", по броне ").Append(t.hard);
                // Armour is stored as a fraction and printed as a percentage, so 0.35 shows as
                // 35%, and it is left out when zero.
                if (t.armor > 0) b.Append(", броня ").Append(Mathf.RoundToInt(t.armor * 100)).Append('%');
                b.Append(", ход ").Append(t.mobility);
            }
            else if (t.domain == Domain.Air) b.Append("[воздух ").Append(t.airAttack).Append(", земля ").Append(t.groundAttack).Append(", дальность ").Append(t.range);
            else b.Append("[морская мощь ").Append(t.naval);
            // Fuel is listed only when positive; every line ends with upkeep and the closing
            // bracket.
            if (t.fuel > 0) b.Append(", топливо ").Append(t.fuel);
            b.Append(", содержание ").Append(t.upkeep).Append(']');
            return b.ToString();
        }

        // ---------- formations ----------
        // these lists cycle: one click takes the first unassigned one, the next take the one after
        // that, and past the last one nothing is assigned at all, so it is possible to come back off
        static Formation NextFormation(MilState m, MilUnit u)
        {
            // With no current formation the first level-1 formation of the unit's domain is
            // returned; for formations A, B, C a unit in B gets C, in C gets null, and with none
            // gets A.
            bool past = u.formation == null;
            foreach (Formation f in m.formations)
                if (f.level == 1 && f.domain == u.t.domain)
                {
                    if (past) return f;
                    if (f == u.formation) past = true;
                }
            return null;
        }

        static Commander NextCommander(MilState m, Formation f)
        {
            // Starting from the current commander, the next commander with no assignment is
            // returned; with none assigned, the first free one.
            bool past = f.commander == null;
            foreach (Commander c in m.commanders)
                if (past && c.assigned == null) return c;
                else if (c == f.commander) past = true;
            return null;
        }

        static Formation NextGroup(MilState m, Formation f)
        {
            // The same cycle over army groups (level 2): no parent gives the first group, the last
            // group gives null.
            bool past = f.parent == null;
            foreach (Formation g in m.formations)
                if (g.level == 2)
                {
                    if (past) return g;
                    if (g == f.parent) past = true;
                }
            return null;
        }

        static string SeaStatus(MilUnit u)
        {
            // An attack order with no path left means the ship is already in place and firing at
            // the shore.
            if (u.order == Order.Attack) return u.path == null ? "обстреливает берег" : "идёт к берегу для обстрела";
            return u.path != null ? "в походе" : "стоит на месте";
        }

        static string Skills(Commander c)
        {
            return "наступление " + c.offense + ", оборона " + c.defense + ", пополнение " + c.logistics + ", мобильность " + c.mobility + ", разведка " + c.recon;
        }

        void FormationBlock(Formation f)
        {
            Country c = P;
            MilState m = c.mil;
            Line();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + f.name + "</b>" + (f.level == 2 ? "  (группа армий)" : "") + "   частей: " + (f.level == 2 ? f.children.Count : f.units.Count), richWrap);
            GUILayout.FlexibleSpace();
            Formation ff = f;
            // The commander button steps to the next free commander; when there is none but one is
            // assigned, index -1 is sent to remove the current commander.
            if (GUILayout.Button(f.commander != null ? f.commander.Rank + " " + f.commander.name + " ▸" : "Назначить командира ▸", button, GUILayout.Width(230)))
                Do(() =>
                {
                    Commander next = NextCommander(m, ff);
                    // The formation index is looked up when the action runs, not when the button
                    // is drawn.
                    int index = Commands.FormationIndex(ff, P);
                    if (next != null) gm.Exec(Command.Make(Op.AssignCommander, m.commanders.IndexOf(next), index, 0, 0, "", 0));
                    else if (ff.commander != null) gm.Exec(Command.Make(Op.AssignCommander, m.commanders.IndexOf(ff.commander), -1, 0, 0, "", 0));
                });
            // Only land formations of level 1 get the army group button; groups themselves and
            // other domains have none.
            if (f.level == 1 && f.domain == Domain.Land)
                if (GUILayout.Button(f.parent != null ? f.parent.name + " ▸" : "Без фронта ▸", button, GUILayout.Width(130)))
                    Do(() => gm.Exec(Command.Make(Op.SetParent, Commands.FormationIndex(ff, P), Commands.FormationIndex(NextGroup(m, ff), P), 0, 0, "", 0)));
            if (GUILayout.Button("X", button, GUILayout.Width(26))) Do(() => gm.Exec(Command.Make(Op.RemoveFormation, Commands.FormationIndex(ff, P), 0, 0, 0, "", 0)));
            GUILayout.EndHorizontal();
            if (f.commander != null)
                GUILayout.Label("    " + Skills(f.commander) + (f.level == 1 && f.units.Count > f.commander.MaxUnits ? "   <color=#f77>слишком много частей: штраф</color>" : ""), small);
            if (f.domain == Domain.Land)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("    приказ всем:", small, GUILayout.Width(90));
                // Target orders pick a map tool for this formation so the target is chosen on the
                // map; instant orders below are sent at once with -1 coordinates.
                for (int i = 0; i < 3; i++)
                {
                    if (GUILayout.Button(TargetOrderNames[i], button, GUILayout.Width(98)))
                        gm.SetOrderTool(TargetOrders[i], f);
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                // Spacing lines the instant-order buttons up under the targeted ones, past the
                // 90-wide label.
                GUILayout.Space(94);
                for (int i = 0; i < 3; i++)
                {
                    Order o = InstantOrders[i];
                    if (GUILayout.Button(InstantOrderNames[i], button, GUILayout.Width(108)))
                        gm.Exec(Command.Make(Op.FormationOrder, Commands.FormationIndex(f, P), (int)o, -1, -1, "", 0));
                }
                GUILayout.EndHorizontal();
            }
            // Member units are drawn with UnitRow; dead ones are skipped as elsewhere.
            foreach (MilUnit u in f.units)
            {
                if (u.dead) continue;
                UnitRow(u);
            }
            // Child formations of a group are listed as one summary line each, with unit count and
            // commander name.
            foreach (Formation g in f.children)
                GUILayout.Label("    • " + g.name + "  (" + g.units.Count + " частей" + (g.commander != null ? ", " + g.commander.name : "") + ")", small);
        }

        void UnitRow(MilUnit u)
        {
            MilState m = P.mil;
            GUILayout.BeginHorizontal();
            GUILayout.Label("    " + u.name + "   " + ColorPct(u.strength) + "  " + u.ExpName, small, GUILayout.Width(360));
            MilUnit uu = u;
            // The reassign button follows NextFormation, so clicking past the last formation
            // leaves the unit with none.
            if (GUILayout.Button(u.formation != null ? "перевести ▸" : "в соединение ▸", button, GUILayout.Width(120)))
                Do(() => gm.Exec(Command.Make(Op.AssignUnit, Commands.UnitIndex(uu), Commands.FormationIndex(NextFormation(m, uu), P), 0, 0, "", 0)));
            // The locate button is drawn only for land units; the && skips drawing it for others.
            if (u.IsLand && GUILayout.Button("⌖", button, GUILayout.Width(28)))
            {
                gm.selUnit = u; gm.selBuilding = null; gm.selCity = null;
                gm.cam.Focus(W.map.Center(u.x, u.y), 45f);
            }
            GUILayout.EndHorizontal();
        }
    }
}
