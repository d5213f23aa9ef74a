/*
 * Runs one computer-controlled country per call. Military logic runs on every call. Research
 * choice, tax adjustment, market trades and a few construction attempts run only on the country's
 * planning months, and diplomacy runs yearly. Construction goes through Build, a priority ladder
 * that stops at the first successful action. Its helpers share the rule that cash must exceed the
 * cost plus a reserve. Ensure follows production chains recursively, so an input's producer is
 * built before the building that consumes it. Every random choice draws on the world's shared
 * generator w.rnd.
 */
using UnityEngine;
using System;

namespace WorldOfObmerex {
    public static class AIController {
        public static void Tick(World w, Country c) {
            // Countries without cities or a capital are skipped entirely, military logic included,
            // because later steps index the city list and use the capital.
            if (c.cities.Count == 0 || c.capital == null) return;
            // Time spent in military logic is added, in stopwatch ticks, to profiling slot 5.
            var seMil = System.Diagnostics.Stopwatch.StartNew(); MilitaryAI.Tick(w, c); World.prof[5]+=seMil.ElapsedTicks;
            // Planning runs only when month plus id is a multiple of 3, so the id spreads
            // countries over three phases; country 4, for example, plans in months 2, 5, 8 and so
            // on.
            if ((w.month + c.id) % 3 != 0) return;
            Research(w, c);
            Budget(c);
            Trade(w, c);
            if (!c.bankrupt && c.stock[Res.Money] > 200f) {
                // One attempt plus one per full 5000 money, with at most three extra: 4800 gives 1
                // attempt, 12000 gives 1+2=3, and 40000 gives 1+3=4.
                int builds = 1 + Mathf.Clamp(Mathf.FloorToInt(c.stock[Res.Money] / 5000f), 0, 3);
                for (int i = 0; i < builds; i++) Build(w, c);
            }
            // Diplomacy runs once a year per country. The id * 7 offset staggers countries across
            // months and, as 7 leaves 1 over 3, always falls on one of this country's planning
            // months above.
            if ((w.month + c.id * 7) % 12 == 0) Diplo(w, c);
        }

        /// <summary>
        /// Tax moves by 0.01 per planning pass. It rises after a loss when cash is under 3000,
        /// capped at 0.36. It falls after a profit when cash is over 8000, but never below 0.2, and
        /// a rate already at or under 0.2 is left alone.
        /// </summary>
        static void Budget(Country c) {
            float cash = c.stock[Res.Money];
            if (c.lastBalance < 0 && cash < 3000f) c.taxRate = Mathf.Min(0.36f, c.taxRate + 0.01f);
            else if (c.lastBalance > 0 && cash > 8000f && c.taxRate > 0.2f) c.taxRate = Mathf.Max(0.2f, c.taxRate - 0.01f);
        }

        // boost job shortfall: upgrade working buildings, else build essential buildings
        static bool Jobs(World w, Country c) {
            // Twelve random draws, with repeats allowed, instead of a full scan; the building list
            // must be nonempty for the index to be valid.
            for (int k = 0; k < 12; k++) {
                Building b = c.buildings[w.rnd.Next(c.buildings.Count)];
                if (b.def.workers <= 0 || !b.built || b.upgrading || b.level >= b.def.maxLevel || b.efficiency < 0.6f || b.def.cat == BCat.Military) continue;
                bool overstocked = false;
                // An output other than science or grain filling over 60% of storage blocks the
                // upgrade; with a cap of 500, a stock above 300 counts.
                foreach (var o in b.def.outputs) if (o.res != Res.Science && o.res != Res.Grain && c.stock[o.res] > c.storageCap * 0.6f) overstocked = true;
                // Keeps 500 money spare on top of the upgrade price.
                if (overstocked || c.stock[Res.Money] < w.UpgradeCost(c, b) + 500f) continue;
                // Upgrade reports success by returning null; any other result counts as a failed
                // draw, and the loop continues.
                if (w.Upgrade(c, b) == null) return true;
            }
            // Fallback when no upgrade happened: four random picks from these ids, repeats
            // possible. A pick is built only if every input is stocked at ten times its per-unit
            // amount.
            string[] need = { "factory", "market", "machineplant", "lab", "university", "hospital", "townhall" };
            for (int i = 0; i < 4; i++) {
                string id = need[w.rnd.Next(need.Length)];
                var def = BuildingDB.Get(id);
                bool inOk = true;
                foreach (var ri in def.inputs) if (c.stock[ri.res] < ri.amount * 10f) inOk = false;
                if (inOk && TryBuild(w, c, id)) return true;
            }
            return false;
        }

        static void Research(World w, Country c) {
            // Only one research project runs at a time.
            if (c.researching != null) return;
            TechDef best = null;
            float bc = float.MaxValue;
            foreach (var t in TechDB.All) {
                if (!c.CanResearch(t) || !w.TechYearOk(t)) continue;
                // Each cost is scaled by a random factor in [0.8, 1.2), so the cheapest tech
                // usually wins but not always: a 110-cost tech drawn at 0.8 (88) beats a 100-cost
                // tech drawn at 1.0.
                float cost = t.cost * (0.8f + (float)w.rnd.NextDouble() * 0.4f);
                if (cost < bc) { bc = cost; best = t; }
            }
            // If no tech is both researchable and allowed by the world's year, nothing starts.
            if (best != null) w.StartResearch(c, best);
        }

        /// <summary>
        /// The food kinds Chains tries to add when diet variety is too low.
        /// </summary>
        static readonly Res[] FoodKinds = {Res.Bread, Res.Vegetables, Res.Meat, Res.Milk, Res.Fish, Res.Fruit, Res.Eggs, Res.Cheese, Res.Canned};

        /// <summary>
        /// Counts buildings of the id in every state, unfinished ones included, so construction
        /// already under way counts toward Want targets.
        /// </summary>
        internal static int Planned(Country c, string id) {
            int n = 0; foreach (var b in c.buildings) if (b.def.id == id) n++; return n;
        }

        /// <summary>
        /// Returns false with no side effects unless the building is unlocked and affordable,
        /// leaves 250 money spare, and has a free spot. Without a given city, a random city of the
        /// country is used.
        /// </summary>
        internal static bool TryBuild(World w, Country c, string id, City near = null, bool fertile = false) {
            var def = BuildingDB.Get(id);
            if (!w.Unlocked(c, def) || !w.CanAfford(c, def)) return false;
            if (c.stock[Res.Money] < w.MoneyCost(c, def) + 250f) return false;
            City city = near ?? c.cities[w.rnd.Next(c.cities.Count)];
            // The search radius is 12 around the city for fertile-land buildings and 45 otherwise;
            // buildings that need a city use 8, which overrides the fertile radius.
            int range = def.place == Place.Fertile ? 12 : 45; if (def.needsCity) range = 8;
            if (!w.FindSpot(c, def, city.x, city.y, range, fertile, out Vector2Int s)) return false;
            w.PlaceBuilding(def, s.x, s.y, c, false, 1);
            return true;
        }

        /// <summary>
        /// The target is floored, so 0.5 + pop/20000 with 15000 people gives floor(1.25) = 1
        /// building, and any target under 1 means none.
        /// </summary>
        static bool Want(World w, Country c, string id, float target, City near = null) {
            if (Planned(c, id) >= Mathf.FloorToInt(target)) return false;
            return TryBuild(w, c, id, near);
        }

        /// <summary>
        /// True while any building of the id is under construction or upgrading; Ensure uses this
        /// to wait instead of starting another producer.
        /// </summary>
        static bool Pending(Country c, string id) {
            foreach (var b in c.buildings) if (b.def.id == id && (!b.built || b.upgrading)) return true;
            return false;
        }

        /// <summary>
        /// Chooses the lowest-level upgradeable building of the id, optionally within one city, so
        /// levels rise evenly. Needs the upgrade cost plus 250 in cash, and Upgrade returning null
        /// means success.
        /// </summary>
        internal static bool TryUpgrade(World w, Country c, string id, City near = null) {
            Building best = null;
            foreach (var b in c.buildings)
                if (b.def.id == id && b.built && !b.upgrading && b.level < b.def.maxLevel && (near == null || b.city == near) && (best == null || b.level < best.level)) best = b;
            if (best == null || c.stock[Res.Money] < w.UpgradeCost(c, best) + 250f) return false;
            return w.Upgrade(c, best) == null;
        }

        /// <summary>
        /// An input is short when its stock is under four times the per-unit amount and net output
        /// is at most 0.1; amount 5 with stock 15 and flat flow is short.
        /// </summary>
        static bool Short(Country c, Res r, float amount) => c.stock[r] < amount * 4f && c.prod[(int)r] - c.cons[(int)r] <= 0.1f;

        /// <summary>
        /// Tries the resource's producers in list order and returns true on the first build or
        /// upgrade. Recursion ends beyond depth 3, so four chain levels at most are followed.
        /// </summary>
        internal static bool Ensure(World w, Country c, Res r, int depth) {
            if (depth > 3) return false;
            foreach (var b in BuildingDB.Producers[(int)r]) {
                if (!w.Unlocked(c, b)) continue;
                // A producer still being built or upgraded ends the whole search with false, so
                // nothing more is started while it finishes.
                if (Pending(c, b.id)) return false;
                bool ok = true;
                // For each short input, the input's own producer is tried first; if that fails,
                // this producer is skipped.
                foreach (var ri in b.inputs) if (Short(c, ri.res, ri.amount)) { if (Ensure(w, c, ri.res, depth + 1)) return true; ok = false; }
                if (!ok) continue;
                // An existing producer is upgraded only with more than 100 free labor; otherwise a
                // new one is placed, on fertile land if its placement requires it.
                if (Planned(c, b.id) > 0 && c.FreeLabor > 100f && TryUpgrade(w, c, b.id)) return true;
                if (TryBuild(w, c, b.id, fertile: b.place == Place.Fertile)) return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only when the tech is known (a null tech needs none), the stock is below min, and
        /// net output is at most 0.1.
        /// </summary>
        static bool Need(World w, Country c, Res r, string tech, float min) {
            if (tech != null && !c.Has(tech)) return false;
            if (c.stock[r] >= min || c.prod[(int)r] - c.cons[(int)r] > 0.1f) return false;
            return Ensure(w, c, r, 0);
        }

        static bool Chains(World w, Country c) {
            // Required variety grows with era, so era 2 needs at least 4 kinds. Only foods not yet
            // produced are chased, with three random tries that may repeat.
            if (c.foodVariety < 2 + c.era) {
                for (int k = 0; k < 3; k++) {
                    Res f = FoodKinds[w.rnd.Next(FoodKinds.Length)];
                    if (c.prod[(int)f] <= 0.1f && Ensure(w, c, f, 0)) return true;
                }
            }
            // Wants are scanned from a random start and wrap around, so each is checked once and
            // the head of the list is not favored.
            int wi = w.rnd.Next(Economy.Wants.Length);
            for (int k = 0; k < Economy.Wants.Length; k++) {
                var wt = Economy.Wants[(wi + k) % Economy.Wants.Length];
                float s = c.wantSat[(int)wt.res];
                // Wants from later eras are skipped, as are those with negative satisfaction and
                // those at 0.8 or more.
                if (wt.era <= c.era && s >= 0 && s < 0.8f)
                    if (Ensure(w, c, wt.res, 0)) return true;
            }
            // Industrial goods are tried in this fixed order; the first success ends the pass.
            if (Need(w, c, Res.Tools, "metallurgy", 20)) return true;
            if (Need(w, c, Res.Cement, "steam", 40)) return true;
            if (Need(w, c, Res.Glass, "industrial", 30)) return true;
            if (Need(w, c, Res.MetalParts, "industrial", 20)) return true;
            if (Need(w, c, Res.Machines, "industrial", 15)) return true;
            if (Need(w, c, Res.Fertilizer, "chemistry", 20)) return true;
            if (Need(w, c, Res.Copper, "electricity", 20)) return true;
            if (Need(w, c, Res.Plastic, "oil", 10)) return true;
            if (Need(w, c, Res.Rubber, "automobiles", 10)) return true;
            // Vehicles and uranium are pursued only once roads, rails or a nuclear plant make use
            // of them.
            if (c.roads > 0 && Need(w, c, Res.Trucks, "automobiles", 2)) return true;
            if (c.rails > 0 && Need(w, c, Res.Locomotives, "steam", 1)) return true;
            if (Need(w, c, Res.Tractors, "automobiles", 2)) return true;
            if (Need(w, c, Res.Aluminium, "aviation", 20)) return true;
            if (Need(w, c, Res.ConMachines, "massprod", 1)) return true;
            if (c.Count("nuclear") > 0 && Need(w, c, Res.Uranium, "nuclear", 5)) return true;
            if (Need(w, c, Res.Chips, "computers", 10)) return true;
            if (Need(w, c, Res.Electronics, "computers", 10)) return true;
            if (Need(w, c, Res.Computers, "computers", 5)) return true;
            if (Need(w, c, Res.Robots, "robotics", 1)) return true;
            return false;
        }

        static void Build(World w, Country c) {
            // Ladder order is food, housing, power and war, then either essentials when labor is
            // scarce or the expansion list; each step returns on its first success.
            int pending = 0;
            foreach (var b in c.buildings) if (!b.built || b.upgrading) pending++;
            // Limit on concurrent construction: 3, plus one per 60000 people, plus one per full
            // 1/12 of unemployment. With 130000 people at 10% unemployment, the limit is 3+2+1 =
            // 6.
            if (pending >= 3 + Mathf.FloorToInt(c.population / 60000f) + Mathf.FloorToInt(c.unemployment * 12f)) return;
            float pop = c.population;
            // need is population in thousands; food counts as short below full satisfaction or
            // below 6 units of stock per thousand people.
            float need = pop / 1000f;
            // food supply
            if (c.foodSat < 1f || Economy.FoodStock(c) < need * 6f) {
                // With spare labor an existing farm is upgraded first; otherwise a new farm goes
                // on fertile land, and if that fails an upgrade is tried regardless of labor.
                if (c.FreeLabor > 300f && TryUpgrade(w, c, "farm")) return;
                if (TryBuild(w, c, "farm", fertile: true)) return;
                if (TryUpgrade(w, c, "farm")) return;
            }
            // housing: new houses in city with most pop/housing ratio
            if (pop > c.housing * 0.8f && c.unemployment < 0.08f) {
                // Chooses the city with the most people per housing unit; Max(1, …) prevents
                // division by zero housing.
                var crowded = c.cities[0];
                foreach (var wc in c.cities) if (wc.population / Mathf.Max(1f, wc.housing) > crowded.population / Mathf.Max(1f, crowded.housing)) crowded = wc;
                int k = 0; foreach (var b in crowded.buildings) if (b.def.id == "house") k++;
                // A city gets new houses until it has 3 plus its level; after that upgrades come
                // first, and a build without that limit is the fallback.
                if (k < 3 + crowded.level && TryBuild(w, c, "house", crowded)) return;
                if (TryUpgrade(w, c, "house", crowded)) return;
                if (TryBuild(w, c, "house", crowded)) return;
                if (TryUpgrade(w, c, "house")) return;
            }
            // power
            if (c.Has("electricity") && c.powerDemand > c.powerSupply * 0.9f) {
                // Triggered when demand exceeds 90% of supply. Upgrades come first, then new
                // plants near the capital, fuel plants only with enough fuel output or stock, and
                // finally coal mines.
                if (TryUpgrade(w, c, "hydro") || TryUpgrade(w, c, "solar")) return;
                if (TryBuild(w, c, "hydro", c.capital)) return;
                if (c.Has("nuclear") && c.stock[Res.Uranium] > 5f && (TryUpgrade(w, c, "nuclear") || TryBuild(w, c, "nuclear", c.capital))) return;
                if (c.Has("renewables") && TryBuild(w, c, "solar", c.capital)) return;
                if (c.prod[(int)Res.Gas] > 3f && (TryUpgrade(w, c, "gasplant") || TryBuild(w, c, "gasplant", c.capital))) return;
                if ((c.prod[(int)Res.Coal] > 3f || c.stock[Res.Coal] > 60f) && (TryUpgrade(w, c, "coalplant") || TryBuild(w, c, "coalplant", c.capital))) return;
                if (TryUpgrade(w, c, "coalmine")) return;
                // A target of Planned + 1 always passes Want's count check, so this is a plain
                // coal mine attempt.
                if (Want(w, c, "coalmine", Planned(c, "coalmine") + 1)) return;
            }
            // war
            if (w.diplo.AtWarAny(c) && MilitaryAI.Build(w, c)) return;
            if (c.FreeLabor < 250f) {
                // мало свободных рук: не расширяем, а строим нужное
                if (Want(w, c, "hospital", 0.5f + pop / 20000f)) return;
                if (Want(w, c, "university", 0.5f + pop / 25000f)) return;
                if (c.cities.Count < 9 && c.stock[Res.Money] > 3000f && Planned(c, "village") == 0 && TryBuild(w, c, "village")) return;
                // The warehouse attempt returns whether or not it succeeds, and the branch returns
                // anyway, so with under 250 free labor no expansion happens.
                if (Planned(c, "warehouse") < 1f + pop / 50000f) { TryBuild(w, c, "warehouse", c.capital); return; }
                return;
            }
            // High unemployment sends 70% of calls to job creation first.
            if (c.unemployment > 0.12f && w.rnd.NextDouble() < 0.7 && Jobs(w, c)) return;
            // Expansion targets scale with population and city count; markets target 1 + cc/2, so
            // 3 cities give floor(2.5) = 2.
            int cc = c.cities.Count;
            if (Want(w, c, "logging", 1f + pop / 30000f)) return;
            if (Want(w, c, "sawmill", 1f + pop / 40000f)) return;
            if (Want(w, c, "quarry", 1f + pop / 60000f)) return;
            if (Want(w, c, "market", 1f + cc / 2f)) return;
            if (Want(w, c, "university", Mathf.Min(6f, 1f + pop / 25000f))) return;
            if (Want(w, c, "coalmine", 1f + pop / 60000f)) return;
            if (Want(w, c, "ironmine", 1f + pop / 60000f)) return;
            // Steel mills are built only when both iron and coal mines exist.
            if (Planned(c, "ironmine") > 0 && Planned(c, "coalmine") > 0 && Want(w, c, "steelmill", 1f + pop / 60000f)) return;
            if (Want(w, c, "hospital", pop / 20000f)) return;
            if (Want(w, c, "factory", 1f + pop / 20000f)) return;
            if (Want(w, c, "warehouse", 1f + pop / 50000f)) return;
            if (Want(w, c, "townhall", Mathf.Min(4f, 1f + cc / 3f))) return;
            if (Want(w, c, "lab", 1f + pop / 40000f)) return;
            if (Want(w, c, "oilrig", 2)) return;
            if (Planned(c, "oilrig") > 0 && Want(w, c, "refinery", 1f + pop / 100000f)) return;
            if (Want(w, c, "port", 1)) return;
            if (Want(w, c, "gaswell", 1)) return;
            if (Want(w, c, "airport", 1)) return;
            // Leisure and chain building are random-gated, so a call can skip past them to
            // military and later steps.
            if (c.stock[Res.Money] > 3000f && w.rnd.NextDouble() < 0.25 && Leisure.AIBuild(w, c)) return;
            if (w.rnd.NextDouble() < 0.75 && Chains(w, c)) return;
            if (MilitaryAI.Build(w, c)) return;
            if (Want(w, c, "spaceport", 1)) return;
            if (c.unemployment > 0.06f && Jobs(w, c)) return;
            if (cc < 9 && c.stock[Res.Money] > 3500f && Planned(c, "village") == 0 && TryBuild(w, c, "village")) return;
            // Finally links the capital to the other cities, one link per call, in city order. For
            // each city, type 1 comes before type 2, and type 2 needs steam and over 60 steel.
            if (c.stock[Res.Money] > 1500f) {
                foreach (var city in c.cities)
                    if (city != c.capital) {
                        if (!w.LinkExists(c.capital, city, 1)) { w.BuildLink(1, c.capital, city, c); return; }
                        if (c.Has("steam") && c.stock[Res.Steel] > 60 && !w.LinkExists(c.capital, city, 2)) { w.BuildLink(2, c.capital, city, c); return; }
                    }
            }
        }

        static void Trade(World w, Country c) {
            // pop is population in thousands.
            float pop = c.population / 1000f;
            // продаём излишки
            for (int i = 0; i < ResDB.Count; i++) {
                Res r = (Res)i;
                // A fifth of the stock of any tradable resource above 75% of storage is sold each
                // pass.
                if (ResDB.Tradable(r) && c.stock[r] > c.storageCap * 0.75f) w.market.Sell(w, c, r, c.stock[r] * 0.2f);
            }
            // Basic purchases need 600 money; the industrial purchases below need 2000.
            if (c.stock[Res.Money] < 600f) return;
            // покупаем критически нужное
            if (Economy.FoodStock(c) < pop * 3f) w.market.Buy(w, c, Res.Grain, pop * 4f);
            if (c.stock[Res.Planks] < 60f) w.market.Buy(w, c, Res.Planks, 80f);
            if (c.stock[Res.Stone] < 60f) w.market.Buy(w, c, Res.Stone, 80f);
            if (c.stock[Res.Money] < 2000f) return;
            if (c.Has("industrial") && c.stock[Res.Steel] < 30f) w.market.Buy(w, c, Res.Steel, 20f);
            if (c.Count("coalplant") > 0 && c.stock[Res.Coal] < 20f) w.market.Buy(w, c, Res.Coal, 30f);
            if (c.Has("steam") && c.stock[Res.Cement] < 30f) w.market.Buy(w, c, Res.Cement, 60f);
            if (c.Has("massprod") && c.stock[Res.Glass] < 20f) w.market.Buy(w, c, Res.Glass, 40f);
            // докупаем сырьё для работающих зданий
            int bought = 0;
            // Tops up inputs of working buildings. An input covering under two uses (amount scaled
            // by LM) buys six uses, and the loop stops after four purchases per pass.
            foreach (var b in c.buildings) {
                if (!b.built || !b.Working) continue;
                foreach (var ri in b.def.inputs) {
                    float need = ri.amount * b.LM;
                    // Money is rechecked per input because each purchase spends money inside the
                    // loop.
                    if (c.stock[ri.res] < need * 2f && c.stock[Res.Money] >= 2000f) {
                        w.market.Buy(w, c, ri.res, need * 6f);
                        if (++bought >= 4) return;
                    }
                }
            }
        }

        /// <summary>
        /// For each other living country, peaceful moves are made when not at war, and then the war
        /// check follows.
        /// </summary>
        static void Diplo(World w, Country c) {
            var d = w.diplo;
            foreach (var o in w.countries) {
                if (o == c || !o.alive) continue;
                float rel = d.Rel(c, o);
                if (!d.AtWar(c, o)) {
                    // Human players get offers (kind 0 trade, kind 1 alliance) and deal offers
                    // instead of direct changes; between AI countries the symmetric flags are set
                    // at once.
                    if (o.isPlayer) {
                        if (!d.HasTrade(c, o) && rel > 20 && w.rnd.NextDouble() < 0.30) d.AddOffer(c, 0, o);
                        else if (d.HasTrade(c, o) && !d.Allied(c, o) && rel > 65 && w.rnd.NextDouble() < 0.30) d.AddOffer(c, 1, o);
                        if (w.rnd.NextDouble() < 0.30) d.AIDealOffer(c, o);
                    } else {
                        if (!d.HasTrade(c, o) && rel > 15 && w.rnd.NextDouble() < 0.30) { d.trade[o.id, c.id] = d.trade[c.id, o.id] = true; d.AddRel(c, o, 5); }
                        else if (!d.Allied(c, o) && rel > 60 && w.rnd.NextDouble() < 0.20) { d.ally[o.id, c.id] = d.ally[c.id, o.id] = true; }
                    }
                    // Relations between neighbors drift by a random integer from -9 to 5, about -2
                    // on average.
                    if (d.Neighbors(c, o) && w.rnd.NextDouble() < 0.25) d.AddRel(c, o, w.rnd.Next(-9, 6));
                }
                // Agression
                float aggr = Difficulty.Aggro[w.difficulty];
                if (o.isPlayer && w.difficulty >= 2) aggr *= 1.5f;
                bool gateOk = d.Neighbors(c, o) && !d.Allied(c, o) && d.truce[c.id, o.id] <= 0
                              && !d.AtWarAny(c) && w.month - w.startMonth > 120f / Mathf.Max(0.5f, aggr);
                // Higher aggression raises the relation threshold and lowers the required power
                // ratio. Aggr 1 needs relations below -35 and power above 1.6x plus 10; aggr 2
                // needs below -23 and 1.4x, and the ratio never drops below 1.05.
                float threshold = -35f + 12f * (aggr - 1f);
                float forceMul = Mathf.Max(1.05f, 1.6f - 0.2f * (aggr - 1f));
                // Even when every condition holds, war is declared only with chance 0.2 x aggr per
                // yearly check.
                if (gateOk && rel < threshold && c.militaryPower > o.militaryPower * forceMul + 10 && w.rnd.NextDouble() < 0.2 * aggr)
                    d.DeclareWar(c, o);
            }
        }
    }
}
