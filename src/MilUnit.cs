using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// One unit on the map: a division, an air wing or a ship. Made only by Military.Spawn;
    /// commands refer to it by its index in owner.mil.units.
    /// </summary>
    public class MilUnit
    {
        public UnitTemplate t;
        public Country owner;
        public string name;
        public Building home;                 // авиа- или военно-морская база; у сухопутных null
        public int x, y;                      // клетка
        public int tx = -1, ty = -1;          // цель приказа, -1 — нет
        public int ax = -1, ay = -1;          // опорная точка: откуда приказ, конец патруля, зона, цель удара
        public bool dead;
        public float strength = 1f;           // 0..1
        public float exp;                     // 0..100
        public float morale = 70f;
        public Order order = Order.Hold;
        public Mission mission = Mission.Reserve;
        public List<Vector2Int> path;
        public int pathIdx;
        public float carry;                   // остаток очков хода
        public MilUnit carrier;               // корабль, на борту которого отряд
        public MilUnit boardTarget;           // корабль, к которому отряд идёт на погрузку
        public City targetCity;
        public float entrench;                // 0..1
        public bool inCombat, moved;
        public float momentum;
        public Formation formation;
        public int fx = -1, fy = -1;          // клетка под огнём, -1 — не стреляет
        public int hitX, hitY, hitMonth;      // последнее попадание бомбардировки
        public string lastTarget;
        public float supply;
        public bool encircled;

        public static readonly string[] ExpNames = { "Новобранцы", "Обученные", "Опытные", "Ветераны", "Элита" };
        /// <summary>By (int)Order.</summary>
        public static readonly string[] OrderNames =
        {
            "Удерживает позицию", "Движется", "Наступает", "Защищает город", "Защищает район", "Патрулирует",
            "Разведка", "Отступает", "Переброска", "Охраняет границу", "Учения"
        };
        /// <summary>By (int)Mission.</summary>
        public static readonly string[] MissionNames =
        {
            "в резерве", "завоевание господства в воздухе", "поддержка войск", "бомбардировка", "разведка",
            "перевозки", "патрулирование", "блокада", "охрана конвоев"
        };

        public bool IsLand => t.domain == Domain.Land;
        public bool IsSea => t.domain == Domain.Sea;
        public bool IsAir => t.domain == Domain.Air;
        /// <summary>Men in the unit: the template's manpower scaled by strength.</summary>
        public float Men => t.manpower * strength;
        public string ExpName => ExpNames[Mathf.Clamp((int)(exp / 20f), 0, 4)];
    }

    /// <summary>
    /// An army (level 1) or an army group / front (level 2). AssignUnit and Kill keep units in
    /// step with MilUnit.formation.
    /// </summary>
    public class Formation
    {
        public string name;
        public int level;
        public Domain domain;
        public Country owner;
        public Commander commander;
        public Formation parent;
        public List<Formation> children = new List<Formation>();
        public List<MilUnit> units = new List<MilUnit>();
    }

    /// <summary>
    /// A commander with five skills (0..5 each); assigned one-to-one with Formation.commander.
    /// </summary>
    public class Commander
    {
        public string name;
        public int offense, defense, logistics, mobility, recon;
        public float exp;                     // 0..100, на 100 — новый навык
        public int level = 1;                 // 1..5
        public Formation assigned;

        /// <summary>Title of the level.</summary>
        public string Rank => level switch
        {
            1 => "Полковник",
            2 => "Генерал-майор",
            3 => "Генерал-лейтенант",
            4 => "Генерал-полковник",
            _ => "Маршал"
        };
        /// <summary>Units the staff can lead in full; above it the commander counts at 60%.</summary>
        public int MaxUnits => 4 + level * 2;
    }
}
