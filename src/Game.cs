/*
 * Static game data tables for resources, civilian technologies and military equipment, plus small
 * value types and a unit template that describe them. Each table class fills its arrays or lists
 * in its static constructor by calling a short private helper once per entry, so the data is ready
 * before the first use of any non-constant static member. Resource and equipment tables are
 * indexed by casting a Res or Eq value to int. Technologies are kept both in definition order and
 * in a dictionary keyed by string id. Stock holds one float per resource using the same enum
 * indexing as ResDB.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Pairs a resource with a quantity; EqDB uses arrays of these as equipment costs.
    /// </summary>
    public struct ResAmount
    {
        public Res res;
        public float amount;
        public ResAmount(Res r, float a) { res = r; amount = a; }
    }

    /// <summary>
    /// Resource properties kept as parallel arrays of length Count, where slot (int)r of every
    /// array describes resource r.
    /// </summary>
    public static class ResDB
    {
        /// <summary>
        /// Sizes every array below and must equal the number of D calls in the static constructor,
        /// which logs an error when the two differ.
        /// </summary>
        public const int Count = 78;
        /// <summary>
        /// Indexed by the category number passed to D, 0 to 4; Money and Science use -1 and have no
        /// entry here.
        /// </summary>
        public static readonly string[] CategoryNames = { "Сырьё", "Обработанные материалы", "Промышленные товары", "Продукты", "Высокотехнологичные товары" };
        public static readonly string[] Names = new string[Count];
        public static readonly string[] Short = new string[Count];
        public static readonly float[] BasePrice = new float[Count];
        public static readonly Color[] Colors = new Color[Count];
        public static readonly int[] Category = new int[Count];
        /// <summary>
        /// Stays 0 for every resource not given a nutrition argument; IsFood treats only values
        /// above 0 as food.
        /// </summary>
        public static readonly float[] Nutrition = new float[Count];

        /// <summary>
        /// Counts D calls so the end of the static constructor can check that all Count slots were
        /// described.
        /// </summary>
        static int defined;
        /// <summary>
        /// Writes one slot in every array at once, so a second call for the same resource
        /// overwrites the first while still raising the counter. A null short name falls back to
        /// the full name.
        /// </summary>
        static void D(Res r, string name, string shortName, float price, int cat, float nutrition = 0)
        {
            int i = (int)r;
            Names[i] = name;
            Short[i] = shortName ?? name;
            BasePrice[i] = price;
            Category[i] = cat;
            Nutrition[i] = nutrition;
            // Hue is the fractional part of i times 0.618034, which spreads neighbouring indices
            // across the colour wheel: i = 3 gives 1.854102, hue 0.854102, and i = 4 gives
            // 2.472136, hue 0.472136. Category 0 uses saturation 0.55 and value 0.7; every other
            // category, including -1, uses 0.45 and 0.9.
            Colors[i] = Color.HSVToRGB(i * 0.618034f % 1f, cat == 0 ? 0.55f : 0.45f, cat == 0 ? 0.7f : 0.9f);
            defined++;
        }

        /// <summary>
        /// Call order does not affect indexing, since each D writes the slot of its own enum value,
        /// but the colour overrides must come after all D calls.
        /// </summary>
        static ResDB()
        {
            // ===== Категория 0: Сырьё (18) =====
            D(Res.Money, "Деньги", null, 1f, -1);
            // Science, like Money just above, uses category -1; its base price is 0 while Money's
            // is 1.
            D(Res.Science, "Наука", null, 0f, -1);
            D(Res.Wood, "Дерево", null, 2f, 0);
            D(Res.Stone, "Камень", null, 3f, 0);
            D(Res.IronOre, "Железная руда", "Жел. руда", 6f, 0);
            D(Res.CopperOre, "Медная руда", "Медн. руда", 7f, 0);
            D(Res.Bauxite, "Бокситы", null, 5f, 0);
            D(Res.Coal, "Уголь", null, 5f, 0);
            D(Res.Oil, "Нефть", null, 10f, 0);
            D(Res.Gas, "Газ", null, 9f, 0);
            D(Res.Gold, "Золото", null, 120f, 0);
            D(Res.Silver, "Серебро", null, 50f, 0);
            D(Res.Uranium, "Уран", null, 60f, 0);
            D(Res.RareEarth, "Редкоземельные металлы", "Редкозем.", 45f, 0);
            // Grain is the only raw material with a nutrition value, so IsFood is true for it even
            // though its category is 0.
            D(Res.Grain, "Зерно", null, 3f, 0, 0.8f);
            D(Res.Cotton, "Хлопок", null, 5f, 0);
            D(Res.Wool, "Шерсть", null, 6f, 0);
            D(Res.SugarCrop, "Сахарное сырьё", "Сах. сырьё", 3f, 0);
            D(Res.Grapes, "Виноград", null, 5f, 0);
            D(Res.Feed, "Корма", null, 2f, 0);

            // ===== Категория 1: Обработанные материалы (18) =====
            D(Res.Planks, "Доски", null, 5f, 1);
            D(Res.Steel, "Сталь", null, 18f, 1);
            D(Res.Aluminium, "Алюминий", null, 14f, 1);
            D(Res.Copper, "Медь", null, 20f, 1);
            D(Res.MetalParts, "Металлические детали", "Детали", 28f, 1);
            D(Res.Fuel, "Топливо", null, 20f, 1);
            D(Res.Plastic, "Пластик", null, 22f, 1);
            D(Res.Rubber, "Резина", null, 18f, 1);
            D(Res.Glass, "Стекло", null, 10f, 1);
            D(Res.Paper, "Бумага", null, 8f, 1);
            D(Res.Cardboard, "Картон", null, 6f, 1);
            D(Res.Cloth, "Ткань", null, 12f, 1);
            D(Res.Cement, "Цемент", null, 6f, 1);
            D(Res.Fertilizer, "Удобрения", null, 9f, 1);
            D(Res.Chemicals, "Химикаты", null, 14f, 1);
            D(Res.Flour, "Мука", null, 5f, 1);
            D(Res.Sugar, "Сахар", null, 8f, 1);
            D(Res.Seeds, "Семена", null, 6f, 1);

            // ===== Категория 2: Промышленные товары (13) =====
            D(Res.Goods, "Товары повседневного спроса", "Товары", 12f, 2);
            D(Res.Tools, "Инструменты", null, 30f, 2);
            D(Res.Furniture, "Мебель", null, 25f, 2);
            D(Res.Clothes, "Одежда", null, 22f, 2);
            D(Res.Machines, "Промышленное оборудование", "Оборудование", 60f, 2);
            D(Res.Cars, "Автомобили", null, 150f, 2);
            D(Res.Trucks, "Грузовики", null, 180f, 2);
            D(Res.Tractors, "Тракторы", null, 140f, 2);
            D(Res.Locomotives, "Поезда", null, 400f, 2);
            D(Res.ConMachines, "Строительная техника", "Стройтехника", 250f, 2);
            D(Res.Appliances, "Бытовая техника", "Быт. техника", 70f, 2);
            D(Res.Computers, "Компьютеры", null, 200f, 2);
            D(Res.Phones, "Телефоны", null, 120f, 2);

            // ===== Категория 3: Продукты (18) =====
            D(Res.Food, "Провизия", null, 5f, 3, 1.5f);
            D(Res.Bread, "Хлеб", null, 7f, 3, 1.5f);
            D(Res.Meat, "Мясо", null, 8f, 3, 1.5f);
            D(Res.Milk, "Молоко", null, 4f, 3, 1.0f);
            D(Res.Cheese, "Сыр", null, 14f, 3, 1.5f);
            D(Res.Butter, "Масло", null, 12f, 3, 1.0f);
            D(Res.Eggs, "Яйца", null, 5f, 3, 1.0f);
            D(Res.Fish, "Рыба", null, 6f, 3, 1.2f);
            D(Res.Vegetables, "Овощи", null, 4f, 3, 1.0f);
            D(Res.Fruit, "Фрукты", null, 5f, 3, 1.0f);
            D(Res.Canned, "Консервы", null, 10f, 3, 1.5f);
            D(Res.Honey, "Мёд", null, 9f, 3, 0.5f);
            // From here to the end of category 3, nutrition is 0, so IsFood is false for these
            // products despite their food category.
            D(Res.Drinks, "Напитки", null, 6f, 3, 0);
            D(Res.Sweets, "Сладости", null, 10f, 3, 0);
            D(Res.Wine, "Вино", null, 14f, 3, 0);
            D(Res.Tea, "Чай", null, 12f, 3, 0);
            D(Res.Coffee, "Кофе", null, 12f, 3, 0);
            D(Res.Tobacco, "Табак", null, 10f, 3, 0);

            // ===== Категория 4: Высокотехнологичные товары (9) =====
            D(Res.Electronics, "Электронные компоненты", "Электроника", 40f, 4);
            D(Res.Chips, "Микросхемы", null, 90f, 4);
            D(Res.Processors, "Процессоры", null, 220f, 4);
            D(Res.Batteries, "Аккумуляторы", null, 60f, 4);
            D(Res.Robots, "Роботы", null, 500f, 4);
            D(Res.MedEquipment, "Медицинское оборудование", "Медтехника", 300f, 4);
            D(Res.SatEquipment, "Спутниковое оборудование", "Спутники", 800f, 4);
            D(Res.Pharma, "Лекарства", null, 40f, 4);
            D(Res.Supercomputers, "Суперкомпьютеры", null, 1500f, 4);

            // явные цвета для уникальных товаров
            Colors[(int)Res.Money] = new Color(1f, 0.85f, 0.2f);
            // These assignments run after every D call, so they replace the hue-based colours D
            // computed for the listed resources.
            Colors[(int)Res.Wood] = new Color(0.55f, 0.35f, 0.15f);
            Colors[(int)Res.Stone] = new Color(0.85f, 0.65f, 0.35f);
            Colors[(int)Res.IronOre] = new Color(0.6f, 0.6f, 0.6f);
            Colors[(int)Res.CopperOre] = new Color(0.7f, 0.35f, 0.2f);
            Colors[(int)Res.Coal] = new Color(0.12f, 0.12f, 0.12f);
            Colors[(int)Res.Oil] = new Color(0.6f, 0.7f, 0.8f);
            Colors[(int)Res.Gas] = new Color(0.2f, 0.1f, 0.25f);
            Colors[(int)Res.Gold] = new Color(0.6f, 0.9f, 0.9f);
            Colors[(int)Res.Grain] = new Color(0.9f, 0.8f, 0.3f);
            Colors[(int)Res.Electronics] = new Color(0.2f, 0.6f, 0.5f);
            Colors[(int)Res.Food] = new Color(0.75f, 0.45f, 0.35f);
            Colors[(int)Res.Science] = new Color(1f, 0.8f, 0.1f);
            Colors[(int)Res.Steel] = new Color(0.85f, 0.87f, 0.9f);
            Colors[(int)Res.Fuel] = new Color(0.4f, 0.9f, 0.2f);
            Colors[(int)Res.Plastic] = new Color(0.7f, 0.3f, 0.8f);

            // Only the number of calls is compared, so the message shows the two totals but not
            // which resource differs.
            if (defined != Count)
                Debug.LogError("ResDB: описано товаров " + defined + ", ожидалось " + Count);
        }

        public static string Name(Res r) { return Names[(int)r]; }
        /// <summary>
        /// Money and Science are the only resources reported as not storable, the same pair
        /// Tradable excludes.
        /// </summary>
        public static bool Storable(Res r) { return r != Res.Money && r != Res.Science; }
        public static bool Tradable(Res r) { return r != Res.Money && r != Res.Science; }   // на биржу выставляется всё, кроме Денег и Науки
        /// <summary>
        /// Takes a raw array index rather than a Res, so it fits loops that run from 0 to Count.
        /// </summary>
        public static bool IsFood(int i) { return Nutrition[i] > 0f; }
    }

    /// <summary>
    /// Holds one quantity per resource; the Res indexer casts to int, and v can also be read
    /// directly with int indices.
    /// </summary>
    public class Stock
    {
        public float[] v = new float[ResDB.Count];
        public float this[Res r] { get { return v[(int)r]; } set { v[(int)r] = value; } }
    }

    /// <summary>
    /// A civilian technology created by TechDB.T and configured by fluent calls that return the
    /// same instance. The bonus fields ind to worker stay 0 unless a definition assigns them.
    /// </summary>
    public class TechDef
    {
        public int index;
        public int era;
        public int row;          // позиция в ряду эпохи
        public string id;
        public string name;
        public string desc = "";
        public float cost;
        /// <summary>
        /// Holds TechDB ids; it is an empty array rather than null when a technology has no
        /// prerequisites.
        /// </summary>
        public string[] req = new string[0];
        public float ind, farm, mine, sci, commerce, happy, health, worker;

        /// <summary>
        /// Replaces the whole prerequisite list instead of appending to it.
        /// </summary>
        public TechDef Req(params string[] r) { req = r; return this; }
        public TechDef Desc(string d) { desc = d; return this; }
    }

    /// <summary>
    /// Civilian technology tree, filled once in the static constructor; All keeps definition order
    /// and ById maps each id to the same TechDef object.
    /// </summary>
    public static class TechDB
    {
        public static readonly List<TechDef> All = new List<TechDef>();
        public static readonly Dictionary<string, TechDef> ById = new Dictionary<string, TechDef>();
        public static readonly string[] EraNames = { "1800-е: аграрная эпоха", "1850-е: эпоха пара", "1900-е: эпоха электричества", "1950-е: атомная эпоха", "2000-е: цифровая эпоха", "Будущее" };
        public static readonly string[] EraShort = { "1800-е", "1850-е", "1900-е", "1950-е", "2000-е", "Будущее" };
        public static readonly int[] EraYears = { 1800, 1850, 1900, 1950, 2000, 2050 };
        public const int EraCount = 6;
        /// <summary>
        /// One multiplier per era; T multiplies each base cost by it, so later eras grow steeply
        /// more expensive.
        /// </summary>
        static readonly float[] EraCostMult = { 1f, 3f, 6f, 10f, 14f, 20f };
        /// <summary>
        /// Next free row for each era, advanced by T, so row numbers follow definition order within
        /// an era.
        /// </summary>
        static readonly int[] rows = new int[EraCount];

        /// <summary>
        /// index is the entry's position in All, row is its order within its era, and cost is
        /// scaled by era. Example: "steam" is era 1 with base 120, so its cost is 120 × 3 = 360.
        /// "medicine" is the seventh era-0 entry, so its row is 6. Adding an existing id again puts
        /// a second entry in All and replaces the old one in ById.
        /// </summary>
        static TechDef T(string id, string name, int era, float cost)
        {
            TechDef t = new TechDef { id = id, name = name, era = era, cost = cost * EraCostMult[era], index = All.Count, row = rows[era]++ };
            All.Add(t); ById[id] = t; return t;
        }
        /// <summary>
        /// Uses the dictionary indexer, so an unknown id throws KeyNotFoundException instead of
        /// returning null.
        /// </summary>
        public static TechDef Get(string id) { return ById[id]; }

        static TechDB()
        {
            // ============ Эпоха 0 (1800-е) ============
            T("agriculture", "Сельское хозяйство", 0, 0).Desc("Основа экономики: фермы.");
            T("mining", "Горное дело", 0, 0).Desc("Рудники и шахты.");
            T("military", "Военное дело", 0, 0).Desc("Казармы и пехота.");
            // A field assignment ends the expression, so a chain can set only one bonus.
            // Chemistry, internet and robotics set a second bonus through a separate Get call
            // afterwards.
            T("croprot", "Севооборот", 0, 50).Req("agriculture").Desc("Фермы +25%.").farm = 0.25f;
            T("metallurgy", "Металлургия", 0, 40).Req("mining").Desc("Металлургический завод: руда + уголь → сталь.");
            T("education", "Образование", 0, 50).Desc("Университеты.");
            T("medicine", "Медицина", 0, 60).Req("education").Desc("Больницы, здоровье +5.").health = 5f;

            // ============ Эпоха 1 (1850-е) ============
            T("steam", "Паровая машина", 1, 120).Req("metallurgy").Desc("Железные дороги. Добыча +25%.").mine = 0.25f;
            T("industrial", "Промышленная революция", 1, 200).Req("steam").Desc("Фабрики, машиностроение, пищевые фабрики. Промышленность +20%.").ind = 0.20f;
            T("artillery", "Артиллерия", 1, 150).Req("metallurgy", "military").Desc("Военные заводы и артиллерия.");
            T("navy", "Военный флот", 1, 150).Req("steam").Desc("Боевые корабли (нужен порт).");
            T("scimethod", "Научный метод", 1, 180).Req("education").Desc("Исследовательские центры. Наука +10%.").sci = 0.10f;

            // ============ Эпоха 2 (1900-е) ============
            T("electricity", "Электричество", 2, 400).Req("industrial", "scimethod").Desc("Электростанции (уголь, ГЭС). Города начинают потреблять электричество.");
            T("oil", "Нефтедобыча", 2, 450).Req("industrial").Desc("Нефтяные вышки и НПЗ: топливо и пластик.");
            T("chemistry", "Химия и удобрения", 2, 400).Req("scimethod", "industrial").Desc("Фермы +40%, здоровье +5.").farm = 0.40f; Get("chemistry").health = 5f;
            T("automobiles", "Автомобили", 2, 600).Req("oil", "electricity").Desc("Танки. Коммерция +20%.").commerce = 0.20f;
            T("aviation", "Авиация", 2, 700).Req("automobiles").Desc("Аэропорты и военная авиация.");
            T("radio", "Радио", 2, 500).Req("electricity").Desc("Счастье +5.").happy = 5f;

            // ============ Эпоха 3 (1950-е) ============
            T("gas", "Газодобыча", 3, 1000).Req("oil").Desc("Газовые скважины и газовые электростанции.");
            T("massprod", "Конвейерное производство", 3, 1000).Req("automobiles").Desc("Промышленность +25%.").ind = 0.25f;
            T("nuclear", "Атомная энергия", 3, 1500).Req("radio", "chemistry").Desc("Атомные электростанции.");
            T("computers", "Компьютеры", 3, 1500).Req("radio").Desc("Заводы электроники. Наука +30%.").sci = 0.30f;

            // ============ Эпоха 4 (2000-е) ============
            T("internet", "Интернет", 4, 2500).Req("computers").Desc("Коммерция +30%, наука +20%.").commerce = 0.30f; Get("internet").sci = 0.20f;
            T("renewables", "Возобновляемая энергия", 4, 2500).Req("computers").Desc("Солнечные электростанции.");
            T("modernwar", "Современная армия", 4, 3000).Req("computers", "aviation").Desc("Современные военные подразделения.");

            // ============ Эпоха 5 (будущее) ============
            T("ai", "Искусственный интеллект", 5, 5000).Req("internet").Desc("Наука +50%.").sci = 0.5f;
            // worker is set to 0.25, matching the description's 25% fewer workers, while ind comes
            // from the chain.
            T("robotics", "Робототехника", 5, 7000).Req("ai", "massprod").Desc("Промышленность +40%, зданиям нужно на 25% меньше рабочих.").ind = 0.4f; Get("robotics").worker = 0.25f;
            T("space", "Космические технологии", 5, 10000).Req("robotics", "aviation").Desc("Космодром.");
        }
    }

    /// <summary>
    /// Pairs an equipment type with a quantity; UnitTemplate.Eqp takes arrays of these.
    /// </summary>
    public struct EqAmount
    {
        public Eq eq;
        public float amount;
        public EqAmount(Eq e, float a) { eq = e; amount = a; }
    }

    /// <summary>
    /// group indexes EqDB.GroupNames. milTech is either null or an id defined in MilTechDB.
    /// </summary>
    public class EqDef
    {
        public Eq id;
        public string name;
        public int group;        // 0 вооружение,1 сухопутка,2 авиация,3 флот
        public float work;       // ресурсоёмкость
        public string milTech;   // военная технология для производства
        public ResAmount[] cost;
    }

    /// <summary>
    /// Get and Name index All by (int)Eq, so every Eq value below Count needs an E call or its slot
    /// stays null.
    /// </summary>
    public static class EqDB
    {
        public const int Count = 24;
        public static readonly EqDef[] All = new EqDef[Count];
        public static readonly string[] GroupNames = { "Вооружение", "Сухопутная техника", "Авиация", "Флот" };

        static ResAmount R(Res r, float a) { return new ResAmount(r, a); }
        /// <summary>
        /// Stores the cost array exactly as passed, so the params list of R results becomes the
        /// entry's resource cost.
        /// </summary>
        static void E(Eq id, string name, int group, float work, string tech, params ResAmount[] cost)
        {
            All[(int)id] = new EqDef { id = id, name = name, group = group, work = work, milTech = tech, cost = cost };
        }

        public static EqDef Get(Eq e) { return All[(int)e]; }
        public static string Name(Eq e) { return All[(int)e].name; }

        /// <summary>
        /// Entries passing null carry no milTech id; every other tech string here matches an id
        /// defined in MilTechDB.
        /// </summary>
        static EqDB()
        {
            // вооружение (всегда доступно)
            E(Eq.Rifles, "Стрелковое оружие", 0, 2, null, R(Res.Steel, .5f));
            E(Eq.Ammo, "Боеприпасы", 0, 1, null, R(Res.Steel, .3f), R(Res.Coal, .2f));
            E(Eq.Parts, "Запасные части", 0, 1.5f, null, R(Res.Steel, .5f));
            E(Eq.Meds, "Медикаменты", 0, 1.5f, null, R(Res.Goods, .5f));
            // сухопутка
            E(Eq.Guns, "Артиллерийские орудия", 1, 8, "earlyart", R(Res.Steel, 3));
            E(Eq.Trucks, "Военные автомобили", 1, 6, "motor", R(Res.Steel, 2), R(Res.Machines, .5f));
            E(Eq.APC, "Лёгкая бронетехника", 1, 12, "mechinf", R(Res.Steel, 4), R(Res.Machines, 1));
            E(Eq.Tanks, "Танки", 1, 20, "firsttanks", R(Res.Steel, 8), R(Res.Machines, 2));
            E(Eq.HeavyTanks, "Тяжёлая бронетехника", 1, 35, "moderntanks", R(Res.Steel, 14), R(Res.Machines, 3), R(Res.Electronics, 1));
            E(Eq.EngVehicles, "Инженерные машины", 1, 10, "motor", R(Res.Steel, 4), R(Res.Machines, 1));
            E(Eq.AAGuns, "Зенитные орудия", 1, 10, "earlyair", R(Res.Steel, 3), R(Res.Machines, .5f));
            // авиация
            E(Eq.Fighters, "Истребители", 2, 25, "earlyair", R(Res.Aluminium, 4), R(Res.Steel, 1), R(Res.Machines, 2));
            E(Eq.Bombers, "Бомбардировщики", 2, 40, "earlyair", R(Res.Aluminium, 8), R(Res.Steel, 2), R(Res.Machines, 3));
            E(Eq.TransportPlanes, "Транспортные самолёты", 2, 30, "modernair", R(Res.Aluminium, 6), R(Res.Machines, 2));
            E(Eq.ReconPlanes, "Разведывательные самолёты", 2, 20, "earlyair", R(Res.Aluminium, 3), R(Res.Machines, 1));
            E(Eq.Helicopters, "Вертолёты", 2, 30, "modernair", R(Res.Aluminium, 4), R(Res.Machines, 2), R(Res.Electronics, 1));
            E(Eq.Drones, "Беспилотники", 2, 15, "drones", R(Res.Aluminium, 1), R(Res.Plastic, 2), R(Res.Electronics, 2));
            // флот
            E(Eq.PatrolBoats, "Патрульные корабли", 3, 25, null, R(Res.Steel, 8));
            E(Eq.Corvettes, "Корветы", 3, 50, "ironclads", R(Res.Steel, 18), R(Res.Machines, 2));
            E(Eq.Frigates, "Фрегаты", 3, 80, "ironclads", R(Res.Steel, 30), R(Res.Machines, 4));
            E(Eq.Destroyers, "Эсминцы", 3, 120, "destroyers", R(Res.Steel, 45), R(Res.Machines, 6));
            E(Eq.Submarines, "Подводные лодки", 3, 100, "destroyers", R(Res.Steel, 35), R(Res.Machines, 6));
            E(Eq.Carriers, "Авианосцы", 3, 400, "carriers", R(Res.Steel, 150), R(Res.Machines, 20), R(Res.Aluminium, 20), R(Res.Electronics, 10));
            E(Eq.TransportShips, "Транспортные корабли", 3, 60, null, R(Res.Steel, 25));
        }
    }

    /// <summary>
    /// Template for a military unit type, configured by fluent calls that each return the same
    /// instance.
    /// </summary>
    public class UnitTemplate
    {
        public int index;
        public string id;
        public string name;
        public string nameForm;
        public Domain domain;
        public UCat cat;
        public int manpower;          // размер подразделения в чел.
        public float attack, defense, hard, armor;
        public float fuel, ammo, parts, upkeep, support;
        public float airAttack, groundAttack, strategic;
        public float range, naval;
        public int gunRange;
        public float aaPower;
        public string milTech;
        public EqAmount[] equip = new EqAmount[0];
        public float mobility = 2f;   // очки движения за ход
        public int vision = 3;        // обзор в гексах
        public float capture = 1f;    // скорость захвата
        public string[] bases = new string[0];   // нужны базы: army/port/airfield

        /// <summary>
        /// Replaces the equipment list and recomputes parts from scratch as 6% of the amount of
        /// every equipment type except Rifles. Example: 100 Rifles and 12 Guns give parts = 12 ×
        /// 0.06 = 0.72. Any parts value set before this call is overwritten.
        /// </summary>
        public UnitTemplate Eqp(params EqAmount[] e) { equip = e; parts = 0; foreach (EqAmount a in e) if (a.eq != Eq.Rifles) parts += a.amount * 0.06f; return this; }
        public UnitTemplate Tech(string t) { milTech = t; return this; }
        public UnitTemplate Base(params string[] b) { bases = b; return this; }
        /// <summary>
        /// Sets the desc field declared just below it.
        /// </summary>
        public UnitTemplate Desc(string d) { desc = d; return this; }
        public string desc = "";
    }
}
