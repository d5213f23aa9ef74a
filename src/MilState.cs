using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// A country's armed forces: units, formations, commanders, equipment pools, military
    /// research and mobilisation. Saved with the country.
    /// </summary>
    public class MilState
    {
        public List<MilUnit> units = new List<MilUnit>();
        public List<Formation> formations = new List<Formation>();
        public List<Commander> commanders = new List<Commander>();
        public HashSet<string> techs = new HashSet<string>();
        public Dictionary<string, int> nameSeq = new Dictionary<string, int>();   // номера в названиях частей и формирований

        public float[] eq = new float[24];        // склад, по одному на Eq
        public float[] eqProd = new float[24];    // выпуск за месяц, по Eq
        public float[] catBonus = new float[8];   // по (int)UCat
        // по id страны; создаются в Military.InitCountry
        public float[] intel;                     // 0..100
        public float[] groundSupport;             // 1..1.6
        public float[] airSup;                    // 0..1
        public float[] supplyCost;                // по клеткам, может быть null

        public float reservists, soldiers;
        public float budget = 1f;                 // 0.6..1.5
        public int mobilization;                  // 0..2
        public int law;                           // 0..2
        public MilTechDef researching;
        public float researchProgress, sciencePerMonth;
        public float prodBonus, logisticsBonus, fortBonus, intelFloor;
        public float upkeep;
        public float bombedThisMonth;
        public int shelledThisMonth, shelledByUs;
        public string lastShelled;
        public bool blockaded;
        public int nukes;
        public float siloProgress;                // 0..1
        public float supplyAvg;

        public float this[Eq e] { get { return eq[(int)e]; } set { eq[(int)e] = value; } }

        /// <summary>Number of known military techs.</summary>
        public int TechLevel => techs.Count;

        /// <summary>True for null: templates and buildings without a military tech.</summary>
        public bool Has(string id) { return id == null || techs.Contains(id); }

        public bool CanResearch(MilTechDef t, Country c)
        {
            if (techs.Contains(t.id)) return false;
            foreach (string r in t.req)
                if (!techs.Contains(r)) return false;
            return c.Has(t.civ);
        }

        /// <summary>
        /// Sums the bonuses of the known techs in MilTechDB.All order, so every peer gets the
        /// same floats.
        /// </summary>
        public void Recalc()
        {
            for (int i = 0; i < catBonus.Length; i++) catBonus[i] = 0;
            prodBonus = logisticsBonus = fortBonus = intelFloor = 0;
            foreach (MilTechDef t in MilTechDB.All)
            {
                if (!techs.Contains(t.id)) continue;
                for (int i = 0; i < catBonus.Length; i++) catBonus[i] += t.bonus[i] + t.all;
                prodBonus += t.prod;
                logisticsBonus += t.logistics;
                fortBonus += t.fort;
                intelFloor = Mathf.Max(intelFloor, t.intelFloor);
            }
        }
    }
}
