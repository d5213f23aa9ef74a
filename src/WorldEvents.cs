/*
 * Runs the game's monthly world mechanics and the player's spy and nuclear actions. Tick assembles
 * warheads in each living country, then settles and draws random country events, then may place
 * one new deposit on the map. Spy and Nuke pay their costs, change relations, units, buildings and
 * cities, and report through w.Notify. Event options are closures over the country, the city and
 * amounts fixed when the event is made. A player's event waits in w.events until Resolve applies a
 * chosen option; an AI's event gets a random option at once. Every random result depends on the
 * order of draws from w.rnd, so reordering steps changes outcomes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Мировые события: шпионаж, ядерный удар, случайные события стран, открытие месторождений
    /// и ежемесячная сборка боеголовок. Всё случайное — только из w.rnd, состояние — в полях
    /// World, Country и MilState.
    /// </summary>
    public static class WorldEvents
    {
        /// <summary>
        /// Set by GameManager to MapRenderer.AddDeposit. Static, so each new world replaces the
        /// previous handler.
        /// </summary>
        public static Action<int, int> onDepositFound;

        // ---------- шпионаж ----------

        public static readonly string[] SpyOpNames = { "Разведка", "Кража технологий", "Диверсия" };
        /// <summary>
        /// Base price for each operation, in the order of SpyOpNames; SpyCost scales it by
        /// inflation, e.g. theft at inflation 1.5 costs 1200 × 1.5 = 1800.
        /// </summary>
        static readonly float[] SpyBase = { 400f, 1200f, 800f };
        /// <summary>
        /// Success probability for each operation, in the same order, tested against a single
        /// NextDouble draw in Spy.
        /// </summary>
        static readonly double[] SpyChance = { 0.75, 0.45, 0.6 };
        /// <summary>
        /// Months the network rests after any operation against one country.
        /// </summary>
        const int SpyRest = 6;

        /// <summary>Цена операции k по ценам своего времени.</summary>
        public static float SpyCost(Country p, int k) => SpyBase[k] * p.Inflation;

        /// <summary>Сколько месяцев агентура p отдыхает после операции против c (0 — готова).</summary>
        public static int SpyReady(World w, Country p, Country c)
        {
            // A missing array, or one shorter than the target's id, means no operation was ever
            // run against that target, so it counts as ready; only Spy grows the array.
            if (p.spyReadyMonth == null || c.id >= p.spyReadyMonth.Length) return 0;
            // The array stores the month the network becomes free, e.g. free at month 14 and now
            // month 10 gives 4; any past month clamps to 0.
            return Mathf.Max(0, p.spyReadyMonth[c.id] - w.month);
        }

        /// <summary>Тайная операция k страны c против t; возвращает текст для игрока.</summary>
        public static string Spy(World w, Country c, Country t, int k)
        {
            // A bad operation index or a dead target gives null instead of a message, and nothing
            // is paid or put on rest.
            if (k < 0 || k >= SpyOpNames.Length || !t.alive) return null;
            // Every refusal comes before the payment, so a refused operation costs nothing.
            int cd = SpyReady(w, c, t);
            if (cd > 0) return "Агентура отдыхает ещё " + cd + " мес.";
            float cost = SpyCost(c, k);
            if (c.stock[Res.Money] < cost) return "Не хватает денег";
            // Techs t knows and c could research next, in TechDB order so every peer gets the same list.
            List<TechDef> steal = new List<TechDef>();
            // The theft list is built before the payment, so a theft with nothing to take is
            // refused for free.
            if (k == 1)
            {
                foreach (TechDef d in TechDB.All)
                    if (t.techs.Contains(d.id) && c.CanResearch(d)) steal.Add(d);
                if (steal.Count == 0) return "Красть нечего: " + t.name + " не знает ничего, что можно изучить нам";
            }
            // From here the operation is paid and the rest period is set whether it succeeds or
            // fails.
            c.stock[Res.Money] -= cost;
            // Grows the array to the current number of countries so t.id can index it;
            // Array.Resize on a null array creates a new one.
            if (c.spyReadyMonth == null || c.spyReadyMonth.Length < w.countries.Count)
                Array.Resize(ref c.spyReadyMonth, w.countries.Count);
            // The rest applies only to this target, e.g. an operation in month 10 blocks
            // operations against t until month 16 but not against others.
            c.spyReadyMonth[t.id] = w.month + SpyRest;

            // One draw decides success; on failure a second draw decides exposure.
            if (w.rnd.NextDouble() < SpyChance[k])
            {
                if (k == 0)
                {
                    // 75 shows all of t's units, 80 its exact strength; Intel() then decays it by 2 a month.
                    c.mil.intel[t.id] = Mathf.Min(100f, c.mil.intel[t.id] + 60f);
                    // The gain of 60 is capped at 100, e.g. 30 becomes 90 and 50 becomes 100.
                    return "Разведка удалась: получены сведения об армии страны " + t.name + " (" + Mathf.RoundToInt(c.mil.intel[t.id]) + "%)";
                }
                if (k == 1)
                {
                    // A second draw picks the stolen tech uniformly from the list.
                    TechDef d = steal[w.rnd.Next(steal.Count)];
                    c.techs.Add(d.id);
                    // If the stolen tech was being researched, research is dropped and its
                    // progress reset so the country does not keep researching a tech it already
                    // has.
                    if (c.researching == d) { c.researching = null; c.researchProgress = 0f; }
                    c.Recalc();
                    w.Notify(c, "Изучена технология: " + d.name, 1);
                    return "Агенты добыли у страны " + t.name + " технологию: " + d.name;
                }
                Building target = null;
                // Up to 10 random picks, repeats allowed, for a built building below 0.9 damage;
                // if every pick misses, sabotage fails after the money is spent.
                for (int i = 0; i < 10 && t.buildings.Count > 0; i++)
                {
                    Building b = t.buildings[w.rnd.Next(t.buildings.Count)];
                    if (b.built && b.damage < 0.9f) { target = b; break; }
                }
                if (target == null) return "Диверсантам не нашлось цели в стране " + t.name;
                // Damage grows by 0.5 but stops at 0.9, e.g. 0.6 becomes 0.9, the same limit the
                // target search uses.
                target.damage = Mathf.Min(0.9f, target.damage + 0.5f);
                w.Notify(t, "Диверсия: повреждено здание «" + target.Name + "»", 2);
                return "Диверсия удалась: в стране " + t.name + " повреждено «" + target.Name + "»";
            }
            // A failed operation is exposed half the time.
            if (w.rnd.NextDouble() < 0.5)
            {
                w.diplo.AddRel(c, t, -20f);
                w.Notify(t, "Раскрыта шпионская сеть страны " + c.name + ": отношения ухудшились", 2);
                return "Операция провалилась, агенты раскрыты: " + t.name + " знает о шпионаже (−20 к отношениям)";
            }
            return "Операция провалилась, но агенты ушли незамеченными";
        }

        // ---------- ядерный удар ----------

        const int NukeRadius = 3;

        /// <summary>Причина, почему удар по клетке невозможен (null — можно). Ничего не меняет.</summary>
        public static string CanNuke(World w, Country c, int x, int y)
        {
            // Checks run in order and change nothing; the owner lookup comes only after the
            // coordinate check on w.map.
            if (c.mil.nukes <= 0) return "Нет ядерных боеголовок";
            if (!w.map.In(x, y)) return "Выберите цель ядерного удара на территории противника";
            int o = w.map.owner[w.map.Idx(x, y)];
            // Only a living enemy country currently at war with c is a valid target; unowned tiles
            // (o < 0) and c's own tiles are refused.
            if (o < 0 || o == c.id || !w.countries[o].alive || !w.diplo.AtWar(c, w.countries[o]))
                return "Выберите цель ядерного удара на территории противника";
            return null;
        }

        /// <summary>Удар по клетке: всё в радиусе 3 клеток уничтожено, мир отворачивается, ООН вводит санкции.</summary>
        public static void Nuke(World w, Country c, int x, int y)
        {
            // Nuke does no checks of its own and indexes w.countries with the tile's owner, so
            // callers must pass a target that CanNuke accepted.
            MapData map = w.map;
            Country victim = w.countries[map.owner[map.Idx(x, y)]];
            c.mil.nukes--;
            c.nukesUsed++;
            // Buildings and cities are collected first: Demolish changes the lists and the map.
            List<Building> ruins = new List<Building>();
            List<City> hit = new List<City>();
            // The square covers (2 × 3 + 1)² = 49 cells, clipped to the map; units below are hit
            // by Military.Dist instead of this square.
            for (int yy = y - NukeRadius; yy <= y + NukeRadius; yy++)
                for (int xx = x - NukeRadius; xx <= x + NukeRadius; xx++)
                {
                    if (!map.In(xx, yy)) continue;
                    int i = map.Idx(xx, yy);
                    // Buildings and cities can cover several cells, so Contains keeps each one in
                    // the list only once.
                    if (map.building[i] != null && !ruins.Contains(map.building[i])) ruins.Add(map.building[i]);
                    if (map.cityArea[i] != null && !hit.Contains(map.cityArea[i])) hit.Add(map.cityArea[i]);
                }
            // Demolish refunds a quarter of the price; nothing is refunded for ruins.
            foreach (Building b in ruins)
            {
                // The money of each building's own owner is restored, whichever country that is.
                float cash = b.owner.stock[Res.Money];
                w.Demolish(b);
                b.owner.stock[Res.Money] = cash;
            }
            foreach (City city in hit)
            {
                // Each city hit loses 80% of its population once, however many of its cells are in
                // the blast, e.g. 10,000 becomes 2,000.
                city.population *= 0.2f;
                w.Notify(city.owner, "Ядерный удар по городу " + city.name + ": погибла большая часть жителей", 2);
            }
            // Units stay in their lists; Military.Tick prunes the dead ones.
            foreach (Country o in w.countries)
            {
                bool lost = false;
                // The loop only flags units and edits formations, never o.mil.units itself, so
                // iterating it with foreach stays valid.
                foreach (MilUnit u in o.mil.units)
                {
                    if (u.dead || Military.Dist(u.x, u.y, x, y) > NukeRadius) continue;
                    u.dead = true;
                    if (u.formation != null) { u.formation.units.Remove(u); u.formation = null; }
                    w.Notify(o, u.name + " уничтожена ядерным ударом", 2);
                    lost = true;
                }
                // Power is recomputed only for countries that actually lost units.
                if (lost) Military.UpdatePower(w, o);
            }
            foreach (Country o in w.countries)
                if (o != c && o.alive) w.diplo.AddRel(o, c, o == victim ? -200f : -60f);
            w.un.NoteAggression(w, c, victim);
            w.un.Sanction(w, c, 60);
            w.onNuke?.Invoke(x, y);
            w.Notify(null, c.name + " нанесла ядерный удар по территории страны " + victim.name + "! Весь мир осуждает её.", 2);
            w.textureDirty = true;
        }

        // ---------- события ----------

        /// <summary>A country gets an event at most once in this many months.</summary>
        const int EventRest = 24;

        /// <summary>Найти событие страны по id, убрать его и выполнить выбранный вариант.</summary>
        public static string Resolve(World w, Country c, int id, int opt)
        {
            // The event must match both id and country, so one country cannot resolve another's
            // event; the method returns null in every case.
            GameEvent e = w.events.Find(x => x.id == id && x.country == c);
            if (e == null || opt < 0 || opt >= e.options.Count) return null;
            // The event is removed before its option runs, so it cannot be resolved twice.
            w.events.Remove(e);
            e.options[opt].apply?.Invoke();
            return null;
        }

        /// <summary>
        /// Runs once a month from Tick: first settles events that no player will answer, then may
        /// create new ones.
        /// </summary>
        static void Events(World w)
        {
            // Events of countries that are no longer played (or fell) are settled here.
            for (int i = 0; i < w.events.Count; i++)
            {
                GameEvent e = w.events[i];
                if (e.country.isPlayer && e.country.alive) continue;
                // RemoveAt(i--) keeps the index on the element that moved into slot i.
                w.events.RemoveAt(i--);
                // Events of dead countries are dropped without applying any option.
                if (e.country.alive) e.options[w.rnd.Next(e.options.Count)].apply?.Invoke();
            }
            foreach (Country c in w.countries)
            {
                // A country must wait 24 months after its last event, e.g. last event in month 10
                // makes it eligible from month 34.
                if (!c.alive || c.cities.Count == 0 || w.month - c.lastEventMonth < EventRest) continue;
                // About once in 18 months once the rest is over.
                if (w.rnd.Next(18) != 0) continue;
                // Make can return null; lastEventMonth is then left alone, so the country tries
                // again next month.
                GameEvent e = Make(w, c);
                if (e == null) continue;
                c.lastEventMonth = w.month;
                // A player's event waits for Resolve, while an AI country takes a random option
                // immediately.
                if (c.isPlayer)
                {
                    w.events.Add(e);
                    w.onEvent?.Invoke(e);
                }
                else e.options[w.rnd.Next(e.options.Count)].apply?.Invoke();
            }
        }

        /// <summary>Одно случайное событие для страны (null — ничего не подошло).</summary>
        static GameEvent Make(World w, Country c)
        {
            // The city is drawn before the event type, so this draw happens even for events that
            // do not use it.
            City city = c.cities[w.rnd.Next(c.cities.Count)];
            float inf = c.Inflation;
            // Money amounts follow inflation, e.g. inflation 1.25 gives 375; the strike and the
            // investor use twice that.
            int money = Mathf.RoundToInt(300f * inf);
            // The id is month × number of countries + country id, e.g. month 40, 12 countries and
            // country 7 give 487. It is unique per country per month while the number of countries
            // stays the same.
            GameEvent e = new GameEvent { id = w.month * w.countries.Count + c.id, country = c, month = w.month };
            switch (w.rnd.Next(6))
            {
                case 0:
                {
                    // E.g. a population of 150,000 gives 100 + 300 = 400 grain.
                    float grain = Mathf.Round(100f + c.population / 500f);
                    e.title = "Богатый урожай";
                    e.text = "Крестьяне собрали небывалый урожай. Излишки можно продать за границу или оставить в закромах.";
                    e.Opt("Продать излишки (+" + money + ")", () => { c.stock[Res.Money] += money; w.Notify(c, "Излишки урожая проданы: +" + money, 1); })
                     .Opt("Оставить зерно (+" + grain + " зерна)", () => { c.stock[Res.Grain] += grain; w.Notify(c, "Закрома пополнены: +" + grain + " зерна", 1); });
                    break;
                }
                case 1:
                {
                    int pay = money * 2;
                    e.title = "Забастовка";
                    e.text = "Рабочие города " + city.name + " бросили работу и требуют повысить жалованье.";
                    e.Opt("Пойти навстречу (−" + pay + ")", () => { c.stock[Res.Money] -= pay; c.happiness = Mathf.Min(100f, c.happiness + 5f); w.Notify(c, "Жалованье повышено, забастовка окончена", 1); })
                     .Opt("Отказать", () => { c.happiness = Mathf.Max(0f, c.happiness - 6f); w.Notify(c, "Рабочие недовольны отказом", 2); });
                    break;
                }
                case 2:
                {
                    // The inventor event needs current research; without it no event is made this
                    // month.
                    if (c.researching == null) return null;
                    e.title = "Изобретатель";
                    e.text = "Талантливый изобретатель просит денег на опыты, которые помогут исследованию «" + c.researching.name + "».";
                    e.Opt("Выделить " + money, () =>
                     {
                         c.stock[Res.Money] -= money;
                         // Research is checked again because it may have finished or changed
                         // before the option was chosen; progress grows by six months of science.
                         if (c.researching != null) c.researchProgress += c.sciencePerMonth * 6f;
                         w.Notify(c, "Опыты изобретателя продвинули исследования", 1);
                     })
                     .Opt("Отказать", () => { });
                    break;
                }
                case 3:
                {
                    e.title = "Эпидемия";
                    e.text = "В городе " + city.name + " вспыхнула болезнь.";
                    e.Opt("Объявить карантин (−" + money + ")", () => { c.stock[Res.Money] -= money; w.Notify(c, "Карантин остановил болезнь в городе " + city.name, 1); })
                     .Opt("Положиться на врачей", () =>
                     {
                         // Choosing the doctors costs 5% of that city's population and 5 health.
                         city.population *= 0.95f;
                         c.health = Mathf.Max(0f, c.health - 5f);
                         w.Notify(c, "Болезнь унесла часть жителей города " + city.name, 2);
                     });
                    break;
                }
                case 4:
                {
                    // Volunteers are 0.5% of the population, e.g. 80,000 gives 400.
                    float men = Mathf.Round(c.population * 0.005f);
                    e.title = "Добровольцы";
                    e.text = "Молодёжь толпами записывается в армию.";
                    e.Opt("Принять в резерв (+" + men + ")", () => { c.mil.reservists += men; w.Notify(c, "Резерв армии пополнился добровольцами", 1); })
                     .Opt("Отправить по домам", () => { c.happiness = Mathf.Min(100f, c.happiness + 3f); });
                    break;
                }
                default:
                {
                    int gain = money * 2;
                    e.title = "Иностранный инвестор";
                    e.text = "Иностранная компания хочет открыть дело в городе " + city.name + ".";
                    e.Opt("Согласиться (+" + gain + ")", () => { c.stock[Res.Money] += gain; c.happiness = Mathf.Max(0f, c.happiness - 2f); w.Notify(c, "Инвестор вложил " + gain, 1); })
                     .Opt("Отказать", () => { });
                    break;
                }
            }
            return e;
        }

        // ---------- месторождения ----------

        /// <summary>
        /// MapGenerator.Scatter's resources with their weights (in twelfths of the base count) and
        /// biomes, in the same order.
        /// </summary>
        static readonly Res[] DepRes = { Res.IronOre, Res.CopperOre, Res.Bauxite, Res.Silver, Res.Gold, Res.Uranium, Res.RareEarth, Res.Coal, Res.Oil, Res.Gas };
        /// <summary>
        /// The weights are indexed in parallel with DepRes and DepBiomes; all three arrays must
        /// stay the same length and order.
        /// </summary>
        static readonly int[] DepWeight = { 12, 8, 6, 4, 3, 3, 3, 12, 8, 8 };
        static readonly Biome[][] DepBiomes =
        {
            new[] { Biome.Hills, Biome.Mountains },
            new[] { Biome.Hills, Biome.Mountains },
            new[] { Biome.Hills, Biome.Plains, Biome.Desert },
            new[] { Biome.Hills, Biome.Mountains },
            new[] { Biome.Mountains, Biome.Hills, Biome.Desert },
            new[] { Biome.Mountains, Biome.Hills, Biome.Desert },
            new[] { Biome.Mountains, Biome.Hills, Biome.Desert },
            new[] { Biome.Hills, Biome.Mountains, Biome.Forest },
            new[] { Biome.Desert, Biome.Plains, Biome.Beach },
            new[] { Biome.Plains, Biome.Desert, Biome.Fields }
        };

        /// <summary>
        /// At most one deposit a month, tried at up to 30 random tiles; if no tile qualifies,
        /// nothing is found that month.
        /// </summary>
        static void Deposits(World w)
        {
            // About three finds a year over the whole world.
            if (w.rnd.Next(4) != 0) return;
            MapData m = w.map;
            for (int tries = 0; tries < 30; tries++)
            {
                // Tiles within two cells of the map edge are never chosen.
                int x = w.rnd.Next(2, m.W - 2), y = w.rnd.Next(2, m.H - 2);
                int i = m.Idx(x, y);
                int o = m.owner[i];
                // Only dry, owned tiles of a living country without a river, a building or an
                // existing deposit (deposit below 0 means none) qualify.
                if (o < 0 || !w.countries[o].alive || m.IsWater(x, y) || m.deposit[i] >= 0 || m.river[i] || m.building[i] != null) continue;
                // Sums the weights of the resources allowed on this biome, e.g. Hills allows all
                // but oil and gas: 12+8+6+4+3+3+3+12 = 51.
                int total = 0;
                for (int k = 0; k < DepRes.Length; k++)
                    if (Array.IndexOf(DepBiomes[k], m.biome[i]) >= 0) total += DepWeight[k];
                if (total == 0) continue;
                // Walks the same resources subtracting weights until pick goes negative, e.g. pick
                // 20 on Hills: 20−12 = 8, 8−8 = 0, 0−6 < 0 gives bauxite.
                int pick = w.rnd.Next(total);
                for (int k = 0; k < DepRes.Length; k++)
                {
                    if (Array.IndexOf(DepBiomes[k], m.biome[i]) < 0) continue;
                    pick -= DepWeight[k];
                    if (pick >= 0) continue;
                    m.deposit[i] = (int)DepRes[k];
                    w.Notify(w.countries[o], "Геологи открыли новое месторождение: " + ResDB.Names[(int)DepRes[k]], 1);
                    onDepositFound?.Invoke(x, y);
                    return;
                }
            }
        }

        // ---------- боеголовки ----------

        static void Silos(World w, Country c)
        {
            // Count avoids scanning buildings for countries that have no silo.
            if (c.Count("nukesilo") == 0) return;
            MilState m = c.mil;
            int silos = 0, cap = 0;
            foreach (Building b in c.buildings)
                if (b.def.id == "nukesilo" && b.Working) { silos++; cap += 1 + b.level; }   // запас — 2 на первом уровне
            if (silos == 0) return;
            // One warhead in a year and a half per silo; at 1 the progress holds until there is room and material.
            m.siloProgress = Mathf.Min(1f, m.siloProgress + silos / 18f);
            // At most one warhead a month, and only when progress is full, storage has room and 5
            // uranium and 10 electronics are in stock.
            if (m.siloProgress < 1f || m.nukes >= cap || c.stock[Res.Uranium] < 5f || c.stock[Res.Electronics] < 10f) return;
            c.stock[Res.Uranium] -= 5f; c.cons[(int)Res.Uranium] += 5f;
            c.stock[Res.Electronics] -= 10f; c.cons[(int)Res.Electronics] += 10f;
            m.nukes++;
            // Because progress never exceeds 1, this always leaves 0.
            m.siloProgress -= 1f;
            w.Notify(c, "Собрана ядерная боеголовка (всего " + m.nukes + ")", 1);
        }

        // ---------- ежемесячно ----------

        /// <summary>Ежемесячная работа: боеголовки, события, месторождения. Вызывается из World.Tick.</summary>
        public static void Tick(World w)
        {
            // Silos run first, then events, then deposits; this order fixes the sequence of w.rnd
            // draws.
            foreach (Country c in w.countries)
                if (c.alive) Silos(w, c);
            Events(w);
            Deposits(w);
        }
    }
}
