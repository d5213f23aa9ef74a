/*
 * Builds a fixed catalogue of building definitions once, in the static constructor, and exposes it
 * through the list All, the id lookup ById and the per-resource lists in Producers. Each entry is
 * created by Add and then shaped by a chain of BuildingDef setters. Crop, Herd, Mine and Plant are
 * presets that fix cost, build time, workers and shared settings for whole families of entries.
 * Once the entries here and those from LeisureDB.AddAll are registered, Finish gives unlevelled
 * entries a default level count, fills Producers from every output and extra output, and ranks
 * each entry by how deep its inputs sit in the production chains. Mult and OutMult turn a building
 * level into cost and output multipliers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// All data lives in static members set up by the static constructor, so the first use of any
    /// non-constant member runs the whole build, including LeisureDB.AddAll and Finish. The two
    /// const tile costs are compiled into callers and do not trigger it.
    /// </summary>
    public static class BuildingDB
    {
        /// <summary>
        /// Shared zero-length ResAmount array; having no elements, it cannot be altered by whoever
        /// holds it.
        /// </summary>
        public static readonly ResAmount[] None = new ResAmount[0];

        /// <summary>
        /// Every def is registered here: the new def goes to the end of All and into ById under its
        /// id, and is returned so the caller can chain setters on it. Cost, build months and
        /// workers are stored as given, without range checks.
        /// </summary>
        internal static BuildingDef Add(string id, string name, BCat cat, int cost, int months, int workers)
        {
            // index is read before the All.Add below, so it always equals the def's position in
            // All: "house", the first entry made by the static constructor, gets 0 and "village"
            // gets 1.
            var d = new BuildingDef
            {
                id = id, name = name, cat = cat, cost = cost,
                buildMonths = months, workers = workers, index = All.Count
            };
            // Appending to All happens whether or not the id is new, so All keeps one element per
            // Add call and index stays equal to list position.
            All.Add(d);
            // The indexer assignment does not throw on a repeated id: the later def replaces the
            // earlier one in ById, while both stay in All.
            ById[id] = d;
            return d;
        }

        public static BuildingDef Get(string id)
        {
            // Uses the dictionary indexer, so an unknown id throws KeyNotFoundException and a null
            // id throws ArgumentNullException rather than returning null; code that may pass
            // unknown ids has to use ById.TryGetValue instead.
            return ById[id];
        }

        /// <summary>
        /// Shorthand that keeps the data tables below short: R(Res.Planks, 8) is the same as new
        /// ResAmount(Res.Planks, 8).
        /// </summary>
        static ResAmount R(Res r, float a) => new ResAmount(r, a);
        /// <summary>
        /// Casts the resource enum to its integer value to index ResDB.Colors, so that array must
        /// hold a colour at the position of every Res value passed here.
        /// </summary>
        static Color C(Res r) => ResDB.Colors[(int)r];

        // ---------- dictionary ----------

        public static readonly List<BuildingDef> All = new List<BuildingDef>();
        /// <summary>
        /// Declared, like All, ahead of the static constructor; C# runs static field initializers
        /// before the constructor body, so both collections exist when the first Add runs.
        /// </summary>
        public static readonly Dictionary<string, BuildingDef> ById = new Dictionary<string, BuildingDef>();
        /// <summary>
        /// One slot per resource, each null until Finish creates a list for it; afterwards slot
        /// (int)r holds every def that outputs r or has r as an extra output.
        /// </summary>
        public static readonly List<BuildingDef>[] Producers = new List<BuildingDef>[ResDB.Count];

        /// <summary>
        /// Eighteen display names; any code that indexes this array must keep the index between 0
        /// and 17.
        /// </summary>
        public static readonly string[] CatNames =
        {
            "Жильё", "Растениеводство", "Добыча", "Лёгкая пром.", "Энергетика", "Коммерция", "Наука",
            "Управление", "Инфраструктура", "Военные", "Животноводство", "Пищевая пром.", "Лес и бумага",
            "Металлургия", "Машиностроение", "Химия", "Электроника", "Развлечения"
        };

        // Numerals for the names of later level stages
        public static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" };
        /// <summary>
        /// Nine cost multipliers, one per level from 1 to 9, the same count as the Roman numerals
        /// above.
        /// </summary>
        static readonly float[] LevelMult = { 1f, 2f, 3.5f, 6f, 10f, 15f, 22f, 30f, 40f };
        /// <summary>
        /// Clamps the level to 1..9 before indexing, so level 0 or below reads 1 and level 12 reads
        /// 40 without going out of range. OutMult adds 5% per level above the first on top of this:
        /// level 3 gives 3.5 × 1.10 = 3.85 and level 9 gives 40 × 1.40 = 56, while level 12 gives
        /// 40 × 1.55 = 62, since that bonus term uses the level unclamped.
        /// </summary>
        public static float Mult(int level) => LevelMult[Mathf.Clamp(level, 1, LevelMult.Length) - 1];
        // Производство растёт чуть быстрее, чем стоимость: дороже завод — выгоднее.
        public static float OutMult(int level) => Mult(level) * (1f + 0.05f * (level - 1));

        /// <summary>
        /// Per-tile prices kept as compile-time constants; a rail tile at 35 costs almost three
        /// times a road tile at 12.
        /// </summary>
        public const int RoadCostPerTile = 12;
        public const int RailCostPerTile = 35;

        // Named stages for the basic farms, shown in place of building numbers.
        static readonly string[] FarmTiers =
            { "маленькое хозяйство", "хозяйство", "большое хозяйство", "огромное хозяйство", "агрокомплекс" };

        /// <summary>
        /// Tech needed for each level of a building with n levels; entry 0 is level 2, and null
        /// means no tech. One level needs nothing and gets an empty array; counts above 6 take the
        /// eight-entry default.
        /// </summary>
        public static string[] DefaultTechs(int n)
        {
            // For n from 2 to 6 the array holds n − 1 entries, one for each level above the first.
            // A new array is built on every call, so a caller may change the one it receives
            // without affecting others.
            switch (n)
            {
                case 1: return new string[0];
                // For two levels the single entry belongs to level 2, so level 2 needs
                // "industrial", unlike the other counts where level 2 is null.
                case 2: return new[] { "industrial" };
                case 3: return new[] { null, "industrial" };
                case 4: return new[] { null, "industrial", "massprod" };
                case 5: return new[] { null, "industrial", "electricity", "computers" };
                case 6: return new[] { null, "steam", "chemistry", "massprod", "computers" };
                // Reached for every n outside 1 to 6, so 0 and negative counts also get these
                // eight entries.
                default: return new[] { null, null, "industrial", "electricity", "massprod", "computers", "internet", "ai" };
            }
        }

        /// <summary>
        /// Forestry counts as a farm here, so logging, the sawmill and the paper, cardboard and
        /// furniture plants all pass IsFarm, since all of them are registered under BCat.Forestry.
        /// </summary>
        public static bool IsFarm(BCat c) => c == BCat.Agriculture || c == BCat.Livestock || c == BCat.Forestry;
        /// <summary>
        /// Matches the quarry and the oil and gas wells as well as the Mine presets, since all of
        /// them are registered under Extraction.
        /// </summary>
        public static bool IsMine(BCat c) => c == BCat.Extraction;
        /// <summary>
        /// Six categories count as industry; Energy, Commerce, Science, Admin, Infrastructure,
        /// Residential and Military match none of the three helpers.
        /// </summary>
        public static bool IsIndustry(BCat c) => c == BCat.Industry || c == BCat.Food
            || c == BCat.Metallurgy || c == BCat.Machinery || c == BCat.Chemistry || c == BCat.Electronics;

        // ---------- helpers for data entry ----------

        // Farm: boosted by fertilizer, seeds and tractors
        static BuildingDef Crop(string id, string name, Res res, float amount, Look look = Look.Crop)
        {
            // Every crop farm costs 220, takes 3 months and employs 220, whatever it grows; only
            // the resource, its amount and the look vary per call. The look colour comes from the
            // grown resource through C, and the five FarmTiers names go with four level techs, the
            // n − 1 pattern of DefaultTechs. Callers can chain further setters after the call, as
            // the wheat farm does with six level names and five techs.
            return Add(id, name, BCat.Agriculture, 220, 3, 220)
                .Out(R(res, amount))
                .At(Place.Fertile)
                .Upkeep(3)
                .Tech("agriculture")
                .Looks(look, C(res))
                .Tiers(FarmTiers)
                .LevelTechs(null, "steam", "chemistry", "massprod")
                .Boost(Res.Fertilizer, 0.4f, 0.3f)
                .Boost(Res.Seeds, 0.3f, 0.15f)
                .Boost(Res.Tractors, 0.01f, 0.25f);
        }

        // Livestock farm: eats feed, lives on pasture
        static BuildingDef Herd(string id, string name, float feed, int cost = 300)
        {
            // Every herd takes 3 months and 180 workers and has Feed as its only input, which ties
            // the tier of every herd farm in Finish to the lowest-tier Feed producer. The cost
            // parameter defaults to 300, and each call below passes 300 explicitly. No placement
            // is set here; the sheep and goat farms add At(Place.Hills) after the call.
            return Add(id, name, BCat.Livestock, cost, 3, 180)
                .Cost(R(Res.Wood, 15))
                .In(R(Res.Feed, feed))
                .Upkeep(4)
                .Tech("agriculture")
                .Looks(Look.Pasture, new Color(0.55f, 0.7f, 0.35f))
                .Tiers(FarmTiers)
                .LevelTechs(null, "steam", "chemistry", "massprod");
        }

        /// <summary>
        /// adj is used for the mine's own name and adjM for the top-level complex; adj needs at
        /// least one character, since adj[0] throws on an empty string. Cost defaults to 400; the
        /// gold, silver, bauxite, uranium and rare-earth mines pass their own.
        /// </summary>
        static BuildingDef Mine(string id, string adj, string adjM, Res res, float amount, string tech, int cost = 400)
        {
            // The display name capitalises only the first letter of adj and appends the noun, so
            // adj "угольная" becomes "Угольная шахта". The same capitalised form is reused as the
            // second level name, so a mine's base name and its level 2 name match.
            return Add(id, char.ToUpper(adj[0]) + adj.Substring(1) + " шахта", BCat.Extraction, cost, 4, 250)
                .Cost(R(Res.Planks, 20))
                .Out(R(res, amount))
                .AtDeposit(res)
                .Upkeep(5)
                .Tech(tech)
                .Looks(Look.Mine, C(res))
                .Levels("Маленькая " + adj + " шахта", char.ToUpper(adj[0]) + adj.Substring(1) + " шахта",
                        "Большая " + adj + " шахта", "Глубокая " + adj + " шахта", adjM + " горнодобывающий комплекс")
                .LevelTechs(null, "steam", "electricity", "massprod")
                .Boost(Res.Tools, 0.05f, 0.1f);
        }

        // Plant: 5 months to build
        static BuildingDef Plant(string id, string name, BCat cat, int cost, int workers, string tech, Look look = Look.Plant)
        {
            // All plants take 5 months to build. Upkeep is cost / 100 in integer division, floored
            // at 4: cost 450 gives 4, 1500 gives 15 and 12000 gives 120. Workers, tech and look
            // come from the caller, and tech may be null, as for the textile and furniture plants.
            return Add(id, name, cat, cost, 5, workers)
                .Cost(R(Res.Planks, 20), R(Res.Stone, 20))
                .Upkeep(Mathf.Max(4, cost / 100))
                .Tech(tech)
                .Looks(look, new Color(0.6f, 0.45f, 0.38f));
        }

        // ---------- data ----------

        static BuildingDB()
        {
            // Residential
            Add("house", "Жилой дом", BCat.Residential, 120, 2, 0)
                .Cost(R(Res.Planks, 8)).Upkeep(1).City()
                .Power(0.3f, 0)
                .Levels("Изба", "Большой дом", "Коттедж", "Маленький многоквартирный дом",
                        "5-этажный дом", "9-этажный дом", "16-этажный дом", "25-этажный дом", "40-этажный небоскрёб")
                .LevelTechs(null, null, "industrial", "electricity", "massprod", "computers", "internet", "ai")
                .Desc("Жильё для ближайшего города. Улучшайте дом вместо сноса: от избы до небоскрёба — больше жителей, налогов и расход электричества.")
                .housing = 300;

            // The only entry with foundsCity set; that flag also keeps it out of the default level
            // count applied by Finish. It has no inputs, so its tier stays 0.
            Add("village", "Посёлок (новое поселение)", BCat.Residential, 800, 6, 0)
                .Cost(R(Res.Planks, 30), R(Res.Stone, 20))
                .Desc("Основывает новый посёлок. Со временем он вырастет в деревню, город и мегаполис.")
                .foundsCity = true;

            // Farming
            Crop("farm", "Пшеничная ферма", Res.Grain, 10, Look.Crop)
                .Levels("Маленькая ферма", "Ферма", "Большая ферма", "Огромная ферма",
                        "Агропромышленный комплекс", "Высокотехнологичная ферма")
                .LevelTechs(null, "steam", "chemistry", "massprod", "computers")
                .Extra(5, Res.Vegetables, 1.5f).Extra(5, Res.Milk, 1.5f).Extra(6, Res.Meat, 1f)
                .Desc("Выращивает зерно. Урожай зависит от плодородия. С уровня агрокомплекса даёт ещё овощи и молоко.");

            // Its Extra call adds Feed, and Finish lists extra outputs in Producers. This farm,
            // having no inputs and tier 0, therefore counts as a Feed source and, from the entries
            // here, puts every herd farm at tier 1.
            Crop("cornfarm", "Кукурузная ферма", Res.Grain, 6, Look.Crop)
                .Extra(1, Res.Feed, 6)
                .Desc("Зерно и корма для скота.");

            Crop("potatofarm", "Картофельная ферма", Res.Vegetables, 10, Look.Crop)
                .Desc("Картофель и корнеплоды — много овощей с гектара.");

            // Warm() is chained after Crop, on top of Crop's own At(Place.Fertile) call; the
            // cotton, sugar, tea, coffee and tobacco plantations follow the same pattern.
            Crop("ricefarm", "Рисовая ферма", Res.Grain, 15, Look.Crop).Warm()
                .Desc("Очень урожайна, но растёт только в тёплом климате.");

            Crop("vegfarm", "Овощная ферма", Res.Vegetables, 9, Look.Crop)
                .Desc("Свежие овощи для населения и консервных заводов.");

            Crop("orchard", "Фруктовый сад", Res.Fruit, 8, Look.Orchard)
                .Desc("Фрукты для населения и напитков.");

            Crop("vineyard", "Виноградник", Res.Grapes, 7, Look.Orchard)
                .Desc("Виноград для виноделен.");

            Crop("cotton", "Хлопковая плантация", Res.Cotton, 8, Look.Plantation).Warm()
                .Desc("Хлопок для ткацких фабрик. Только тёплый климат.");

            Crop("sugarfarm", "Сахарная плантация", Res.SugarCrop, 10, Look.Plantation).Warm()
                .Desc("Сахарный тростник для сахарных заводов. Только тёплый климат.");

            Crop("teafarm", "Чайная плантация", Res.Tea, 3, Look.Plantation).Warm()
                .Desc("Чай. Только тёплый климат.");

            Crop("coffeefarm", "Кофейная плантация", Res.Coffee, 3, Look.Plantation).Warm()
                .Desc("Кофе. Только тёплый климат.");

            Crop("tobaccofarm", "Табачная плантация", Res.Tobacco, 3, Look.Plantation).Warm()
                .Desc("Табак. Только тёплый климат.");

            // Built with Add rather than Crop, so none of Crop's settings apply: no fertile-land
            // placement, no fertilizer, seed or tractor boosts and no farm tier names.
            Add("greenhouse", "Тепличный комплекс", BCat.Agriculture, 900, 5, 200)
                .Cost(R(Res.Glass, 30), R(Res.Steel, 10))
                .Out(R(Res.Vegetables, 8), R(Res.Fruit, 2))
                .Power(4, 0).Upkeep(10).Tech("electricity")
                .Looks(Look.Glasshouse, new Color(0.6f, 0.85f, 0.7f)).LevelCount(4)
                .Desc("Овощи и фрукты круглый год на любой земле. Нужны электричество и стекло.");

            // Its Chemicals input ranks it one step above the lowest Chemicals producer; from the
            // entries here those are at tier 1, so it lands at tier 2, unlike the input-free crop
            // farms at 0.
            Add("hydroponic", "Гидропонная ферма", BCat.Agriculture, 2500, 6, 150)
                .Cost(R(Res.Glass, 30), R(Res.Plastic, 20))
                .In(R(Res.Chemicals, 1))
                .Out(R(Res.Vegetables, 16))
                .Power(6, 0).Upkeep(18).Tech("computers")
                .Looks(Look.Glasshouse, new Color(0.5f, 0.9f, 0.6f)).LevelCount(4)
                .Desc("Выращивание без почвы на питательных растворах.");

            Add("vertical", "Вертикальная ферма", BCat.Agriculture, 6000, 8, 120)
                .Cost(R(Res.Steel, 60), R(Res.Glass, 60), R(Res.Electronics, 10))
                .Out(R(Res.Vegetables, 14), R(Res.Fruit, 10))
                .Power(10, 0).Upkeep(30).Tech("robotics").City()
                .Looks(Look.Clean, new Color(0.4f, 0.85f, 0.5f)).LevelCount(3)
                .Desc("Многоэтажная ферма прямо в городе.");

            // Seeds reach farms only through Crop's Boost calls, not as inputs; Finish ranks tiers
            // from inputs alone, so seeds, fertilizer and tractors never raise any farm's tier.
            Add("seedplant", "Семенной завод", BCat.Agriculture, 700, 4, 120)
                .Cost(R(Res.Planks, 20), R(Res.Stone, 10))
                .In(R(Res.Grain, 3))
                .Out(R(Res.Seeds, 5))
                .Upkeep(6).Tech("scimethod")
                .Looks(Look.Works, new Color(0.7f, 0.75f, 0.4f)).LevelCount(4)
                .Desc("Отборные семена: +15% к урожаю всех ферм, которым их хватает.");

            // Grain in, Feed out; its only Grain sources are input-free farms at tier 0, so it
            // lands at tier 1.
            Add("feedmill", "Кормовой завод", BCat.Agriculture, 350, 3, 120)
                .Cost(R(Res.Planks, 20))
                .In(R(Res.Grain, 6))
                .Out(R(Res.Feed, 10))
                .Upkeep(4).Looks(Look.Works, new Color(0.75f, 0.65f, 0.35f)).LevelCount(5)
                .Desc("Зерно → корма для животноводства.");

            // Livestock
            Herd("cowfarm", "Коровья ферма", 4, 300)
                .Out(R(Res.Milk, 6), R(Res.Meat, 2))
                .Desc("Молоко и мясо. Нужны корма.");

            Herd("pigfarm", "Свиноферма", 5, 300)
                .Out(R(Res.Meat, 6))
                .Desc("Много мяса. Нужны корма.");

            // The hills placement is chained after Herd, which sets none itself; the goat farm
            // below does the same.
            Herd("sheepfarm", "Овцеферма", 2, 300)
                .Out(R(Res.Wool, 4), R(Res.Meat, 2)).At(Place.Hills)
                .Desc("Шерсть и мясо. Пасётся на холмах.");

            Herd("poultry", "Птицеферма", 3, 300)
                .Out(R(Res.Eggs, 6), R(Res.Meat, 2))
                .Desc("Яйца и мясо птицы.");

            Herd("goatfarm", "Козья ферма", 2, 300)
                .Out(R(Res.Milk, 3), R(Res.Meat, 1)).At(Place.Hills)
                .Desc("Неприхотливые козы на холмах.");

            // Uses the farm tier names and a four-tech list like Herd, with electricity in place
            // of chemistry, but is built with Add: it takes no Feed and is placed on the coast, so
            // its tier stays 0.
            Add("fishfarm", "Рыбная ферма", BCat.Livestock, 350, 3, 150)
                .Cost(R(Res.Wood, 20))
                .Out(R(Res.Fish, 8)).At(Place.Coast)
                .Upkeep(4).Looks(Look.Fishery, new Color(0.3f, 0.55f, 0.8f))
                .Tiers(FarmTiers).LevelTechs(null, "steam", "electricity", "massprod")
                .Desc("Рыболовство и разведение рыбы. Строится на берегу.");

            // Has neither a Tech call nor inputs, so, like the crop farms, it ranks at tier 0.
            Add("apiary", "Пчелиная ферма", BCat.Livestock, 150, 2, 40)
                .Cost(R(Res.Wood, 10))
                .Out(R(Res.Honey, 2))
                .At(Place.Fertile).Upkeep(1)
                .Looks(Look.Hive, new Color(0.95f, 0.75f, 0.2f)).LevelCount(3)
                .Desc("Мёд. Почти не требует работников.");

            // Takes Feed like the herds, so it shares their tier of 1, although its cost, power
            // use and massprod tech are far higher; tier follows inputs only.
            Add("livestockcomplex", "Животноводческий комплекс", BCat.Livestock, 3000, 7, 400)
                .Cost(R(Res.Steel, 30), R(Res.Cement, 40))
                .In(R(Res.Feed, 14))
                .Out(R(Res.Meat, 12), R(Res.Milk, 9), R(Res.Eggs, 5))
                .Power(5, 0).Upkeep(25).Tech("massprod")
                .Looks(Look.Plant, new Color(0.6f, 0.7f, 0.5f)).LevelCount(4)
                .Desc("Промышленное животноводство: мясо, молоко и яйца в одном комплексе.");

            // Forest industry
            Add("logging", "Лесной участок", BCat.Forestry, 150, 2, 150)
                .Out(R(Res.Wood, 8)).At(Place.Forest)
                .Upkeep(2)
                .Levels("Лесной участок", "Лесное хозяйство", "Большое лесное хозяйство", "Промышленное лесное хозяйство")
                .LevelTechs(null, "steam", "massprod")
                .Boost(Res.Tools, 0.05f, 0.1f)
                .Desc("Заготовка древесины. Строится только в лесу.");

            // Wood comes from logging, which has no inputs and tier 0, so the sawmill ranks at
            // tier 1 and the furniture plant, taking planks, at least tier 2.
            Add("sawmill", "Лесопилка", BCat.Forestry, 300, 3, 150)
                .Cost(R(Res.Wood, 20))
                .In(R(Res.Wood, 6))
                .Out(R(Res.Planks, 6))
                .Upkeep(3).LevelCount(5)
                .Desc("Брёвна → доски для строительства и мебели.");

            // No Cost call follows, so only Plant's default plank and stone construction cost
            // applies.
            Plant("papermill", "Бумажная фабрика", BCat.Forestry, 700, 200, "steam")
                .In(R(Res.Wood, 5))
                .Out(R(Res.Paper, 6))
                .LevelCount(5)
                .Desc("Дерево → бумага.");

            Plant("cardboard", "Картонная фабрика", BCat.Forestry, 700, 180, "industrial")
                .In(R(Res.Wood, 3), R(Res.Paper, 1))
                .Out(R(Res.Cardboard, 6))
                .LevelCount(4)
                .Desc("Картон и упаковка для пищевой и лёгкой промышленности.");

            // A null tech goes through Plant into Tech(null), as for the textile, wool, clothing,
            // glass and several food plants.
            Plant("furniture", "Мебельная фабрика", BCat.Forestry, 450, 200, null, Look.Works)
                .In(R(Res.Planks, 4), R(Res.Cloth, 0.5f))
                .Out(R(Res.Furniture, 2))
                .LevelCount(5)
                .Desc("Доски и ткань → мебель для населения.");

            // Mining
            Add("quarry", "Каменоломня", BCat.Extraction, 250, 3, 200)
                .Cost(R(Res.Wood, 15))
                .Out(R(Res.Stone, 6)).At(Place.Hills)
                .Upkeep(3)
                .Tiers("малый карьер", "карьер", "большой карьер", "промышленный карьер")
                .LevelTechs(null, "steam", "massprod")
                .Boost(Res.Tools, 0.05f, 0.1f)
                .Desc("Добывает камень. Строится на холмах и в горах.");

            // Uses Mine's default cost of 400; the coal, iron and copper mines differ only in
            // resource, amount and names.
            Mine("coalmine", "угольная", "Угольный", Res.Coal, 6f, "mining")
                .Desc("Добывает уголь на месторождении.");

            Mine("ironmine", "железная", "Железорудный", Res.IronOre, 6f, "mining")
                .Desc("Добывает железную руду на месторождении.");

            Mine("coppermine", "медная", "Медный", Res.CopperOre, 5f, "mining")
                .Desc("Добывает медную руду на месторождении.");

            // The lowest amount passed to Mine, 0.6, with a cost of 800 instead of the default
            // 400.
            Mine("goldmine", "золотая", "Золотой", Res.Gold, 0.6f, "mining", 800)
                .Desc("Золото — дорогой экспортный товар и сырьё для электроники.");

            Mine("silvermine", "серебряная", "Серебряный", Res.Silver, 1.2f, "mining", 600)
                .Desc("Серебро — ценный экспортный товар.");

            // Passes electricity as its tech, where the coal, iron, copper, gold and silver mines
            // pass mining.
            Mine("bauxitemine", "алюминиевая", "Алюминиевый", Res.Bauxite, 6f, "electricity", 700)
                .Desc("Бокситы — сырьё для алюминия.");

            Mine("uraniummine", "урановая", "Урановый", Res.Uranium, 1.5f, "nuclear", 2500)
                .Desc("Уран для атомных электростанций.");

            Mine("raremine", "редкоземельная", "Редкоземельный", Res.RareEarth, 1.5f, "computers", 2500)
                .Desc("Редкоземельные металлы для микросхем и аккумуляторов.");

            // Built with Add instead of Mine, so it gets deposit placement through its own
            // AtDeposit(Res.Oil) call but no tools boost, and four level names with three level
            // techs.
            Add("oilrig", "Нефтяная скважина", BCat.Extraction, 1200, 6, 150)
                .Cost(R(Res.Steel, 20))
                .Out(R(Res.Oil, 6)).AtDeposit(Res.Oil)
                .Upkeep(12).Tech("oil")
                .Levels("Нефтяная скважина", "Нефтяное месторождение", "Большое нефтяное месторождение", "Промышленный нефтяной комплекс")
                .LevelTechs(null, "massprod", "computers")
                .Desc("Добывает нефть на месторождении.");

            Add("gaswell", "Газовая скважина", BCat.Extraction, 1200, 6, 120)
                .Cost(R(Res.Steel, 20))
                .Out(R(Res.Gas, 6)).AtDeposit(Res.Gas)
                .Upkeep(12).Tech("gas")
                .Levels("Газовая скважина", "Газовое месторождение", "Крупное газовое месторождение", "Промышленный газовый комплекс")
                .LevelTechs(null, "massprod", "computers")
                .Desc("Добывает природный газ на месторождении.");

            // Metallurgy
            Plant("steelmill", "Металлургический завод", BCat.Metallurgy, 900, 400, "metallurgy")
                .Cost(R(Res.Stone, 40), R(Res.Planks, 20))
                .In(R(Res.IronOre, 4), R(Res.Coal, 2))
                .Out(R(Res.Steel, 4))
                .LevelCount(5)
                .Desc("Железная руда + уголь → сталь.");

            // Steel in, metal parts out; the steel mill takes ore and coal from tier-0 mines and
            // sits at tier 1, which puts the foundry at tier 2.
            Plant("foundry", "Сталелитейный завод", BCat.Metallurgy, 1100, 350, "industrial", Look.Plant)
                .In(R(Res.Steel, 3))
                .Out(R(Res.MetalParts, 3))
                .LevelCount(5)
                .Desc("Сталь → металлические детали для машиностроения.");

            Plant("coppersmelter", "Медеплавильный завод", BCat.Metallurgy, 900, 300, "metallurgy", Look.Plant)
                .In(R(Res.CopperOre, 4), R(Res.Coal, 1))
                .Out(R(Res.Copper, 3))
                .LevelCount(5)
                .Desc("Медная руда → медь для электротехники.");

            // The bauxite chain mirrors iron, with the mine at tier 0 and this plant at tier 1;
            // among the metallurgy plants only this one calls Power.
            Plant("alplant", "Алюминиевый завод", BCat.Metallurgy, 1800, 300, "electricity", Look.Plant)
                .Cost(R(Res.Steel, 30), R(Res.Stone, 30))
                .In(R(Res.Bauxite, 4)).Out(R(Res.Aluminium, 3))
                .Power(15, 0).LevelCount(4)
                .Desc("Бокситы → алюминий. Очень энергоёмкое производство.");

            // Tools reach mines, the quarry and logging through their Boost calls, not as inputs,
            // so this plant does not affect those entries' tiers.
            Plant("toolworks", "Инструментальный завод", BCat.Metallurgy, 600, 200, "metallurgy", Look.Works)
                .In(R(Res.Steel, 2))
                .Out(R(Res.Tools, 2))
                .LevelCount(5)
                .Desc("Инструменты: нужны населению и повышают отдачу шахт, лесозаготовок и заводов.");

            // Industry
            Plant("factory", "Фабрика товаров", BCat.Industry, 800, 400, "industrial")
                .In(R(Res.Planks, 2))
                .Out(R(Res.Goods, 5))
                .LevelCount(5)
                .Desc("Товары повседневного спроса: растут доходы и счастье населения.");

            // Textile and wool mills both output Cloth, so Finish lists both under Cloth and a
            // Cloth consumer takes the lower of their tiers: the textile mill's 1 (cotton at 0)
            // rather than the wool mill's 2 (wool from tier-1 sheep farms).
            Plant("textile", "Ткацкая фабрика", BCat.Industry, 500, 250, null, Look.Works)
                .In(R(Res.Cotton, 4))
                .Out(R(Res.Cloth, 4))
                .LevelCount(5)
                .Desc("Хлопок → ткань.");

            Plant("woolmill", "Суконная фабрика", BCat.Industry, 500, 250, null, Look.Works)
                .In(R(Res.Wool, 4))
                .Out(R(Res.Cloth, 4))
                .LevelCount(5)
                .Desc("Шерсть → ткань.");

            // Takes Cloth, whose lowest producer is the tier-1 textile mill, so it ranks at tier
            // 2.
            Plant("clothing", "Швейная фабрика", BCat.Industry, 500, 300, null, Look.Works)
                .In(R(Res.Cloth, 3))
                .Out(R(Res.Clothes, 3))
                .LevelCount(5)
                .Desc("Ткань → одежда.");

            // Stone and coal both come from input-free producers at tier 0, so cement ranks at
            // tier 1.
            Plant("cement", "Цементный завод", BCat.Industry, 800, 250, "steam")
                .In(R(Res.Stone, 5), R(Res.Coal, 1))
                .Out(R(Res.Cement, 6))
                .LevelCount(5)
                .Desc("Цемент нужен для улучшения зданий до высоких уровней.");

            Plant("glassworks", "Стекольный завод", BCat.Industry, 600, 200, null, Look.Works)
                .In(R(Res.Stone, 3), R(Res.Coal, 1))
                .Out(R(Res.Glass, 4))
                .LevelCount(5)
                .Desc("Стекло для высотных домов, теплиц, автомобилей и телефонов.");

            // Machinery
            Plant("machineplant", "Завод промышленного оборудования", BCat.Machinery, 1500, 500, "industrial")
                .Cost(R(Res.Steel, 30), R(Res.Stone, 30))
                .In(R(Res.Steel, 3))
                .Out(R(Res.Machines, 2))
                .LevelCount(5)
                .Desc("Сталь → станки и оборудование. Оборудование повышает выпуск заводов.");

            // Steel gives 2 and metal parts from the tier-2 foundry give 3; the deepest input
            // decides, so the train plant ranks at tier 3.
            Plant("trainplant", "Завод поездов", BCat.Machinery, 2000, 500, "steam")
                .Cost(R(Res.Steel, 40), R(Res.Stone, 30))
                .In(R(Res.Steel, 6), R(Res.MetalParts, 3))
                .Out(R(Res.Locomotives, 0.4f))
                .LevelCount(4)
                .Desc("Локомотивы и вагоны для железных дорог.");

            // Metal parts (foundry, 2) and rubber (rubber plant, 2) each give 3 and glass
            // (glassworks, 1) gives 2, so the car plant ranks at tier 3.
            Plant("carplant", "Автомобильный завод", BCat.Machinery, 3000, 600, "automobiles")
                .Cost(R(Res.Steel, 50), R(Res.Cement, 30))
                .In(R(Res.MetalParts, 3), R(Res.Rubber, 1), R(Res.Glass, 1))
                .Out(R(Res.Cars, 1))
                .Power(8, 0).LevelCount(5)
                .Desc("Детали + резина + стекло → автомобили для населения.");

            Plant("truckplant", "Завод грузовиков", BCat.Machinery, 3000, 600, "automobiles")
                .Cost(R(Res.Steel, 50), R(Res.Cement, 30))
                .In(R(Res.MetalParts, 4), R(Res.Rubber, 1))
                .Out(R(Res.Trucks, 1))
                .Power(8, 0).LevelCount(5)
                .Desc("Грузовики для автомобильных перевозок.");

            Plant("tractorplant", "Тракторный завод", BCat.Machinery, 2500, 500, "automobiles")
                .Cost(R(Res.Steel, 40), R(Res.Cement, 20))
                .In(R(Res.MetalParts, 3), R(Res.Rubber, 0.5f))
                .Out(R(Res.Tractors, 1))
                .Power(6, 0).LevelCount(5)
                .Desc("Тракторы: +25% к урожаю ферм.");

            // Machines come from the machine plant, which takes steel and sits at tier 2, so this
            // plant reaches tier 3 alongside its metal-parts input.
            Plant("conplant", "Завод строительной техники", BCat.Machinery, 3500, 500, "massprod")
                .Cost(R(Res.Steel, 60), R(Res.Cement, 30))
                .In(R(Res.MetalParts, 4), R(Res.Machines, 0.5f))
                .Out(R(Res.ConMachines, 0.6f))
                .Power(8, 0).LevelCount(4)
                .Desc("Экскаваторы и краны: стройки и улучшения идут в полтора раза быстрее.");

            // Four inputs: electronics (tier 2) and cardboard (tier 2, through paper) each give 3,
            // while steel and plastic give 2, so the appliance plant ranks at tier 3.
            Plant("appliance", "Завод бытовой техники", BCat.Machinery, 3000, 500, "massprod")
                .Cost(R(Res.Steel, 40), R(Res.Cement, 30))
                .In(R(Res.Steel, 1), R(Res.Plastic, 1), R(Res.Electronics, 1), R(Res.Cardboard, 0.3f))
                .Out(R(Res.Appliances, 3))
                .Power(8, 0).LevelCount(5)
                .Desc("Холодильники, стиральные машины и прочая техника для дома.");

            // Chemistry
            Plant("chemplant", "Химический завод", BCat.Chemistry, 1200, 300, "chemistry", Look.Tanks)
                .In(R(Res.Coal, 3))
                .Out(R(Res.Chemicals, 2))
                .LevelCount(5)
                .Desc("Базовая химия из угля.");

            // Two outputs, so Finish lists the refinery under both Fuel and Plastic; it takes oil
            // from the input-free rig and ranks at tier 1.
            Plant("refinery", "Нефтеперерабатывающий завод", BCat.Chemistry, 1500, 300, "oil", Look.Custom)
                .Cost(R(Res.Steel, 30), R(Res.Stone, 20))
                .In(R(Res.Oil, 4))
                .Out(R(Res.Fuel, 3), R(Res.Plastic, 1))
                .Power(5, 0).LevelCount(5)
                .Desc("Нефть → топливо и пластик.");

            // Also listed under Plastic, so Plastic consumers see both this plant and the refinery
            // at tier 1.
            Plant("petrochem", "Нефтехимический завод", BCat.Chemistry, 2500, 350, "oil", Look.Tanks)
                .Cost(R(Res.Steel, 40), R(Res.Cement, 20))
                .In(R(Res.Oil, 4))
                .Out(R(Res.Chemicals, 4), R(Res.Plastic, 1))
                .Power(6, 0).LevelCount(5)
                .Desc("Нефть → химикаты и пластик.");

            // Gas in from the input-free gas well, so it sits at tier 1 and also counts as a Fuel
            // source beside the refinery.
            Plant("gasprocessing", "Газоперерабатывающий завод", BCat.Chemistry, 2500, 300, "gas", Look.Tanks)
                .Cost(R(Res.Steel, 40), R(Res.Cement, 20))
                .In(R(Res.Gas, 5))
                .Out(R(Res.Chemicals, 3), R(Res.Fuel, 2))
                .Power(5, 0).LevelCount(4)
                .Desc("Газ → химикаты и топливо.");

            // Chemicals from tier-1 producers give tier 2; fertilizer then reaches farms only
            // through Crop's Boost.
            Plant("fertplant", "Завод удобрений", BCat.Chemistry, 1200, 250, "chemistry", Look.Tanks)
                .In(R(Res.Chemicals, 2))
                .Out(R(Res.Fertilizer, 5))
                .LevelCount(5)
                .Desc("Удобрения: +30% к урожаю ферм.");

            Plant("plasticplant", "Завод пластика", BCat.Chemistry, 1800, 300, "oil", Look.Tanks)
                .In(R(Res.Chemicals, 2))
                .Out(R(Res.Plastic, 4))
                .Power(4, 0).LevelCount(5)
                .Desc("Химикаты → пластик.");

            Plant("rubberplant", "Завод резины", BCat.Chemistry, 1800, 300, "oil", Look.Tanks)
                .In(R(Res.Chemicals, 2))
                .Out(R(Res.Rubber, 3))
                .Power(4, 0).LevelCount(5)
                .Desc("Синтетическая резина для автомобильной промышленности.");

            Plant("pharma", "Фармацевтический завод", BCat.Chemistry, 2500, 300, "chemistry", Look.Clean)
                .In(R(Res.Chemicals, 2))
                .Out(R(Res.Pharma, 3))
                .Power(4, 0).LevelCount(5)
                .Desc("Лекарства: нужны населению и усиливают больницы.");

            // Electronics
            Plant("chipplant", "Завод микросхем", BCat.Electronics, 5000, 400, "computers", Look.Clean)
                .Cost(R(Res.Steel, 40), R(Res.Glass, 30), R(Res.Cement, 30))
                .In(R(Res.Copper, 1), R(Res.Chemicals, 1), R(Res.RareEarth, 0.3f))
                .Out(R(Res.Chips, 2))
                .Power(12, 0).LevelCount(5)
                .Extra(3, Res.Processors, 0.25f)
                .Desc("Микросхемы; с третьего уровня — ещё и процессоры.");

            // Chips enter only through Boost, so the tier-2 chip plant does not raise this plant's
            // tier; plastic and copper, both from tier-1 producers, put it at tier 2.
            Plant("electronics", "Завод электроники", BCat.Electronics, 3000, 400, "computers", Look.Clean)
                .Cost(R(Res.Steel, 30), R(Res.Plastic, 20), R(Res.Machines, 10))
                .In(R(Res.Plastic, 2), R(Res.Copper, 1))
                .Out(R(Res.Electronics, 5), R(Res.Goods, 6))
                .Power(10, 0).LevelCount(5)
                .Boost(Res.Chips, 0.5f, 0.5f)
                .Desc("Электронные компоненты и потребительская электроника. С микросхемами выпуск на 50% выше.");

            // Processors come only from the chip plant's Extra. Because Finish adds extra outputs
            // to Producers, the chip plant (tier 2) counts as a source and this plant reaches tier
            // 3; without that entry the Processors input would have no producer and add nothing.
            Plant("computerplant", "Завод компьютеров", BCat.Electronics, 5000, 400, "computers", Look.Clean)
                .Cost(R(Res.Steel, 40), R(Res.Glass, 20), R(Res.Cement, 30))
                .In(R(Res.Processors, 1), R(Res.Electronics, 2), R(Res.Plastic, 1))
                .Out(R(Res.Computers, 2))
                .Power(10, 0).LevelCount(5)
                .Extra(4, Res.Supercomputers, 0.01f)
                .Desc("Компьютеры; с четвёртого уровня — суперкомпьютеры для науки.");

            // Chips (2) and batteries (battery plant, 2) each give 3 and glass gives 2, so the
            // phone plant ranks at tier 3.
            Plant("phoneplant", "Завод смартфонов", BCat.Electronics, 6000, 400, "internet", Look.Clean)
                .Cost(R(Res.Steel, 40), R(Res.Glass, 30), R(Res.Cement, 30))
                .In(R(Res.Chips, 1), R(Res.Batteries, 1), R(Res.Glass, 1))
                .Out(R(Res.Phones, 3))
                .Power(10, 0).LevelCount(5)
                .Desc("Микросхемы + аккумуляторы + стекло → телефоны.");

            Plant("batteryplant", "Завод аккумуляторов", BCat.Electronics, 4000, 350, "computers", Look.Clean)
                .Cost(R(Res.Steel, 40), R(Res.Cement, 30))
                .In(R(Res.Chemicals, 2), R(Res.Copper, 1), R(Res.RareEarth, 0.3f))
                .Out(R(Res.Batteries, 4))
                .Power(8, 0).LevelCount(5)
                .Desc("Аккумуляторы для телефонов и роботов.");

            // Processors, metal parts and batteries each come from tier-2 producers, so the robot
            // plant ranks at tier 3.
            Plant("robotplant", "Завод робототехники", BCat.Electronics, 9000, 400, "robotics", Look.Clean)
                .Cost(R(Res.Steel, 60), R(Res.Electronics, 30), R(Res.Cement, 40))
                .In(R(Res.Processors, 1), R(Res.MetalParts, 3), R(Res.Batteries, 1))
                .Out(R(Res.Robots, 0.5f))
                .Power(15, 0).LevelCount(4)
                .Desc("Промышленные роботы: +30% к выпуску заводов, которым их хватает.");

            Plant("medplant", "Завод медицинского оборудования", BCat.Electronics, 5000, 350, "computers", Look.Clean)
                .Cost(R(Res.Steel, 40), R(Res.Glass, 20))
                .In(R(Res.Electronics, 2), R(Res.Steel, 1), R(Res.Plastic, 1))
                .Out(R(Res.MedEquipment, 0.5f))
                .Power(8, 0).LevelCount(4)
                .Desc("Медицинская техника: больницы обслуживают в полтора раза больше людей.");

            // Its satellite equipment is the input that lifts the spaceport to tier 4 in Finish.
            Plant("satplant", "Завод спутникового оборудования", BCat.Electronics, 12000, 400, "internet", Look.Clean)
                .Cost(R(Res.Steel, 60), R(Res.Electronics, 40))
                .In(R(Res.Processors, 1), R(Res.Aluminium, 2), R(Res.Electronics, 2))
                .Out(R(Res.SatEquipment, 0.2f))
                .Power(12, 0).LevelCount(3)
                .Desc("Спутники связи и наблюдения: нужны космодрому, дорого стоят на рынке.");

            // Food
            Plant("flourmill", "Мукомольный завод", BCat.Food, 350, 120, null, Look.Works)
                .In(R(Res.Grain, 6))
                .Out(R(Res.Flour, 6))
                .LevelCount(5)
                .Desc("Пшеница → мука.");

            // Flour comes from the tier-1 flour mill, so the bakery ranks at tier 2.
            Plant("bakery", "Хлебозавод", BCat.Food, 400, 180, null, Look.Works)
                .In(R(Res.Flour, 4))
                .Out(R(Res.Bread, 6))
                .LevelCount(5)
                .Desc("Мука → хлеб. Хлеб вдвое питательнее сырого зерна.");

            Plant("foodplant", "Комбинат провизии", BCat.Food, 600, 200, "industrial")
                .In(R(Res.Grain, 6))
                .Out(R(Res.Food, 7))
                .LevelCount(5)
                .Desc("Зерно → провизия длительного хранения: для населения и армии.");

            // The wheat farm's Extra lists it as a Meat producer at tier 0, so the meat plant
            // ranks at tier 1 even though the herds that also make meat are at tier 1 themselves.
            Plant("meatplant", "Мясокомбинат", BCat.Food, 700, 250, "industrial")
                .In(R(Res.Meat, 5))
                .Out(R(Res.Canned, 3), R(Res.Food, 3))
                .LevelCount(5)
                .Desc("Мясо → мясные консервы и провизия.");

            // Milk also has the tier-0 wheat farm as a producer through its Extra, so the dairy
            // and cheese plant both rank at tier 1.
            Plant("dairy", "Молочный завод", BCat.Food, 600, 200, null, Look.Works)
                .In(R(Res.Milk, 6))
                .Out(R(Res.Butter, 3))
                .LevelCount(5)
                .Desc("Молоко → масло.");

            Plant("cheeseplant", "Сырный завод", BCat.Food, 600, 200, null, Look.Works)
                .In(R(Res.Milk, 6))
                .Out(R(Res.Cheese, 3))
                .LevelCount(5)
                .Desc("Молоко → сыр.");

            // Vegetables give 1 but the small steel input gives 2, so the cannery ranks at tier 2.
            Plant("cannery", "Консервный завод", BCat.Food, 800, 250, "industrial")
                .In(R(Res.Vegetables, 4), R(Res.Steel, 0.3f))
                .Out(R(Res.Canned, 5))
                .LevelCount(5)
                .Desc("Овощи → консервы.");

            Plant("fishplant", "Рыбный завод", BCat.Food, 700, 220, "industrial")
                .In(R(Res.Fish, 5))
                .Out(R(Res.Canned, 4))
                .LevelCount(5)
                .Desc("Рыба → рыбные консервы.");

            Plant("sugarmill", "Сахарный завод", BCat.Food, 600, 200, null, Look.Works)
                .In(R(Res.SugarCrop, 6))
                .Out(R(Res.Sugar, 4))
                .LevelCount(5)
                .Desc("Сахарное сырьё → сахар.");

            // Cardboard (tier 2) outranks sugar and flour (tier 1 each), so the confectionery
            // ranks at tier 3.
            Plant("confectionery", "Кондитерская фабрика", BCat.Food, 800, 250, "industrial")
                .In(R(Res.Sugar, 2), R(Res.Flour, 1), R(Res.Cardboard, 0.3f))
                .Out(R(Res.Sweets, 4))
                .LevelCount(5)
                .Desc("Сахар + мука → сладости.");

            Plant("drinksplant", "Напиточный завод", BCat.Food, 800, 220, "industrial")
                .In(R(Res.Sugar, 1), R(Res.Fruit, 2))
                .Out(R(Res.Drinks, 6))
                .LevelCount(5)
                .Desc("Фрукты + сахар → напитки.");

            Plant("winery", "Винодельня", BCat.Food, 500, 150, null, Look.Works)
                .In(R(Res.Grapes, 4))
                .Out(R(Res.Wine, 3))
                .LevelCount(4)
                .Desc("Виноград → вино.");

            // Energy
            Add("coalplant", "Угольная электростанция", BCat.Energy, 1200, 6, 150)
                .Cost(R(Res.Stone, 40), R(Res.Steel, 20))
                .In(R(Res.Coal, 3))
                .Power(0, 40)
                .Upkeep(10). Tech("electricity").LevelCount(4)
                .Desc("Сжигает уголь, даёт 40 МВт на первом уровне.");

            // No inputs, so it ranks at tier 0 despite its cost of 2000; tier follows inputs, not
            // cost or tech.
            Add("hydro", "Гидроэлектростанция", BCat.Energy, 2000, 8, 80)
                .Cost(R(Res.Stone, 80), R(Res.Steel, 30))
                .At(Place.River)
                .Power(0, 50)
                .Upkeep(8).Tech("electricity").LevelCount(3)
                .Desc("Строится на реке, даёт 50 МВт без топлива.");

            Add("gasplant", "Газовая электростанция", BCat.Energy, 2000, 6, 120)
                .Cost(R(Res.Steel, 40), R(Res.Stone, 20))
                .In(R(Res.Gas, 3))
                .Power(0, 80)
                .Upkeep(12).Tech("gas").LevelCount(4)
                .Desc("Сжигает газ, даёт 80 МВт.");

            // Uranium comes from the input-free uranium mine, so the nuclear plant ranks only at
            // tier 1.
            Add("nuclear", "Атомная электростанция", BCat.Energy, 8000, 14, 300)
                .Cost(R(Res.Steel, 100), R(Res.Cement, 100), R(Res.Machines, 20))
                .In(R(Res.Uranium, 0.5f))
                .Power(0, 300)
                .Upkeep(60).Tech("nuclear").LevelCount(3)
                .Desc("Огромная мощность — 300 МВт. Работает на уране.");

            Add("solar", "Солнечная электростанция", BCat.Energy, 3000, 5, 30)
                .Cost(R(Res.Plastic, 30), R(Res.Steel, 20), R(Res.Glass, 20))
                .Power(0, 40)
                .Upkeep(4).Tech("renewables").LevelCount(4)
                .Desc("Чистая энергия, 40 МВт, почти без обслуживания.");

            // Commerce
            var market = Add("market", "Торговый квартал", BCat.Commerce, 500, 4, 200)
                .Cost(R(Res.Planks, 20), R(Res.Stone, 10)).Upkeep(4).City()
                .Levels("Рынок", "Торговые ряды", "Универмаг", "Торговый центр", "Деловой квартал")
                .LevelTechs(null, "industrial", "automobiles", "internet")
                .Desc("Приносит доход от торговли и повышает счастье жителей.");
            // Commerce and happiness are plain fields set after the chain, which is why the def is
            // held in a variable.
            market.commerce = 30; market.happiness = 2;

            var port = Add("port", "Порт", BCat.Commerce, 1500, 8, 300)
                .Cost(R(Res.Planks, 60), R(Res.Stone, 40)).At(Place.Coast).Upkeep(10).LevelCount(4)
                .Desc("Морская торговля: +300 к месячному лимиту торговли, доход, флот. Строится на берегу.");
            // unitCap 2 here against 4 for the air and naval bases below.
            port.commerce = 25; port.tradeCap = 300; port.unitCap = 2;

            var airport = Add("airport", "Аэропорт", BCat.Commerce, 5000, 10, 400)
                .Cost(R(Res.Steel, 60), R(Res.Stone, 100)).In(R(Res.Fuel, 1)).Power(10, 0)
                .Upkeep(30).Tech("aviation").LevelCount(3)
                .Desc("Авиасообщение: доход, +200 к лимиту торговли.");
            airport.commerce = 70; airport.tradeCap = 200;

            // Science
            var university = Add("university", "Университет", BCat.Science, 1500, 8, 200)
                .Cost(R(Res.Stone, 50), R(Res.Planks, 30))
                .Upkeep(25).City().Tech("education").LevelCount(4)
                .Boost(Res.Computers, 0.05f, 0.3f)
                .Boost(Res.Paper, 0.3f, 0.1f)
                .Desc("Обучает до 20 000 жителей и даёт научные очки. Бумага и компьютеры повышают отдачу.");
            university.eduCap = 20000; university.science = 2;

            // Desc returns the def, so a single field can be set at the end of the chain without a
            // variable, as for the hospital, warehouse and several military entries.
            Add("lab", "Исследовательский центр", BCat.Science, 2500, 8, 150)
                .Cost(R(Res.Stone, 40), R(Res.Steel, 20))
                .Upkeep(35).Tech("scimethod").LevelCount(4)
                .Boost(Res.Computers, 0.05f, 0.3f)
                .Boost(Res.Supercomputers, 0.005f, 0.5f)
                .Desc("Много научных очков. Отдача растёт с образованием, компьютерами и суперкомпьютерами.").science = 6;

            Add("hospital", "Больница", BCat.Science, 1000, 6, 200)
                .Cost(R(Res.Stone, 30), R(Res.Planks, 20))
                .Upkeep(20).City().Tech("medicine").LevelCount(4)
                .Boost(Res.Pharma, 0.4f, 0.3f)
                .Boost(Res.MedEquipment, 0.02f, 0.5f)
                .Desc("Обслуживает до 20 000 жителей. Лекарства и медтехника увеличивают охват.").healthCap = 20000;

            // Has no LevelCount call and is exempt by id from Finish's default level count. Its
            // satellite-equipment input (tier 3) and fuel (tier 1) give it tier 4.
            var spaceport = Add("spaceport", "Космодром", BCat.Science, 30000, 24, 1000)
                .Cost(R(Res.Steel, 300), R(Res.Machines, 100), R(Res.Plastic, 100))
                .In(R(Res.Fuel, 5), R(Res.SatEquipment, 0.1f)).Power(50, 0).Upkeep(200).Tech("space")
                .Desc("Вершина развития: космическая программа, огромный научный вклад. Нужны топливо и спутниковое оборудование.");
            spaceport.science = 25; spaceport.happiness = 5;

            // Government / infrastructure
            Add("townhall", "Администрация", BCat.Admin, 1000, 6, 150)
                .Cost(R(Res.Stone, 40), R(Res.Planks, 20)).Upkeep(10).City()
                .LevelCount(3)
                .Desc("+5% к сбору налогов за уровень (до +40% всего).").admin = 0.05f;

            // No Tech call; storage is set on the def returned by Desc.
            Add("warehouse", "Склад", BCat.Infrastructure, 300, 3, 50)
                .Cost(R(Res.Planks, 30)).Upkeep(2).LevelCount(5)
                .Desc("+1500 к вместимости хранилищ каждого товара (растёт с уровнем).").storage = 1500;

            // Sets both storage and a trade cap, so it is held in a variable like the port and
            // airport.
            var gasStorage = Add("gasstorage", "Газовое хранилище и газопровод", BCat.Infrastructure, 2000, 6, 60)
                .Cost(R(Res.Steel, 60)).Upkeep(10).Tech("gas").LevelCount(3)
                .Desc("Трубопроводы и хранилища: +2000 к вместимости складов и +150 к лимиту торговли.");
            gasStorage.storage = 2000; gasStorage.tradeCap = 150;

            // Military
            Add("barracks", "Казармы", BCat.Military, 600, 4, 100)
                .Cost(R(Res.Planks, 30), R(Res.Stone, 20)).Upkeep(10).Tech("military")
                .Desc("Готовят 400 резервистов в год. Здесь формируются пехота, артиллерия, инженеры и разведка.").trainCap = 400;
            var armyBase = Add("armybase", "Армейская база", BCat.Military, 1200, 5, 150)
                .Cost(R(Res.Planks, 40), R(Res.Stone, 40)).Upkeep(20).Tech("military")
                .Desc("Готовит 1000 резервистов в год. Нужна для механизированных и специальных частей.");
            // Training capacity is set after the chain, beside the supply flag.
            armyBase.trainCap = 1000;
            // Tank, air and naval bases set the same flag.
            armyBase.supplySource = true;
            var tankBase = Add("tankbase", "Танковая база", BCat.Military, 2500, 7, 200)
                .Cost(R(Res.Steel, 40), R(Res.Stone, 60)).Upkeep(35).Tech("automobiles")
                .Desc("Место формирования танковых дивизий.");
            tankBase.supplySource = true;
            var airbase = Add("airbase", "Авиабаза", BCat.Military, 4000, 9, 300)
                .Cost(R(Res.Stone, 120), R(Res.Steel, 40)).Upkeep(50).Tech("aviation")
                .Desc("Аэродром с ангарами: вмещает до 4 авиационных соединений.");
            airbase.supplySource = true;
            // Gives the air base the same unit capacity as the naval base.
            airbase.unitCap = 4;
            var navalbase = Add("navalbase", "Военно-морская база", BCat.Military, 4000, 9, 300)
                .Cost(R(Res.Stone, 100), R(Res.Steel, 60)).At(Place.Coast).Upkeep(50).Tech("navy")
                .Desc("Причалы, доки: до 4 корабельных соединений.");
            navalbase.supplySource = true;
            navalbase.unitCap = 4;
            // No production lines and no fortification or radar flag, so Finish gives it the
            // default three levels.
            Add("repair", "Ремонтный центр", BCat.Military, 2000, 6, 250)
                .Cost(R(Res.Steel, 40), R(Res.Machines, 5)).Upkeep(25).Tech("industrial")
                .Desc("Ускоряет ремонт повреждённых зданий и пополнение техники в частях.");
            Add("command", "Командный центр", BCat.Military, 3000, 8, 150)
                .Cost(R(Res.Stone, 60), R(Res.Steel, 30)).Upkeep(40).Tech("scimethod")
                .Desc("Штаб: +2 командира в резерве, улучшает разведку и управление ПВО.");

            // Military-industrial complex: each plant builds several equipment
            // lines, and the player chooses which line to make in the Army panel.
            Add("armsplant", "Военный завод", BCat.Military, 1500, 6, 400)
                .Cost(R(Res.Steel, 20), R(Res.Stone, 40), R(Res.Planks, 30))
                .Upkeep(25).Tier(2).Tech("metallurgy")
                .Lines(Eq.Rifles, Eq.Guns, Eq.Trucks, Eq.AAGuns, Eq.EngVehicles)
                .Desc("Производит стрелковое оружие, боеприпасы, орудия, автомобили. Специализацию завода можно менять в разделе «Армия».");
            // Lines is set, so if no level count was given earlier Finish assigns four levels, as
            // for the other three plants with Lines.
            Add("tankplant", "Танковый завод", BCat.Military, 3500, 9, 600)
                .Cost(R(Res.Steel, 80), R(Res.Stone, 40), R(Res.Machines, 10)).Power(10, 0)
                .Upkeep(40).Tier(2).Tech("automobiles")
                .Lines(Eq.Tanks, Eq.APC, Eq.HeavyTanks, Eq.EngVehicles, Eq.Trucks)
                .Desc("Производит лёгкую и тяжёлую бронетехнику, танки и специальные машины.");
            Add("aircraftplant", "Авиационный завод", BCat.Military, 5000, 10, 600)
                .Cost(R(Res.Steel, 60), R(Res.Aluminium, 30), R(Res.Machines, 15)).Power(15, 0)
                .Upkeep(50).Tier(2).Tech("aviation")
                .Lines(Eq.Fighters, Eq.Bombers, Eq.ReconPlanes, Eq.Helicopters, Eq.Drones)
                .Desc("Производит самолёты, вертолёты и беспилотники. Нужны алюминий, машины и электроника.");
            Add("shipyard", "Судостроительная верфь", BCat.Military, 4000, 10, 700)
                .Cost(R(Res.Steel, 80), R(Res.Planks, 60)).At(Place.Coast).Upkeep(45).Tier(2).Tech("navy")
                .Lines(Eq.PatrolBoats, Eq.Corvettes, Eq.Frigates, Eq.Destroyers, Eq.Submarines,
                       Eq.Carriers, Eq.TransportShips)
                .Desc("Строит боевые и транспортные корабли. Флот требует огромного количества стали.");
            // No LevelCount call, so Finish gives it three levels.
            Add("millab", "Военный исследовательский центр", BCat.Military, 2500, 8, 200)
                .Cost(R(Res.Stone, 40), R(Res.Steel, 30))
                .Upkeep(40).Tech("scimethod")
                .Desc("Даёт очки военной науки для дерева военных технологий.").milScience = 4f;
            // Has no Lines, so Finish gives it the default three levels.
            Add("nukesilo", "Ядерный арсенал", BCat.Military, 15000, 14, 100)
                .Cost(R(Res.Steel, 150), R(Res.Cement, 150), R(Res.Electronics, 30)).Power(10, 0)
                .Upkeep(80).Tech("nuclear").MilTech("nukes").Looks(Look.Works, new Color(0.35f, 0.4f, 0.32f))
                .Desc("Раз в полтора года собирает ядерную боеголовку из 5 урана и 10 электроники " +
                      "(запас — 2 на первом уровне). Удар — в разделе «Армия». Применение ядерного " +
                      "оружия навсегда испортит отношения со всем миром и вызовет санкции ООН.");
            // The radar flag exempts it from Finish's default level count.
            Add("radar", "Радарная станция", BCat.Military, 2500, 6, 80)
                .Cost(R(Res.Steel, 30), R(Res.Machines, 5)).Power(5, 0)
                .Upkeep(25).Tech("radio").MilTech("radar")
                .Desc("Обнаруживает авиацию и войска противника в радиусе 12 клеток, усиливает ПВО и истребители.")
                .radar = true;
            // Exempt by id from Finish's default level count.
            Add("aasite", "Зенитный комплекс", BCat.Military, 1500, 4, 100)
                .Cost(R(Res.Steel, 30), R(Res.Machines, 3)).Upkeep(15).Tech("aviation").MilTech("earlyair")
                .Desc("Защищает города, заводы и базы в радиусе 6 клеток от бомбардировок.").aaValue = 10f;
            // fortValue above 0 exempts the fort, the bunker and the coastal battery from Finish's
            // default level count.
            Add("fort", "Укреплённая позиция", BCat.Military, 400, 3, 0)
                .Cost(R(Res.Wood, 20), R(Res.Stone, 20)).Upkeep(3).Tech("military")
                .Desc("Окопы и огневые точки: +30% к обороне своих войск в радиусе 2 клеток.").fortValue = 0.3f;
            Add("bunker", "Бункер", BCat.Military, 1200, 6, 0)
                .Cost(R(Res.Stone, 60), R(Res.Steel, 20)).Upkeep(6).Tech("industrial").MilTech("fortif")
                .Desc("Долговременное укрепление: +50% к обороне своих войск в радиусе 2 клеток.").fortValue = 0.5f;
            // atValue is not among the flags Finish checks, so, unlike the fort and bunker, it
            // receives the default three levels.
            Add("atline", "Противотанковые заграждения", BCat.Military, 600, 3, 0)
                .Cost(R(Res.Steel, 20), R(Res.Stone, 20)).Upkeep(3).Tech("automobiles")
                .Desc("Надолбы и рвы: вражеская бронетехника, атакующая рядом, теряет 40% силы.").atValue = 0.4f;
            var coastfort = Add("coastfort", "Береговая батарея", BCat.Military, 1500, 6, 80)
                .Cost(R(Res.Stone, 60), R(Res.Steel, 30)).At(Place.Coast).Upkeep(12)
                .Tech("artillery")
                .Desc("Береговые укрепления: мешают блокаде и усиливают оборону побережья.");
            coastfort.coastValue = 10f;
            // This fortValue is what exempts the battery from Finish's default level count.
            coastfort.fortValue = 0.3f;

            // Runs after every entry above and before Finish, so whatever it adds to All is
            // included in the default levels, Producers and tiers.
            LeisureDB.AddAll();
            // Finish first gives each entry whose maxLevel is 1 or below a level count: 4 for
            // military entries with production lines, 3 for all others, skipping the settlement,
            // entries with fortValue above 0, the radar, the spaceport and the AA site. It has to
            // run last, once All is complete, because Producers and tiers are computed from the
            // whole list.
            Finish();
        }

        // Levels and tech tiers for the whole dictionary.
        static void Finish()
        {
            // Default: every building has three levels
            foreach (var d in All)
                if (d.maxLevel <= 1 && !d.foundsCity && !(d.fortValue > 0) && !d.radar
                    && d.id != "spaceport" && d.id != "aasite")
                    d.LevelCount(d.cat == BCat.Military ? (d.lines != null ? 4 : 3) : 3);

            // Trees: how early each building can appear.
            for (int i = 0; i < ResDB.Count; i++) Producers[i] = new List<BuildingDef>();
            // Each list in Producers was created fresh just before, so this fill starts from empty
            // lists.
            foreach (var d in All)
            {
                // Each output adds the def once per listing, without a duplicate check.
                foreach (var o in d.outputs) Producers[(int)o.res].Add(d);
                // Extra outputs are added only when the def is not yet listed, so a resource found
                // in both outputs and extraOut lists the def once.
                foreach (var o in d.extraOut)
                    if (!Producers[(int)o.res].Contains(d)) Producers[(int)o.res].Add(d);
            }
            // Every tier is reset to 0 before ranking, so entries with no inputs, such as crop
            // farms, mines and wells, end at 0.
            foreach (var d in All) d.tier = 0;
            // Tiers only rise, and each pass reads the values already raised earlier in the same
            // pass, so a change can travel several steps down a chain in one pass when producers
            // come before consumers in All. The loop stops after eight passes in every case.
            for (int pass = 0; pass < 8; pass++)
                foreach (var d in All)
                {
                    // t becomes the deepest requirement over all inputs: for each input, one more
                    // than the lowest tier among its producers.
                    int t = 0;
                    foreach (var a in d.inputs)
                    {
                        // int.MaxValue marks that no producer was found; it stays so when nothing
                        // makes the resource or the def is its only producer, and such an input
                        // then adds nothing to t.
                        int pt = int.MaxValue;
                        // The def itself is skipped so that a building consuming its own output
                        // does not count as its own source. Taking the lowest producer tier means
                        // the shortest route to a resource decides.
                        foreach (var p in Producers[(int)a.res])
                            if (p != d && p.tier < pt) pt = p.tier;
                        // Worked example from the entries here: the computer plant's inputs are
                        // processors (chip plant, tier 2, giving 3), electronics (electronics
                        // plant, tier 2, giving 3) and plastic (refinery, tier 1, giving 2), so t
                        // = 3.
                        if (pt != int.MaxValue && pt + 1 > t) t = pt + 1;
                    }
                    // Only a higher t is written, and the cap of 12 keeps tiers bounded even if
                    // inputs form a loop, where each pass would otherwise push the values up
                    // again.
                    if (t > d.tier) d.tier = Mathf.Min(t, 12);
                }
        }
    }
}
