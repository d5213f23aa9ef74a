/*
 * Runs one month of a country's economy. Tick advances construction, rebuilds housing, labor,
 * jobs, storage and trade capacity, settles fleet and power, then produces in two passes so power
 * plants fix the power allocation before consumers use it. It then feeds people, serves wants,
 * moves education, health and happiness, books income and costs, handles bankruptcy, grows and
 * moves population, advances research and clamps stocks. In dry mode it skips construction,
 * consumption, growth and research and returns before money is booked, refreshing derived figures.
 * Add and Use keep the prod and cons tallies in step with stock changes.
 */
using System;
using UnityEngine;

namespace WorldOfObmerex
{
    public static class Economy
    {
        /// <summary>
        /// One consumer want: perK is the amount needed per 1000 people before the era surcharge,
        /// weight its share in goodsSat, and era the first era in which it counts.
        /// </summary>
        public struct Want
        {
            public Res res;
            public float perK;
            public float weight;
            public int era;

            public Want(Res r, float p, float w, int e)
            {
                res = r;
                perK = p;
                weight = w;
                era = e;
            }
        }

        public static readonly Want[] Wants = new Want[]
        {
            new Want(Res.Goods, 0.4f, 3f, 0), new Want(Res.Clothes, 0.12f, 2f, 0),
            new Want(Res.Furniture, 0.04f, 1f, 0), new Want(Res.Tools, 0.03f, 1f, 0),
            new Want(Res.Wine, 0.03f, 0.5f, 0), new Want(Res.Tea, 0.02f, 0.5f, 0),
            new Want(Res.Coffee, 0.02f, 0.5f, 0), new Want(Res.Tobacco, 0.02f, 0.5f, 0),
            new Want(Res.Drinks, 0.1f, 1f, 1), new Want(Res.Sweets, 0.05f, 1f, 1),
            new Want(Res.Paper, 0.04f, 1f, 1), new Want(Res.Pharma, 0.03f, 2f, 2),
            new Want(Res.Cars, 0.012f, 3f, 2), new Want(Res.Appliances, 0.03f, 2f, 3),
            new Want(Res.Computers, 0.015f, 2f, 3), new Want(Res.Phones, 0.03f, 2f, 4),
        };

        /// <summary>
        /// Adds to the stock and records the amount as produced this month.
        /// </summary>
        static void Add(Country c, Res r, float a)
        {
            c.stock[r] += a;
            c.prod[(int)r] += a;
        }

        /// <summary>
        /// Subtracts with no floor of its own and records the amount as consumed; storable stocks
        /// are clamped to zero at the end of Tick.
        /// </summary>
        static void Use(Country c, Res r, float a)
        {
            c.stock[r] -= a;
            c.cons[(int)r] += a;
        }

        /// <summary>
        /// Fraction of full operation the inputs in stock allow: the smallest stock/need over all
        /// inputs, clamped to 0..1, and 1 with no inputs. With eff 2 and an input of 3, need is 6,
        /// so a stock of 3 gives 0.5. Callers pass eff already multiplied by the level multiplier.
        /// </summary>
        static float InputRatio(Country c, BuildingDef d, float eff)
        {
            if (eff <= 0f) return 0f;
            float r = 1f;
            foreach (ResAmount ra in d.inputs)
            {
                float need = ra.amount * eff;
                if (need <= 0f) continue;
                r = Mathf.Min(r, Mathf.Clamp01(c.stock[ra.res] / need));
            }
            return r;
        }

        /// <summary>
        /// Nutrition-weighted total of food stocks, ignoring negative stocks.
        /// </summary>
        public static float FoodStock(Country c)
        {
            float f = 0f;
            for (int i = 0; i < ResDB.Count; i++)
            {
                if (ResDB.Nutrition[i] > 0f)
                    f += Mathf.Max(0f, c.stock.v[i]) * ResDB.Nutrition[i];
            }
            return f;
        }

        /// <summary>
        /// Feeds need nutrition units (one per 1000 people as called from Tick). Non-grain foods
        /// are spread evenly first, then two top-up passes take any remaining non-grain food and
        /// finally grain. Sets foodSat and foodVariety, the number of foods that each covered at
        /// least 5% of need.
        /// </summary>
        static void Eat(Country c, float need)
        {
            if (need <= 0f)
            {
                c.foodSat = 1f;
                c.foodVariety = 0;
                return;
            }
            // Grain stays out of the even split and the variety count and is eaten only as a last
            // resort.
            int wheat = (int)Res.Grain;
            int kinds = 0;
            for (int i = 0; i < ResDB.Count; i++)
                if (i != wheat && ResDB.Nutrition[i] > 0f && c.stock.v[i] > 0.01f) kinds++;
            float got = 0f;
            int diverse = 0;
            if (kinds > 0)
            {
                // Example: need 10 and three foods of nutrition 1 with stocks 2, 5 and 5 give
                // shares of 3.33; they supply 2, 3.33 and 3.33, so got is 8.67 and all three count
                // as diverse.
                float share = need / kinds;
                for (int i = 0; i < ResDB.Count; i++)
                {
                    float nu = ResDB.Nutrition[i];
                    if (i == wheat || nu <= 0f || c.stock.v[i] <= 0.01f) continue;
                    float use = Mathf.Min(c.stock.v[i], share / nu);
                    Use(c, (Res)i, use);
                    got += use * nu;
                    if (use * nu >= need * 0.05f) diverse++;
                }
            }
            // Continuing the example, pass 0 takes the missing 1.33 from the 1.67 left of the
            // second food, so grain is untouched and foodSat is 1.
            for (int pass = 0; pass < 2 && got < need - 0.001f; pass++)
            {
                for (int i = 0; i < ResDB.Count && got < need - 0.001f; i++)
                {
                    float nu = ResDB.Nutrition[i];
                    // Parsed as (i == wheat) != (pass == 1): pass 0 skips grain and pass 1 skips
                    // every other food.
                    if (nu <= 0f || i == wheat != (pass == 1) || c.stock.v[i] <= 0.01f) continue;
                    float use = Mathf.Min(c.stock.v[i], (need - got) / nu);
                    Use(c, (Res)i, use);
                    got += use * nu;
                }
            }
            // Fed within the top-up's tolerance counts as fed in full.
            c.foodSat = got >= need - 0.001f ? 1f : Mathf.Clamp01(got / need);
            c.foodVariety = diverse;
        }

        public static void Tick(World w, Country c, bool dry)
        {
            MapData m = w.map;
            Array.Clear(c.prod, 0, c.prod.Length);
            Array.Clear(c.cons, 0, c.cons.Length);
            // In dry mode wants are not served, so every entry reads -1.
            if (dry)
                for (int s = 0; s < c.wantSat.Length; s++) c.wantSat[s] = -1f;
            if (!dry)
            {
                // Loops over a copy so the loop stays valid even if completing or upgrading a
                // building changes c.buildings.
                Building[] snap = c.buildings.ToArray();
                foreach (Building b in snap)
                {
                    // Only unfinished buildings and running upgrades advance.
                    if (b.built && !b.upgrading) continue;
                    // Progress is in months: a bankrupt country gains 0.25 per tick, and 0.02
                    // construction machines, if in stock, speed each site by half again, giving
                    // 1.5 or 0.375.
                    float spd = c.bankrupt ? 0.25f : 1f;
                    if (c.stock[Res.ConMachines] >= 0.02f)
                    {
                        Use(c, Res.ConMachines, 0.02f);
                        spd *= 1.5f;
                    }
                    if (!b.built)
                    {
                        b.progress += spd;
                        if (b.progress >= b.def.buildMonths) w.Complete(b);
                    }
                    else
                    {
                        b.upProgress += spd;
                        if (b.upProgress >= w.UpgradeMonths(b)) w.FinishUpgrade(b);
                    }
                }
            }
            float pop = 0f, houses = 0f;
            foreach (City ct in c.cities)
                ct.housing = ct.baseHousing * (1f + 0.3f * c.era);
            foreach (Building b in c.buildings)
            {
                if (b.built && b.def.housing > 0 && b.city != null && b.city.owner == c)
                    b.city.housing += b.def.housing * b.LM;
            }
            foreach (City ct in c.cities)
            {
                pop += ct.population;
                houses += ct.housing;
            }
            c.population = pop;
            c.housing = houses;
            // Share of working-age people kept out of the workforce, shrinking with era and
            // education and held in 0.1..0.5: era 2 and education 50 give 0.29.
            float yf = Mathf.Clamp(0.5f - 0.08f * c.era - c.education * 0.001f, 0.1f, 0.5f);
            // This pool before the youth cut is also the denominator of unemployment further down.
            float labor = pop * 0.45f;
            c.labor = Mathf.Max(0f, labor * (1f - yf) - Military.LaborDrain(c));
            float jobs = 0f;
            float store = 1000f, tm = 100f;
            float upkeep = 0f;
            foreach (Building b in c.buildings)
            {
                if (!b.built) continue;
                float lm = b.LM;
                // Closed buildings still cost 0.4 of base upkeep and others twice the base, both
                // scaled by level; closed buildings also keep their storage and trade capacity,
                // but only working ones offer jobs.
                upkeep += b.def.upkeep * lm * (b.closed ? 0.4f : 2f);
                store += b.def.storage * lm;
                tm += b.def.tradeCap * lm;
                if (b.Working) jobs += b.def.workers * c.workerMult * lm;
            }
            c.jobs = jobs;
            c.storageCap = store;
            // Trade penalties stack: blockade, limits and sanctions together leave 0.25 × 0.5 ×
            // 0.3 = 3.75% of capacity.
            if (c.mil.blockaded) tm *= 0.25f;
            if (w.diplo != null && w.diplo.TradeLimited(c)) tm *= 0.5f;
            if (w.un != null && w.un.Sanctioned(w, c)) tm *= 0.3f;
            c.tradeCap = tm;
            if (!dry) c.tradeUsed = 0f;
            // Every building runs at the share of jobs that can be filled: 900 workers for 1200
            // jobs gives 0.75.
            float satLabor = jobs > 0f ? Mathf.Min(1f, c.labor / jobs) : 1f;
            float unrestMul = c.bankrupt ? 0.6f : 1f;
            if (!dry)
            {
                float ff = 1f;
                int nt = 0;
                float sat = 0f;
                // Trucks are needed only once automobiles is known, locomotives whenever there are
                // rails. fleetFactor is 0.6 plus 0.4 times the average fill, so half the trucks
                // and all the locomotives give 0.9; it scales Logistics and keeps its last value
                // in dry mode.
                if (c.roads > 0 && c.techs.Contains("automobiles"))
                {
                    float need = c.roads * 0.03f;
                    float got = Mathf.Min(Mathf.Max(0f, c.stock[Res.Trucks]), need);
                    Use(c, Res.Trucks, got);
                    sat += got / need;
                    nt++;
                }
                if (c.rails > 0)
                {
                    float need = c.rails * 0.02f;
                    float got = Mathf.Min(Mathf.Max(0f, c.stock[Res.Locomotives]), need);
                    Use(c, Res.Locomotives, got);
                    sat += got / need;
                    nt++;
                }
                if (nt > 0) ff = 0.6f + 0.4f * sat / nt;
                c.fleetFactor = ff;
            }
            bool elec = c.techs.Contains("electricity");
            float supply = 0f, demand = 0f;
            // First pass covers power plants only, so supply is known before consumers are
            // throttled; plant output scales with OutMult(level), and demand counts only once
            // electricity is known.
            foreach (Building b in c.buildings)
            {
                if (!b.Working) continue;
                BuildingDef d = b.def;
                float lm = b.LM;
                if (d.powerMake > 0f)
                {
                    float eff = satLabor * unrestMul * (1f - b.damage);
                    eff *= InputRatio(c, d, eff * lm);
                    if (!dry)
                        foreach (ResAmount ra in d.inputs) Use(c, ra.res, ra.amount * eff * lm);
                    supply += d.powerMake * eff * BuildingDB.OutMult(b.level);
                    b.efficiency = eff;
                }
                else if (d.powerUse > 0f && elec)
                    demand += d.powerUse * lm;
            }
            // Households add 0.4 per 1000 people once electricity is known.
            if (elec) demand += pop / 1000f * 0.4f;
            // With 60 supply against 80 demand every power-using building runs at 0.75; no demand
            // means full allocation.
            float allocation = demand <= 0f ? 1f : Mathf.Min(1f, supply / demand);
            c.powerSupply = supply;
            c.powerDemand = demand;
            float science = 2f + c.education * 0.02f;
            float commerce = 0f, admin = 0f, happyBonus = 0f;
            float eduCap = 0f, healthCap = 0f;
            float logisticsMult = 1f + c.Logistics;
            float mobGoods = Military.MobGoods[c.mil.mobilization];
            bool robotics = c.techs.Contains("robotics");
            foreach (Building b in c.buildings)
            {
                if (!b.built) continue;
                BuildingDef d = b.def;
                // Non-working buildings report zero efficiency; working power plants were handled
                // in the first pass and keep the efficiency set there.
                if (!b.Working) { b.efficiency = 0f; continue; }
                if (d.powerMake > 0f) continue;
                float lm = b.LM;
                float eff = satLabor * unrestMul * (1f - b.damage);
                if (d.powerUse > 0f && elec) eff *= allocation;
                // Efficiency chains labor fill, the bankruptcy penalty, damage, power allocation
                // and input availability.
                eff *= InputRatio(c, d, eff * lm);
                float boost = 1f;
                if (!dry)
                {
                    foreach (ResAmount ra in d.inputs)
                        Use(c, ra.res, ra.amount * eff * lm);
                    // A booster applies only if its full amount is in stock; each one used
                    // multiplies output by 1 plus its bonus.
                    foreach (Booster bo in d.boosts)
                    {
                        float need = bo.amount * lm * eff;
                        if (need > 0f && c.stock[bo.res] >= need)
                        {
                            Use(c, bo.res, need);
                            boost *= 1f + bo.bonus;
                        }
                    }
                    bool indC = BuildingDB.IsIndustry(d.cat);
                    // Industry also uses machines for ×1.15 and, with robotics, robots for ×1.3,
                    // each only when the full amount is present.
                    if (indC && eff > 0f)
                    {
                        float need = 0.03f * lm * eff;
                        if (c.stock[Res.Machines] >= need)
                        {
                            Use(c, Res.Machines, need);
                            boost *= 1.15f;
                        }
                        float robotNeed = 0.005f * lm * eff;
                        if (robotics && c.stock[Res.Robots] >= robotNeed)
                        {
                            Use(c, Res.Robots, robotNeed);
                            boost *= 1.3f;
                        }
                    }
                    // Output multiplier: logistics, level, boosts and, for countries other than
                    // the player, the difficulty's industry factor, then the farm, mine or
                    // industry multiplier; farms on fertile places also scale by 0.5 plus the
                    // tile's fertility.
                    float om = logisticsMult * BuildingDB.OutMult(b.level) * boost
                        * (c.isPlayer ? 1f : Difficulty.Industry[w.difficulty]);
                    if (BuildingDB.IsFarm(d.cat))
                        om *= c.farmMult * (d.place == Place.Fertile
                            ? 0.5f + m.fertility[m.Idx(b.x, b.y)] : 1f);
                    else if (BuildingDB.IsMine(d.cat)) om *= c.mineMult;
                    else if (indC) om *= c.indMult;
                    // Outputs of resource category 2 scale by the mobilization factor.
                    foreach (ResAmount ra in d.outputs)
                        Add(c, ra.res, ra.amount * eff * om * (ResDB.Category[(int)ra.res] == 2 ? mobGoods : 1f));
                    // Extra outputs appear once the building's level reaches the matching
                    // extraLevel entry.
                    for (int k = 0; k < d.extraOut.Length; k++)
                        if (b.level >= d.extraLevel[k])
                            Add(c, d.extraOut[k].res, d.extraOut[k].amount * eff * om);
                }
                b.efficiency = eff;
                // These totals run in dry mode too, with boost left at 1. Labs scale with
                // education (0.5 at 0, 1.5 at 100); admin and happiness scale with the raw level,
                // the rest with LM.
                science += d.science * eff * lm * boost * (d.id == "lab" ? 0.5f + c.education / 100f : 1f);
                commerce += d.commerce * eff * lm;
                admin += d.admin * eff * b.level;
                happyBonus += d.happiness * eff * b.level;
                eduCap += d.eduCap * eff * lm * boost;
                healthCap += d.healthCap * eff * lm * boost;
            }
            // City size adds commerce 4·lv² and education, health and happiness capacity at higher
            // ranks: rank 5 gives 100 commerce, 4500 eduCap and 4000 healthCap.
            foreach (City ct in c.cities)
            {
                int lv = ct.level;
                commerce += 4f * lv * lv;
                if (lv >= 3) eduCap += 1500f * (lv - 2);
                if (lv >= 4) healthCap += 2000f * (lv - 3);
                if (lv >= 6) happyBonus += 1f;
            }
            // Runs before the happiness target and the balance, which read leisureHappy,
            // trafficPenalty and tourismIncome.
            Leisure.Tick(w, c, dry, pop);
            float milCost = 0f;
            if (!dry)
            {
                Eat(c, pop / 1000f);
                float wSum = 0f, wGot = 0f;
                for (int k = 0; k < Wants.Length; k++)
                {
                    Want wt = Wants[k];
                    int ri = (int)wt.res;
                    // Wants from later eras are marked -1 and left out of goodsSat.
                    if (wt.era > c.era) { c.wantSat[ri] = -1f; continue; }
                    // Need grows 20% per era; each unit consumed adds a quarter of its base price
                    // to commerce.
                    float need = pop / 1000f * wt.perK * (1f + 0.2f * c.era);
                    float got = Mathf.Min(Mathf.Max(0f, c.stock[wt.res]), need);
                    Use(c, wt.res, got);
                    float s = need > 0f ? got / need : 1f;
                    c.wantSat[ri] = s;
                    wSum += wt.weight;
                    wGot += wt.weight * s;
                    commerce += got * ResDB.BasePrice[ri] * 0.25f;
                }
                // Weighted average of fills: Goods (weight 3) half served and Clothes (weight 2)
                // fully served give (1.5 + 2) / 5 = 0.7.
                c.goodsSat = wSum > 0f ? wGot / wSum : 1f;
                milCost = c.mil.upkeep;
            }
            c.powerSat = c.techs.Contains("electricity") ? allocation : 1f;
            float ppl = Mathf.Max(1f, pop);
            // Jobless share of the full working-age pool, clamped to 0..1.
            c.unemployment = labor > 0f ? Mathf.Clamp01((c.labor - jobs) / labor) : 0f;
            float eduTarget = 8f + 92f * Mathf.Clamp01(eduCap / ppl);
            // Health target from tech, food variety (up to 12) and health capacity per head,
            // halved at zero food satisfaction.
            float hTarget = (25f + c.techHealth + Mathf.Min(12f, c.foodVariety * 2f)
                + 60f * Mathf.Clamp01(healthCap / ppl)) * (0.5f + 0.5f * c.foodSat);
            if (!dry)
            {
                // Education and health move at most 0.4 and 0.5 points a month toward their
                // targets.
                c.education = Mathf.MoveTowards(c.education, eduTarget, 0.4f);
                c.health = Mathf.MoveTowards(c.health, Mathf.Clamp(hTarget, 0f, 100f), 0.5f);
            }
            c.income = (0.6f + 0.5f * c.era + c.education / 100f * 1.5f)
                * (1f - c.unemployment * 0.5f) * (0.7f + 0.3f * c.goodsSat);
            float housing = Mathf.Clamp01(houses / ppl);
            // Weights sum to 1, so living stays in 0..100 while health does; income counts fully
            // at 4.
            c.living = 100f * (0.3f * c.foodSat + 0.15f * c.goodsSat + 0.15f * c.powerSat
                + 0.15f * c.health / 100f + 0.1f * housing + 0.15f * Mathf.Min(1f, c.income / 4f));
            // Tax above 20% costs 1.5 happiness per point, while the bonus below it is cut to 0.4:
            // 30% costs 15 and 10% gives +6.
            float tax = (c.taxRate - 0.2f) * 150f;
            if (tax < 0f) tax *= 0.4f;
            float happyTarget = 22f + 0.6f * c.living + Mathf.Min(12f, happyBonus)
                + Mathf.Min(8f, c.foodVariety) + c.techHappy + c.leisureHappy - c.trafficPenalty
                - tax - c.unemployment * 20f - c.warExhaustion * 0.5f - (c.bankrupt ? 10f : 0f)
                - Military.MobHappy[c.mil.mobilization];
            // Happiness moves at most 2 points a month.
            if (!dry) c.happiness = Mathf.MoveTowards(c.happiness, Mathf.Clamp(happyTarget, 0f, 100f), 2f);
            // Admin raises tax revenue by at most 40%.
            c.taxIncome = pop / 1000f * c.income * c.taxRate * 40f * (1f + Mathf.Min(0.4f, admin))
                * (c.isPlayer ? 1f : Difficulty.Income[w.difficulty]);
            c.commerceIncome = (commerce + c.roads * 10f + c.rails * 25f) * c.commerceMult;
            c.upkeepCost = upkeep;
            c.armyCost = dry ? c.mil.upkeep : milCost;
            // Social spending grows with the square of the era.
            c.socialCost = pop / 1000f * (0.3f + 0.9f * c.era * c.era);
            c.lastBalance = c.taxIncome + c.commerceIncome + c.tourismIncome - c.upkeepCost - c.armyCost - c.socialCost;
            c.sciencePerMonth = science * c.sciMult * (c.isPlayer ? 1f : Difficulty.Science[w.difficulty]);
            // The dry pass stops here, before money, growth and research.
            if (dry)
            {
                Military.UpdatePower(w, c);
                return;
            }
            c.stock[Res.Money] += c.lastBalance;
            HandleBankruptcy(w, c);
            City fullest = null, emptiest = null;
            float bestFull = 0f, bestEmpty = float.MaxValue;
            foreach (City ct in c.cities)
            {
                // Base monthly growth is 0.004 at health 60 and happiness 60. Food satisfaction
                // under 0.9 replaces it with a loss (0.5 gives -1.2%), a full city shrinks by
                // 0.08%, and otherwise growth slows as free room falls under 15% of housing while
                // tourist appeal adds up to 80%.
                float g = 0.004f * (0.4f + c.health / 100f) * (0.4f + c.happiness / 100f);
                float room = ct.housing - ct.population;
                if (c.foodSat < 0.9f)
                    g = -(0.9f - c.foodSat) * 0.03f;
                else if (room <= 0f)
                    g = -0.0008f;
                else
                {
                    g *= Mathf.Clamp01(room / (0.15f * ct.housing));
                    g *= 1f + ct.attract * 0.8f;
                }
                // Unhappiness below 25 takes another 0.2%, and no city falls below 100 people.
                if (c.happiness < 25f) g -= 0.002f;
                ct.population = Mathf.Max(100f, ct.population * (1f + g));
                // migration between a country's own cities
                float ratio = ct.population / Mathf.Max(1f, ct.housing);
                if (ratio > bestFull) { bestFull = ratio; fullest = ct; }
                if (ratio < bestEmpty) { bestEmpty = ratio; emptiest = ct; }
            }
            // One migration step a month from the fullest city (over 97% of housing) to the
            // emptiest (under 85%): the lesser of 0.4% of the fullest's people and 10% of the
            // emptiest's free room.
            if (fullest != null && emptiest != null && fullest != emptiest && bestFull > 0.97f && bestEmpty < 0.85f)
            {
                float mv = Mathf.Min(fullest.population * 0.004f, (emptiest.housing - emptiest.population) * 0.1f);
                fullest.population -= mv;
                emptiest.population += mv;
            }
            foreach (City ct in c.cities)
            {
                int was = ct.level;
                ct.UpdateLevel();
                // Only rises are announced; ranks can also fall silently.
                if (ct.level > was)
                    w.Notify(c, ct.name + " вырос: теперь это " + ct.LevelName.ToLower(), 1);
            }
            // Progress adds this month's science; with nothing being researched, science banks
            // into the Science stock instead, capped at 300.
            if (c.researching != null)
            {
                c.researchProgress += c.sciencePerMonth;
                if (c.researchProgress >= w.TechCost(c.researching))
                {
                    TechDef t = c.researching;
                    int oldEra = c.era;
                    c.techs.Add(t.id);
                    c.researching = null;
                    c.researchProgress = 0f;
                    // Recalc refreshes era and multipliers so the new tech takes effect at once.
                    c.Recalc();
                    w.Notify(c, "Изучена технология: " + t.name, 1);
                    if (c.era > oldEra)
                        w.Notify(c, "Страна вошла в новую эпоху — " + TechDB.EraNames[c.era], 1);
                }
            }
            else
                c.stock[Res.Science] = Mathf.Min(300f, c.stock[Res.Science] + c.sciencePerMonth);
            // Storable stocks end the month within 0..storageCap; any excess is lost.
            for (int i = 0; i < ResDB.Count; i++)
            {
                if (!ResDB.Storable((Res)i)) continue;
                if (c.stock.v[i] < 0f) c.stock.v[i] = 0f;
                if (c.stock.v[i] > c.storageCap) c.stock.v[i] = c.storageCap;
            }
            Military.UpdatePower(w, c);
        }

        /// <summary>
        /// Debt beyond 3000 plus 0.05 per person is pinned at that limit and costs 0.5 happiness;
        /// 100000 people allow 8000. Below -300 the country is bankrupt and closes one industry,
        /// commerce or science building per call; from 0 up it recovers and reopens up to three
        /// closed buildings per call in list order. Between -300 and 0 nothing changes.
        /// </summary>
        static void HandleBankruptcy(World w, Country c)
        {
            float money = c.stock[Res.Money];
            float loan = 3000f + c.population * 0.05f;
            if (money < -loan)
            {
                c.stock[Res.Money] = money = -loan;
                c.happiness = Mathf.Max(0f, c.happiness - 0.5f);
            }
            if (money < -300f)
            {
                if (!c.bankrupt)
                {
                    c.bankrupt = true;
                    w.Notify(c, "Казна пуста! Стройки замедлены, предприятия закрываются.", 2);
                }
                Building pick = null;
                int found = 0;
                foreach (Building b in c.buildings)
                {
                    if (!b.built || b.closed) continue;
                    if (!BuildingDB.IsIndustry(b.def.cat) && b.def.cat != BCat.Commerce && b.def.cat != BCat.Science) continue;
                    found++;
                    // Picks one candidate in a single pass, replacing the pick when the draw is 0,
                    // so each new candidate takes over with chance 1/found if Next draws
                    // uniformly.
                    if (w.rnd.Next(found) == 0) pick = b;
                }
                if (pick != null)
                {
                    pick.closed = true;
                    w.Notify(c, "Закрыто из-за кризиса: " + pick.Name, 2);
                }
            }
            else if (money >= 0f)
            {
                if (c.bankrupt)
                {
                    c.bankrupt = false;
                    w.Notify(c, "Финансовый кризис преодолён.", 1);
                }
                int opened = 0;
                foreach (Building b in c.buildings)
                {
                    // Reopens any closed building, whatever closed it.
                    if (!b.closed) continue;
                    b.closed = false;
                    if (++opened >= 3) break;
                }
            }
        }
    }
}
