/*
 * Runs the monthly military simulation and the order commands issued between ticks. Tick first
 * lets every living country produce equipment, train reservists, research and promote commanders.
 * It then rebuilds the shared per-tick unit and building lists and the per-country at-war flags.
 * Upkeep, land movement, land combat, capture, air war, naval war, intelligence and ejection then
 * read those lists in that fixed order. Destroy and Kill only flag a unit dead and detach it from
 * its formation. The end of Tick prunes those units from each country's list and recomputes
 * military power.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Военная подсистема: формирования, командиры, производство, технологии, наземные,
    /// морские и воздушные бои, развёртывание, логистика, разведка, ремонт.
    /// </summary>
    public static class Military
    {
        /// <summary>
        /// Every mobilization table is indexed by MilState.mobilization and every law table by
        /// MilState.law. Each has three entries, so both fields have to stay in 0..2 or the lookups
        /// throw.
        /// </summary>
        public static readonly string[] MobNames = { "Мирное время", "Частичная мобилизация", "Полная мобилизация" };
        public static readonly string[] LawNames = { "Добровольная служба", "Призыв на 1 год", "Призыв на 2 года" };
        /// <summary>
        /// LaborDrain multiplies reservists by this share: 10000 reservists under partial
        /// mobilization take 3000 workers out of the economy, and in peacetime none.
        /// </summary>
        static readonly float[] MobLabor = { 0f, 0.30f, 0.70f };                 // доля экономики, лишённая рабочих
        /// <summary>
        /// Production multiplies each building's equipment batch by this factor, so full
        /// mobilization turns out 70% more per tick.
        /// </summary>
        public static readonly float[] MobProd   = { 1.0f, 1.3f, 1.7f };         // производство оружия
        public static readonly float[] MobGoods  = { 1.0f, 0.9f, 0.7f };         // выпуск товаров
        /// <summary>
        /// Upkeep multiplies the monthly army cost by this factor, so the same army costs 35% more
        /// under full mobilization.
        /// </summary>
        public static readonly float[] MobUpkeep = { 1.0f, 1.15f, 1.35f };
        public static readonly float[] MobHappy  = { 0f, 3f, 8f };
        /// <summary>
        /// ArmyCap multiplies population by this share and keeps a floor of 1500 men: 20000 people
        /// give 1500 in peacetime (800 is below the floor) and 3600 under full mobilization.
        /// </summary>
        static readonly float[] ArmyShare = { 0.04f, 0.09f, 0.18f };             // потолок численности армии
        /// <summary>
        /// Training takes the smaller of this rate times population and the training capacity, then
        /// divides by 12 each tick: 100000 people under law 1 give at most 1500 / 12 = 125 new
        /// reservists.
        /// </summary>
        static readonly float[] LawRate   = { 0.005f, 0.015f, 0.03f };           // призывники в месяц
        /// <summary>
        /// This is the peacetime reserve target per law level. Under mobilization Training uses
        /// fixed targets of 12% and 22% of population instead, and it only trims reserves that sit
        /// above the target.
        /// </summary>
        static readonly float[] ReserveShare = { 0.03f, 0.07f, 0.12f };

        /// <summary>
        /// AddCommander picks one of these at random for each new commander's surname.
        /// </summary>
        static readonly string[] Surnames =
        {
            "Воронов","Соколов","Громов","Орлов","Левин","Ветров","Крылов","Морозов","Зимин","Ланской",
            "Берг","Радек","Новак","Ферро","Кальв","Дорн","Стрельцов","Каменев","Асторе","Вальд","Рейн",
            "Тарасов","Бельский","Корвин"
        };
        /// <summary>
        /// CreateFormation cycles through these names for formations of level 2 and above. From the
        /// seventh such formation on, the sequence number is appended to keep names distinct.
        /// </summary>
        static readonly string[] FrontNames =
        {
            "Северный фронт","Южный фронт","Западный фронт","Восточный фронт","Центральный фронт","Резервный фронт"
        };

        /// <summary>
        /// Chebyshev distance, so a diagonal step counts as one: (0,0) to (3,1) is 3. Every range
        /// check in this class uses it.
        /// </summary>
        public static int Dist(int x0, int y0, int x1, int y1) => Mathf.Max(Mathf.Abs(x0 - x1), Mathf.Abs(y0 - y1));
        public static int Dist(MilUnit a, MilUnit b) => Dist(a.x, a.y, b.x, b.y);
        /// <summary>
        /// A country is never hostile to itself, whatever the diplomacy state says.
        /// </summary>
        public static bool Hostile(World w, Country a, Country b) => a != b && w.diplo.AtWar(a, b);
        public static bool Friendly(World w, Country a, Country b) => a == b || w.diplo.Allied(a, b);
        /// <summary>
        /// Maps experience 0..100 to a factor of 0.7..1.5, so a veteran at 100 hits about twice as
        /// hard as a raw unit at 0. MoraleF maps morale 0..100 to 0.4..1.0.
        /// </summary>
        public static float ExpF(MilUnit u)    => 0.7f + u.exp / 100f * 0.8f;
        public static float MoraleF(MilUnit u) => 0.4f + 0.6f * u.morale / 100f;
        public static float SupplyF(MilUnit u) => 1f;
        /// <summary>
        /// Player units always fight at factor 1. AI units are scaled by the Difficulty.Combat
        /// entry for the current difficulty level.
        /// </summary>
        public static float DiffF(World w, Country c) { return c.isPlayer ? 1f : Difficulty.Combat[w.difficulty]; }
        /// <summary>
        /// Adds the owner's bonus for the unit template's category, so a catBonus of 0.2 multiplies
        /// the unit's output by 1.2.
        /// </summary>
        public static float CatF(MilUnit u) => 1f + u.owner.mil.catBonus[(int)u.t.cat];

        // ---------- командиры и формирования ----------

        static readonly Res[] ArmyFood = { Res.Food, Res.Canned, Res.Bread, Res.Meat, Res.Grain };

        /// <summary>
        /// The which index selects a skill: 0 offense, 1 defense, 2 logistics, 3 mobility, and any
        /// other value recon. Callers pass 4 for recon.
        /// </summary>
        static float Pick(Commander c, int which)
        {
            switch (which)
            {
                case 0: return c.offense;
                case 1: return c.defense;
                case 2: return c.logistics;
                case 3: return c.mobility;
                default: return c.recon;
            }
        }
        /// <summary>Вклад командования подразделения (своё звено + родительские группы).</summary>
        public static float Skill(MilUnit u, int which)
        {
            float s = 0;
            Formation f = u.formation;
            // A unit outside any formation gets no command bonus at all, even when its owner has
            // idle commanders.
            if (f == null) return 0;
            if (f.commander != null)
            {
                float v = Pick(f.commander, which);
                // A commander with more units than MaxUnits contributes only 60%: offense 4 over
                // an overfull formation adds 2.4.
                if (f.units.Count > f.commander.MaxUnits) v *= 0.6f;   // перегруз штаба
                s += v;
            }
            // Only one parent level counts, at half weight: own commander 3 plus parent commander
            // 2 gives 4. Grandparent groups add nothing.
            if (f.parent != null && f.parent.commander != null) s += Pick(f.parent.commander, which) * 0.5f;
            return s;
        }
        public static float ArmyCap(Country c)  => Mathf.Max(1500f, c.population * ArmyShare[c.mil.mobilization]);
        public static float LaborDrain(Country c) => c.mil.reservists * MobLabor[c.mil.mobilization];

        /// <summary>
        /// A new unit costs four months of its template upkeep, scaled by inflation: upkeep 10 at
        /// inflation 1.2 costs 48 money.
        /// </summary>
        public static int FormCost(Country c, UnitTemplate t) => Mathf.RoundToInt(t.upkeep * 4 * c.Inflation);

        /// <summary>
        /// Per-country arrays are sized by the country count at call time. Air later writes them by
        /// index for every country, so their length must match w.countries.
        /// </summary>
        public static void InitCountry(World w, Country c)
        {
            MilState m = c.mil;
            int n = w.countries.Count;
            m.intel = new float[n];
            m.groundSupport = new float[n];
            m.airSup = new float[n];
            // Ground support 1 is a neutral multiplier and air superiority 0.5 an even contest.
            // Air resets both arrays to the same values each tick.
            for (int i = 0; i < n; i++) { m.groundSupport[i] = 1f; m.airSup[i] = 0.5f; }
            m.techs.Add("basicinf");
            m.Recalc();
            m[Eq.Rifles] = 80f;
            // A starting reserve of 3% of population, drawn without removing anyone from the
            // cities.
            m.reservists = c.population * 0.03f;
            // Two infantry units with experience 25 start next to the capital. A country without a
            // capital starts with no units but still gets its two commanders.
            if (c.capital != null)
                for (int k = 0; k < 2; k++)
                {
                    MilUnit u = Spawn(w, c, TemplateDB.Get("inf"), c.capital.x, c.capital.y, null);
                    u.exp = 25;
                }
            AddCommander(w, c);
            AddCommander(w, c);
            // Power is recomputed last so the militaryPower and soldiers totals include the
            // starting units.
            UpdatePower(w, c);
        }

        static string NextName(Country c, UnitTemplate t)
        {
            int seq;
            // A missing key leaves seq at 0, so the first unit of each template gets number 1.
            // nameForm is a format string that receives the number as its first argument.
            c.mil.nameSeq.TryGetValue(t.id, out seq);
            seq++;
            c.mil.nameSeq[t.id] = seq;
            return string.Format(t.nameForm, seq);
        }

        /// <summary>Свободный сухопутный тайл владельца рядом (по кольцам); чтобы войска не лежали одной кучей.</summary>
        static void FreeTileNear(World w, Country c, int cx, int cy, out int rx, out int ry)
        {
            // If no owned land tile exists within three rings, the unit is placed on the requested
            // centre, whoever owns it.
            rx = cx; ry = cy;
            int bestScore = int.MaxValue;
            for (int d = 0; d <= 3; d++)
                for (int yy = -d; yy <= d; yy++)
                    for (int xx = -d; xx <= d; xx++)
                    {
                        if (Mathf.Max(Mathf.Abs(xx), Mathf.Abs(yy)) != d) continue;
                        int tx = cx + xx, ty = cy + yy;
                        if (!w.map.In(tx, ty) || w.map.IsWater(tx, ty) || w.map.owner[w.map.Idx(tx, ty)] != c.id) continue;
                        int stack = 0;
                        foreach (MilUnit u in c.mil.units)
                            if (!u.dead && u.IsLand && u.x == tx && u.y == ty) stack++;
                        // One unit already on a tile costs 10, more than the farthest ring: an
                        // empty tile in ring 3 (score 3) beats a stacked tile in ring 0 (score
                        // 10). Ties keep the first tile found.
                        int score = stack * 10 + d;
                        if (score < bestScore) { bestScore = score; rx = tx; ry = ty; }
                    }
        }

        static MilUnit Spawn(World w, Country c, UnitTemplate t, int x, int y, Building home)
        {
            MilUnit u = new MilUnit { t = t, owner = c, name = NextName(c, t), home = home };
            // Land units spread to a free owned tile and ships move to the nearest water within 4
            // tiles, or stay on the given point if there is none. Air units sit exactly on their
            // base.
            if (t.domain == Domain.Land) FreeTileNear(w, c, x, y, out u.x, out u.y);
            else if (t.domain == Domain.Sea)
            {
                if (!WaterNear(w, x, y, 4, x, y, out u.x, out u.y)) { u.x = x; u.y = y; }
            }
            else { u.x = x; u.y = y; }
            // The spawn tile becomes the unit's anchor, which patrol and region orders return to
            // later.
            u.ax = u.x; u.ay = u.y;
            c.mil.units.Add(u);
            return u;
        }

        /// <summary>Сколько своих авиаединиц базируется на объекте.</summary>
        public static int Based(Country c, Building b)
        {
            // Counts any living unit whose home is this building. Form and InitCountry give land
            // units a null home, so only sea and air units formed here are counted.
            int n = 0;
            foreach (MilUnit u in c.mil.units)
                if (!u.dead && u.home == b) n++;
            return n;
        }

        /// <summary>Названия зданий-баз для шаблона через «или» — без побочных эффектов.</summary>
        static string BaseNames(UnitTemplate t)
        {
            string s = "";
            foreach (string id in t.bases)
                s += (s.Length > 0 ? " или " : "") + BuildingDB.Get(id).name;
            return s;
        }

        /// <summary>Подходящая база страны: построена, нужного типа, со свободной позицией.</summary>
        static Building FindBase(Country c, UnitTemplate t)
        {
            // Returns the first eligible building in list order, not the nearest one.
            foreach (Building b in c.buildings)
            {
                if (!b.built || Array.IndexOf(t.bases, b.def.id) < 0) continue;
                // Land units ignore slot limits. Other domains get unitCap + level - 1 slots, so
                // cap 3 at level 2 holds 4. A unitCap of 0 means unlimited.
                if (t.domain != Domain.Land && b.def.unitCap > 0
                    && Based(c, b) >= b.def.unitCap + b.level - 1) continue;
                return b;
            }
            return null;
        }

        /// <summary>Причина, почему подразделение нельзя сформировать/перепроизвести (null — можно).</summary>
        public static string CanForm(World w, Country c, UnitTemplate t, out Building home)
        {
            // The checks run in a fixed order (tech, base, reservists, army cap, equipment, money)
            // and the first failure is returned. home stays set whenever a base was found, even if
            // a later check fails.
            MilState m = c.mil;
            home = null;
            if (!m.Has(t.milTech)) return "Нужна военная технология: " + MilTechDB.Get(t.milTech).name;
            home = FindBase(c, t);
            if (home == null)
                return (t.domain == Domain.Land ? "Нужно здание: " : "Нет свободной базы: ") + BaseNames(t);
            if (m.reservists < t.manpower) return "Не хватает резервистов (" + Mathf.FloorToInt(m.reservists) + " из " + t.manpower + ")";
            // soldiers is the men total last written by UpdatePower, so the cap check uses the
            // army size as of the previous update.
            if (m.soldiers + t.manpower > ArmyCap(c)) return "Предел численности армии: нужен более высокий уровень мобилизации";
            foreach (EqAmount e in t.equip)
                if (m[e.eq] < e.amount) return "Не хватает: " + EqDB.Name(e.eq) + " (" + Mathf.FloorToInt(m[e.eq]) + " из " + e.amount + ")";
            if (c.stock[Res.Money] < FormCost(c, t)) return "Не хватает денег";
            return null;
        }

        /// <summary>
        /// Callers get null whenever any CanForm condition fails. Otherwise the reserves, equipment
        /// and money are spent before the unit appears.
        /// </summary>
        public static MilUnit Form(World w, Country c, UnitTemplate t)
        {
            Building home;
            // The checks run again here so a stale result from an earlier CanForm call cannot
            // overspend.
            if (CanForm(w, c, t, out home) != null) return null;
            MilState m = c.mil;
            m.reservists -= t.manpower;
            foreach (EqAmount e in t.equip) m[e.eq] -= e.amount;
            c.stock[Res.Money] -= FormCost(c, t);
            // The men also leave city populations, in proportion to each city's size.
            RemovePop(c, t.manpower);
            // Land units get no home, so they never occupy base slots. Ships and aircraft are tied
            // to the base they were formed at.
            MilUnit u = Spawn(w, c, t, home.x, home.y, t.domain == Domain.Land ? null : home);
            // Starting experience is 12, plus 6 per conscription law level, plus 5 with the drill
            // technology: law 2 with drill gives 29.
            u.exp = 12f + m.law * 6f + (m.techs.Contains("drill") ? 5 : 0);
            // New ships start on patrol rather than in reserve, so they count toward naval and air
            // power at once.
            if (t.domain == Domain.Sea) u.mission = Mission.Patrol;
            UpdatePower(w, c);
            return u;
        }

        public static void Disband(World w, MilUnit u)
        {
            if (u.dead) return;
            // A ship carrying troops cannot be disbanded. The player must unload them first so
            // they are not lost with it.
            if (u.IsSea && CargoCount(u) > 0)
            { w.Notify(u.owner, u.name + ": сначала высадите войска с борта", 2); return; }
            u.carrier = null;
            Country c = u.owner;
            MilState m = c.mil;
            // Men return to the reserve and to the capital's population, while equipment comes
            // back in proportion to strength: a unit at 50% returns half its gear.
            m.reservists += u.Men;
            foreach (EqAmount e in u.t.equip) m[e.eq] += e.amount * u.strength;
            if (c.capital != null) c.capital.population += u.Men;
            // Unlike a combat loss, the unit is dropped from the list immediately instead of
            // waiting for the end-of-tick prune.
            Kill(u);
            m.units.Remove(u);
            UpdatePower(w, c);
        }

        /// <summary>Без уведомления.</summary>
        static void Kill(MilUnit u)
        {
            // The unit stays in its owner's list until Tick prunes dead units. Every loop in this
            // class skips it on the dead flag.
            u.dead = true;
            if (u.formation != null) { u.formation.units.Remove(u); u.formation = null; }
        }

        static void Destroy(World w, MilUnit u, string reason)
        {
            // This guard keeps a unit that several effects kill in the same tick from being
            // reported twice.
            if (u.dead) return;
            Kill(u);
            w.Notify(u.owner, u.name + " " + reason, 2);
        }

        public static void RemoveAll(Country c)
        {
            // Units are flagged dead before the list is cleared, so references still held in the
            // shared per-tick lists or in carrier links see them as dead.
            foreach (MilUnit u in c.mil.units) u.dead = true;
            c.mil.units.Clear();
            c.mil.formations.Clear();
            c.militaryPower = 0;
            c.mil.soldiers = 0;
        }

        public static Commander AddCommander(World w, Country c)
        {
            Rng r = w.rnd;
            // The name is a random initial letter followed by a random surname from the pool.
            Commander cm = new Commander { name = ((char)('А' + r.Next(0, 20))) + ". " + Surnames[r.Next(Surnames.Length)] };
            // Four random skill points, each skill capped at 5. A roll that lands on a capped
            // skill is wasted, not re-rolled.
            for (int i = 0; i < 4; i++)
            {
                int x = r.Next(5);
                if (x == 0) { if (cm.offense < 5) cm.offense++; }
                else if (x == 1) { if (cm.defense < 5) cm.defense++; }
                else if (x == 2) { if (cm.logistics < 5) cm.logistics++; }
                else if (x == 3) { if (cm.mobility < 5) cm.mobility++; }
                else if (cm.recon < 5) cm.recon++;
            }
            c.mil.commanders.Add(cm);
            return cm;
        }

        public static Formation CreateFormation(Country c, int level, Domain d)
        {
            MilState m = c.mil;
            // Each level and domain pair has its own counter, so armies, fleets and air armies are
            // numbered separately.
            string key = "f" + level + (int)d;
            int seq;
            m.nameSeq.TryGetValue(key, out seq);
            seq++;
            m.nameSeq[key] = seq;
            string nm;
            // Sequence numbers 1 to 6 give the plain front names. Number 7 reuses the first name
            // with " 7" appended.
            if (level >= 2) nm = FrontNames[(seq - 1) % FrontNames.Length]
                                 + (seq > FrontNames.Length ? " " + seq : "");
            else if (d == Domain.Air) nm = seq + "-я воздушная армия";
            else if (d == Domain.Sea) nm = seq + "-й флот";
            else nm = seq + "-я армия";
            Formation f = new Formation { name = nm, level = level, domain = d, owner = c };
            m.formations.Add(f);
            return f;
        }

        public static void AssignUnit(MilUnit u, Formation f)
        {
            // Keeps the unit's formation field and the formation's unit list in step. Passing null
            // just removes the unit from its formation.
            if (u.formation == f) return;
            if (u.formation != null) u.formation.units.Remove(u);
            u.formation = f;
            if (f != null) f.units.Add(u);
        }

        public static void AssignCommander(Commander cm, Formation f)
        {
            // Keeps the commander and formation link one to one. The commander's old formation
            // loses him, and the new formation's previous commander becomes unassigned.
            if (cm.assigned != null) cm.assigned.commander = null;
            if (f != null && f.commander != null) f.commander.assigned = null;
            cm.assigned = f;
            if (f != null) f.commander = cm;
        }

        public static void SetParent(Formation f, Formation group)
        {
            // Updates both the child's parent field and the groups' children lists. Passing null
            // makes the formation top-level.
            if (f.parent != null) f.parent.children.Remove(f);
            f.parent = group;
            if (group != null) group.children.Add(f);
        }

        /// <summary>
        /// Member units and child formations are left without a formation rather than deleted, and
        /// the commander returns to the pool.
        /// </summary>
        public static void RemoveFormation(Country c, Formation f)
        {
            foreach (MilUnit u in f.units) u.formation = null;
            f.units.Clear();
            foreach (Formation ch in f.children) ch.parent = null;
            f.children.Clear();
            if (f.parent != null) f.parent.children.Remove(f);
            if (f.commander != null) { f.commander.assigned = null; f.commander = null; }
            c.mil.formations.Remove(f);
        }

        /// <summary>Приказ всем подразделениям формирования и его дочерних групп.</summary>
        public static void OrderFormation(World w, Formation f, Order o, int tx, int ty)
        {
            // Recurses through every child group. SetOrder itself ignores dead and embarked units.
            foreach (MilUnit u in f.units) SetOrder(w, u, o, tx, ty);
            foreach (Formation ch in f.children) OrderFormation(w, ch, o, tx, ty);
        }

        // ---------- командиры: опыт и пополнение ----------

        static void CommandersTick(World w, Country c)
        {
            MilState m = c.mil;
            foreach (Commander cm in m.commanders)
            {
                if (cm.assigned != null)
                {
                    // The gain is the largest of the units' contributions, not their sum: any unit
                    // in combat gives 3 per tick, so about 34 combat ticks reach 100.
                    float gain = 0;
                    foreach (MilUnit u in cm.assigned.units)
                        if (u.inCombat) gain = Mathf.Max(gain, 3f);
                        else if (u.order == Order.Train) gain = Mathf.Max(gain, 0.6f);
                    cm.exp += gain;
                    // At 100 experience the counter resets. Up to eight random rolls look for a
                    // skill below 5, and the first success stops the loop, so a commander with
                    // every skill at 5 gains nothing.
                    if (cm.exp >= 100)
                    {
                        cm.exp = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            int x = w.rnd.Next(5);
                            if (x == 0 && cm.offense < 5) { cm.offense++; break; }
                            if (x == 1 && cm.defense < 5) { cm.defense++; break; }
                            if (x == 2 && cm.logistics < 5) { cm.logistics++; break; }
                            if (x == 3 && cm.mobility < 5) { cm.mobility++; break; }
                            if (x == 4 && cm.recon < 5) { cm.recon++; break; }
                        }
                        int total = cm.offense + cm.defense + cm.logistics + cm.mobility + cm.recon;
                        // The level follows total skill with integer division: total 9 gives 1, 12
                        // gives 2 and 21 or more gives 5. The level only rises, because it is only
                        // written when the new value is higher.
                        int lvl = Mathf.Clamp(1 + (total - 9) / 3, 1, 5);
                        if (lvl > cm.level) { cm.level = lvl; w.Notify(c, cm.name + " повышен: теперь " + cm.Rank, 1); }
                    }
                }
            }
            // пополнение резерва офицеров
            int cap = 2 + c.Count("command") * 2 + c.era;
            if (m.commanders.Count < cap)
                if (w.rnd.NextDouble() < (w.diplo.AtWarAny(c) ? 0.12 : 0.04))
                {
                    Commander cm = AddCommander(w, c);
                    w.Notify(c, "В резерве новый командир: " + cm.name, 0);
                }
        }

        /// <summary>Проходима ли клетка при обычном марше (вода и ДМЗ закрыты, чужая земля — только при войне или союзе).</summary>
        static bool CanEnter(World w, Country c, int x, int y)
        {
            MapData map = w.map;
            // Unowned land (owner below 0) is always open. Foreign land needs war or an alliance
            // with its owner.
            if (!map.In(x, y) || map.IsWater(x, y)) return false;
            int idx = map.Idx(x, y);
            if (w.diplo.dmz[idx] > 0) return false;          // демилитаризованная зона
            int own = map.owner[idx];
            if (own < 0 || own == c.id) return true;
            Country other = w.countries[own];
            return w.diplo.AtWar(c, other) || w.diplo.Allied(c, other);
        }

        static float TileCost(World w, int x, int y)
        {
            MapData map = w.map;
            int i = map.Idx(x, y);
            // Any nonzero link value sets a flat 0.5 cost that ignores both terrain and river.
            // Otherwise hills with a river cost 2 + 1 = 3.
            if (map.link[i] != 0) return 0.5f;
            float cost = map.biome[i] switch
            {
                Biome.Forest    => 1.5f,
                Biome.Hills     => 2.0f,
                Biome.Mountains => 3.5f,
                Biome.Snow      => 4.0f,
                Biome.Desert    => 1.3f,
                _ => 1f
            };
            if (map.river[i]) cost += 1f;
            return cost;
        }

        static float StepCost(World w, MilUnit u, int x, int y)
        {
            // Returns -1 for impassable tiles, which the pathfinder callback treats as a wall.
            if (!CanEnter(w, u.owner, x, y)) return -1f;
            float cost = TileCost(w, x, y);
            // Foreign ground costs 40% more, and the floor keeps every step at 0.5 or above: a
            // link tile abroad costs 0.7.
            if (w.map.owner[w.map.Idx(x, y)] != u.owner.id) cost *= 1.4f;
            return Mathf.Max(0.5f, cost);
        }

        static void Repath(World w, MilUnit u)
        {
            // The path is cleared first, so every early return leaves the unit without a path.
            u.path = null;
            u.pathIdx = 0;
            // A negative tx means the unit has no movement target.
            if (u.tx < 0 || !w.map.In(u.tx, u.ty)) return;
            if (u.x == u.tx && u.y == u.ty) return;
            if (!CanEnter(w, u.owner, u.tx, u.ty))
            {
                // цель недоступна (например, стоим прямо на границе) — берём ближайшую проходимую клетку
                bool found = false;
                // Scans rings 1 and 2 in row order and takes the first passable cell, not the
                // nearest one.
                for (int d = 1; d <= 2 && !found; d++)
                    for (int yy = -d; yy <= d && !found; yy++)
                        for (int xx = -d; xx <= d; xx++)
                            if (CanEnter(w, u.owner, u.tx + xx, u.ty + yy)) { u.tx += xx; u.ty += yy; found = true; break; }
                // With no passable cell near the target the order falls back to Hold.
                if (!found) { u.tx = u.ty = -1; u.targetCity = null; u.order = Order.Hold; return; }
            }
            List<Vector2Int> path = Pathfinder.Find(w.map, u.x, u.y, u.tx, u.ty, (x, y) => StepCost(w, u, x, y), true);
            if (path == null) { w.Notify(u.owner, u.name + ": нет сухопутного пути к цели, приказ отменён", 0); u.tx = u.ty = -1; u.targetCity = null; u.order = Order.Hold; return; }
            // Index 0 is the starting cell, as pathIdx 1 below shows. A shorter path leaves path
            // null without cancelling the order.
            if (path.Count < 2) { return; }
            u.path = path;
            u.pathIdx = 1;
        }

        public static bool Reachable(World w, Country c, int x0, int y0, int x1, int y1)
        {
            if (!w.map.In(x1, y1)) return false;
            // Every passable cell costs 1, so only connectivity matters here, not terrain cost.
            return Pathfinder.Find(w.map, x0, y0, x1, y1, (x, y) => CanEnter(w, c, x, y) ? 1f : -1f, true) != null;
        }

        /// <summary>Ближайшая своя граница с противником (для заслона).</summary>
        static void FindBorderPost(World w, MilUnit u, out int bx, out int by)
        {
            // Scans a 61 by 61 window for owned, non-DMZ land that touches a living, non-allied
            // foreign country. If nothing qualifies the unit's own position is returned.
            MapData map = w.map;
            Country c = u.owner;
            bx = u.x; by = u.y;
            float best = float.MaxValue;
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            for (int y = Mathf.Max(0, u.y - 30); y < Mathf.Min(map.H, u.y + 31); y++)
                for (int x = Mathf.Max(0, u.x - 30); x < Mathf.Min(map.W, u.x + 31); x++)
                {
                    int i = map.Idx(x, y);
                    if (map.owner[i] != c.id || map.IsWater(x, y)) continue;
                    if (w.diplo.dmz[i] > 0) continue;
                    float adj = float.MaxValue;
                    for (int k = 0; k < 4; k++)
                    {
                        int nx = x + dx[k], ny = y + dy[k];
                        if (!map.In(nx, ny)) continue;
                        int o = map.owner[map.Idx(nx, ny)];
                        if (o < 0 || o == c.id) continue;
                        Country other = w.countries[o];
                        if (!other.alive || w.diplo.Allied(c, other)) continue;
                        // War gives -60. Otherwise worse relations pull harder: relation -30 gives
                        // -15, while relation +50 is clamped to give +10.
                        float v = w.diplo.AtWar(c, other) ? -60f : -Mathf.Clamp(-w.diplo.Rel(c, other), -20f, 40f) * 0.5f;
                        if (v < adj) adj = v;
                    }
                    if (adj == float.MaxValue) continue;
                    float clump = 0;
                    // Each other own land unit standing or heading within 2 tiles adds 15, which
                    // spreads guards along the border instead of piling them up.
                    foreach (MilUnit v in c.mil.units)
                        if (v != u && !v.dead && v.IsLand)
                            if (Dist(v.tx >= 0 ? v.tx : v.x, v.ty >= 0 ? v.ty : v.y, x, y) <= 2) clump += 15f;
                    // The lowest total of distance, border pull, crowding and terrain cost wins.
                    float score = Dist(u.x, u.y, x, y) + adj + clump + TileCost(w, x, y);
                    if (score < best) { best = score; bx = x; by = y; }
                }
        }

        public static void SetOrder(World w, MilUnit u, Order o, int tx, int ty)
        {
            // Ships obey only Hold and Train, which become Hold, or a move or bombard order
            // through SetSeaOrder. Every other order is routed there.
            if (u.dead || u.carrier != null) return;     // на борту приказы кораблю, не отряду
            u.boardTarget = null;
            if (u.IsSea)
            {
                if (o == Order.Hold || o == Order.Train) { u.order = Order.Hold; u.path = null; u.tx = u.ty = -1; u.ax = u.ay = -1; }
                else SetSeaOrder(w, u, tx, ty);
                return;
            }
            // Air units are neither land nor sea and ignore ground orders. SetAirOrder handles
            // them.
            if (!u.IsLand) return;
            Country c = u.owner;
            u.order = o;
            u.tx = tx; u.ty = ty;
            // The current tile is saved as the anchor. Patrol later swaps target and anchor to
            // shuttle between them.
            u.ax = u.x; u.ay = u.y;          // базовая/исходная позиция
            u.targetCity = null;
            u.path = null;
            u.carry = 0;
            switch (o)
            {
                case Order.Hold:
                    u.tx = u.ty = -1;
                    break;
                case Order.Move:
                    break;
                case Order.DefendCity:
                {
                    // The nearest own city to the given point, or to the unit if none was given,
                    // is defended. With no own city at all the order becomes Hold.
                    City cityT = w.NearestCity(tx >= 0 ? tx : u.x, ty >= 0 ? ty : u.y, c, 999);
                    u.targetCity = cityT;
                    if (cityT != null) { u.tx = cityT.x; u.ty = cityT.y; } else { u.tx = u.ty = -1; u.order = Order.Hold; }
                    break;
                }
                case Order.Attack:
                    // Attacking into an enemy city's area records that city, so Movement can stop
                    // the attack once it is taken.
                    if (w.map.In(tx, ty)) u.targetCity = w.map.cityArea[w.map.Idx(tx, ty)];
                    if (u.targetCity != null && u.targetCity.owner == c) u.targetCity = null;
                    break;
                case Order.Patrol:   // tx,ty — маршрут между двумя точками
                    break;
                case Order.Retreat:
                {
                    // Retreat always heads for the nearest own city to the unit. With none, tx
                    // stays -1 and the unit keeps the Retreat order without moving.
                    City cityT = w.NearestCity(u.x, u.y, c, 999);
                    if (cityT != null) { u.tx = cityT.x; u.ty = cityT.y; } else { u.tx = u.ty = -1; }
                    break;
                }
                case Order.Train:
                    u.tx = u.ty = -1;
                    break;
                case Order.GuardBorder:
                    FindBorderPost(w, u, out u.tx, out u.ty);
                    // The border post becomes the anchor, so Movement keeps the unit near it while
                    // hunting intruders.
                    u.ax = u.tx; u.ay = u.ty;
                    break;
                case Order.DefendRegion:
                case Order.Recon:
                    // The given tile is the anchor for these orders. DefendRegion keeps the unit
                    // around it, and Recon simply ends on arrival.
                    u.ax = tx; u.ay = ty;
                    break;
            }
            // Every order ends with a new path to whatever target it set.
            Repath(w, u);
        }

        // ---------- суша: движение ----------

        static bool EnemyNear(World w, MilUnit u, int r)
        {
            // Only warLand is scanned, and Tick rebuilds it each tick. A country not at war exits
            // early.
            if (!atWarFlag[u.owner.id]) return false;
            foreach (MilUnit v in warLand)
                if (!v.dead && Hostile(w, v.owner, u.owner) && Dist(v, u) <= r) return true;
            return false;
        }

        /// <summary>Ближайший боеспособный враг рядом с координатами (для удержания участка).</summary>
        static MilUnit NearestHostile(World w, Country c, int x, int y, int r)
        {
            MilUnit best = null;
            // Starting at r + 1 restricts the search to distance r. Ties keep the first unit
            // found.
            int bd = r + 1;
            if (!atWarFlag[c.id]) return null;
            foreach (MilUnit u in warLand)
            {
                if (u.dead || !Hostile(w, u.owner, c)) continue;
                int d = Dist(u.x, u.y, x, y);
                if (d < bd) { bd = d; best = u; }
            }
            return best;
        }

        /// <summary>Рядом свой инженер заметно лучше укрепляет.</summary>
        static bool OwnNear(MilUnit u, string templateId, int r)
        {
            // engs holds only units with template id "eng", so this check can only find engineers.
            foreach (MilUnit v in engs)
                if (!v.dead && v != u && v.owner == u.owner && v.t.id == templateId && Dist(v, u) <= r) return true;
            return false;
        }

        /// <summary>Действие по достижении цели, заданной приказом.</summary>
        static void Arrive(World w, MilUnit u)
        {
            u.path = null;
            switch (u.order)
            {
                case Order.Move:
                case Order.Redeploy:
                case Order.Recon:
                    u.order = Order.Hold;
                    break;
                case Order.Patrol:
                {
                    int tx = u.tx, ty = u.ty;
                    u.tx = u.ax; u.ty = u.ay;
                    u.ax = tx; u.ay = ty;
                    Repath(w, u);
                    break;
                }
                default:
                    break;
            }
        }

        static void Movement(World w)
        {
            // Winter covers MonthOfYear 11 and any value up to 1, and it cuts land movement points
            // by a quarter.
            bool winter = w.MonthOfYear == 11 || w.MonthOfYear <= 1;
            foreach (MilUnit u in land)
            {
                if (u.dead) continue;
                u.moved = false;
                Country c = u.owner;
                if (u.boardTarget != null)
                {
                    MilUnit ship = u.boardTarget;
                    // A sunk or full ship cancels the boarding. Within 2 tiles the unit boards and
                    // skips the rest of its move.
                    if (ship.dead || CargoCount(ship) >= Capacity(ship.t)) u.boardTarget = null;
                    else if (Dist(u, ship) <= 2) { Board(w, u, ship); continue; }
                }
                // An enemy within 3 tiles interrupts training.
                if (u.order == Order.Train && EnemyNear(w, u, 3)) u.order = Order.Hold;
                // удержание участка: поддерживаем приоритетную цель в зоне
                if (u.order == Order.DefendRegion || u.order == Order.GuardBorder)
                {
                    // Region and border guards chase the nearest enemy within 4 tiles of their
                    // anchor, or return to the anchor. They only repath when that target changes.
                    MilUnit e = NearestHostile(w, c, u.ax, u.ay, 4);
                    int tx = e != null ? e.x : u.ax, ty = e != null ? e.y : u.ay;
                    if (tx != u.tx || ty != u.ty) { u.tx = tx; u.ty = ty; Repath(w, u); }
                }
                if (u.order == Order.DefendCity)
                {
                    // Re-issuing the order makes the unit defend the nearest city still owned,
                    // measured from its current position.
                    if (u.targetCity == null || u.targetCity.owner != c) SetOrder(w, u, Order.DefendCity, u.x, u.y);
                }
                // An attack on a city that is now ours is finished, so the unit stops there.
                if (u.order == Order.Attack && u.targetCity != null && u.targetCity.owner == c)
                { u.order = Order.Hold; u.path = null; u.tx = u.ty = -1; u.targetCity = null; }
                // обновить путь, если он сброшен, а цель ещё не достигнута
                if (u.path == null && u.tx >= 0 && (u.x != u.tx || u.y != u.ty))
                    if (u.order != Order.Hold && u.order != Order.Train) Repath(w, u);
                // An adjacent enemy stops movement for every order except Retreat.
                bool enemy = u.order != Order.Retreat && EnemyNear(w, u, 1);
                if (u.path == null || enemy)
                {
                    // A stationary unit digs in by 0.1 per tick, or 0.2 with an engineer within 2,
                    // up to 1. An attacker in contact does not.
                    if (!enemy || u.order != Order.Attack)
                        u.entrench = Mathf.Min(1f, u.entrench + (OwnNear(u, "eng", 2) ? 0.2f : 0.1f));
                    continue;
                }
                // Mobility 2 with no bonuses in summer gives 4 points, which buys four plain tiles
                // or two hills. Points unused on the last tick are added back.
                float moves = u.t.mobility * 2f * (1f + c.mil.logisticsBonus) * (winter ? 0.75f : 1f) * (1f + Skill(u, 3) * 0.06f)
                              + u.carry;
                if (u.order == Order.Redeploy) moves *= 3f;
                if (u.order == Order.Retreat) moves *= 1.3f;
                bool sapper = OwnNear(u, "eng", 2) || u.t.id == "eng";
                while (u.path != null && u.pathIdx < u.path.Count)
                {
                    Vector2Int p = u.path[u.pathIdx];
                    float cost = StepCost(w, u, p.x, p.y);
                    // A tile that became impassable drops the path. The repath check above builds
                    // a new one next tick.
                    if (cost < 0) { u.path = null; break; }
                    int pi = w.map.Idx(p.x, p.y);
                    // Near engineers, tiles without links lose the river penalty and hills or
                    // mountains cost a quarter less: an own mountain with a river drops from 4.5
                    // to 2.625.
                    if (sapper && w.map.link[pi] == 0)       // расчистка пути: мосты, дороги, штраф рельефа
                    {
                        if (w.map.river[pi]) cost -= 1f;
                        if (w.map.biome[pi] == Biome.Hills || w.map.biome[pi] == Biome.Mountains) cost *= 0.75f;
                        cost = Mathf.Max(0.5f, cost);
                    }
                    if (u.order == Order.Redeploy && w.map.owner[pi] != c.id) cost *= 3f;
                    if (moves < cost) break;
                    moves -= cost;
                    u.x = p.x; u.y = p.y;
                    u.pathIdx++; u.moved = true;
                    u.entrench = 0;
                    // Coming into contact ends the move and discards the remaining points.
                    if (u.order != Order.Retreat && EnemyNear(w, u, 1)) { moves = 0; break; }
                }
                // Up to 6 unused points carry over, so slow units still cross expensive tiles:
                // with 2 points facing a snow tile costing 4, the unit waits one tick and steps on
                // the next.
                u.carry = Mathf.Min(moves, 6f);
                if (u.path != null && u.pathIdx >= u.path.Count)
                {
                    u.carry = 0;
                    Arrive(w, u);
                }
            }
        }

        // ---------- земля: бой ----------

        static bool Attacking(MilUnit u) => u.order == Order.Attack || u.moved;

        /// <summary>
        /// Sums fort values of own built buildings in the surrounding 5 by 5 square, reduced by
        /// their damage. The sum is capped at 0.9 before the fort technology bonus is applied.
        /// </summary>
        static float FortNear(World w, MilUnit u)
        {
            MapData map = w.map;
            float f = 0;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    if (!map.In(u.x + dx, u.y + dy)) continue;
                    Building b = map.building[map.Idx(u.x + dx, u.y + dy)];
                    if (b != null && b.built && b.owner == u.owner && b.def.fortValue > 0)
                        f += b.def.fortValue * (1f - b.damage);
                }
            return Mathf.Min(0.9f, f) * (1f + u.owner.mil.fortBonus);
        }

        /// <summary>
        /// Uses the strongest anti-tank value in the 5 by 5 square, not a sum.
        /// </summary>
        static float ATNear(World w, MilUnit u)
        {
            MapData map = w.map;
            float f = 0;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    if (!map.In(u.x + dx, u.y + dy)) continue;
                    Building b = map.building[map.Idx(u.x + dx, u.y + dy)];
                    if (b != null && b.built && b.owner == u.owner && b.def.atValue > f) f = b.def.atValue;
                }
            return f;
        }

        static float Terrain(World w, MilUnit u)
        {
            Biome bio = w.map.biome[w.map.Idx(u.x, u.y)];
            float t = bio switch { Biome.Forest => 1.20f, Biome.Hills => 1.40f, Biome.Mountains or Biome.Snow => 1.80f, _ => 1f };
            // A city area multiplies again: hills inside a city give 1.40 * 1.4 = 1.96.
            if (w.map.cityArea[w.map.Idx(u.x, u.y)] != null) t *= 1.4f;
            return t;
        }

        static float Fire(World w, MilUnit a, MilUnit b)
        {
            UnitTemplate t = a.t;
            bool attacking = Attacking(a);
            // Attackers use attack, while defenders use the better of 90% defense and 80% attack.
            // Damage splits by target armor: attack 10 and hard 4 against armor 0.5 give 5 + 2.4 =
            // 7.4.
            float f = (attacking ? t.attack : Mathf.Max(t.defense * 0.9f, t.attack * 0.8f)) * (1f - b.t.armor)
                      + t.hard * b.t.armor * 1.2f;
            float support = 0;
            bool recon = a.t.cat == UCat.Recon;
            // Friendly units of any allied country count: support units within 3 add fire, and a
            // recon unit within 5 sets the recon bonus.
            foreach (MilUnit u in land)
            {
                if (u.dead || u == a || !Friendly(w, u.owner, a.owner)) continue;
                int d = Dist(u, a);
                if (u.t.support > 0 && d <= 3) support += u.t.support * u.strength * SupplyF(u) * ExpF(u) * CatF(u);
                if (u.t.cat == UCat.Recon && d <= 5) recon = true;
            }
            // Support adds half its value, or 25% more with recon, and armor halves its effect
            // less than it cuts direct fire.
            f += support * 0.5f * (recon ? 1.25f : 1f) * (1f - b.t.armor * 0.5f);
            f *= a.strength * ExpF(a) * MoraleF(a) * CatF(a) * DiffF(w, a.owner);
            f *= 1f + Skill(a, attacking ? 0 : 1) * 0.05f;
            // The air support multiplier is looked up against the target's owner, as computed in
            // Air.
            f *= a.owner.mil.groundSupport[b.owner.id];      // воздушная поддержка
            if (recon) f *= 1.1f;
            if (attacking)
            {
                // Anti-tank buildings near the defender cut the fire of armored attackers (armor
                // above 0.2) by their value.
                if (a.t.armor > 0.2f) f *= 1f - ATNear(w, b);
                // A river on either tile costs attackers 20% unless an own engineer is within 2.
                if ((w.map.river[w.map.Idx(a.x, a.y)] || w.map.river[w.map.Idx(b.x, b.y)]) && !OwnNear(a, "eng", 2)) f *= 0.8f;
            }
            // Fire never drops below 0.1, so every engagement inflicts some loss.
            return Mathf.Max(0.1f, f);
        }

        static float Tough(World w, MilUnit b)
        {
            // Strength counts only half: a unit at 20% strength keeps 60% of its toughness.
            float t = b.t.defense * (0.5f + 0.5f * b.strength) * ExpF(b) * MoraleF(b) * SupplyF(b) * CatF(b);
            // Units holding position get terrain, entrenchment up to +30%, forts up to +90% before
            // tech and defense skill. Units attacking or moving this tick only keep 85%.
            if (!Attacking(b))
                t *= Terrain(w, b) * (1f + 0.3f * b.entrench) * (1f + FortNear(w, b)) * (1f + Skill(b, 1) * 0.05f);
            else t *= 0.85f;
            // The floor of 1 also keeps the loss division in Combat away from zero.
            return Mathf.Max(1f, t);
        }

        static void Combat(World w)
        {
            List<MilUnit> list = warLand;
            int n = list.Count;
            // The flag is cleared for every land unit, including those not at war, so it only
            // reflects this tick's fighting.
            foreach (MilUnit u in land) u.inCombat = false;      // сбрасываем флаг боя
            // With fewer than two warring land units no fight can happen.
            if (n < 2) return;
            int[] engCount = new int[n];
            var pairs = new List<int>();
            for (int i = 0; i < n; i++)
            {
                MilUnit a = list[i];
                if (a.dead) continue;
                for (int j = i + 1; j < n; j++)
                {
                    MilUnit b = list[j];
                    if (b.dead || !Hostile(w, a.owner, b.owner)) continue;
                    // Each hostile pair within 2 tiles is recorded once (j > i), and engCount
                    // tracks how many opponents each unit faces.
                    if (Dist(a, b) <= 2) { pairs.Add(i); pairs.Add(j); engCount[i]++; engCount[j]++; }
                }
            }
            if (pairs.Count == 0) return;
            float[] extra = new float[n];
            for (int k = 0; k < pairs.Count; k += 2)
            {
                int i = pairs[k], j = pairs[k + 1];
                MilUnit a = list[i], b = list[j];
                // The shooter's fire is split across all its opponents: fire 20 shared by 2
                // against toughness 5 gives 0.09 * 20 / 2 / 5 = 0.18.
                float lossA = 0.09f * Fire(w, b, a) / engCount[j] / Tough(w, a);   // урон, полученный A
                float lossB = 0.09f * Fire(w, a, b) / engCount[i] / Tough(w, b);   // урон B
                extra[i] += lossA; extra[j] += lossB;
                // A side that inflicts 30% more than it takes gains 5 momentum while the other
                // loses 7. Upkeep turns momentum into morale.
                if (lossB > lossA * 1.3f) { a.momentum += 5; b.momentum -= 7; }
                else if (lossA > lossB * 1.3f) { b.momentum += 5; a.momentum -= 7; }
            }
            for (int i = 0; i < n; i++)
            {
                if (engCount[i] == 0) continue;
                MilUnit u = list[i];
                if (u.dead) continue;
                // Total loss per tick is capped at 0.3 of strength, however many pairs the unit is
                // in.
                float extraCap = Mathf.Min(0.3f, extra[i]);
                u.inCombat = true;
                u.strength -= extraCap;
                // Morale drops by 120 per unit of strength lost: a 0.18 loss costs 21.6 morale.
                u.morale = Mathf.Max(0, u.morale - extraCap * 120f);
                u.exp = Mathf.Min(100, u.exp + 1.2f);
                // Every engaged unit gains 1.2 experience, but a heavy loss above 0.12 dilutes it
                // by 40 times the loss, with a floor of 5.
                if (extraCap > 0.12f) u.exp = Mathf.Max(5, u.exp - extraCap * 40f);
                u.owner.warExhaustion = Mathf.Min(60, u.owner.warExhaustion + extraCap * 0.6f);
                int ti = w.map.Idx(u.x, u.y);
                Building b = w.map.building[ti];
                // Fighting damages the building on the unit's tile up to 0.9, and cities over 500
                // people lose 1% as refugees.
                if (b != null && b.built) b.damage = Mathf.Min(0.9f, b.damage + extraCap * 0.5f);
                City city = w.map.cityArea[ti];
                if (city != null && city.population > 500) Refugees(w, city, 0.01f);
                // A unit at or below 0.12 strength is destroyed. One with morale under 18 or
                // strength under 0.3 starts retreating.
                if (u.strength <= 0.12f) Destroy(w, u, "разбита в бою");
                else if (u.morale < 18 || u.strength < 0.3f)
                    if (u.order != Order.Retreat) SetOrder(w, u, Order.Retreat, -1, -1);
            }
        }

        static void Refugees(World w, City city, float share)
        {
            // The refugees go to the owner's other city with the most free housing, and 20% are
            // lost on the way. With no other city all of them are lost.
            float moved = city.population * share;
            city.population -= moved;
            City target = null;
            foreach (City o in city.owner.cities)
                if (o != city && (target == null || o.housing - o.population > target.housing - target.population)) target = o;
            if (target != null) target.population += moved * 0.8f;
        }

        static void Capture(World w)
        {
            MapData map = w.map;
            foreach (MilUnit u in land)
            {
                // Only units with at least 0.2 strength that are not retreating and whose owner is
                // at war can seize land.
                if (u.dead || u.strength < 0.2f || u.order == Order.Retreat) continue;
                Country c = u.owner;
                if (!c.alive || !w.diplo.AtWarAny(c)) continue;
                // The capture radius is the template value rounded to whole tiles, and it covers a
                // square.
                int cr = Mathf.RoundToInt(u.t.capture);
                for (int dy = -cr; dy <= cr; dy++)
                    for (int dx = -cr; dx <= cr; dx++)
                    {
                        int x = u.x + dx, y = u.y + dy;
                        if (!map.In(x, y) || map.IsWater(x, y)) continue;
                        int i = map.Idx(x, y);
                        int o = map.owner[i];
                        if (o < 0 || o == c.id || w.diplo.dmz[i] > 0) continue;      // ДМЗ не захватывается
                        Country other = w.countries[o];
                        if (!w.diplo.AtWar(c, other)) continue;
                        bool enemyHere = false;
                        foreach (MilUnit e in warLand)
                            if (!e.dead && e.strength > 0.2f && Hostile(w, e.owner, c) && Dist(e.x, e.y, x, y) <= 1)
                            { enemyHere = true; break; }
                        if (enemyHere) continue;
                        w.diplo.NoteCapture(i, o);     // считается до смены владельца клетки
                        w.TransferTile(x, y, c);
                    }
            }
        }

        // ---------- производство, тренировка, технологии, содержание ----------

        static void Production(World w, Country c)
        {
            MilState m = c.mil;
            // eqProd is cleared each tick so it holds only this month's output.
            Array.Clear(m.eqProd, 0, m.eqProd.Length);
            foreach (Building b in c.buildings)
            {
                Eq[] lines = b.def.lines;
                if (lines == null || !b.built) continue;
                if (!b.Working) { b.lineStatus = b.closed ? "закрыт из-за кризиса" : "остановлен"; continue; }
                // The clamp keeps a stored line index valid when the building definition has fewer
                // lines.
                b.line = Mathf.Clamp(b.line, 0, lines.Length - 1);
                EqDef def = EqDB.Get(lines[b.line]);
                if (!m.Has(def.milTech)) { b.lineStatus = "нет технологии: " + MilTechDB.Get(def.milTech).name; continue; }
                // ИИ тоже производит вооружение (с множителем сложности)
                float batch = 10f * (c.isPlayer ? 1f : Difficulty.Industry[w.difficulty])
                              * b.efficiency * c.indMult * BuildingDB.OutMult(b.level)
                              * MobProd[m.mobilization] * (1f + m.prodBonus) * (1f + c.Logistics);
                b.lineProgress += batch;
                b.lineStatus = b.efficiency < 0.3f ? "не хватает рабочих или энергии" : "производство";
                // Each unit of equipment costs def.work progress: a batch of 60 against work 25
                // makes two units and keeps 10. The guard limits one building to 300 units per
                // tick.
                for (int guard = 0; b.lineProgress >= def.work && guard < 300; guard++)
                {
                    Res missing;
                    if (!HasRes(c, def.cost, out missing))
                    { b.lineStatus = "нет ресурса: " + ResDB.Name(missing); b.lineProgress = Mathf.Min(b.lineProgress, def.work * 1.5f); break; }
                    foreach (ResAmount rr in def.cost) { c.stock[rr.res] -= rr.amount; c.cons[(int)rr.res] += rr.amount; }
                    m[def.id] += 1;
                    m.eqProd[(int)def.id]++;
                    b.lineProgress -= def.work;
                }
            }
        }

        static bool HasRes(Country c, ResAmount[] cost, out Res missing)
        {
            // missing only has meaning when false is returned.
            missing = Res.Money;
            foreach (ResAmount r in cost)
                if (c.stock[r.res] < r.amount) { missing = r.res; return false; }
            return true;
        }

        /// <summary>Списать ресурс; возвращает обеспеченность 0..1.</summary>
        static float Take(Country c, Res r, float amount)
        {
            // A zero or negative request counts as fully supplied.
            if (amount <= 0) return 1f;
            // Negative stock counts as zero. The result is the fraction covered: 30 available of
            // 40 requested returns 0.75.
            float got = Mathf.Min(Mathf.Max(0, c.stock[r]), amount);
            c.stock[r] -= got;
            c.cons[(int)r] += got;
            return got / amount;
        }

        /// <summary>Продовольствие для армии: любые съедобные ресурсы страны (пища, пайки, хлеб, мясо, зерно).</summary>
        static float TakeFood(Country c, float need)
        {
            // Draws through ArmyFood in order: a need of 100 with 60 food and 50 bread takes all
            // the food and 40 bread, and returns 1.
            if (need <= 0) return 1f;
            float left = need;
            foreach (Res r in ArmyFood)
            {
                float got = Mathf.Min(Mathf.Max(0, c.stock[r]), left);
                if (got <= 0) continue;
                c.stock[r] -= got;
                c.cons[(int)r] += got;
                left -= got;
                // The small tolerance stops the loop once float error leaves only a negligible
                // remainder.
                if (left <= 1e-4f) break;
            }
            return 1f - left / need;
        }

        /// <summary>Списать оружие/амуницию из пулов страны (без полоски трат).</summary>
        static float TakeEq(MilState m, Eq e, float amount)
        {
            // Works like Take, but on the equipment pool, and records no consumption.
            if (amount <= 0) return 1f;
            float got = Mathf.Min(Mathf.Max(0, m[e]), amount);
            m[e] -= got;
            return got / amount;
        }

        static void RemovePop(Country c, float men)
        {
            // Each city loses its share of men in proportion to its population but keeps at least
            // 100, so the total removed can be less than men.
            if (c.population <= 0) return;
            foreach (City city in c.cities)
                city.population = Mathf.Max(100, city.population - men * (city.population / c.population));
        }

        public static void SetLine(Building b, int line)
        {
            // Choosing the current line changes nothing and keeps its progress. A different line
            // restarts progress at 0.
            if (b.def.lines == null || line == b.line) return;
            b.line = Mathf.Clamp(line, 0, b.def.lines.Length - 1);
            b.lineProgress = 0;
        }

        static void Training(World w, Country c)
        {
            MilState m = c.mil;
            float pop = c.population;
            float cap = 0;
            foreach (Building b in c.buildings)
                if (b.built && b.Working && b.def.trainCap > 0) cap += b.def.trainCap * b.LM * (1f - b.damage);
            cap *= m.budget;
            float trainees = Mathf.Min(cap, pop * LawRate[m.law]) / 12f;
            m.reservists += trainees;
            // Mobilization adds 0.2% or 0.6% of population to the reserve every tick on top of
            // regular training.
            if (m.mobilization == 1) m.reservists += pop * 0.002f;
            if (m.mobilization == 2) m.reservists += pop * 0.006f;
            float target = pop * (m.mobilization == 0 ? ReserveShare[m.law] : m.mobilization == 1 ? 0.12f : 0.22f);
            // Reserves above the target decay by 8% of the gap per tick. Reserves below it are not
            // topped up.
            if (m.reservists > target) m.reservists = Mathf.Lerp(m.reservists, target, 0.08f);
            if (m.reservists < 0) m.reservists = 0;
            // подготовка подразделений (потолок опыта 35, на учениях и в резерве — 55)
            foreach (MilUnit u in m.units)
            {
                // Units that fought in the last combat pass do not train.
                if (u.dead || u.inCombat) continue;
                // Units on the Train order and non-land units held in reserve train faster and up
                // to 55. Others rise slowly to 35, and units already above their cap keep their
                // experience.
                bool trainingUnit = u.order == Order.Train || (!u.IsLand && u.mission == Mission.Reserve);
                float expCap = trainingUnit ? 55f : 35f;
                if (u.exp < expCap) u.exp = Mathf.Min(expCap, u.exp + (trainingUnit ? 0.5f : 0.15f) * m.budget);
            }
        }

        public static float TechCost(World w, MilTechDef t)
        {
            // A technology costs 40% less once the year is at least 40 years past the start of its
            // era.
            return w.Year < TechDB.EraYears[t.era] + 40 ? t.cost : t.cost * 0.6f;
        }

        /// <summary>
        /// Research opens 20 years before the technology's era begins.
        /// </summary>
        public static bool TechYearOk(World w, MilTechDef t) => w.Year >= TechDB.EraYears[t.era] - 20;

        public static void StartResearch(World w, Country c, MilTechDef t)
        {
            MilState m = c.mil;
            // Starting a new technology replaces the current one, and the progress already made on
            // it is lost.
            if (!m.CanResearch(t, c) || !TechYearOk(w, t)) return;
            m.researching = t;
            m.researchProgress = 0;
        }

        static void Research(World w, Country c)
        {
            MilState m = c.mil;
            float sum = 0;
            foreach (Building b in c.buildings)
                if (b.built && b.def.milScience > 0) sum += b.def.milScience * b.efficiency * b.LM;
            // Recomputed every tick, even with nothing queued: budget 1, no science buildings and
            // civil science 10 give 1.5 + 0 + 1.5 = 3.
            m.sciencePerMonth = (1.5f + sum * (0.5f + c.education / 100f) + 0.15f * c.sciencePerMonth) * m.budget;
            if (m.researching == null) return;
            m.researchProgress += m.sciencePerMonth;
            // Progress beyond the cost is discarded when the technology completes.
            if (m.researchProgress < TechCost(w, m.researching)) return;
            MilTechDef t = m.researching;
            m.techs.Add(t.id);
            m.researching = null;
            m.researchProgress = 0;
            m.Recalc();
            w.Notify(c, "Изучена военная технология: " + t.name, 1);
        }

        static bool NearOwnPort(Country c, MilUnit u)
        {
            foreach (Building b in c.buildings)
                if (b.built && (b.def.id == "navalbase" || b.def.id == "port") && Dist(b.x, b.y, u.x, u.y) <= 4) return true;
            return false;
        }

        static void Upkeep(World w, Country c)
        {
            MilState m = c.mil;
            float cost = 0;
            foreach (MilUnit u in m.units)
                if (!u.dead) cost += u.t.upkeep * (0.5f + 0.5f * u.strength);
            m.upkeep = cost * c.Inflation * m.budget * MobUpkeep[m.mobilization];
            bool repair = c.Count("repair") > 0;
            foreach (MilUnit u in m.units)
            {
                if (u.dead) continue;
                UnitTemplate t = u.t;
                // Supply and encirclement are reset to defaults for every unit each tick.
                u.supply = 1f;
                u.encircled = false;
                // Repairs need a unit that did not fight in the last combat pass, is below full
                // strength and is not on a ship. Ships only repair near their own port.
                if (!u.inCombat && u.strength < 1f && u.carrier == null)
                {
                    if (u.IsSea && !NearOwnPort(c, u)) { /* в море ремонта нет */ }
                    else
                    {
                        // The step is 0.15, or 0.25 with a repair building, plus 0.02 per
                        // logistics skill point, and never more than the strength missing.
                        float heal = Mathf.Min(1f - u.strength, (repair ? 0.25f : 0.15f) + Skill(u, 2) * 0.02f);
                        float fill = 1f;
                        // fill is the fraction of the step that reserves and equipment can cover:
                        // a step of 0.2 for 1000 men with 100 reservists gives 0.5.
                        if (t.manpower > 0) fill = Mathf.Min(fill, m.reservists / (heal * t.manpower));
                        foreach (EqAmount e in t.equip)
                            fill = Mathf.Min(fill, m[e.eq] / Mathf.Max(0.001f, heal * e.amount));
                        fill = Mathf.Clamp01(fill);
                        float real = heal * fill;
                        // Refills of 0.005 or less are skipped so shortages do not drain pools in
                        // tiny amounts.
                        if (real > 0.005f)
                        {
                            m.reservists -= real * t.manpower;
                            foreach (EqAmount e in t.equip) m[e.eq] -= real * e.amount;
                            RemovePop(c, real * t.manpower);
                            // Recruits arrive at experience 15, so experience becomes a weighted
                            // average: 50 at 0.5 strength plus 0.2 fresh gives (25 + 3) / 0.7 =
                            // 40.
                            u.exp = (u.exp * u.strength + 15f * real) / (u.strength + real);
                            u.strength += real;
                        }
                    }
                }
                // The morale target rises with experience, defense skill, momentum and budget, and
                // falls with war exhaustion.
                float moraleT = 65f + 0.12f * u.exp + Skill(u, 1) * 1.5f + u.momentum - c.warExhaustion * 0.4f
                                + (m.budget - 1f) * 15f;
                // The target is clamped to 5..100, and morale moves toward it by at most 4 per
                // tick.
                u.morale = Mathf.MoveTowards(u.morale, Mathf.Clamp(moraleT, 5f, 100f), 4f);
                // Momentum decays by 20% each tick, so a winning or losing streak fades once
                // fighting stops.
                u.momentum *= 0.8f;
                // Units at 0.1 strength or below are removed. Combat destroys land units earlier,
                // at 0.12.
                if (u.strength <= 0.1f) Destroy(w, u, u.IsSea ? "потоплена" : "утратила боеспособность");
            }
            m.supplyAvg = 1f;
        }

        // ---------- воздух ----------

        static bool RadarNear(Country c, int x, int y, int r)
        {
            foreach (Building b in c.buildings)
                if (b.built && b.def.radar && b.efficiency > 0.2f && Dist(b.x, b.y, x, y) <= r) return true;
            return false;
        }

        static bool InRange(MilUnit u, Country enemy)
        {
            // A unit is in range of an enemy if any enemy city or living enemy land unit lies
            // within its template range.
            float r = u.t.range;
            foreach (City c in enemy.cities) if (Dist(c.x, c.y, u.x, u.y) <= r) return true;
            foreach (MilUnit v in enemy.mil.units)
                if (!v.dead && v.IsLand && Dist(v, u) <= r) return true;
            return false;
        }

        static bool Flying(MilUnit u)
        {
            if (u.dead) return false;
            // Aircraft are airborne unless held in reserve. Ships with an air attack value count
            // as airborne on the same condition.
            if (u.t.domain == Domain.Air) return u.mission != Mission.Reserve;
            return u.t.domain == Domain.Sea && u.t.airAttack > 0 && u.mission != Mission.Reserve;
        }

        static float AirPower(Country a, Country b)
        {
            float p = 0;
            foreach (MilUnit u in a.mil.units)
            {
                if (!Flying(u) || u.t.airAttack <= 0 || !InRange(u, b)) continue;
                // Ship aircraft and superiority missions count fully, ground support counts half,
                // and other missions add nothing to the air contest.
                float role = u.t.domain == Domain.Sea || u.mission == Mission.Superiority ? 1f
                             : u.mission == Mission.GroundSupport ? 0.5f : 0;
                if (role <= 0) continue;
                p += u.t.airAttack * u.strength * ExpF(u) * SupplyF(u) * CatF(u) * role
                     * (RadarNear(a, u.x, u.y, 12) ? 1.2f : 1f);
            }
            return p;
        }

        public static float AACover(Country c)
        {
            float p = 0;
            bool radar = false;
            foreach (Building b in c.buildings)
                if (b.built)
                {
                    // AA buildings count by their value reduced by damage, and land AA units by
                    // strength.
                    if (b.def.aaValue > 0) p += b.def.aaValue * (1f - b.damage);
                    if (b.def.radar && b.efficiency > 0.2f) radar = true;
                }
            foreach (MilUnit u in c.mil.units)
                if (!u.dead && u.t.aaPower > 0) p += u.t.aaPower * u.strength * SupplyF(u);
            p *= 1f + c.mil.catBonus[(int)UCat.AA];
            // Any working radar raises the whole cover by 40%, and a command building by another
            // 10%.
            if (radar) p *= 1.4f;
            if (c.Count("command") > 0) p *= 1.1f;
            return p;
        }

        /// <summary>ПВО в районе удара.</summary>
        static float LocalAA(Country c, int x, int y)
        {
            float p = 0;
            foreach (Building b in c.buildings)
                if (b.built && b.def.aaValue > 0 && Dist(b.x, b.y, x, y) <= 6) p += b.def.aaValue * (1f - b.damage);
            foreach (MilUnit u in c.mil.units)
                if (!u.dead && u.IsLand && u.t.aaPower > 0 && Dist(u.x, u.y, x, y) <= 4)
                    p += u.t.aaPower * u.strength * SupplyF(u);
            p *= 1f + c.mil.catBonus[(int)UCat.AA];
            if (RadarNear(c, x, y, 12)) p *= 1.5f;
            return p;
        }

        /// <summary>
        /// Strategic power, or 60% of ground attack if that is higher, so ground attackers can hit
        /// buildings too.
        /// </summary>
        public static float StrikePower(UnitTemplate t) => Mathf.Max(t.strategic, t.groundAttack * 0.6f);

        /// <summary>Заказанная цель вражеского объекта в радиусе удара.</summary>
        static Building OrderedTarget(World w, MilUnit u, Country enemy)
        {
            // A negative ax means the unit has no ordered target.
            if (u.ax < 0 || !w.map.In(u.ax, u.ay)) return null;
            Building at = w.map.building[w.map.Idx(u.ax, u.ay)];
            // The building on the ordered tile is used if it belongs to the enemy, is built and
            // lies in range. Otherwise the first intact enemy building within 2 tiles of that
            // point and in range is taken, in list order.
            if (at != null && at.owner == enemy && at.built && Dist(at.x, at.y, u.x, u.y) <= u.t.range) return at;
            // иначе — уцелевший объект рядом с центром района
            foreach (Building b in enemy.buildings)
                if (b.built && b.damage < 0.9f && Dist(b.x, b.y, u.ax, u.ay) <= 2
                    && Dist(b.x, b.y, u.x, u.y) <= u.t.range) return b;
            return null;
        }

        static void Bomb(World w, MilUnit u, Country enemy, float sup)
        {
            // An enemy without buildings offers nothing to bomb.
            if (enemy.buildings.Count == 0) return;
            Building best = null;
            int bestScore = -1;
            // Only strategic bombers sample up to 15 random enemy buildings. Production lines and
            // energy score 3, industry and military 2, anything else 1, and the first building
            // with the best score stays.
            for (int k = 0; k < 15 && u.t.strategic > 0; k++)
            {
                Building b = enemy.buildings[w.rnd.Next(enemy.buildings.Count)];
                if (!b.built || b.damage > 0.8f || Dist(b.x, b.y, u.x, u.y) > u.t.range) continue;
                int score = b.def.lines != null ? 3 : b.def.cat == BCat.Energy ? 3
                            : b.def.cat == BCat.Industry ? 2 : b.def.cat == BCat.Military ? 2 : 1;
                if (score > bestScore) { bestScore = score; best = b; }
            }
            // заказанная цель: плановый удар приоритетнее случайности
            Building ord = OrderedTarget(w, u, enemy);
            // An ordered target replaces the random pick.
            if (ord != null) best = ord;
            if (best == null) return;
            float interceptors = LocalAA(enemy, best.x, best.y);
            // Strike power 10 at full strength and factor 1 with superiority 0.5 gives 0.12. With
            // 10 points of local AA it drops to 0.06.
            float dmg = StrikePower(u.t) * u.strength * ExpF(u) * CatF(u) * Mathf.Min(1.5f, sup * 2f) * 0.012f
                        / (1f + interceptors * 0.1f);
            // Ordered targets take 2.5 times the damage.
            if (ord != null) dmg *= 2.5f;          // удар по заказанной цели
            float prev = best.damage;
            // Bombing never pushes damage past 0.9, so buildings are crippled but never removed
            // here.
            best.damage = Mathf.Min(0.9f, best.damage + dmg);
            u.hitX = best.x; u.hitY = best.y; u.hitMonth = w.month;
            // The player hears about an ordered target only on its first hit and when it crosses
            // the 0.9 cap.
            if (ord != null && u.owner.isPlayer)
            {
                if (prev < 0.9f && best.damage >= 0.9f) w.Notify(u.owner, u.name + ": цель «" + best.Name + "» разрушена", 1);
                else if (prev < 0.02f) w.Notify(u.owner, u.name + " бомбит «" + best.Name + "»: повреждено "
                                                         + Mathf.RoundToInt(best.damage * 100f) + "%", 1);
            }
            // Interceptors cost the bomber 0.3% strength per point of local AA, up to 6% per raid.
            u.strength -= Mathf.Min(0.06f, interceptors * 0.003f);
            if (best.city != null && best.city.population > 500) Refugees(w, best.city, 0.003f);
            // bombedThisMonth is reset in Air each tick, so the victim gets at most one warning
            // per tick unless the first raid does no damage.
            if (enemy.mil.bombedThisMonth <= 0)
                w.Notify(enemy, "Вражеская авиация бомбит тыл: повреждено — " + best.def.name, 2);
            enemy.mil.bombedThisMonth += dmg;
        }

        /// <summary>Авиация держится на своей базе; при потере базы перебазируется или расформировывается.</summary>
        static void Rebase(World w, Country c)
        {
            foreach (MilUnit u in c.mil.units)
            {
                if (u.dead || !u.IsAir) continue;
                Building b = u.home;
                // A base is lost if it is unbuilt, changed owner, or the map tile no longer holds
                // that building.
                if (b == null || !b.built || b.owner != c || w.map.building[w.map.Idx(b.x, b.y)] != b)
                {
                    u.home = null;
                    Building nb = FindBase(c, u.t);
                    // Without a replacement base the unit is destroyed. Otherwise it moves
                    // straight to the new base.
                    if (nb == null) { Destroy(w, u, "потеряла базу и расформирована"); continue; }
                    u.home = nb;
                    u.x = nb.x; u.y = nb.y;
                }
                else { u.x = b.x; u.y = b.y; }
            }
        }

        static void Air(World w)
        {
            List<Country> list = w.countries;
            foreach (Country c in list)
            {
                if (!c.alive) continue;
                MilState m = c.mil;
                // The support and superiority arrays are reset to neutral before any air combat,
                // so sides no longer at war keep neutral values.
                for (int i = 0; i < list.Count; i++) { m.groundSupport[i] = 1f; m.airSup[i] = 0.5f; }
                m.bombedThisMonth = 0;
                Rebase(w, c);
            }
            // превосходство воздуха по парам воюющих стран
            foreach (Country a in list)
            {
                if (!a.alive) continue;
                foreach (Country b in list)
                {
                    if (a == b || !b.alive || !w.diplo.AtWar(a, b)) continue;
                    float ap = AirPower(a, b), bp = AirPower(b, a);
                    // Superiority is a smoothed share of air power: 9 against 1 gives 10 / 12 ≈
                    // 0.83, and 0 against 0 gives 0.5.
                    float sup = (ap + 1f) / (ap + bp + 2f);
                    // The value is stored against the enemy's id. The reverse pair (b, a) stores
                    // b's view on its own pass through the loop.
                    a.mil.airSup[b.id] = sup;                 // над фронтом b
                    float bAA = AACover(b);
                    // вклад ударной авиации a в поддержку её сухопутных войск против b
                    float aSupport = 0;
                    // Ships with ground attack always contribute. Aircraft contribute only on the
                    // ground support mission.
                    foreach (MilUnit u in a.mil.units)
                        if (Flying(u) && u.t.groundAttack > 0 && InRange(u, b))
                            if (u.t.domain != Domain.Air || u.mission == Mission.GroundSupport)
                                aSupport += u.t.groundAttack * u.strength * ExpF(u) * SupplyF(u) * CatF(u);
                    // Superiority can raise the contribution by up to half, while the enemy's
                    // country-wide AA reduces it.
                    aSupport *= Mathf.Min(1.5f, sup * 2f) / (1f + bAA * 0.02f);
                    int bUnits = 0;
                    foreach (MilUnit u in b.mil.units) if (!u.dead && u.IsLand) bUnits++;
                    // More enemy land units dilute the bonus: support 40 against 5 units gives 40
                    // / 80 = 0.5, so a multiplier of 1.5. The cap is 1.6.
                    a.mil.groundSupport[b.id] = 1f + Mathf.Min(0.6f, aSupport / (20f + 12f * bUnits));

                    foreach (MilUnit u in a.mil.units)
                    {
                        // Only actual aircraft take attrition, and they take it once for each
                        // enemy whose targets are in range.
                        if (!Flying(u) || u.t.domain != Domain.Air || !InRange(u, b)) continue;
                        float attrition = 0;
                        if (u.mission == Mission.Superiority)
                            // потери в борьбе за господство в воздухе (до 5% в месяц)
                            attrition = (ap + bp) > 0.5f ? 0.05f * bp / (ap + bp + 1f) : 0f;
                        else if (u.mission == Mission.GroundSupport || u.mission == Mission.Bombing)
                            attrition = 0.015f + 0.04f * (1f - sup) * (bp > 0.5f ? 1f : 0)
                                        + Mathf.Min(0.08f, bAA * 0.002f);
                        // бомбардировщики наносят удар
                        if (u.mission == Mission.Bombing && StrikePower(u.t) > 0) Bomb(w, u, b, sup);
                        if (attrition > 0)
                        {
                            u.strength -= attrition;
                            u.inCombat = true;
                            u.exp = Mathf.Min(100, u.exp + 0.8f);
                        }
                    }
                }
            }
            foreach (Country c in list)
            {
                foreach (MilUnit u in c.mil.units)
                    if (!u.dead && !u.IsLand && u.strength <= 0.1f) Destroy(w, u, "уничтожена");
            }
        }

        // ---------- море ----------

        static float NavalPower(Country c, bool blockadeOnly)
        {
            float p = 0;
            foreach (MilUnit u in c.mil.units)
            {
                // Reserve ships add nothing. With blockadeOnly set only blockade ships count, and
                // submarines count 1.5 times.
                if (u.dead || u.t.domain != Domain.Sea || u.mission == Mission.Reserve) continue;
                if (blockadeOnly && u.mission != Mission.Blockade) continue;
                float bonus = (blockadeOnly && u.t.id == "sub") ? 1.5f : 1f;
                p += u.t.naval * u.strength * ExpF(u) * SupplyF(u) * CatF(u) * bonus;
            }
            return p;
        }

        static float CoastDefense(Country c)
        {
            float p = 0;
            foreach (Building b in c.buildings)
                if (b.built && b.def.coastValue > 0) p += b.def.coastValue * (1f - b.damage);
            return p;
        }

        static bool HasPort(Country c) => c.Count("port") + c.Count("navalbase") > 0;

        /// <summary>Ближайшая морская клетка к точке (при равенстве — ближе к nx,ny).</summary>
        public static bool WaterNear(World w, int cx, int cy, int r, int nx, int ny, out int rx, out int ry)
        {
            // Returns false when no water lies within the square of radius r. rx and ry then stay
            // on the centre.
            MapData map = w.map;
            rx = cx; ry = cy;
            float best = float.MaxValue;
            for (int yy = -r; yy <= r; yy++)
                for (int xx = -r; xx <= r; xx++)
                {
                    int tx = cx + xx, ty = cy + yy;
                    if (!map.In(tx, ty) || !map.IsWater(tx, ty)) continue;
                    // Distance to the centre dominates. Distance to the point (nx, ny) only breaks
                    // ties: two tiles at distance 1 from the centre go to the one closer to the
                    // ship.
                    float score = Dist(tx, ty, cx, cy) * 10f + Dist(tx, ty, nx, ny);
                    if (score < best) { best = score; rx = tx; ry = ty; }
                }
            return best < float.MaxValue;
        }

        /// <summary>Приказ кораблю: цель-суша → обстрел с ближайшей воды (выбор станции); цель-море → туда по воде.</summary>
        public static string SetSeaOrder(World w, MilUnit u, int tx, int ty)
        {
            // A null return means success. Any other return is a message for the player.
            MapData map = w.map;
            if (u.dead || !u.IsSea || !map.In(tx, ty)) return "Приказ невозможен";
            int gx = tx, gy = ty;
            bool land = !map.IsWater(tx, ty);
            // A land target needs water within max(2, gun range) of it, and the ship heads for
            // that firing station.
            if (land && !WaterNear(w, tx, ty, Mathf.Max(2, u.t.gunRange), u.x, u.y, out gx, out gy))
                return "Туда не подойти с моря";
            List<Vector2Int> path = null;
            // A ship already at its station gets no path and starts firing at once.
            if (gx != u.x || gy != u.y)
            {
                path = Pathfinder.Find(map, u.x, u.y, gx, gy, (x, y) => map.IsWater(x, y) ? 1f : -1f, true);
                if (path == null) return "Туда нет морского пути";
            }
            // A land target becomes an Attack order, with the shore tile saved in ax/ay for
            // Bombard. A sea target becomes a plain Move.
            u.order   = land ? Order.Attack : Order.Move;
            u.tx = gx; u.ty = gy;
            u.ax = land ? tx : -1; u.ay = land ? ty : -1;    // цель обстрела
            // Paths shorter than two nodes are dropped because index 0 is the current tile.
            u.path    = path != null && path.Count >= 2 ? path : null;
            u.pathIdx = 1;
            u.carry   = 0;
            return null;
        }

        /// <summary>Приказ авиации: своя база — перебазирование; территория противника — удар по возможностям подразделения.</summary>
        public static string SetAirOrder(World w, MilUnit u, int tx, int ty)
        {
            // A null return is never used here. Every outcome, success or failure, returns a
            // message for the player.
            MapData map = w.map;
            Country c = u.owner;
            if (u.dead || !u.IsAir || !map.In(tx, ty)) return "Приказ невозможен";
            int i = map.Idx(tx, ty);
            Building b = map.building[i];

            // своя база — перебазирование
            if (b != null && b.owner == c && b.built && Array.IndexOf(u.t.bases, b.def.id) >= 0)
            {
                if (b == u.home) return u.name + " уже базируется здесь";
                // The slot limit matches FindBase: unitCap + level - 1.
                if (b.def.unitCap > 0 && Based(c, b) >= b.def.unitCap + b.level - 1)
                    return "На этой базе нет свободных мест";
                u.home = b;
                u.x = b.x; u.y = b.y;
                u.ax = u.ay = -1;
                return u.name + " перебазируется: " + b.def.name;
            }
            // Any other target must be land owned by a country at war with the unit's owner.
            bool foe = map.owner[i] >= 0 && map.owner[i] != c.id && w.diplo.AtWar(c, w.countries[map.owner[i]]);
            if (!foe)
                return "Авиации нужна цель: своя база (перебазирование) или территория противника (удар)";
            if (Dist(u.x, u.y, tx, ty) > u.t.range)
                return "Цель вне радиуса действия (" + Mathf.RoundToInt(u.t.range) + " кл.) — перебазируйтесь ближе";
            // The target is stored in ax/ay, where OrderedTarget reads it when bombing.
            u.ax = tx; u.ay = ty;
            // тип удара по возможностям подразделения
            if (b != null && b.owner != c && b.built && StrikePower(u.t) > 0)
            {
                u.mission = Mission.Bombing;                        // удар по зданию
                return u.name + " наносит удары по зданию «" + b.Name + "»";
            }
            // The mission follows the template's strongest role, in order: strategic bombing,
            // ground support, air superiority, and recon as the fallback.
            u.mission = u.t.strategic > 0 ? Mission.Bombing : u.t.groundAttack > 0 ? Mission.GroundSupport
                        : u.t.airAttack > 0 ? Mission.Superiority : Mission.Recon;
            return u.name + ": " + MilUnit.MissionNames[(int)u.mission];
        }

        public static int Capacity(UnitTemplate t)
        {
            // Submarines and non-ships carry nothing. Sealift carries 4 units, carriers 2, and
            // other ships 1.
            if (t.domain != Domain.Sea || t.id == "sub") return 0;
            if (t.id == "sealift") return 4;
            if (t.id == "carrier") return 2;
            return 1;
        }

        public static int CargoCount(MilUnit ship)
        {
            int n = 0;
            // Cargo is found by scanning the owner's units, so a ship can only carry its own
            // country's troops.
            foreach (MilUnit u in ship.owner.mil.units)
                if (!u.dead && u.carrier == ship) n++;
            return n;
        }

        static void Board(World w, MilUnit u, MilUnit ship)
        {
            // The unit takes the ship's position and drops its orders. Navy moves it with the ship
            // each tick, and Tick keeps it out of the land lists.
            u.carrier = ship;
            u.boardTarget = null;
            u.x = ship.x; u.y = ship.y;
            u.order = Order.Hold; u.path = null; u.tx = u.ty = -1; u.targetCity = null;
            u.entrench = 0;
            u.inCombat = false;
            w.Notify(u.owner, u.name + " погрузилась на корабль: " + ship.name, 0);
        }

        /// <summary>Погрузка: войско доходит до причальной клетки и поднимается на борт.</summary>
        public static string OrderBoard(World w, MilUnit u, MilUnit ship)
        {
            // A null return is never used here. Every outcome, success or failure, returns a
            // message for the player.
            if (u.dead || ship.dead || !u.IsLand || !ship.IsSea || u.owner != ship.owner) return "Погрузка невозможна";
            if (u.carrier != null) return u.name + " уже на борту корабля";
            int cap = Capacity(ship.t);
            if (cap == 0) return ship.name + " не берёт войска на борт";
            if (CargoCount(ship) >= cap) return "На корабле нет места (вмещает " + cap + ")";
            // A unit within 2 tiles boards at once. Otherwise it marches to the passable tile
            // within 2 of the ship that is closest to the unit.
            if (Dist(u, ship) <= 2) { Board(w, u, ship); return u.name + " поднялась на борт"; }
            int tx = -1, ty = -1, bestD = int.MaxValue;
            for (int yy = -2; yy <= 2; yy++)
                for (int xx = -2; xx <= 2; xx++)
                {
                    int x = ship.x + xx, y = ship.y + yy;
                    if (!CanEnter(w, u.owner, x, y)) continue;
                    int d = Dist(x, y, u.x, u.y);
                    if (d < bestD) { bestD = d; tx = x; ty = y; }
                }
            if (tx < 0) return "Корабль далеко от берега: подведите его вплотную к суше, где стоят войска";
            SetOrder(w, u, Order.Move, tx, ty);
            if (u.path == null && (u.x != tx || u.y != ty)) return u.name + ": к этому кораблю нет пути по суше";
            // This is set after SetOrder because SetOrder clears boardTarget. Movement then boards
            // the unit once it comes within 2 tiles.
            u.boardTarget = ship;
            return u.name + " идёт на погрузку" + (u.path != null ? ", " + (u.path.Count - 1) + " кл." : "");
        }

        /// <summary>Погрузить на борт свои сухопутные войска в радиусе 2 клеток от корабля.</summary>
        public static string LoadNearby(World w, MilUnit ship)
        {
            int cap = Capacity(ship.t);
            if (cap == 0) return ship.name + " не берёт войска на борт";
            int rem = cap - CargoCount(ship);
            int got = 0;
            if (rem <= 0) return "На корабле нет места (вмещает " + cap + ")";
            // Units board in list order until the remaining capacity is used.
            foreach (MilUnit u in ship.owner.mil.units)
            {
                if (got >= rem) break;
                if (u.dead || !u.IsLand || u.carrier != null) continue;
                if (Dist(u, ship) > 2) continue;
                Board(w, u, ship);
                got++;
            }
            if (got <= 0) return "Рядом с кораблём (до 2 клеток) нет ваших сухопутных войск. Подведите их к берегу или прикажите им правым кликом по кораблю.";
            return "Погружено подразделений: " + got;
        }

        public static string Unload(World w, MilUnit ship)
        {
            MapData map = w.map;
            Country c = ship.owner;
            int got = 0, cramped = 0;
            foreach (MilUnit u in c.mil.units)
            {
                if (u.dead || u.carrier != ship) continue;
                // Each unit picks its own landing tile. Units already landed in this call count
                // toward stacking, so a full load spreads out.
                int bx = -1, by = -1, bestScore = int.MaxValue;
                for (int yy = -2; yy <= 2; yy++)
                    for (int xx = -2; xx <= 2; xx++)
                    {
                        int x = ship.x + xx, y = ship.y + yy;
                        if (!CanEnter(w, c, x, y)) continue;
                        int stack = 0;
                        foreach (MilUnit v in c.mil.units)
                            if (!v.dead && v.IsLand && v.carrier == null && v.x == x && v.y == y) stack++;
                        // A tile with one unit adjacent to the ship scores 11, while an empty tile
                        // two away scores 2.
                        int score = stack * 10 + Dist(x, y, ship.x, ship.y);   // свободная клетка ближе к кораблю
                        if (score < bestScore) { bestScore = score; bx = x; by = y; }
                    }
                // Units with no enterable shore within 2 stay aboard and are reported as left on
                // board. Land of countries neither at war nor allied is not enterable.
                if (bx < 0) { cramped++; continue; }
                u.carrier = null;
                u.x = bx; u.y = by;
                u.ax = bx; u.ay = by;
                u.order = Order.Hold; u.path = null; u.tx = u.ty = -1;
                u.entrench = 0;
                int own = map.owner[map.Idx(bx, by)];
                // Landing on foreign soil costs 15 morale, with a floor of 10.
                if (own >= 0 && own != c.id) u.morale = Mathf.Max(10, u.morale - 15);   // высадка во вражеской земле
                got++;
            }
            if (got == 0 && cramped == 0) return "На борту нет войск";
            if (got == 0) return "Рядом нет берега для высадки: подойдите вплотную к своей, ничьей или вражеской земле (на землю страны, с которой нет войны, высаживаться нельзя)";
            return "Высажено подразделений: " + got + (cramped > 0 ? ", на борту осталось: " + cramped : "");
        }

        // ---------- морское движение и бой ----------

        static float ShipPower(World w, MilUnit u)
        {
            // Unlike land fire, ship power ignores morale and skill. Submarine and blockade
            // factors are applied by the callers.
            return u.t.naval * u.strength * ExpF(u) * CatF(u) * DiffF(w, u.owner);
        }

        static void SeaMovement(World w)
        {
            MapData map = w.map;
            foreach (MilUnit u in sea)
            {
                if (u.dead) continue;
                u.moved = false;
                // A ship standing on land, such as one spawned where no water was found, is moved
                // to water within 6. Its path is dropped, so it waits for a new order.
                if (!map.IsWater(u.x, u.y))       // стоит на суше (в гавани): выходит на ближайшую воду
                {
                    int x, y;
                    if (WaterNear(w, u.x, u.y, 6, u.x, u.y, out x, out y)) { u.x = x; u.y = y; }
                    u.path = null;
                }
                if (u.path == null) continue;
                // Every water tile costs one point: mobility 2.5 moves 2 tiles and carries 0.5, so
                // the next tick allows 3.
                float moves = u.t.mobility * (1f + Skill(u, 3) * 0.06f) + u.carry;
                while (u.path != null && u.pathIdx < u.path.Count && moves >= 1f)
                {
                    Vector2Int p = u.path[u.pathIdx];
                    if (!map.IsWater(p.x, p.y)) { u.path = null; break; }   // клетка маршрута больше не вода
                    moves -= 1f;
                    u.x = p.x; u.y = p.y;
                    u.pathIdx++; u.moved = true;
                }
                u.carry = Mathf.Min(moves, 1f);
                if (u.path != null && u.pathIdx >= u.path.Count)
                {
                    u.path = null; u.carry = 0;
                    // A Move order ends at Hold. An Attack order stays active so Bombard keeps
                    // firing from the station.
                    if (u.order == Order.Move) u.order = Order.Hold;
                }
            }
        }

        static void SeaCombat(World w)
        {
            int n = sea.Count;
            for (int i = 0; i < n; i++)
            {
                MilUnit a = sea[i];
                if (a.dead) continue;
                for (int j = i + 1; j < n; j++)
                {
                    MilUnit b = sea[j];
                    if (b.dead || !Hostile(w, a.owner, b.owner)) continue;
                    // Ships engage within 2 tiles or the longer of the two gun ranges.
                    if (Dist(a, b) > Mathf.Max(2, Mathf.Max(a.t.gunRange, b.t.gunRange))) continue;
                    float pa = ShipPower(w, a) * (a.t.id == "sub" ? 1.3f : 1f);
                    float pb = ShipPower(w, b) * (b.t.id == "sub" ? 1.3f : 1f);
                    if (pa + pb <= 0) continue;
                    // Each clash costs 0.12 strength split by power share: powers 3 and 1 cost a
                    // 0.03 and b 0.09. A ship fights every enemy in range with no cap per tick.
                    a.strength -= 0.12f * pb / (pa + pb);
                    b.strength -= 0.12f * pa / (pa + pb);
                    a.inCombat = b.inCombat = true;
                    // The fx/fy fields record where each ship's fire landed this tick.
                    a.fx = b.x; a.fy = b.y;
                    b.fx = a.x; b.fy = a.y;
                    a.exp = Mathf.Min(100, a.exp + 1);
                    b.exp = Mathf.Min(100, b.exp + 1);
                }
            }
        }

        /// <summary>Артиллерия флота: сначала вражеское войско рядом,
        /// затем сооружения прибрежной полосы.</summary>
        static void Bombard(World w, MilUnit u)
        {
            MapData map = w.map;
            Country c = u.owner;
            int range = u.t.gunRange;
            // Submarines shell with only 30% of their power. Ships below 0.2 strength do not fire.
            float P = ShipPower(w, u) * (u.t.id == "sub" ? 0.3f : 1f);
            if (range <= 0 || P <= 0 || u.strength < 0.2f) return;
            // заказанная цель на берегу в пределах дальности
            int tx = -1, ty = -1;
            // An ordered shore tile only counts while the ship holds an Attack order and the tile
            // is within gun range.
            if (u.order == Order.Attack && u.ax >= 0 && Dist(u.x, u.y, u.ax, u.ay) <= range)
            { tx = u.ax; ty = u.ay; }
            // войско в заказанной клетке, затем здание, затем город
            MilUnit unit = null;
            Building target = null;
            City city = null;
            if (tx >= 0)
            {
                int ti = map.Idx(tx, ty);
                int own = map.owner[ti];
                // The ordered tile is only shelled if an enemy at war owns it. A unit there comes
                // first, then a standing building, then the city area.
                if (own >= 0 && own != c.id && w.diplo.AtWar(c, w.countries[own]))
                {
                    foreach (MilUnit v in warLand)
                        if (!v.dead && v.x == tx && v.y == ty && Hostile(w, v.owner, c)) { unit = v; break; }
                    if (unit == null) { target = map.building[ti]; if (target != null && (!target.built || target.damage >= 0.9f)) target = null; }
                    if (unit == null && target == null) city = map.cityArea[ti];
                }
            }
            if (unit == null && target == null && city == null)
            {
                // 1. вражеское войско в радиусе
                int best = int.MaxValue;
                // Without an ordered target the ship fires at the nearest hostile land unit in
                // range.
                foreach (MilUnit v in warLand)
                {
                    if (v.dead || !Hostile(w, v.owner, c)) continue;
                    int d = Dist(v.x, v.y, u.x, u.y);
                    if (d <= range && d < best) { best = d; unit = v; }
                }
                // 2. ближайшая цель на берегу
                if (unit == null)
                {
                    for (int yy = -range; yy <= range; yy++)
                        for (int xx = -range; xx <= range; xx++)
                        {
                            int x = u.x + xx, y = u.y + yy;
                            if (!map.In(x, y) || map.IsWater(x, y)) continue;
                            int i = map.Idx(x, y);
                            int own = map.owner[i];
                            if (own < 0 || own == c.id || !w.diplo.AtWar(c, w.countries[own])) continue;
                            int d = Dist(x, y, u.x, u.y);
                            Building b = map.building[i];
                            // Otherwise it takes the nearest intact enemy building in range, or
                            // the first city area found in scan order when there is no building.
                            if (b != null && b.built && b.damage < 0.9f && d < best) { best = d; target = b; continue; }
                            if (target == null && city == null && map.cityArea[i] != null) city = map.cityArea[i];
                        }
                }
            }
            if (unit == null && target == null && city == null) return;
            u.inCombat = true;
            u.exp = Mathf.Min(100, u.exp + 0.5f);
            Country victim;
            string targetName;
            if (unit != null)
            {
                // Entrenchment reduces shore fire: power 20 against a fully dug-in unit does 0.08
                // / 1.5 ≈ 0.053, and any hit is capped at 0.15.
                float dmg = Mathf.Min(0.15f, 0.004f * P / (1f + 0.5f * unit.entrench));
                unit.strength -= dmg;
                unit.morale = Mathf.Max(0, unit.morale - dmg * 100f);
                unit.inCombat = true;
                if (unit.strength <= 0.12f) Destroy(w, unit, "уничтожена огнём с моря");
                u.fx = unit.x; u.fy = unit.y;   // вспышка выстрела — на цели
                victim = unit.owner;
                targetName = unit.name;
            }
            else if (target != null)
            {
                // A building takes 0.8% of power as damage per tick, up to 0.3 per hit and 0.9 in
                // total.
                target.damage = Mathf.Min(0.9f, target.damage + Mathf.Min(0.3f, 0.008f * P));
                if (target.city != null && target.city.population > 500) Refugees(w, target.city, Mathf.Min(0.02f, 0.0004f * P));
                u.fx = target.x; u.fy = target.y;
                victim = target.owner;
                targetName = target.Name;
            }
            else
            {   // без цели-сооружения город всё равно обстреливается: побережье, порт
                // A city with no other target loses refugees, and the first intact building within
                // range + 2 tiles takes damage.
                if (city.population > 500) Refugees(w, city, Mathf.Min(0.04f, 0.001f * P));
                foreach (Building b in city.buildings)
                    if (b.built && b.damage < 0.9f && Dist(b.x, b.y, u.x, u.y) <= range + 2)
                    { b.damage = Mathf.Min(0.9f, b.damage + Mathf.Min(0.2f, 0.004f * P)); break; }
                u.fx = tx >= 0 ? tx : city.x; u.fy = tx >= 0 ? ty : city.y;
                victim = city.owner;
                targetName = "город " + city.name;
            }
            victim.warExhaustion = Mathf.Min(60, victim.warExhaustion + 0.15f);
            // The victim is warned only on the first shelling of the tick, and only when the
            // target differs from the last one reported.
            if (victim.mil.shelledThisMonth <= 0 && victim.mil.lastShelled != targetName)
            {
                w.Notify(victim, "Вражеский флот обстреливает побережье: " + targetName, 2);
                victim.mil.lastShelled = targetName;
            }
            victim.mil.shelledThisMonth++;
            // The attacker is told only when its ship switches to a new target.
            if (u.lastTarget != targetName)
            {
                w.Notify(c, u.name + " ведёт огонь по берегу: " + targetName, 0);
                u.lastTarget = targetName;
            }
            c.mil.shelledByUs++;
        }

        /// <summary>
        /// These lists are rebuilt at the start of each Tick pass. land holds only living land
        /// units not aboard ships.
        /// </summary>
        static readonly List<MilUnit> land = new List<MilUnit>();
        static readonly List<MilUnit> sea = new List<MilUnit>();
        /// <summary>
        /// warLand holds the land units of countries at war with anyone. Every enemy search scans
        /// it instead of all units.
        /// </summary>
        static readonly List<MilUnit> warLand = new List<MilUnit>();
        /// <summary>
        /// engs holds the engineers, for OwnNear checks.
        /// </summary>
        static readonly List<MilUnit> engs = new List<MilUnit>();
        static readonly List<Building> portList = new List<Building>();
        static readonly List<Building> coastList = new List<Building>();
        /// <summary>
        /// Indexed by country id. Tick recreates the array when the country count changes.
        /// </summary>
        static bool[] atWarFlag = new bool[0];
        /// <summary>
        /// These are scratch arrays for the blockade check, indexed by port owner id and reused
        /// between ticks.
        /// </summary>
        static float[] blkFoe = new float[0];
        static float[] blkOwn = new float[0];
        static int[] blkStamp = new int[0];

        static void Navy(World w)
        {
            List<Country> list = w.countries;
            int n = list.Count;
            // The shelling counters restart each tick, so the first shelling warning fires again
            // next tick.
            foreach (Country c in list) { c.mil.shelledThisMonth = 0; c.mil.shelledByUs = 0; }
            foreach (MilUnit u in sea) { u.inCombat = false; u.fx = u.fy = -1; }
            SeaMovement(w);
            SeaCombat(w);
            foreach (MilUnit u in sea)             // обстрел берега и огонь береговых батарей — после столкновений
            {
                if (u.dead || !w.diplo.AtWarAny(u.owner)) continue;
                Bombard(w, u);
                // Every hostile coastal battery within 5 tiles hits each ship, for up to 0.1
                // strength per battery.
                foreach (Building b in coastList)
                    if (Dist(b.x, b.y, u.x, u.y) <= 5 && b.owner.alive && w.diplo.AtWar(b.owner, u.owner))
                    {
                        u.strength -= Mathf.Min(0.1f, b.def.coastValue * (1f - b.damage) * 0.004f);
                        u.inCombat = true;
                    }
            }
            foreach (MilUnit u in sea)
                if (!u.dead && u.strength <= 0.1f) Destroy(w, u, "потоплена");
            foreach (Country c in list)
                foreach (MilUnit u in c.mil.units)
                {
                    if (u.dead || u.carrier == null) continue;
                    // Troops aboard a sunk ship die with it.
                    if (u.carrier.dead) { u.carrier = null; Destroy(w, u, "погибла вместе с кораблём"); continue; }
                    u.x = u.carrier.x; u.y = u.carrier.y;   // десант движется вместе с кораблём
                }
            // блокада портов: сила своих и вражеских кораблей рядом с портами
            if (blkFoe.Length != n)
            { blkFoe = new float[n]; blkOwn = new float[n]; blkStamp = new int[n]; }
            // blkStamp stores the index of the last ship counted for each port owner, so a ship
            // near several ports of one country counts only once.
            for (int i = 0; i < n; i++) { blkFoe[i] = 0; blkOwn[i] = 0; blkStamp[i] = -1; }
            for (int si = 0; si < sea.Count; si++)
            {
                MilUnit u = sea[si];
                if (u.dead) continue;
                foreach (Building b in portList)
                {
                    int other = b.owner.id;
                    if (blkStamp[other] == si || Dist(b.x, b.y, u.x, u.y) > 7) continue;
                    blkStamp[other] = si;
                    // Own sealift ships count six times their power in defending ports.
                    if (u.owner == b.owner) blkOwn[other] += ShipPower(w, u) * (u.t.id == "sealift" ? 6f : 1f);
                    else if (Hostile(w, u.owner, b.owner)) blkFoe[other] += ShipPower(w, u);
                }
            }
            for (int i = 0; i < n; i++)
            {
                Country c = list[i];
                if (!c.alive) continue;
                // A blockade needs enemy power above 1.3 times own ships plus coastal defense: 14
                // against 5 + 5 = 10 gives 13, so the ports are blockaded.
                bool bl = blkFoe[i] > 0 && blkFoe[i] > 1.3f * (blkOwn[i] + CoastDefense(c));
                // The country is only notified when its blockade state changes.
                if (bl != c.mil.blockaded)
                {
                    c.mil.blockaded = bl;
                    w.Notify(c, bl ? "Наши порты блокированы вражеским флотом: морская торговля нарушена"
                                   : "Морская блокада снята", bl ? 2 : 1);
                }
            }
        }

        // ---------- разведка ----------

        static void Intel(World w)
        {
            List<Country> list = w.countries;
            foreach (Country c in list)
            {
                if (!c.alive) continue;
                MilState m = c.mil;
                float gain = IntelGain(c);
                foreach (Country t in list)
                {
                    if (t == c) { m.intel[t.id] = 100; continue; }
                    // The lower bound is 80 for allies, 20 for neighbours and 10 otherwise, and it
                    // can be raised by the country's own intelFloor.
                    float floor = w.diplo.Allied(c, t) ? 80f : w.diplo.Neighbors(c, t) ? 20f : 10f;
                    floor = Mathf.Max(floor, m.intelFloor);              // минимальный уровень разведки
                    float g = gain * (w.diplo.Neighbors(c, t) || w.diplo.AtWar(c, t) ? 1f : 0.4f);
                    // Intelligence decays by 2 per tick and gains at full rate on neighbours and
                    // enemies, but only 40% on others: a gain of 5 on a neighbour adds 3 per tick.
                    m.intel[t.id] = Mathf.Clamp(m.intel[t.id] + g - 2f, floor, 100f);
                }
            }
        }

        static float IntelGain(Country a)
        {
            float g = 0;
            float cat = 1f + a.mil.catBonus[(int)UCat.Recon];
            foreach (MilUnit u in a.mil.units)
            {
                if (u.dead) continue;
                // Recon units give 1.5, or 3 on the Recon order, scaled by strength and 10% per
                // recon skill point. Recon aircraft and drones count only on recon missions.
                if (u.t.id == "recon") g += (u.order == Order.Recon ? 3f : 1.5f) * u.strength * (1f + Skill(u, 4) * 0.1f);
                else if (u.t.id == "reconair" && u.mission == Mission.Recon) g += 4f * u.strength;
                else if (u.t.id == "drone" && u.mission == Mission.Recon) g += 3f * u.strength;
            }
            foreach (Building b in a.buildings)
                if (b.built)
                {
                    // Each built radar adds 0.5. A command building without radar adds 1.
                    if (b.def.radar) g += 0.5f;
                    else if (b.def.id == "command") g += 1f;   // штаб: разведка и управление
                }
            // The country's recon category bonus scales the whole gain.
            return g * cat;
        }

        public static bool VisibleTo(World w, Country viewer, MilUnit u)
        {
            // A null viewer sees everything, and so do the owner and its allies.
            if (viewer == null || u.owner == viewer || w.diplo.Allied(viewer, u.owner)) return true;
            // At 75 intelligence or more every enemy unit is visible.
            if (viewer.mil.intel != null && viewer.mil.intel[u.owner.id] >= 75) return true;   // полные разведданные
            MapData map = w.map;
            // в радиусе трёх клеток от своей территории
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++)
                {
                    int x = u.x + dx, y = u.y + dy;
                    if (map.In(x, y) && map.owner[map.Idx(x, y)] == viewer.id) return true;
                }
            foreach (MilUnit v in viewer.mil.units)
            {
                if (v.dead || v.IsAir) continue;
                // Non-air units see within their vision range, plus 3 tiles on a Recon order.
                if (Dist(v, u) <= v.t.vision + (v.order == Order.Recon ? 3 : 0)) return true;
            }
            // в зоне своих радаров
            return RadarNear(viewer, u.x, u.y, 12);
        }

        public static string Fuzzy(float value, float intel)
        {
            // At 80 intelligence the exact value is shown.
            if (intel >= 80f) return GameUI.F(value);
            if (intel >= 50f)
            {
                // At 50 the value is rounded to half its power of ten: 3470 uses a step of 500 and
                // shows 3500. Values below 1 use a step of 0.5.
                float step = Mathf.Pow(10, Mathf.Floor(Mathf.Log10(Mathf.Max(1, value)))) / 2f;
                return "≈" + GameUI.F(Mathf.Round(value / step) * step);
            }
            // At 25 a wide range is shown: 1000 appears as 600 to 1501.
            if (intel >= 25f) return GameUI.F(value * 0.6f) + "–" + GameUI.F(value * 1.5f + 1);
            return "нет данных";
        }

        // ---------- ремонт зданий ----------

        static void Repair(World w, Country c)
        {
            // Each repair building adds 0.04 to the base 0.04 per tick, counting at most two, so
            // the rate tops out at 0.12.
            float rate = 0.04f + 0.04f * Mathf.Min(2, c.Count("repair"));
            foreach (Building b in c.buildings)
            {
                if (b.damage <= 0) continue;
                float amount = rate;
                foreach (MilUnit u in c.mil.units)
                    if (!u.dead && u.t.id == "eng" && Dist(u.x, u.y, b.x, b.y) <= 4) { amount += 0.05f; break; }
                amount = Mathf.Min(amount, b.damage);
                b.damage -= amount;
                // Money is charged at 20% of the building cost per full damage point repaired:
                // cost 500 repaired by 0.1 costs 10.
                c.stock[Res.Money] -= b.def.cost * amount * 0.2f;
            }
        }

        // ---------- войска на чужой земле после смены дипстатуса ----------

        static void Eject(World w)
        {
            MapData map = w.map;
            foreach (MilUnit u in land)
            {
                if (u.dead) continue;
                Country c = u.owner;
                int i = map.Idx(u.x, u.y);
                int own = map.owner[i];
                // ДМЗ выталкивает войска так же, как нейтральная земля
                bool foe = w.diplo.dmz[i] > 0;
                if (!foe && own >= 0 && own != c.id)
                {
                    Country other = w.countries[own];
                    foe = !w.diplo.AtWar(c, other) && !w.diplo.Allied(c, other);
                }
                if (!foe) continue;
                City city = w.NearestCity(u.x, u.y, c, 999);
                // A unit whose owner has no city left is disbanded. Otherwise it returns to a free
                // tile near the nearest own city, with its orders cleared.
                if (city == null) { Destroy(w, u, "расформирована"); continue; }
                int nx, ny;
                FreeTileNear(w, c, city.x, city.y, out nx, out ny);
                u.x = nx; u.y = ny;
                u.order = Order.Hold; u.path = null; u.tx = u.ty = -1; u.targetCity = null;
            }
        }

        // ---------- главный тик ----------

        public static void Tick(World w)
        {
            foreach (Country c in w.countries)
            {
                if (!c.alive) continue;
                // страховка отрицательных остатков после дорогой доборки
                for (int k = 0; k < c.mil.eq.Length; k++) if (c.mil.eq[k] < 0) c.mil.eq[k] = 0;
                // These per-country phases run before the unit lists are rebuilt, so Training sees
                // inCombat flags left by the previous tick's combat.
                Production(w, c);
                Training(w, c);
                Research(w, c);
                CommandersTick(w, c);
            }
            land.Clear(); sea.Clear(); warLand.Clear(); engs.Clear(); portList.Clear(); coastList.Clear();
            if (atWarFlag.Length != w.countries.Count) atWarFlag = new bool[w.countries.Count];
            foreach (Country c in w.countries)
            {
                atWarFlag[c.id] = c.alive && w.diplo.AtWarAny(c);
                if (!c.alive) continue;
                foreach (MilUnit u in c.mil.units)
                {
                    if (u.dead) continue;
                    // Embarked land units stay out of every land list, so they neither move, fight
                    // nor capture.
                    if (u.IsLand) { if (u.carrier == null) { land.Add(u); if (atWarFlag[c.id]) warLand.Add(u); if (u.t.id == "eng") engs.Add(u); } }
                    else if (u.IsSea) sea.Add(u);
                }
                foreach (Building b in c.buildings)
                    if (b.built)
                    {
                        if (b.def.coastValue > 0) coastList.Add(b);
                        if (b.def.id == "port" || b.def.id == "navalbase") portList.Add(b);
                    }
            }
            // Upkeep runs before Combat clears inCombat, so repairs also go by the previous tick's
            // fighting.
            foreach (Country c in w.countries)
                if (c.alive) Upkeep(w, c);
            // Movement time goes to profiling slot 6, and all combat phases together to slot 7.
            Stopwatch sw = Stopwatch.StartNew();
            Movement(w);
            World.prof[6] += sw.ElapsedTicks;
            sw.Restart();
            Combat(w);
            Capture(w);
            Air(w);
            Navy(w);
            World.prof[7] += sw.ElapsedTicks;
            Intel(w);
            Eject(w);
            foreach (Country c in w.countries)
            {
                if (!c.alive)
                {
                    // A dead country's units are flagged dead and dropped as a whole.
                    if (c.mil.units.Count > 0) RemoveAll(c);
                    continue;
                }
                Repair(w, c);
                c.mil.units.RemoveAll(u => u.dead);
                // Empty AI level-1 formations without a commander are dropped. Player formations
                // are always kept.
                c.mil.formations.RemoveAll(f => f.level == 1 && f.units.Count == 0 && f.commander == null && !c.isPlayer);
                UpdatePower(w, c);
            }
            // The unit lists are cleared so they do not hold units between ticks. The port and
            // coast lists stay until the next rebuild.
            land.Clear(); sea.Clear(); warLand.Clear(); engs.Clear();
        }

        // ---------- военная мощь ----------

        public static float UnitPower(MilUnit u)
        {
            UnitTemplate t = u.t;
            float p;
            // Land power is half the sum of the combat values: attack 10, defense 8 and hard 4
            // give (10 + 8 + 2) * 0.5 = 10.
            if (t.domain == Domain.Land)
                p = (t.attack + t.defense + t.hard * 0.5f + t.support + t.aaPower * 0.3f) * 0.5f;
            else if (t.domain == Domain.Air)
                p = (t.airAttack + t.groundAttack + t.strategic * 0.5f) * 0.6f + 2f;
            else
                p = t.naval * 0.5f + t.airAttack * 0.3f;
            // Every unit's rating then scales with strength, experience and category bonus.
            return p * u.strength * ExpF(u) * CatF(u);
        }

        public static void UpdatePower(World w, Country c)
        {
            float p = 0, men = 0;
            foreach (MilUnit u in c.mil.units)
                if (!u.dead) { p += UnitPower(u); men += u.Men; }
            // The country's military trait scales total power. The men total is what CanForm
            // checks against the army cap.
            c.militaryPower = p * c.traitMil;
            c.mil.soldiers = men;
        }
    }
}
