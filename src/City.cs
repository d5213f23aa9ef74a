/*
 * Holds a settlement's population, housing and map state, and derives its size rank from
 * population; the economy tick rebuilds housing and population each month and then calls
 * UpdateLevel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    public class City
    {
        public static readonly string[] LevelNames = new string[]
        {
            "Посёлок", "Большой посёлок", "Деревня", "Большая деревня",
            "Город", "Большой город", "Мегаполис", "Гигантский мегаполис"
        };
        /// <summary>
        /// Ascending population minimums, one per entry of LevelNames; rank i is reached once
        /// population is at least Thresholds[i].
        /// </summary>
        static readonly float[] Thresholds = new float[] { 0, 1000, 2500, 6000, 15000, 50000, 200000, 600000 };

        public string name;
        public int x, y;
        public Country owner;
        public float population;
        public float baseHousing;
        public float housing;
        public int level;
        public GameObject visual;
        public int visualLevel = -1;
        public int visualEra = -1;
        [Since(7)] public int visualStyle = -1;
        public float unrest;        // 0..100: бунтовщики у стен
        public float siege;         // месяцев осады
        public int origOwner = -1;
        public bool unrestWarned, siegeWarned;
        [Since(5)] public float attract;      // 0..1, привлекательность для туристов
        [Since(5)] public float landValue = 1f;
        [Since(5)] public float traffic;      // 0..100, интенсивность транспорта
        [Since(5)] public float tourists;
        [Since(5)] public float leisureVisits;

        public string LevelName { get { return LevelNames[level]; } }
        public float NextThreshold
        {
            // At the top rank (7) there is no next step, so 0 is returned.
            get { return level + 1 < Thresholds.Length ? Thresholds[level + 1] : 0f; }
        }

        /// <summary>
        /// Picks the highest rank whose threshold is met, so 7000 people give rank 3; ranks also
        /// drop when population falls.
        /// </summary>
        public void UpdateLevel()
        {
            int l = 0;
            for (int i = 0; i < Thresholds.Length; i++)
                if (population >= Thresholds[i]) l = i;
            level = l;
        }

        public List<Building> buildings = new List<Building>();

        /// <summary>
        /// Counts only built buildings of the category, whether or not they are closed or paused.
        /// </summary>
        public int CountCat(BCat cat)
        {
            int n = 0;
            foreach (Building b in buildings)
                if (b.built && b.def.cat == cat) n++;
            return n;
        }

    }
}
