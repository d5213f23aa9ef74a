/*
 * Builds the military technology list in a static constructor in the same way as TechDB. Each T
 * call scales the base cost by an era multiplier, takes the next row for that era and registers
 * the entry in both All and ById. Definitions chain Req with military ids and Civ with ids that
 * exist in TechDB. One numeric field can be assigned at the end of a chain, and entries that need
 * more fields are adjusted through Get after all definitions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    public static class MilTechDB
    {
        public static readonly List<MilTechDef> All = new List<MilTechDef>();
        public static readonly Dictionary<string, MilTechDef> ById = new Dictionary<string, MilTechDef>();
        /// <summary>
        /// These multipliers grow more slowly than TechDB's: an era-5 military base cost is
        /// multiplied by 9, while a civilian one is multiplied by 20.
        /// </summary>
        static readonly float[] EraCostMult = { 1f, 2f, 3f, 5f, 7f, 9f };
        /// <summary>
        /// Six slots, one per era as in TechDB.EraCount, holding the next free row within each era.
        /// </summary>
        static readonly int[] rows = new int[6];
        /// <summary>
        /// Works like TechDB.T: index is the position in All and row is the order within the era
        /// argument. An id defined twice appears twice in All, but ById keeps only the later entry.
        /// </summary>
        static MilTechDef T(string id, string name, int era, float cost)
        {
            MilTechDef t = new MilTechDef { id = id, name = name, era = era, cost = cost * EraCostMult[era], index = All.Count, row = rows[era]++ };
            All.Add(t); ById[id] = t; return t;
        }
        /// <summary>
        /// Throws KeyNotFoundException for an id not yet defined, so the Get calls at the end must
        /// follow every T call.
        /// </summary>
        public static MilTechDef Get(string id) { return ById[id]; }

        static MilTechDB()
        {
            // ==== Эпоха 0 (1800-е) ====
            T("basicinf", "Базовая пехота", 0, 0).Desc("Пехотные дивизии, инженеры и разведка.");
            T("drill", "Строевая подготовка", 0, 30).Req("basicinf").B(UCat.Infantry, 0.1f).Desc("Пехота +10%.");
            T("earlyart", "Ранняя артиллерия", 0, 60).Req("basicinf").Civ("metallurgy").Desc("Орудия и артиллерийские бригады.");
            T("milorg", "Военная организация", 0, 50).Req("basicinf").Desc("Скорость войск +10%.").logistics = 0.1f;
            // Эпоха 1 (1850-е)
            T("rifling", "Нарезное оружие", 1, 150).Req("drill").B(UCat.Infantry, 0.15f).Desc("Пехота +15%.");
            T("fieldart", "Полевая артиллерия", 1, 180).Req("earlyart").B(UCat.Artillery, 0.2f).Desc("Артиллерия +20%.");
            T("fortif", "Фортификация", 1, 150).Req("milorg").Desc("Бункеры. Укрепления +25%.").fort = 0.25f;
            T("railsupply", "Железнодорожные перевозки", 1, 180).Req("milorg").Civ("steam").Desc("Скорость войск +20%.").logistics = 0.2f;
            T("ironclads", "Броненосный флот", 1, 200).Civ("navy").Desc("Корветы и фрегаты.");
            // Эпоха 2 (1900-е)
            T("motor", "Моторизация", 2, 400).Req("railsupply").Civ("automobiles").Desc("Военные автомобили. Скорость войск +10%.").logistics = 0.1f;
            T("firsttanks", "Первые танки", 2, 600).Req("motor").Desc("Танки и танковые дивизии.");
            T("earlyair", "Ранняя авиация", 2, 600).Civ("aviation").Desc("Истребители, бомбардировщики, самолёты-разведчики и зенитные орудия.");
            T("destroyers", "Эсминцы и подводные лодки", 2, 500).Req("ironclads").Civ("oil").B(UCat.Navy, 0.15f).Desc("Новые классы кораблей. Флот +15%.");
            T("milradio", "Военная связь", 2, 400).Req("milorg").Civ("radio").Desc("Все войска +5%.").all = 0.05f;
            // Эпоха 3 (1950-е)
            T("mechinf", "Механизированная пехота", 3, 900).Req("motor").Desc("Лёгкая бронетехника и механизированные дивизии.");
            T("moderntanks", "Современные танки", 3, 1000).Req("firsttanks").B(UCat.Armor, 0.2f).Desc("Тяжёлая бронетехника. Танки +20%.");
            T("modernair", "Современная авиация", 3, 1200).Req("earlyair").B(UCat.Air, 0.25f).Desc("Вертолёты и транспортная авиация. Авиация +25%.");
            T("advart", "Развитая артиллерия", 3, 900).Req("fieldart").B(UCat.Artillery, 0.25f).Desc("Артиллерия +25%.");
            T("radar", "Радары", 3, 1000).Req("earlyair").Civ("radio").B(UCat.AA, 0.25f).Desc("Радарные станции. ПВО +25%.");
            T("carriers", "Авианосцы", 3, 1400).Req("destroyers", "earlyair").Desc("Авианосные группы.");
            // Эпоха 4 (2000-е)
            T("precision", "Высокоточные системы", 4, 2500).Req("advart").Civ("computers").B(UCat.Artillery, 0.3f).B(UCat.Air, 0.1f).Desc("Артиллерия +30%, авиация +10%.");
            T("jets", "Современные истребители", 4, 2500).Req("modernair").B(UCat.Air, 0.3f).Desc("Авиация +30%.");
            T("drones", "Беспилотники", 4, 2500).Req("modernair").Civ("computers").B(UCat.Recon, 0.3f).Desc("Отряды беспилотников. Разведка +30%.");
            T("modernaa", "Современные системы ПВО", 4, 2200).Req("radar").B(UCat.AA, 0.5f).Desc("ПВО +50%.");
            T("satrecon", "Спутниковая разведка", 4, 3000).Civ("internet").Desc("О любой стране известно не меньше 60% сведений.").intelFloor = 60;
            // No bonus fields are assigned in this chain; its all and logistics values are set
            // after all definitions.
            T("c4i", "Автоматизированные системы управления", 4, 3000).Req("milradio").Civ("computers").Desc("Все войска +10%, скорость войск +15%.");
            // Эпоха 5 (будущее)
            T("autonomous", "Автономная техника", 5, 5000).Req("drones").Civ("ai").B(UCat.Armor, 0.25f).Desc("Танки +25%.");
            T("hitechrecon", "Высокотехнологичная разведка", 5, 5000).Req("satrecon").Desc("Полные сведения о любой стране.").intelFloor = 100;
            T("milrobots", "Боевая робототехника", 5, 7000).Req("autonomous").Civ("robotics").B(UCat.Infantry, 0.4f).Desc("Пехота +40%.");
            T("newenergy", "Новые энергетические технологии", 5, 8000).Req("c4i").Desc("Все войска +10%.");
            // Row and cost follow the era argument, not the surrounding section. As the seventh
            // era-3 entry it gets row 6, and its cost is 2500 × 5 = 12500.
            T("nukes", "Ядерное оружие", 3, 2500).Req("milradio").Civ("nuclear").Desc("Ядерный арсенал: боеголовки для ударов огромной силы.");
            // c4i receives both bonuses its description lists, with all at 0.10 and logistics at
            // 0.15.
            MilTechDef c4i = Get("c4i"); c4i.all = 0.10f; c4i.logistics = 0.15f;
            MilTechDef ne = Get("newenergy"); ne.fuelSave = 0.40f; ne.all = 0.10f; // энергия: +10% и -40% расход топлива
            // precision's chain ends in Desc, so prod is assigned here instead.
            Get("precision").prod = 0.10f;
        }
    }
}
