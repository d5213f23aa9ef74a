/*
 * Builds the catalogue of leisure and tourism building definitions. AddAll fills one LeisureInfo
 * per building with its capacity, ticket, shop, interest, tourism, minimum city level, flags and
 * upgrade list. It passes that info to L, which registers the def in BuildingDB and appends it to
 * All. AddAll then chains costs, inputs, power, placement, levels and level techs onto the
 * returned def. Once every def is registered, a closing pass over All calls City() on each def not
 * placed on hills or coast. CityNeedFor later reads the minCity value that L attaches, and
 * CityLevelName turns a level number into a name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    // ------------------------------------------------------------------
    // Свободное время и туризм: парки, цирки, театры, музеи, зоопарки,
    // гостиницы, кино, стадионы, концертные площадки, торговые центры,
    // развлекательные центры, выставки, казино, курорты.
    // ------------------------------------------------------------------
    public static class LeisureDB
    {
        /// <summary>
        /// Only L adds to this list, in the order AddAll registers buildings. Nothing here clears
        /// it, so each AddAll call appends another full set of defs.
        /// </summary>
        public static readonly List<BuildingDef> All = new List<BuildingDef>();
        // Низкая / Обычная / Высокая / Очень высокая (множитель цены)
        public static readonly string[] PriceNames = { "Низкая","Обычная","Высокая","Очень высокая" };
        /// <summary>
        /// Parallel to PriceNames by index, and both hold four entries: index 0 pairs "Низкая" with
        /// 0.7, and index 3 pairs "Очень высокая" with 2. Adding a level means extending both
        /// arrays together.
        /// </summary>
        public static readonly float[] PriceMult = { 0.7f, 1f, 1.4f, 2f };

        // ---- вспомогательные конструкторы ----
        static ResAmount R(Res r, float a) { return new ResAmount(r, a); }
        /// <summary>
        /// Creates an upgrade with only its name, costK and desc. Its effects come from the calls
        /// chained after U in AddAll, such as Cap, Ticket or From. Some chains pass negative
        /// amounts, for example Safety(-0.10f) on the aerial gymnasts and Shop(-0.1f) on seasonal
        /// sales.
        /// </summary>
        static LeisureUpgrade U(string name, float costK, string desc)
        {
            // The object initializer sets just these three fields; every other field keeps
            // whatever LeisureUpgrade starts with until a chained call changes it.
            return new LeisureUpgrade { name = name, costK = costK, desc = desc };
        }

        // Регистрация здания досуга в BuildingDB и в отдельном списке.
        static BuildingDef L(string id, string name, int cost, int months, int workers,
            int upkeep, string tech, LeisureInfo info, string desc, Color look)
        {
            // Every def passed through here gets category BCat.Leisure. The tech argument goes
            // straight to Tech, including the null passed for the park, circus, hotel and beach.
            BuildingDef d = BuildingDB.Add(id, name, BCat.Leisure, cost, months, workers)
                .Upkeep(upkeep).Tech(tech).Desc(desc);
            // CityNeedFor reads minCity through this field, so it expects a def that went through
            // L.
            d.leisure = info;
            d.lookColor = look;
            // Appending here is what lets the closing loop of AddAll reach each leisure def. A def
            // created with BuildingDB.Add alone never enters that loop.
            All.Add(d);
            // AddAll keeps this returned def in a local and chains costs, levels and techs onto
            // it.
            return d;
        }

        /// <summary>
        /// Registers every leisure building in a fixed order and must finish the whole list before
        /// the closing loop, because that loop only sees defs already in All. Each block follows
        /// the same steps: local id, name and numbers, then a LeisureInfo with its upgrades, then a
        /// call to L. After that comes a chain of Cost, optional In, Power and At, Levels and
        /// LevelTechs, usually ending in an assignment to happiness.
        /// </summary>
        public static void AddAll()
        {
            // ===== Бесплатный парк (городской) =====
            string cpid = "citypark"; string cpname = "Городской парк";
            // These four ints go to L as cost, months, workers and upkeep, in that order. All four
            // are ints, so swapping two of them in a block would pass the wrong values without any
            // compiler error.
            int cpCost = 300, cpMonths = 3, cpWorkers = 30, cpUpkeep = 2;
            LeisureInfo cp = new LeisureInfo();
            // The ticket is 0 here and in the mall block, the only two blocks that set it to zero.
            // Both still give a shop value.
            cp.capacity = 4000; cp.ticket = 0f; cp.shop = 0.003f;
            // minCity 1 is the lowest value outside the two resorts' 0. CityNeedFor builds on it,
            // so the park at level 4 needs city level 1 + 2 = 3.
            cp.interest = 0.45f; cp.tourism = 0.4f; cp.minCity = 1; cp.safety = 0.8f;
            cp.ups = new LeisureUpgrade[] {
                U("Фонтаны и аллеи", 0.4f, "Красивые аллеи, скамейки и фонтаны.").Quality(0.25f).Happy(0.5f),
                U("Летнее кафе", 0.35f, "Мороженое, лимонад и пирожки для гуляющих.").Shop(0.8f),
                U("Пруд с лодками", 0.5f, "Прокат лодок и катамаранов.").Cap(0.3f).Ticket(0.5f).From(2),
                U("Детская площадка", 0.3f, "Качели, горки и песочницы.").Interest(0.2f).Happy(0.5f),
                U("Оранжерея", 0.8f, "Тропические растения круглый год.").Tourism(0.5f).Quality(0.2f).From(3),
            };
            BuildingDef kpark = L(cpid, cpname, cpCost, cpMonths, cpWorkers, cpUpkeep, null, cp,
                "Бесплатный парк для прогулок: делает жителей счастливее и город привлекательнее, немного зарабатывает на кафе.",
                new Color(0.30f, 0.65f, 0.30f));
            // In every block, Levels receives four names and LevelTechs three tech ids; here the
            // first id is null. The chain ends by assigning happiness 1.5 on the value LevelTechs
            // returns.
            kpark.Cost(R(Res.Planks, 10)).Levels("Сквер", "Городской парк", "Большой парк", "Ботанический сад")
                .LevelTechs(null, "industrial", "electricity")
                .happiness = 1.5f;

            // ===== Цирк =====
            string ciid = "circus"; string ciname = "Цирк";
            int ciCost = 600, ciMonths = 3, ciWorkers = 60, ciUpkeep = 6;
            LeisureInfo ci = new LeisureInfo();
            ci.capacity = 1200; ci.ticket = 0.035f; ci.shop = 0.010f;
            // The circus sets risky but no safety value, as do the zoo, stadium, ski resort and
            // beach. The water park and theme park set both, and the concert venue sets neither.
            ci.interest = 0.08f; ci.tourism = 0.6f; ci.minCity = 2; ci.risky = true;
            ci.ups = new LeisureUpgrade[] {
                U("Дрессированные животные", 0.5f, "Львы, слоны и медведи на арене.").Interest(0.25f).Quality(0.15f),
                U("Воздушные гимнасты", 0.5f, "Трюки под куполом. Нужна страховка!").Quality(0.30f).Ticket(0.15f).Safety(-0.10f),
                U("Клоунская труппа", 0.3f, "Любимцы детей.").Interest(0.2f).Happy(0.5f),
                U("Новый купол", 0.7f, "Больше мест в зале.").Cap(0.4f).From(2),
                U("Гастроли по стране", 0.6f, "Слава цирка разносится далеко.").Tourism(0.6f).From(3),
            };
            BuildingDef kci = L(ciid, ciname, ciCost, ciMonths, ciWorkers, ciUpkeep, null, ci,
                "Шапито, а затем и стационарный цирк: представления для всей семьи.",
                new Color(0.90f, 0.25f, 0.25f));
            kci.Cost(R(Res.Planks, 20), R(Res.Cloth, 10)).Levels("Шапито", "Цирк", "Большой цирк", "Цирк мирового класса")
                .LevelTechs(null, "industrial", "electricity")
                .happiness = 1f;

            // ===== Театр =====
            string thid = "theater"; string thname = "Театр";
            int thCost = 900, thMonths = 5, thWorkers = 80, thUpkeep = 9;
            LeisureInfo th = new LeisureInfo();
            th.capacity = 1000; th.ticket = 0.060f; th.shop = 0.012f;
            th.interest = 0.05f; th.tourism = 0.8f; th.minCity = 2; th.safety = 0.85f;
            th.ups = new LeisureUpgrade[] {
                U("Звёздная труппа", 0.6f, "Лучшие актёры страны.").Quality(0.35f).Ticket(0.2f),
                U("Оркестр", 0.4f, "Живая музыка на каждом спектакле.").Quality(0.2f),
                U("Буфет", 0.25f, "Антракт с бутербродами и лимонадом.").Shop(0.8f),
                U("Балетная труппа", 0.7f, "Балет известен на весь мир.").Tourism(0.6f).Ticket(0.15f).From(2),
                U("Реставрация здания", 0.5f, "Бархат, позолота и хрустальные люстры.").Quality(0.25f).Cap(0.2f).From(3),
            };
            BuildingDef kth = L(thid, thname, thCost, thMonths, thWorkers, thUpkeep, "education", th,
                "Драмы, комедии, а позже опера и балет. Дорогие билеты и туристы из других стран.",
                new Color(0.75f, 0.20f, 0.25f));
            kth.Cost(R(Res.Stone, 30), R(Res.Planks, 20)).Levels("Драмтеатр", "Городской театр", "Оперный театр", "Большой театр")
                .LevelTechs(null, "industrial", "electricity")
                .happiness = 1f;

            // ===== Музей =====
            string muid = "museum"; string muname = "Музей";
            int muCost = 1000, muMonths = 5, muWorkers = 60, muUpkeep = 8;
            LeisureInfo mu = new LeisureInfo();
            mu.capacity = 1500; mu.ticket = 0.030f; mu.shop = 0.008f;
            // Tourism 1.4 against interest 0.04 matches the desc, which says the museum draws
            // tourists while locals come rarely.
            mu.interest = 0.04f; mu.tourism = 1.4f; mu.minCity = 3; mu.safety = 0.9f;
            mu.ups = new LeisureUpgrade[] {
                U("Редкие экспонаты", 0.7f, "Древности и шедевры, ради которых едут издалека.").Tourism(0.5f).Quality(0.2f),
                U("Интерактивные залы", 0.5f, "Всё можно трогать — детям нравится.").Interest(0.4f).Quality(0.15f).From(2),
                U("Сувенирная лавка", 0.25f, "Магниты, открытки и альбомы.").Shop(1f),
                U("Временные выставки", 0.5f, "Новые выставки каждый сезон.").Interest(0.25f).Tourism(0.2f),
                U("Реставрационная мастерская", 0.6f, "Коллекция в отличном состоянии.").Quality(0.3f).From(3),
            };
            BuildingDef kmu = L(muid, muname, muCost, muMonths, muWorkers, muUpkeep, "scimethod", mu,
                "Краеведческий, художественный, а затем национальный музей. Главная приманка для туристов, хотя местные ходят редко.",
                new Color(0.85f, 0.80f, 0.65f));
            // The museum's happiness, 0.5, is the lowest positive value assigned in the file. Its
            // last level tech, "computers", differs from the "electricity" ending that the park,
            // circus, theater, zoo and hotel share.
            kmu.Cost(R(Res.Stone, 40)).Levels("Краеведческий музей", "Художественный музей", "Национальный музей", "Музей мирового значения")
                .LevelTechs(null, "industrial", "computers")
                .happiness = 0.5f;

            // ===== Зоопарк =====
            string zoid = "zoo"; string zooname = "Зоопарк";
            int zooCost = 1200, zooMonths = 5, zooWorkers = 100, zooUpkeep = 12;
            LeisureInfo zoo = new LeisureInfo();
            zoo.capacity = 2500; zoo.ticket = 0.025f; zoo.shop = 0.012f;
            zoo.interest = 0.08f; zoo.tourism = 1f; zoo.minCity = 3; zoo.risky = true;
            zoo.ups = new LeisureUpgrade[] {
                U("Больше животных", 0.5f, "Новые виды и пополнение стад.").Cap(0.3f).Interest(0.15f),
                U("Большие вольеры", 0.6f, "Животным просторно, посетителям безопасно.").Quality(0.25f).Safety(0.15f),
                U("Редкие животные", 0.9f, "Панды, белые тигры и жирафы.").Tourism(0.6f).Ticket(0.2f).From(2),
                U("Контактный зоопарк", 0.3f, "Козлята и кролики, которых можно погладить.").Interest(0.25f).Happy(0.5f),
                U("Океанариум", 1.2f, "Особая зона: акулы, скаты и дельфины.").Cap(0.35f).Tourism(0.5f).Quality(0.2f).From(3),
            };
            BuildingDef kzoo = L(zoid, zooname, zooCost, zooMonths, zooWorkers, zooUpkeep, "scimethod", zoo,
                "Животные со всего света. Ест корма: без них зоопарк работает хуже.",
                new Color(0.45f, 0.65f, 0.30f));
            // In(R(Res.Feed, 0.6f)) gives the zoo a feed input. The zoo and the mall are the only
            // blocks that call In.
            kzoo.Cost(R(Res.Planks, 30), R(Res.Stone, 20)).In(R(Res.Feed, 0.6f))
                .Levels("Маленький зоопарк", "Зоопарк", "Большой зоопарк", "Зоопарк-сафари")
                .LevelTechs(null, "industrial", "electricity")
                .happiness = 1f;

            // ===== Гостиница =====
            string hoid = "hotel"; string honame = "Гостиница";
            int hoCost = 800, hoMonths = 4, hoWorkers = 70, hoUpkeep = 7;
            LeisureInfo ho = new LeisureInfo();
            ho.capacity = 600; ho.ticket = 0.10f; ho.shop = 0.030f;
            // hotel = true is set only in this block, together with the lowest interest in the
            // file, 0.004. Like the expo, ski resort, beach and tourist complex, the hotel assigns
            // no happiness.
            ho.interest = 0.004f; ho.tourism = 0.3f; ho.minCity = 2; ho.hotel = true; ho.safety = 0.85f;
            ho.ups = new LeisureUpgrade[] {
                U("Больше номеров", 0.5f, "Пристройка нового корпуса.").Cap(0.4f),
                U("Высокий сервис", 0.5f, "Вежливый персонал и чистота.").Quality(0.30f).Ticket(0.2f),
                U("Ресторан", 0.4f, "Завтраки, ужины и банкеты.").Shop(1f),
                U("Бассейн и спа", 0.7f, "Отдых прямо в отеле.").Quality(0.25f).Tourism(0.4f).From(2),
                U("VIP-номера", 0.8f, "Президентские люксы для богатых гостей.").Ticket(0.5f).From(3),
            };
            BuildingDef kho = L(hoid, honame, hoCost, hoMonths, hoWorkers, hoUpkeep, null, ho,
                "Места для туристов. Без гостиниц большинство туристов приезжают лишь на день и тратят мало.",
                new Color(0.55f, 0.60f, 0.75f));
            kho.Cost(R(Res.Planks, 20), R(Res.Stone, 30)).Power(1f, 0f)
                .Levels("Постоялый двор", "Гостиница", "Отель", "Пятизвёздочный отель")
                .LevelTechs(null, "industrial", "electricity");

            // ===== Кинотеатр =====
            string cnid = "cinema"; string cnname = "Кинотеатр";
            int cnCost = 700, cnMonths = 3, cnWorkers = 40, cnUpkeep = 7;
            LeisureInfo cn = new LeisureInfo();
            cn.capacity = 2500; cn.ticket = 0.020f; cn.shop = 0.008f;
            cn.interest = 0.30f; cn.tourism = 0.1f; cn.minCity = 3; cn.safety = 0.9f;
            cn.ups = new LeisureUpgrade[] {
                U("Звук и цветное кино", 0.4f, "Объёмный звук и яркая картинка.").Quality(0.3f),
                U("Попкорн-бар", 0.25f, "Попкорн, газировка и начос.").Shop(1.2f),
                U("Больше залов", 0.6f, "Несколько фильмов одновременно.").Cap(0.45f).From(2),
                U("3D и IMAX", 0.8f, "Огромный экран и очки 3D.").Quality(0.3f).Ticket(0.35f).From(3),
                U("Премьеры фильмов", 0.4f, "Новинки раньше всех.").Interest(0.3f),
            };
            BuildingDef kcn = L(cnid, cnname, cnCost, cnMonths, cnWorkers, cnUpkeep, "electricity", cn,
                "Самое массовое развлечение: недорогие билеты, много зрителей.",
                new Color(0.25f, 0.25f, 0.35f));
            // The cinema's LevelTechs starts with "radio" rather than null. Only the park, circus,
            // theater, museum, zoo and hotel pass null first.
            kcn.Cost(R(Res.Stone, 20), R(Res.Planks, 10)).Power(2, 0)
                .Levels("Синематограф", "Кинотеатр", "Кинотеатр с большим экраном", "Мультиплекс IMAX")
                .LevelTechs("radio", "massprod", "computers")
                .happiness = 1f;

            // ===== Стадион =====
            string stid = "stadium"; string stname = "Стадион";
            int stCost = 2500, stMonths = 8, stWorkers = 120, stUpkeep = 25;
            LeisureInfo st = new LeisureInfo();
            st.capacity = 4000; st.ticket = 0.040f; st.shop = 0.012f;
            st.interest = 0.12f; st.tourism = 1.2f; st.minCity = 3; st.risky = true;
            st.ups = new LeisureUpgrade[] {
                U("Больше трибун", 0.6f, "Ещё тысячи зрителей.").Cap(0.4f),
                U("Освещение", 0.4f, "Вечерние матчи при прожекторах.").Interest(0.3f).Cap(0.15f),
                U("VIP-ложи", 0.5f, "Дорогие места с лучшим видом.").Ticket(0.35f),
                U("Качественное поле", 0.4f, "Идеальный газон — лучшие игры.").Quality(0.3f),
                U("Крупные соревнования", 1.2f, "Чемпионаты и финалы. Болельщики едут со всего мира.").Tourism(0.9f).Ticket(0.2f).From(3),
            };
            BuildingDef kst = L(stid, stname, stCost, stMonths, stWorkers, stUpkeep, "industrial", st,
                "Футбол, лёгкая атлетика и большие турниры. Много зрителей и болельщиков из других стран.",
                new Color(0.35f, 0.70f, 0.35f));
            kst.Cost(R(Res.Stone, 80), R(Res.Steel, 20))
                .Levels("Спортивная площадка", "Стадион", "Большой стадион", "Арена мирового класса")
                .LevelTechs("electricity", "massprod", "computers")
                .happiness = 1.5f;

            // ===== Концертная площадка =====
            string ccid = "concert"; string ccname = "Концертная площадка";
            int ccCost = 1500, ccMonths = 6, ccWorkers = 60, ccUpkeep = 15;
            LeisureInfo cc = new LeisureInfo();
            cc.capacity = 1500; cc.ticket = 0.060f; cc.shop = 0.020f;
            cc.interest = 0.06f; cc.tourism = 0.9f; cc.minCity = 3;
            cc.ups = new LeisureUpgrade[] {
                U("Акустика", 0.4f, "Звук, от которого мурашки.").Quality(0.3f),
                U("Световое шоу", 0.5f, "Лазеры, экраны и пиротехника.").Quality(0.2f).Ticket(0.2f),
                U("Бар", 0.3f, "Напитки для зрителей.").Shop(1f),
                U("Звёзды мировой сцены", 1f, "Мировые туры заезжают в ваш город.").Tourism(0.7f).Ticket(0.3f).From(2),
                U("Фестивали под открытым небом", 0.9f, "Многодневные музыкальные фестивали.").Cap(0.5f).Tourism(0.4f).From(3),
            };
            BuildingDef kcc = L(ccid, ccname, ccCost, ccMonths, ccWorkers, ccUpkeep, "radio", cc,
                "Концерты популярных артистов: дорогие билеты и поклонники из других стран.",
                new Color(0.60f, 0.30f, 0.75f));
            kcc.Cost(R(Res.Stone, 40), R(Res.Steel, 15)).Power(3, 0)
                .Levels("Концертный зал", "Филармония", "Концертная арена", "Мега-арена")
                .LevelTechs("massprod", "computers", "internet")
                .happiness = 1f;

            // ===== Торговый центр =====
            string tmid = "mall"; string tmname = "Торговый центр";
            int tmCost = 2500, tmMonths = 7, tmWorkers = 200, tmUpkeep = 20;
            LeisureInfo tm = new LeisureInfo();
            // With a ticket of 0 and a shop value of 0.040, the mall's figures rest on shop rather
            // than ticket. Its In list below takes goods and clothes, which its desc ties to
            // revenue.
            tm.capacity = 6000; tm.ticket = 0.0f; tm.shop = 0.040f;
            tm.interest = 0.50f; tm.tourism = 0.5f; tm.minCity = 3; tm.safety = 0.9f;
            tm.ups = new LeisureUpgrade[] {
                U("Фуд-корт", 0.3f, "Десятки кафе на одном этаже.").Shop(0.4f).Interest(0.1f),
                U("Бутики известных марок", 0.6f, "Дорогие магазины для обеспеченных покупателей.").Shop(0.5f).Tourism(0.2f),
                U("Большая парковка", 0.4f, "Меньше пробок вокруг.").Traffic(0.4f).Cap(0.2f),
                U("Кинозал и детская зона", 0.5f, "Приходят на весь день.").Interest(0.25f).From(2),
                U("Сезонные распродажи", 0.2f, "Скидки привлекают толпы.").Interest(0.3f).Shop(-0.1f),
            };
            BuildingDef ktm = L(tmid, tmname, tmCost, tmMonths, tmWorkers, tmUpkeep, "automobiles", tm,
                "Сотни магазинов под одной крышей. Продаёт товары и одежду со складов страны: без них выручка падает.",
                new Color(0.80f, 0.80f, 0.85f));
            // The mall is the only block with both three Cost resources and two In resources.
            ktm.Cost(R(Res.Steel, 40), R(Res.Glass, 30), R(Res.Cement, 30)).In(R(Res.Goods, 0.8f), R(Res.Clothes, 0.3f)).Power(4, 0)
                .Levels("Пассаж", "Торговый центр", "Большой молл", "Мегамолл")
                .LevelTechs("massprod", "computers", "internet")
                .happiness = 1f;

            // ===== Развлекательный центр =====
            string rcid = "funcenter"; string rcname = "Развлекательный центр";
            int rcCost = 2000, rcMonths = 6, rcWorkers = 80, rcUpkeep = 18;
            LeisureInfo rc = new LeisureInfo();
            rc.capacity = 3000; rc.ticket = 0.035f; rc.shop = 0.015f;
            rc.interest = 0.15f; rc.tourism = 0.4f; rc.minCity = 3; rc.safety = 0.85f;
            rc.ups = new LeisureUpgrade[] {
                U("Боулинг", 0.4f, "Дорожки для всей компании.").Cap(0.2f).Interest(0.15f),
                U("Игровые автоматы", 0.3f, "Звон монет и мигающие экраны.").Shop(0.6f),
                U("Детская зона", 0.3f, "Батуты и лабиринты.").Interest(0.25f).Happy(0.5f),
                U("Картинг", 0.6f, "Гонки на скорость.").Quality(0.25f).Ticket(0.2f).From(2),
                U("Виртуальная реальность", 0.9f, "Залы VR и симуляторы.").Quality(0.3f).Ticket(0.3f).Tourism(0.3f).From(3),
            };
            BuildingDef krc = L(rcid, rcname, rcCost, rcMonths, rcWorkers, rcUpkeep, "computers", rc,
                "Боулинг, игровые автоматы, детские комнаты и симуляторы.",
                new Color(0.95f, 0.55f, 0.15f));
            krc.Cost(R(Res.Steel, 30), R(Res.Glass, 20)).Power(4, 0)
                .Levels("Игровой клуб", "Развлекательный центр", "Большой развлекательный центр", "Мегацентр развлечений")
                .LevelTechs("computers", "internet", "ai")
                .happiness = 1f;

            // ===== Выставочный центр =====
            string exid = "expo"; string exname = "Выставочный центр";
            int exCost = 2200, exMonths = 7, exWorkers = 70, exUpkeep = 18;
            LeisureInfo ex = new LeisureInfo();
            ex.capacity = 1200; ex.ticket = 0.080f; ex.shop = 0.040f;
            ex.interest = 0.03f; ex.tourism = 1.3f; ex.minCity = 3; ex.safety = 0.9f;
            ex.ups = new LeisureUpgrade[] {
                U("Деловые конференции", 0.5f, "Бизнесмены приезжают на переговоры.").Commerce(25f).Tourism(0.2f),
                U("Международные ярмарки", 0.8f, "Купцы со всего мира.").Tourism(0.5f).Commerce(20f).From(2),
                U("Конгресс-холл", 0.7f, "Огромный зал на тысячи гостей.").Cap(0.5f),
                U("Павильон технологий", 0.6f, "Новинки науки и техники.").Interest(0.4f).Quality(0.2f),
                U("Всемирная выставка", 1.5f, "Событие, которое увидит весь мир.").Tourism(1f).Ticket(0.3f).From(3),
            };
            BuildingDef kex = L(exid, exname, exCost, exMonths, exWorkers, exUpkeep, "industrial", ex,
                "Ярмарки, выставки и конференции: туристы, деловые гости и доход местного бизнеса.",
                new Color(0.50f, 0.70f, 0.85f));
            kex.Cost(R(Res.Steel, 40), R(Res.Glass, 20), R(Res.Stone, 40)).Power(3, 0)
                .Levels("Выставочный павильон", "Выставочный центр", "Экспоцентр", "Всемирная выставка")
                .LevelTechs("electricity", "massprod", "computers");
            // Both fields are assigned directly on kex after its chain ends, not through a fluent
            // call. The expo is the only def given them here.
            kex.commerce = 10f; kex.tradeCap = 30;

            // ===== Казино =====
            string csid = "casino"; string csname = "Казино";
            int csCost = 3000, csMonths = 6, csWorkers = 100, csUpkeep = 25;
            LeisureInfo cs = new LeisureInfo();
            cs.capacity = 1500; cs.ticket = 0.120f; cs.shop = 0.040f;
            // A safety of 0.6 is the lowest value set in the file, shared with the water park. The
            // security upgrade below, Safety(0.3f), is the casino's only upgrade that changes
            // safety.
            cs.interest = 0.04f; cs.tourism = 1f; cs.minCity = 3; cs.safety = 0.6f;
            cs.ups = new LeisureUpgrade[] {
                U("Покерный зал", 0.4f, "Турниры с крупными ставками.").Ticket(0.25f),
                U("VIP-залы", 0.6f, "Для самых богатых игроков.").Ticket(0.4f).Tourism(0.2f),
                U("Шоу-программа", 0.6f, "Певцы и фокусники каждый вечер.").Tourism(0.4f).Quality(0.2f).From(2),
                U("Ресторан", 0.4f, "Изысканная кухня.").Shop(1f),
                U("Служба безопасности", 0.4f, "Охрана и камеры: меньше мошенников и скандалов.").Safety(0.3f).Quality(0.1f),
            };
            BuildingDef kcs = L(csid, csname, csCost, csMonths, csWorkers, csUpkeep, "electricity", cs,
                "Очень доходно и привлекает богатых туристов, но жители не рады: немного снижает счастье.",
                new Color(0.85f, 0.70f, 0.20f));
            kcs.Cost(R(Res.Stone, 40), R(Res.Glass, 20)).Power(4, 0)
                .Levels("Игорный дом", "Казино", "Казино-курорт", "Город казино")
                .LevelTechs("massprod", "computers", "internet")
                .happiness = -1f;

            // ===== Горнолыжный курорт (горы) =====
            string skid = "skiresort"; string skname = "Горнолыжный курорт";
            int skCost = 2500, skMonths = 8, skWorkers = 120, skUpkeep = 22;
            LeisureInfo sk = new LeisureInfo();
            sk.capacity = 1500; sk.ticket = 0.060f; sk.shop = 0.030f;
            // Only the ski resort and beach use minCity 0, so CityNeedFor gives them 0 up to level
            // 2 and, for example, 3 at level 5. season is 1 here and 2 for the beach; no other
            // block sets it.
            sk.interest = 0.03f; sk.tourism = 2f; sk.minCity = 0; sk.season = 1;
            // The base beds value is 150 here and 100 for the beach. The tourist complex sets 500
            // with no Beds upgrade, while the ski chalet, beach hotel and theme park hotel
            // upgrades pass Beds(300), Beds(400) and Beds(350).
            sk.beds = 150; sk.risky = true;
            sk.ups = new LeisureUpgrade[] {
                U("Подъёмники", 0.5f, "Кресельные и гондольные канатные дороги.").Cap(0.4f),
                U("Новые трассы", 0.5f, "Трассы для новичков и профи.").Quality(0.3f).Tourism(0.2f),
                U("Снежные пушки", 0.4f, "Сезон длится дольше.").Cap(0.15f).Quality(0.1f).From(2),
                U("Шале и гостиница", 0.7f, "Туристы живут прямо у склона.").Beds(300).Shop(0.4f),
                U("Спасатели и инструкторы", 0.3f, "Безопасность и школа катания.").Safety(0.3f).Interest(0.2f),
            };
            BuildingDef ksk = L(skid, skname, skCost, skMonths, skWorkers, skUpkeep, "electricity", sk,
                "Строится в горах или на холмах. Почти все посетители — туристы, лучший сезон — зима.",
                new Color(0.90f, 0.95f, 1.0f));
            // At(Place.Hills) here and At(Place.Coast) on the beach are the only At calls. The
            // closing loop checks def.place against these same two values.
            ksk.Cost(R(Res.Steel, 30), R(Res.Planks, 40)).Power(4, 0).At(Place.Hills)
                .Levels("Горнолыжный склон", "Горнолыжная база", "Горнолыжный курорт", "Альпийский курорт")
                .LevelTechs("automobiles", "massprod", "computers");

            // ===== Пляжный курорт (берег) =====
            string bcid = "beach"; string bcname = "Пляжный курорт";
            int bcCost = 1500, bcMonths = 5, bcWorkers = 80, bcUpkeep = 12;
            LeisureInfo bc = new LeisureInfo();
            bc.capacity = 3000; bc.ticket = 0.020f; bc.shop = 0.020f;
            bc.interest = 0.15f; bc.tourism = 2f; bc.minCity = 0; bc.season = 2;
            bc.beds = 100; bc.risky = true;
            bc.ups = new LeisureUpgrade[] {
                U("Шезлонги и зонтики", 0.25f, "Удобный отдых у воды.").Quality(0.2f).Ticket(0.2f),
                U("Спасатели", 0.25f, "Вышки и спасательные лодки.").Safety(0.3f),
                U("Пляжные бары", 0.35f, "Коктейли на закате.").Shop(1f),
                U("Яхт-клуб", 0.9f, "Причал для яхт богатых туристов.").Tourism(0.5f).Ticket(0.3f).From(2),
                U("Отель на берегу", 0.8f, "Номера с видом на море.").Beds(400).Quality(0.15f).From(2),
            };
            BuildingDef kbc = L(bcid, bcname, bcCost, bcMonths, bcWorkers, bcUpkeep, null, bc,
                "Строится на берегу. На юге карты туристов вдвое больше; лучший сезон — лето.",
                new Color(0.95f, 0.85f, 0.55f));
            kbc.Cost(R(Res.Planks, 30)).At(Place.Coast)
                .Levels("Городской пляж", "Пляжный курорт", "Курортная зона", "Морской курорт класса люкс")
                .LevelTechs("industrial", "automobiles", "aviation");

            // ===== Туристический комплекс =====
            string tcid = "tourcomplex"; string tcname = "Туристический комплекс";
            int tcCost = 5000, tcMonths = 10, tcWorkers = 250, tcUpkeep = 45;
            LeisureInfo tc = new LeisureInfo();
            tc.capacity = 2500; tc.ticket = 0.080f; tc.shop = 0.040f;
            // 4 is the highest minCity in the file. Through CityNeedFor it reaches the cap of 6
            // already at level 4, since 4 + (4 − 2) = 6.
            tc.interest = 0.010f; tc.tourism = 2.5f; tc.minCity = 4; tc.beds = 500; tc.safety = 0.85f;
            tc.ups = new LeisureUpgrade[] {
                U("Экскурсионное бюро", 0.3f, "Туры по городу и окрестностям.").Tourism(0.4f).Commerce(15f),
                U("Аквазона и спа", 0.7f, "Бассейны и массаж.").Quality(0.30f).Cap(0.2f),
                U("Трансфер из аэропорта", 0.4f, "Туристов встречают у трапа.").Tourism(0.3f).Traffic(0.2f),
                U("Конгресс-зал", 0.6f, "Деловой туризм круглый год.").Commerce(20f).Tourism(0.2f).From(2),
                U("«Всё включено»", 0.8f, "Отдых без забот за большие деньги.").Ticket(0.5f).Shop(0.3f).From(3),
            };
            BuildingDef ktc = L(tcid, tcname, tcCost, tcMonths, tcWorkers, tcUpkeep, "aviation", tc,
                "Огромный курорт с отелями, ресторанами и экскурсиями: и места для туристов, и развлечения.",
                new Color(0.40f, 0.75f, 0.80f));
            // Power(6, 0) is the largest first Power argument in the file. The tourist complex
            // also has the highest cost, 5000, and the highest upkeep, 45.
            ktc.Cost(R(Res.Steel, 60), R(Res.Glass, 40), R(Res.Cement, 50)).Power(6, 0)
                .Levels("Турбаза", "Туристический комплекс", "Курортный комплекс", "Всесезонный курорт")
                .LevelTechs("massprod", "computers", "internet");

            // ===== Аквапарк =====
            string wpid = "waterpark"; string wpname = "Аквапарк";
            int wpCost = 3000, wpMonths = 7, wpWorkers = 120, wpUpkeep = 28;
            LeisureInfo wp = new LeisureInfo();
            wp.capacity = 3000; wp.ticket = 0.065f; wp.shop = 0.015f;
            wp.interest = 0.10f; wp.tourism = 1.2f; wp.minCity = 3; wp.risky = true; wp.safety = 0.6f;
            // The water park and theme park carry six upgrades each; every other block has five.
            wp.ups = new LeisureUpgrade[] {
                U("Безопасность", 0.3f, "Спасатели, нескользкие дорожки и медпункт.").Safety(0.35f),
                U("Новые водные горки", 0.5f, "Спирали, трубы и «камикадзе».").Cap(0.25f).Quality(0.2f),
                U("Больше бассейнов", 0.5f, "Волновой бассейн и ленивая река.").Cap(0.35f),
                U("Качество обслуживания", 0.4f, "Чистота, полотенца и шкафчики.").Quality(0.3f),
                U("Кафе и магазины", 0.3f, "Еда, напитки и купальники.").Shop(1f).From(2),
                U("VIP-зона", 0.7f, "Частные бассейны и бунгало.").Ticket(0.4f).Tourism(0.3f).From(3),
            };
            BuildingDef kwp = L(wpid, wpname, wpCost, wpMonths, wpWorkers, wpUpkeep, "electricity", wp,
                "Бассейны, горки и аттракционы на воде. Следите за безопасностью: при её нехватке случаются происшествия.",
                new Color(0.30f, 0.70f, 0.95f));
            kwp.Cost(R(Res.Steel, 40), R(Res.Cement, 40), R(Res.Plastic, 20)).Power(5, 0)
                .Levels("Маленький аквапарк", "Большой аквапарк", "Огромный аквапарк", "Супераквапарк")
                .LevelTechs("massprod", "computers", "internet")
                .happiness = 1.5f;

            // ===== Парк развлечений =====
            string tpid = "themepark"; string tpname = "Парк развлечений";
            int tpCost = 3500, tpMonths = 8, tpWorkers = 150, tpUpkeep = 30;
            LeisureInfo tp = new LeisureInfo();
            tp.capacity = 3500; tp.ticket = 0.065f; tp.shop = 0.025f;
            tp.interest = 0.10f; tp.tourism = 1.5f; tp.minCity = 3; tp.risky = true; tp.safety = 0.65f;
            tp.ups = new LeisureUpgrade[] {
                U("Американские горки", 0.7f, "Мёртвые петли и крутые спуски.").Quality(0.3f).Tourism(0.3f).Safety(-0.05f),
                U("Колесо обозрения", 0.5f, "Весь город как на ладони.").Cap(0.2f).Interest(0.2f),
                U("Детская зона", 0.3f, "Карусели и паровозики для малышей.").Interest(0.25f).Happy(0.5f),
                U("Рестораны и магазины", 0.4f, "Сладкая вата, сувениры, кафе.").Shop(1f),
                U("Гостиница при парке", 0.8f, "Отдых на несколько дней.").Beds(350).From(2),
                U("Тематические зоны", 1.1f, "Пиратская бухта, космос, сказочный замок.").Quality(0.3f).Tourism(0.6f).Ticket(0.3f).From(3),
            };
            BuildingDef ktp = L(tpid, tpname, tpCost, tpMonths, tpWorkers, tpUpkeep, "industrial", tp,
                "Карусели, американские горки и колесо обозрения. Огромный поток семей и туристов.",
                new Color(0.95f, 0.40f, 0.60f));
            ktp.Cost(R(Res.Steel, 50), R(Res.Planks, 40)).Power(5, 0)
                .Levels("Маленький парк", "Большой парк", "Огромный парк", "Мегапарк")
                .LevelTechs("electricity", "massprod", "computers")
                .happiness = 1.5f;

            // Всем зданиям досуга добавляем «город»;
            // на горы и берег город не устанавливается.
            foreach (BuildingDef def in All)
            {
                // Skips any def whose place is Hills or Coast. Among the blocks above, only the
                // ski resort and the beach call At, and they use exactly those two places.
                if (def.place == Place.Hills || def.place == Place.Coast) continue;

                // City() runs once for each remaining def and only for defs already in All. A
                // building registered after this loop gets no City() call from here.
                def.City();
            }
        }

        public static string CityLevelName(int lv)
        {
            // Clamps the level into the index range of City.LevelNames. With, say, five names, -1
            // reads entry 0 and 9 reads entry 4, so out-of-range levels fall back to the first or
            // last name.
            return City.LevelNames[Mathf.Clamp(lv, 0, City.LevelNames.Length - 1)];
        }

        public static int CityNeedFor(BuildingDef d, int level)
        {
            // The required city level grows by one for each level above 2 and stops at 6. For the
            // museum (minCity 3), level 2 gives 3, level 4 gives 5, and level 6 gives 7, capped to
            // 6. For the ski resort (minCity 0), level 3 gives 1.
            return Mathf.Min(6, d.leisure.minCity + Mathf.Max(0, level - 2));
        }
    }
}
