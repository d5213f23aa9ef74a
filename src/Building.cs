using UnityEngine;

namespace WorldOfObmerex
{
    public class Building
    {
        public BuildingDef def;
        public int x, y;
        public Country owner;
        public City city;
        public int level = 1;
        public float progress;   // месяцев построено
        public bool built;
        public bool closed;
        public bool active = true;   // false = временно остановлен
        public float efficiency;
        public GameObject visual;
        public ParticleSystem[] smoke;
        public string lineStatus = "";
        public int line;         // 0 — отдельное; >0 — предприятие производственной линии
        public float lineProgress; // 0..1 в производственном цикле линии
        public float damage;     // 0..1 — повреждения от войны
        public bool upgrading;   // идёт модернизация
        public float upProgress; // месяцев модернизации
        [Since(5)] public int priceLvl;      // ценовой уровень магазина (0..3)
        [Since(5)] public bool ads;          // расходы на рекламу
        [Since(5)] public int ups;
        [Since(5)] public float popularity;  // маркетинг, 0..100
        [Since(5)] public float rating;      // рейтинг заведения, 1..5
        [Since(5)] public float visitors;    // приезжих за месяц
        [Since(5)] public float guests;      // занято мест сегодня
        [Since(5)] public float demand;      // доля спроса, за которой не угнались
        [Since(5)] public float incTicket;   // доход за месяц
        [Since(5)] public float incShop;
        [Since(5)] public float adCost;

        /// <summary>
        /// Only a building that is built, active and not closed works, pays full upkeep and counts
        /// its jobs.
        /// </summary>
        public bool Working { get { return built && active && !closed; } }
        public string Name { get { return def.LevelName(level); } }
        /// <summary>
        /// Level multiplier used for most building outputs, inputs, jobs and capacity.
        /// </summary>
        public float LM { get { return BuildingDB.Mult(level); } }

        /// <summary>
        /// Tests bit i of ups, which holds the building's bought upgrades as flags.
        /// </summary>
        public bool HasUp(int i) { return (ups & (1 << i)) != 0; }

    }
}
