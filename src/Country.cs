/*
 * Holds one nation's state: stockpiles, known techs, buildings, cities and the monthly statistics
 * that the economy tick writes back. Recalc turns the set of known techs and the trait factors
 * into the era and the production multipliers, so it must run again whenever techs changes, as the
 * research step does after adding a tech. Derived properties such as Logistics read values kept
 * elsewhere, here the fleetFactor set by the transport step of the tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WorldOfObmerex
{
    public class Country
    {
        public int id;
        public string name;
        public Color color;
        public bool isPlayer;
        public bool alive = true;
        public string trait = "";

        /// <summary>
        /// Nation-wide factors folded into the matching multipliers by Recalc; mining has no trait
        /// factor.
        /// </summary>
        public float traitFarm = 1f, traitInd = 1f, traitSci = 1f, traitMil = 1f, traitCommerce = 1f;

        public TechDef researching;
        public float researchProgress;

        public City capital;

        public Color flag1, flag2, flag3;
        public int flagStyle;         // 0 полосы, 1 горизонт, 2 кресты, 3 диагональ, 4 центр
        public Stock stock = new Stock();
        public HashSet<string> techs = new HashSet<string>();
        public List<Building> buildings = new List<Building>();
        public List<City> cities = new List<City>();
        public MilState mil = new MilState();

        public float taxRate = 0.2f;
        public float happiness = 60f;
        public float health = 40f;
        public float education = 10f;
        public float living = 50f;
        public float income = 1f;          // доход жителей, 1 — средне
        public float foodSat = 1f;         // 0..1
        public float goodsSat;             // 0..1
        public float powerSat = 1f;        // 0..1
        public float storageCap = 1000f;
        public float tradeCap = 100f;      // наземный грузооборот, Склады/Терминалы
        public float tradeUsed;
        public int nukesUsed;
        public float population;
        public float unemployment;
        public float housing;
        public float powerSupply, powerDemand;
        public float labor, jobs;
        public float taxIncome, commerceIncome, upkeepCost, armyCost, socialCost;
        public float sciencePerMonth;
        public float lastBalance;
        [Since(5)] public float tourismIncome;
        [Since(5)] public float leisureTickets;   // проходная, казино, выставочный центр
        [Since(5)] public float leisureShops;     // ТЦ, развлекательный центр
        [Since(5)] public float leisureAds;       // реклама, арена
        [Since(5)] public float localBiz;         // отели, ресторанчики местным
        [Since(5)] public float landIncome;       // аренда земли заведениями
        [Since(5)] public float tourists;         // туристы за месяц
        [Since(5)] public float hotelBeds;
        [Since(5)] public float tourismPull;      // развлекательный потенциал, 0..100
        [Since(5)] public float transportScore;
        [Since(5)] public float leisureVisitors;  // посетители заведений за месяц
        [Since(5)] public float leisureHappy;     // вклад отдыха в счастье
        [Since(5)] public float trafficPenalty;   // вклад транспортной загрузки
        public bool bankrupt;
        public int era;
        public float techHappy;
        public float techHealth;
        public int roads, rails;
        /// <summary>
        /// Per-resource tallies indexed by the resource's integer value; prod and cons are cleared
        /// at the start of each economy tick, and wantSat holds -1 where a want is not measured.
        /// </summary>
        public float[] prod = new float[78];
        public float[] cons = new float[78];
        public float[] wantSat = new float[78];
        public float militaryPower;
        public float warExhaustion;
        public float indMult = 1f, farmMult = 1f, mineMult = 1f, sciMult = 1f, commerceMult = 1f;
        public float workerMult = 1f;
        public Dictionary<string, int> counts = new Dictionary<string, int>();
        public int tiles;
        public float fleetFactor = 1f;
        public int foodVariety;
        [Since(7)] public int style;
        [Since(8)] public int lastEventMonth;
        [Since(9)] public int[] spyReadyMonth;   // по id цели: месяц, когда агентура снова готова

        /// <summary>
        /// Returns 0 for ids that were never counted instead of throwing.
        /// </summary>
        public int Count(string defId)
        {
            int n;
            return counts.TryGetValue(defId, out n) ? n : 0;
        }

        /// <summary>
        /// A null tech means no requirement, so it counts as known.
        /// </summary>
        public bool Has(string tech) { return tech == null || techs.Contains(tech); }

        /// <summary>
        /// Goes negative when jobs exceed the available workers.
        /// </summary>
        public float FreeLabor { get { return labor - jobs; } }

        /// <summary>
        /// Price factor rising by 0.8 per era: era 3 gives 3.4.
        /// </summary>
        public float Inflation { get { return 1f + 0.8f * era; } }

        /// <summary>
        /// The road and rail bonus is capped at 0.25 before the fleet factor: 5 roads and 2 rails
        /// give 0.27, capped to 0.25, and a fleet factor of 0.9 leaves 0.225.
        /// </summary>
        public float Logistics
        {
            get { return Mathf.Min(0.25f, roads * 0.03f + rails * 0.06f) * fleetFactor; }
        }

        /// <summary>
        /// Rebuilds from scratch: era becomes the highest era among known techs, and tech bonuses
        /// are summed and then scaled by traits. Worker savings lower workerMult, but never below
        /// 0.4.
        /// </summary>
        public void Recalc()
        {
            era = 0;
            float ind = 0, farm = 0, mine = 0, sci = 0, comm = 0, work = 0;
            techHappy = 0;
            techHealth = 0;
            foreach (string id in techs)
            {
                TechDef t = TechDB.Get(id);
                if (t.era > era) era = t.era;
                ind += t.ind; farm += t.farm; mine += t.mine;
                sci += t.sci; comm += t.commerce; work += t.worker;
                techHappy += t.happy; techHealth += t.health;
            }
            indMult = (1f + ind) * traitInd;
            farmMult = (1f + farm) * traitFarm;
            mineMult = 1f + mine;
            sciMult = (1f + sci) * traitSci;
            commerceMult = (1f + comm) * traitCommerce;
            workerMult = Mathf.Max(0.4f, 1f - work);
        }

        /// <summary>
        /// False if the tech is already known or any prerequisite is missing; an unknown tech with
        /// an empty req list is always researchable.
        /// </summary>
        public bool CanResearch(TechDef t)
        {
            if (techs.Contains(t.id)) return false;
            foreach (string r in t.req)
                if (!techs.Contains(r)) return false;
            return true;
        }

    }
}
