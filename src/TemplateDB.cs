/*
 * Fills a fixed catalogue of unit templates once, in the static constructor. Each T call creates a
 * template, scales its manpower and upkeep, appends it to All and indexes it by id in ById.
 * Chained calls then attach equipment, required tech, allowed bases and a description, and plain
 * assignments set the combat stats. A template's index is its position in All, fixed by the order
 * of the T calls.
 */
using System.Collections.Generic;

namespace WorldOfObmerex
{
    /// <summary>Библиотека шаблонов формирований (дивизии и тд). Статические данные.</summary>
    public static class TemplateDB
    {
        /// <summary>
        /// T stamps each template's index with the count before adding it, so inserting a T call in
        /// the middle shifts the index of every later template.
        /// </summary>
        public static readonly List<UnitTemplate> All = new List<UnitTemplate>();
        public static readonly Dictionary<string, UnitTemplate> ById = new Dictionary<string, UnitTemplate>();

        static EqAmount Q(Eq e, float a) { return new EqAmount(e, a); }

        /// <summary>
        /// Callers pass unscaled figures. manpower becomes men / 5 in integer division (3000 gives
        /// 600, 2500 gives 500), and upkeep is multiplied by 0.3 (30 gives 9, and the carrier's 300
        /// gives 90).
        /// </summary>
        static UnitTemplate T(string id, string name, string nameForm, Domain d, UCat cat, int men, float upkeep)
        {
            var t = new UnitTemplate
            {
                id = id,
                name = name,
                nameForm = nameForm,
                domain = d,
                cat = cat,
                manpower = men / 5,
                upkeep = upkeep * 0.3f,
                index = All.Count
            };
            // index was read before this Add, so the first template gets 0.
            All.Add(t);
            ById[id] = t;
            return t;
        }

        /// <summary>
        /// Uses the dictionary indexer, so an id that was never registered throws
        /// KeyNotFoundException instead of returning null.
        /// </summary>
        public static UnitTemplate Get(string id) { return ById[id]; }

        /// <summary>
        /// Eight labels in a fixed order; nothing in this class indexes them, so any lookup comes
        /// from callers.
        /// </summary>
        public static readonly string[] CatNames =
        {
            "пехота", "бронетехника", "артиллерия", "авиация", "флот", "ПВО", "разведка", "обеспечение"
        };

        /// <summary>
        /// Runs once, after the All and ById field initializers, so T can append to them. The
        /// groups go land, air, then sea.
        /// </summary>
        static TemplateDB()
        {
            // ========== Сухопутные ==========
            var inf = T("inf", "Пехотная дивизия", "{0}-я пехотная дивизия", Domain.Land, UCat.Infantry, 3000, 30)
                .Eqp(Q(Eq.Rifles, 30))
                .Base("barracks", "armybase")
                .Desc("Основа армии. Дёшева, хорошо держит оборону, медленно наступает.");
            // Stats are plain fields set on the value the chain returns. Infantry defends better
            // than it attacks, and only artillery, at 1.5, is slower.
            inf.attack = 10; inf.defense = 14; inf.hard = 2; inf.mobility = 2;

            var mech = T("mech", "Механизированная дивизия", "{0}-я механизированная дивизия", Domain.Land, UCat.Infantry, 2500, 60)
                .Eqp(Q(Eq.Rifles, 25), Q(Eq.Trucks, 10), Q(Eq.APC, 8))
                .Tech("mechinf")
                .Base("armybase")
                .Desc("Пехота на бронемашинах: высокая мобильность, но дорога и требует топлива.");
            // Mechanized infantry is the first land template here with a capture value. Its upkeep
            // of 60 scales to 18.
            mech.attack = 16; mech.defense = 16; mech.hard = 6; mech.armor = 0.30f; mech.mobility = 5; mech.capture = 2;

            var armor = T("armor", "Танковая дивизия", "{0}-я танковая дивизия", Domain.Land, UCat.Armor, 1500, 90)
                .Eqp(Q(Eq.Tanks, 12), Q(Eq.Trucks, 6), Q(Eq.Rifles, 10))
                .Tech("firsttanks")
                .Base("tankbase")
                .Desc("Ударная сила для быстрых наступлений. Сильна против бронетехники, прожорлива по топливу.");
            // Armor runs 0.30, 0.70 and 0.90 across mechanized, tank and heavy tank, and hard
            // rises 6, 20 and 34 alongside it.
            armor.attack = 26; armor.defense = 14; armor.hard = 20; armor.armor = 0.70f; armor.mobility = 5; armor.capture = 2;

            var heavy = T("heavy", "Тяжёлая танковая дивизия", "{0}-я тяжёлая танковая дивизия", Domain.Land, UCat.Armor, 1500, 140)
                .Eqp(Q(Eq.HeavyTanks, 10), Q(Eq.Tanks, 4), Q(Eq.Trucks, 8))
                .Tech("moderntanks")
                .Base("tankbase")
                .Desc("Тяжёлая бронетехника прорыва: огромная огневая мощь и броня, очень дорога.");
            // Heavy tanks share the tank's 1500 men, so both get 300 manpower, but their upkeep of
            // 140 scales to 42 against the tank's 27.
            heavy.attack = 40; heavy.defense = 22; heavy.hard = 34; heavy.armor = 0.90f; heavy.mobility = 4; heavy.capture = 2;

            var art = T("art", "Артиллерийская бригада", "{0}-я артиллерийская бригада", Domain.Land, UCat.Artillery, 1200, 35)
                .Eqp(Q(Eq.Guns, 12), Q(Eq.Rifles, 5))
                .Tech("earlyart")
                .Base("barracks", "armybase")
                .Desc("Поддерживает огнём свои войска в радиусе 3 клеток. Эффективность зависит от боеприпасов и разведки.");
            // Artillery is the only template that sets support. The 3-cell radius exists only in
            // its description text.
            art.attack = 6; art.defense = 4; art.hard = 4; art.support = 14; art.mobility = 1.5f;

            var eng = T("eng", "Инженерная бригада", "{0}-я инженерная бригада", Domain.Land, UCat.Support, 1000, 25)
                .Eqp(Q(Eq.Rifles, 10))
                .Base("barracks", "armybase")
                .Desc("Ускоряет окапывание, облегчает форсирование рек и горы, чинит здания рядом с собой.");
            // Engineers set no special stat here; the effects in their description are not fields
            // assigned in this class.
            eng.attack = 3; eng.defense = 6; eng.mobility = 2;

            var recon = T("recon", "Разведывательный батальон", "{0}-й разведывательный батальон", Domain.Land, UCat.Recon, 500, 15)
                .Eqp(Q(Eq.Rifles, 5))
                .Base("barracks", "armybase")
                .Desc("Видит дальше других, собирает сведения о противнике и наводит артиллерию.");
            // vision is set on this template alone.
            recon.attack = 3; recon.defense = 3; recon.mobility = 4; recon.vision = 7;

            var aa = T("aa", "Зенитный полк", "{0}-й зенитный полк", Domain.Land, UCat.AA, 800, 30)
                .Eqp(Q(Eq.AAGuns, 8), Q(Eq.Rifles, 5))
                .Tech("earlyair")
                .Base("armybase")
                .Desc("Прикрывает войска и объекты в радиусе 4 клеток от вражеской авиации.");
            // aaPower is also set on the frigate, destroyer and carrier; the 4-cell radius is only
            // text.
            aa.attack = 4; aa.defense = 5; aa.aaPower = 10; aa.mobility = 2;

            // ========== Авиация ==========
            var fighter = T("fighter", "Истребительное крыло", "{0}-е истребительное крыло", Domain.Air, UCat.Air, 300, 60)
                .Eqp(Q(Eq.Fighters, 12))
                .Tech("earlyair")
                .Base("airbase")
                .Desc("Борьба за господство в воздухе.");
            // Air templates set airAttack, groundAttack and range, and leave attack, defense and
            // mobility unassigned.
            fighter.airAttack = 20; fighter.groundAttack = 3; fighter.range = 25;

            var bomber = T("bomber", "Бомбардировочное крыло", "{0}-е бомбардировочное крыло", Domain.Air, UCat.Air, 400, 80)
                .Eqp(Q(Eq.Bombers, 10))
                .Tech("earlyair")
                .Base("airbase")
                .Desc("Поддержка войск и удары по промышленности противника.");
            // strategic is set only for the bomber.
            bomber.airAttack = 3; bomber.groundAttack = 18; bomber.strategic = 10; bomber.range = 35;

            var reconair = T("reconair", "Разведывательная эскадрилья", "{0}-я разведывательная эскадрилья", Domain.Air, UCat.Air, 150, 30)
                .Eqp(Q(Eq.ReconPlanes, 6))
                .Tech("earlyair")
                .Base("airbase")
                .Desc("Воздушная разведка: быстро раскрывает сведения о противнике.");
            reconair.range = 40;

            var heli = T("heli", "Вертолётный полк", "{0}-й вертолётный полк", Domain.Air, UCat.Air, 300, 60)
                .Eqp(Q(Eq.Helicopters, 10))
                .Tech("modernair")
                .Base("airbase", "armybase")
                .Desc("Непосредственная поддержка войск на малой дальности.");
            // Helicopters have the shortest air range, 12.
            heli.groundAttack = 14; heli.range = 12;

            var drone = T("drone", "Отряд беспилотников", "{0}-й отряд беспилотников", Domain.Air, UCat.Air, 100, 35)
                .Eqp(Q(Eq.Drones, 12))
                .Tech("drones")
                .Base("airbase", "armybase", "command")
                .Desc("Удары и разведка без риска для экипажей.");
            // 100 men scale to 20 manpower, the smallest in the catalogue. This is the only
            // template whose bases include command.
            drone.groundAttack = 10; drone.range = 30;

            // ========== Флот ==========
            var patrol = T("patrol", "Патрульная флотилия", "{0}-я патрульная флотилия", Domain.Sea, UCat.Navy, 200, 25)
                .Eqp(Q(Eq.PatrolBoats, 6))
                .Base("navalbase", "port")
                .Desc("Охрана побережья. Орудия бьют на 2 клетки.");
            // The cell counts in each sea description are separate text, so changing gunRange
            // requires editing the matching Desc by hand. Patrol and sealift are the only
            // templates allowed at a port.
            patrol.naval = 6; patrol.mobility = 6; patrol.gunRange = 2;

            var corvette = T("corvette", "Дивизион корветов", "{0}-й дивизион корветов", Domain.Sea, UCat.Navy, 400, 45)
                .Eqp(Q(Eq.Corvettes, 4))
                .Tech("ironclads")
                .Base("navalbase")
                .Desc("Лёгкие боевые корабли. Орудия бьют на 3 клетки.");
            corvette.naval = 14; corvette.mobility = 7; corvette.gunRange = 3;

            var frigate = T("frigate", "Дивизион фрегатов", "{0}-й дивизион фрегатов", Domain.Sea, UCat.Navy, 600, 70)
                .Eqp(Q(Eq.Frigates, 3))
                .Tech("ironclads")
                .Base("navalbase")
                .Desc("Универсальные корабли с ПВО. Орудия бьют на 3 клетки.");
            frigate.naval = 22; frigate.aaPower = 4; frigate.mobility = 6; frigate.gunRange = 3;

            var destroyer = T("destroyer", "Эскадра эсминцев", "{0}-я эскадра эсминцев", Domain.Sea, UCat.Navy, 900, 110)
                .Eqp(Q(Eq.Destroyers, 3))
                .Tech("destroyers")
                .Base("navalbase")
                .Desc("Главная ударная сила флота. Орудия бьют на 4 клетки.");
            destroyer.naval = 36; destroyer.aaPower = 5; destroyer.mobility = 7; destroyer.gunRange = 4;

            var sub = T("sub", "Дивизион подводных лодок", "{0}-й дивизион подводных лодок", Domain.Sea, UCat.Navy, 300, 80)
                .Eqp(Q(Eq.Submarines, 3))
                .Tech("destroyers")
                .Base("navalbase")
                .Desc("Сильны против кораблей, по берегу бьют слабо (2 клетки).");
            sub.naval = 26; sub.mobility = 5; sub.gunRange = 2;

            var carrier = T("carrier", "Авианосная группа", "{0}-я авианосная группа", Domain.Sea, UCat.Navy, 3000, 300)
                .Eqp(Q(Eq.Carriers, 1), Q(Eq.Fighters, 12))
                .Tech("carriers")
                .Base("navalbase")
                .Desc("Плавучий аэродром: палубная авиация бьёт по берегу на 6 клеток.");
            // The carrier mixes naval stats with air ones and lists Fighters in its equipment; its
            // gunRange of 6 matches its text.
            carrier.naval = 80; carrier.airAttack = 16; carrier.groundAttack = 8; carrier.range = 40;
            carrier.aaPower = 8; carrier.mobility = 5; carrier.gunRange = 6;

            var sealift = T("sealift", "Транспортная флотилия", "{0}-я транспортная флотилия", Domain.Sea, UCat.Navy, 300, 30)
                .Eqp(Q(Eq.TransportShips, 4))
                .Base("navalbase", "port")
                .Desc("Вспомогательные суда: помогают прорывать морскую блокаду.");
            // sealift has the lowest naval value, 2, and no gunRange is set for it.
            sealift.naval = 2; sealift.mobility = 5;
        }
    }
}
