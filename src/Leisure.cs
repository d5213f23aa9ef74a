/*
 * Recalculates each country's leisure and tourism economy once a month and lets the AI grow it.
 * Tick copies the country's built leisure venues into a reused static list and matching scratch
 * arrays, then works in three passes. The first pass gives each venue quality, capacity and
 * tourist pull. The second turns the total pull into a tourist inflow limited by beds, and splits
 * local and tourist demand between venues. The third caps demand by capacity and city traffic,
 * then sets income, rating and popularity. The static dictionaries and arrays are refilled by
 * every Tick, so their contents only describe the last country ticked.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // Система досуга и туризма.
    // Туристы: обитатели соседних стран + местные жители (все заинтересованные).
    // Спрос туриста на заведение: притяжение × цена(качество/кошелёк) × популярность
    //   × сезон × свободные мощности. Общий поток распределяется пропорционально притяжению.
    // Доход: билеты и сувениры платят турист, «местные» вечером: торговлю и рост земли
    // они платят при любой экономике. Поэтому туризм почти всегда в плюс — важен рост цены земли.
    public static class Leisure
    {
        /// <summary>
        /// Built leisure venues of the country in the current Tick; index i here matches index i in
        /// mods, cap, local, pull, want and q.
        /// </summary>
        static readonly System.Collections.Generic.List<Building> list = new System.Collections.Generic.List<Building>();
        /// <summary>
        /// Per-city accumulators for the current Tick: cityCap sums venue capacity, cityWant sums
        /// demand capped at capacity, cityRoad is road capacity and cityAttr is raw attraction.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<City, float> cityCap = new System.Collections.Generic.Dictionary<City, float>();
        static readonly System.Collections.Generic.Dictionary<City, float> cityWant = new System.Collections.Generic.Dictionary<City, float>();
        static readonly System.Collections.Generic.Dictionary<City, float> cityRoad = new System.Collections.Generic.Dictionary<City, float>();
        static readonly System.Collections.Generic.Dictionary<City, float> cityAttr = new System.Collections.Generic.Dictionary<City, float>();
        /// <summary>
        /// The sum is quality × LM, and each venue takes its own share of it, so same-type venues
        /// in one city split local demand.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<long, float> sameType = new System.Collections.Generic.Dictionary<long, float>(); // город+тип → сумма (мосты музеев/галерей)
        static Mods[] mods = new Mods[64];
        /// <summary>
        /// Scratch arrays start at 64 slots and grow in Tick; slots at or beyond the venue count
        /// hold stale values and are not read.
        /// </summary>
        static float[] cap = new float[64], local = new float[64], pull = new float[64], want = new float[64], q = new float[64];

        /// <summary>
        /// Summed bonuses of the bought upgrades; most are used as (1 + x) factors on base values,
        /// while beds and happy are added directly.
        /// </summary>
        public struct Mods
        {
            public float cap, quality, ticket, shop, tourism, safety, interest, happy, beds, traffic, commerce;
        }

        /// <summary>
        /// Adds up every upgrade whose bit is set in the building; a building without leisure data
        /// gets all zeros.
        /// </summary>
        public static Mods GetMods(Building b)
        {
            var m = new Mods();
            var l = b.def.leisure;
            if (l == null) return m;
            for (int i = 0; i < l.ups.Length; i++)
            {
                if (!b.HasUp(i)) continue;
                var u = l.ups[i];
                m.cap += u.cap; m.quality += u.quality; m.ticket += u.ticket; m.shop += u.shop; m.tourism += u.tourism;
                m.safety += u.safety; m.interest += u.interest; m.happy += u.happy; m.beds += u.beds; m.traffic += u.traffic; m.commerce += u.commerce;
            }
            return m;
        }
        /// <summary>
        /// priceLvl is shifted by one before lookup, so priceLvl 0 reads PriceMult[1]; the clamp
        /// keeps any level inside the table.
        /// </summary>
        public static int PriceIndex(Building b) { return Mathf.Clamp(b.priceLvl + 1, 0, LeisureDB.PriceMult.Length - 1); }
        /// <summary>
        /// Each level above 1 adds 0.12: a level-3 venue with no quality upgrades has quality 1.24.
        /// </summary>
        public static float Quality(Building b, Mods m) { return 1f + m.quality + 0.12f * (b.level - 1); }
        public static float Capacity(Building b, Mods m) { return b.def.leisure.capacity * b.LM * (1f + m.cap); }
        public static float Safety(Building b, Mods m) { return Mathf.Clamp01(b.def.leisure.safety + m.safety + 0.03f * (b.level - 1)); }
        /// <summary>
        /// Example: era 2 gives 1.8, so tickets and shop prices are 80% higher than at era 0.
        /// </summary>
        public static float PriceF(Country c) { return 1f + 0.4f * c.era; }   // турист из сытой страны платит больше за такую же услугу
        public static float Ticket(Country c, Building b, Mods m) { return b.def.leisure.ticket * (1f + m.ticket) * LeisureDB.PriceMult[PriceIndex(b)] * PriceF(c); }
        /// <summary>
        /// The 0.2 floor keeps shop spend at no less than 20% of base, even when upgrade bonuses
        /// add up below −0.8.
        /// </summary>
        public static float Shop(Country c, Building b, Mods m) { return b.def.leisure.shop * Mathf.Max(0.2f, 1f + m.shop) * PriceF(c); }
        /// <summary>
        /// For hotels, the whole capacity counts as beds on top of the listed beds.
        /// </summary>
        public static float Beds(Building b, Mods m) { return (b.def.leisure.beds + m.beds) * b.LM + (b.def.leisure.hotel ? Capacity(b, m) : 0f); }
        public static float AdCost(Building b) { return b.def.upkeep * b.LM * 0.5f; }

        /// <summary>
        /// Winter venues (season 1) get 1.6 in months 0, 1 and 11, 1.0 in months 2 and 10, and 0.35
        /// otherwise. Any other nonzero season gets 1.6 in months 5–7. In months 2–4 and 8–10 it
        /// gets 1.0 when y is in the upper half of the map and 0.6 otherwise, and in the remaining
        /// months 0.5 or 0.15.
        /// </summary>
        public static float Season(World w, Building b)
        {
            int s = b.def.leisure.season;   // 0 круглый год, 1 зима, 2 лето
            if (s == 0) return 1f;
            int mo = w.MonthOfYear; // 0 = 1 янв
            bool winter = mo <= 1 || mo == 11, summer = mo >= 5 && mo <= 7;
            bool spring = mo == 2 || mo == 10 || mo == 4 || mo == 8, autumn = mo == 3 || mo == 9;
            if (s == 1)
            {
                if (winter) return 1.6f;
                if (mo == 2 || mo == 10) return 1f;
                return 0.35f;
            }
            bool north = b.y < w.map.H / 2;
            if (summer) return 1.6f;
            if (autumn || spring) return north ? 1f : 0.6f;
            return north ? 0.5f : 0.15f;
        }

        public static string SeasonName(World w, Building b)
        {
            float s = Season(w, b);
            // The thresholds split Season's values: 1.6 is high season, 1.0 is mid-season, and 0.6
            // or less is off season.
            return s >= 1.4f ? "<color=#7d7>высокий сезон</color>" : s >= 0.9f ? "межсезонье" : "<color=#fc6>не сезон</color>";
        }
        /// <summary>
        /// Only defs with id "beach" are affected: ×1.4 when y is in the upper half of the map,
        /// ×0.7 otherwise.
        /// </summary>
        static float Warm(World w, Building b)
        {
            if (b.def.id != "beach") return 1f;
            return b.y < w.map.H / 2 ? 1.4f : 0.7f;
        }

        /// <summary>
        /// Cost scales with level multiplier as 0.5 + 0.5·LM: full cost at LM 1, double cost at LM
        /// 3.
        /// </summary>
        public static int UpgradeCost(Country c, Building b, int i)
        {
            var u = b.def.leisure.ups[i];
            return Mathf.RoundToInt(b.def.cost * u.costK * c.Inflation * (0.5f + 0.5f * b.LM));
        }
        /// <summary>
        /// Returns null when the upgrade may be bought, otherwise the first failing reason; the
        /// index check comes first, so later lookups stay in range.
        /// </summary>
        public static string CanBuy(Country c, Building b, int i)
        {
            var l = b.def.leisure;
            if (l == null || i < 0 || i >= l.ups.Length) return "Нет такого улучшения";
            if (!b.built) return "Объект ещё строится";
            if (b.HasUp(i)) return "Уже есть";
            if (b.level < l.ups[i].minLevel) return "Нужен уровень объекта " + l.ups[i].minLevel + " («" + b.def.LevelName(l.ups[i].minLevel) + "»)";
            if (c.stock[Res.Money] < UpgradeCost(c, b, i)) return "Не хватает денег";
            return null;
        }
        /// <summary>
        /// Relies on CanBuy for the index range, so the bit shift stays inside the ups mask; each
        /// purchase also adds 0.05 popularity, capped at 1.
        /// </summary>
        public static string Buy(World w, Country c, Building b, int i)
        {
            string err = CanBuy(c, b, i);
            if (err != null) return err;
            c.stock[Res.Money] -= UpgradeCost(c, b, i);
            b.ups |= 1 << i;
            b.popularity = Mathf.Min(1f, b.popularity + 0.05f);
            w.onBuildingUpgraded?.Invoke(b);
            return null;
        }

        /// <summary>
        /// Mixes the city's hash, shifted 16 bits, with the def index; venues without a city use 0
        /// for the city part.
        /// </summary>
        static long Key(City c, BuildingDef d) { return ((long)(c != null ? c.GetHashCode() : 0) << 16) ^ d.index; }

        // ──────────────────────────────────────────────────────────── ЕЖЕМЕСЯЧНЫЙ ПЕРЕСЧЁТ
        public static void Tick(World w, Country c, bool dry, float pop)
        {
            list.Clear();
            foreach (var b in c.buildings) if (b.def.leisure != null && b.built) list.Add(b);
            // The reset runs before the early return, so cities of a country without venues still
            // end with zero traffic, attraction and tourists, and land value 1.
            foreach (var ci in c.cities) { ci.attract = 0f; ci.landValue = 1f; ci.traffic = 0f; ci.tourists = 0f; ci.leisureVisits = 0f; }
            c.leisureTickets = c.leisureShops = c.leisureAds = c.localBiz = c.landIncome = 0f;
            c.tourists = c.hotelBeds = c.tourismPull = c.leisureVisitors = c.leisureHappy = c.trafficPenalty = 0f;

            // аэропорты и порты повышают транспортную доступность страны
            float airBonus = 0f, portBonus = 0f;
            foreach (var bb in c.buildings) if (bb.built)
            { if (bb.def.id == "airport") airBonus += 0.25f * bb.level * Mathf.Max(0.3f, bb.efficiency); else if (bb.def.id == "port") portBonus += 0.08f * bb.level; }
            // Example: 5 roads and 2 rails give 0.3 + 0.2 = 0.5 (the cap). One level-2 airport at
            // full efficiency adds 0.5, so the score is 0.6 + 0.5 + 0.5 = 1.6, below the 2.2 cap.
            c.transportScore = Mathf.Min(2.2f, 0.6f + Mathf.Min(0.5f, c.roads * 0.06f + c.rails * 0.1f) + airBonus + portBonus);

            // transportScore has already been updated at this point, so it stays current even with
            // no venues.
            if (list.Count == 0) { c.tourismIncome = 0f; return; }
            int n = list.Count;
            if (mods.Length < n)
            {
                int sz = Mathf.NextPowerOfTwo(n);
                mods = new Mods[sz]; cap = new float[sz]; local = new float[sz]; pull = new float[sz]; want = new float[sz]; q = new float[sz];
            }
            // Income is compared with what the era expects (0.6 + 0.5·era): income 1.1 at era 1
            // gives 1.0, and the result is clamped to 0.4–1.8.
            float incomeF = Mathf.Clamp(c.income / (0.6f + 0.5f * c.era), 0.4f, 1.8f);
            // dest scales the foreign tourist flow; cConf scales local demand.
            float dest = 1f, cConf = 1f;
            bool wartime = w.diplo != null && w.diplo.AtWarAny(c);
            // In wartime dest drops to 0.12, and to 0.06 after bombing. cConf goes 0.7 → 0.56 when
            // bombed, then ×0.85 at mobilization 2 or more.
            if (wartime)
            {
                dest = 0.12f;
                cConf = 0.7f;
                if (c.mil.bombedThisMonth > 0f) { dest *= 0.5f; cConf *= 0.8f; }
                if (c.mil.mobilization >= 2) cConf *= 0.85f;
            }
            if (w.un != null && w.un.Sanctioned(w, c)) dest *= 0.5f;
            if (c.nukesUsed > 0) dest *= 0.6f;   // мир не хочет ездить в заражённые места
            // At happiness 100 the factor is ×1.0; at 0 it is ×0.6.
            dest *= 0.6f + 0.4f * c.happiness / 100f;   // в несчастную страну ездят неохотнее
            // доход: средний уровень развития живых стран
            float wealth = 0f; int alive = 0;
            foreach (var other in w.countries) if (other.alive) { wealth += other.era; alive++; }
            // Average era of living countries; the Max(1, …) avoids dividing by zero when none are
            // alive.
            float bubble = 0.6f + 0.25f * wealth / Mathf.Max(1, alive);

            // Дорожное окружение города: узлы, национальные дороги и рельсы сделанного.
            cityRoad.Clear(); cityCap.Clear(); cityWant.Clear(); cityAttr.Clear(); sameType.Clear();
            // Base road capacity is 3000 × (1 + level). Each route owned by the country adds 2500
            // for a road, 5000 for rail, 6000 for maglev and 1500 otherwise at both ends, but only
            // ends that are this country's cities are keys here.
            foreach (var ci in c.cities) cityRoad[ci] = 3000f * (1 + ci.level);
            foreach (var rt in w.routes)
            {
                if (rt.owner != c) continue;
                float rc = rt.type == (int)Route.Type.Road ? 2500f : rt.type == (int)Route.Type.Rail ? 5000f : rt.type == (int)Route.Type.Maglev ? 6000f : 1500f;
                if (rt.a != null && cityRoad.ContainsKey(rt.a)) cityRoad[rt.a] += rc;
                if (rt.b != null && cityRoad.ContainsKey(rt.b)) cityRoad[rt.b] += rc;
            }

            float pullSum = 0f;
            float hotelCap = 0f, lodgeSum = 0f;

            // 1. свойства и «притяжение» (туристская привлекательность × мощность × сезон × тёплое море)
            for (int i = 0; i < n; i++)
            {
                var b = list[i]; var L = b.def.leisure;
                var m = mods[i] = GetMods(b);
                // A venue that is not working gets eff 0, which zeroes its capacity, pull and beds
                // this month.
                float eff = b.Working ? Mathf.Clamp01(b.efficiency) : 0f;
                q[i] = Quality(b, m);
                cap[i] = Capacity(b, m) * eff;
                float season = Season(w, b);
                // Hotels have no pull of their own and only receive overnight guests in pass 2;
                // popularity 0 gives ×0.5 and popularity 1 gives ×1.5.
                pull[i] = L.hotel ? 0f : L.tourism * (1f + m.tourism) * b.LM * q[i] * (0.5f + b.popularity) * eff * season * Warm(w, b);
                if (b.city != null && b.city.siege > 0f) pull[i] *= 0.2f;   // в осаде не туризм
                pullSum += pull[i];
                if (L.hotel) hotelCap += cap[i];
                lodgeSum += (L.beds + m.beds) * b.LM * eff;
                if (b.city != null)
                {
                    cityCap.TryGetValue(b.city, out float ccap); cityCap[b.city] = ccap + cap[i];
                    cityAttr.TryGetValue(b.city, out float cattr); cityAttr[b.city] = cattr + pull[i] + 0.25f * b.LM * eff;   // объект включен в дороги, а не только его приезд на туризм
                    // A traffic upgrade adds cap × traffic to its city's road capacity.
                    if (m.traffic > 0f) cityRoad[b.city] = (cityRoad.ContainsKey(b.city) ? cityRoad[b.city] : 0f) + cap[i] * m.traffic;
                }
                long k = Key(b.city, b.def);
                sameType.TryGetValue(k, out float sv);
                sameType[k] = sv + q[i] * b.LM;
            }
            c.tourismPull = pullSum;

            // жильё-фолбэк: дома в городах можно сдавать (палатки, скамейки)
            float housing = 0f;
            // Each city level supplies 60 fallback beds; hotel capacity is added here, while
            // listed beds were summed in pass 1.
            foreach (var ci in c.cities) housing += 60f * ci.level;
            lodgeSum += housing + hotelCap;

            // 2. приток туристов на страну
            float rawTraffic = pullSum * 400f * c.transportScore * dest * bubble;
            // With 400 beds, 400 tourists sleep over; the other 144 only come for the day and
            // count at 35%, giving 50.4.
            float sleepers = Mathf.Min(rawTraffic, lodgeSum);
            float dayTrip = (rawTraffic - sleepers) * 0.35f;   // туда-обратно, отель не занимают
            c.tourists = sleepers + dayTrip;                   // показываем реальный приток
            c.hotelBeds = lodgeSum;
            // Each overnight tourist makes 2.5 venue visits: 400 × 2.5 + 50.4 = 1050.4.
            float destGuests = sleepers * 2.5f + dayTrip;      // выходы «гость в точке» везде
            // Only overnight tourists up to total hotel capacity are shared between hotels.
            float bedPool = Mathf.Min(sleepers, hotelCap);
            float awayRate = 0.04f * c.transportScore;       // «местные» = не только столица: заметный минимум по дому, выше всего в городе
            for (int i = 0; i < n; i++)
            {
                var b = list[i]; var L = b.def.leisure; var m = mods[i];
                float cp = b.city != null ? b.city.population : 0f;
                // Example: country pop 100000, city 20000, transport 1: 20000 + 0.04 × 80000 =
                // 23200.
                float cityShare = cp + awayRate * Mathf.Max(0f, pop - cp);
                // Price is weighed against √quality: multiplier 1 at quality 1 gives 1.0, while
                // multiplier 1.5 at quality 1 gives about 0.59.
                float priceFac = Mathf.Pow(LeisureDB.PriceMult[PriceIndex(b)] / Mathf.Sqrt(q[i]), -1.3f);
                float popF = 0.5f + b.popularity;
                float adF = b.ads ? 1.15f : 1f;
                // Two identical venues of one type in a city each get half of the local demand.
                sameType.TryGetValue(Key(b.city, b.def), out float sv); float mulF = sv > 0f ? q[i] * b.LM / sv : 1f;
                float season = Season(w, b);
                local[i] = cityShare * L.interest * (1f + m.interest) * incomeF * priceFac * popF * adF * mulF * season * cConf;
                // A siege or unrest above 70 leaves 30% of local demand.
                if (b.city != null && (b.city.siege > 0f || b.city.unrest > 70f)) local[i] *= 0.3f;
                float guests;
                // Hotels share bedPool in proportion to capacity and other venues share destGuests
                // in proportion to pull. Tourists react less to price: exponent 0.5 for hotels,
                // 0.6 for other venues.
                if (L.hotel)
                    guests = hotelCap > 0f ? bedPool * cap[i] / hotelCap * Mathf.Pow(priceFac, 0.5f) : 0f;
                else
                    guests = pullSum > 0f ? destGuests * pull[i] / pullSum * Mathf.Pow(priceFac, 0.6f) : 0f;
                want[i] = local[i] + guests;
                // guests holds tourist demand only until pass 3, which uses it for the tourist
                // share and then overwrites it.
                b.guests = guests;
                // Per city, demand above a venue's capacity is not counted toward traffic.
                if (b.city != null) { cityWant.TryGetValue(b.city, out float w0); cityWant[b.city] = w0 + Mathf.Min(want[i], cap[i]); }
            }

            // 2b. пробки: трафик целевого города = спрос досуга / дороги, которых город заслуживает
            foreach (var ci in c.cities)
            {
                cityWant.TryGetValue(ci, out float wc); cityRoad.TryGetValue(ci, out float roadCap);
                // A ratio above 1 means demand exceeds road capacity; pass 3 uses it as a jam.
                ci.traffic = roadCap > 0f ? wc / roadCap : 0f;
                // Attraction saturates: a raw value of 6 gives 0.5, and larger values approach 1.
                cityAttr.TryGetValue(ci, out float at); ci.attract = at / (at + 6f);
            }

            // 3. распределение потока по заведениям
            float visitorSum = 0f, happySum = 0f, commerceSum = 0f;
            for (int i = 0; i < n; i++)
            {
                var b = list[i]; var L = b.def.leisure; var m = mods[i];
                float eff = b.Working ? Mathf.Clamp01(b.efficiency) : 0f;
                // пробки в городе: карта переполнена — половина заходит, остальные уезжают из-за трафика
                float jam = b.city != null && b.city.traffic > 1f ? 1f / Mathf.Sqrt(b.city.traffic) : 1f;
                float jammedWant = want[i] * jam;
                float paid = Mathf.Min(cap[i], jammedWant);
                // vip is the tourist share of unjammed demand, applied to the visitors who got in.
                float vip = want[i] > 0f ? b.guests / want[i] : 0f;
                b.demand = jammedWant; b.visitors = paid;
                b.guests = paid * vip;               // проживание только тем, кому хватило места
                float free = paid - b.guests;
                // A crowd of only tourists pays 20% more per ticket.
                b.incTicket = paid * Ticket(c, b, m) * (1f + 0.2f * vip);
                // Tourists spend 1.6 times as much in shops as locals.
                b.incShop = (free + b.guests * 1.6f) * Shop(c, b, m);
                b.adCost = b.ads && b.Working ? AdCost(b) : 0f;
                c.leisureTickets += b.incTicket; c.leisureShops += b.incShop; c.leisureAds += b.adCost;
                // Only non-tourist visitors count toward leisureHappy.
                visitorSum += free;
                happySum += m.happy * eff;
                commerceSum += m.commerce * eff;
                if (b.city != null)
                {
                    b.city.tourists += b.guests;
                    b.city.leisureVisits += paid;
                }

                // оценка посетителей: качество, день по погоде, цены, скученность, перегрузка, пробки
                float safety = Safety(b, m);
                // Overload reaches 1 when demand is double capacity.
                float overload = cap[i] > 0f ? Mathf.Clamp01(jammedWant / cap[i] - 1f) : 0f;
                // Quality 1 gives 0.2; quality 2 and above gives 1.
                float qFac = Mathf.Clamp01((q[i] - 1f) / 1.2f + 0.2f);
                float price = LeisureDB.PriceMult[PriceIndex(b)];
                // Example: eff 1, qFac 0.2, safety 0.5 and no overload give 0.66 inside the clamp,
                // so the score is 1 + 4 × 0.66 = 3.64 before penalties.
                float score = 1f + 4f * Mathf.Clamp01(0.35f * eff + 0.3f * qFac + 0.2f * safety + 0.15f * (1f - overload));
                // A price multiplier above 1 costs less rating at higher quality; damage costs 2
                // points per unit.
                score -= Mathf.Max(0f, price - 1f) * 0.5f / q[i] + b.damage * 2f;
                if (b.city != null && b.city.traffic > 1.2f) score -= 0.3f;
                b.rating = Mathf.Clamp(score, 1f, 5f);

                if (!dry)
                {
                    // Popularity drifts at most 0.04 per month toward the rating target; ads add
                    // 0.2, war removes 0.25.
                    float target = Mathf.Clamp01((b.rating - 1f) / 4f * 0.85f + (b.ads ? 0.2f : 0f) - (wartime ? 0.25f : 0f));
                    b.popularity = Mathf.MoveTowards(b.popularity, target, 0.04f);
                    // Risky venues roll an incident only when safety is below 0.75; at safety 0.5
                    // the monthly chance is 2 percent.
                    if (L.risky && b.Working && paid > 0f && w.rnd.NextDouble() < Mathf.Clamp01(0.75f - safety) * 0.08f)
                    {
                        b.popularity = Mathf.Max(0f, b.popularity - 0.3f);
                        w.Notify(c, "Происшествие в «" + b.Name + "»" + (b.city != null ? " (" + b.city.name + ")" : "") + ": пострадали посетители, популярность упала. Купите улучшения безопасности.", 2);
                    }
                }
            }
            float priceF = PriceF(c);
            // доход «местных»: вечером пошли местные, популярность символическая — приносит почти всегда
            c.localBiz = c.tourists * 0.03f * priceF * (0.6f + 0.4f * incomeF) + commerceSum * priceF;
            // земля: численность города × средний доход × налог × рост цены; пробки объедают нужных горожан
            float jamPop = 0f;
            foreach (var ci in c.cities)
            {
                // landValue runs from 1 (no attraction) up to nearly 2.5, and only the part above
                // 1 earns land income.
                ci.landValue = 1f + ci.attract * 1.5f;
                c.landIncome += ci.population / 1000f * c.income * c.taxRate * 40f * (ci.landValue - 1f) * 0.3f;
                // Residents count as jammed in proportion to how far traffic exceeds 1.
                if (ci.traffic > 1f) jamPop += (ci.traffic - 1f) * ci.population;
            }
            // If all residents are at traffic 2, jamPop equals pop and the penalty is 5; it is
            // capped at 6.
            c.trafficPenalty = pop > 0f ? Mathf.Min(6f, jamPop / pop * 5f) : 0f;
            c.leisureVisitors = visitorSum;
            // Non-tourist visits at half of population give the full 6 points; upgrade happiness
            // adds up to 4 more.
            c.leisureHappy = (pop > 0f ? Mathf.Min(6f, 6f * Mathf.Clamp01(visitorSum / pop / 0.5f)) : 0f) + Mathf.Min(4f, happySum);
            // Ad spending is the only cost taken out of tourism income here.
            c.tourismIncome = c.leisureTickets + c.leisureShops + c.localBiz + c.landIncome - c.leisureAds;
        }

        // ─────────────────────────────────────────────────────────────── ИИ
        public static bool AIBuild(World w, Country c)
        {
            int leisure = 0;
            foreach (var b in c.buildings) if (b.def.leisure != null) leisure++;
            // улучшения уже стоящих — без лимита, в первую очередь
            if (leisure > 0 && w.rnd.NextDouble() < 0.4)
            {
                var b = c.buildings[w.rnd.Next(c.buildings.Count)];
                if (b.def.leisure != null && b.built)
                    for (int i = 0; i < b.def.leisure.ups.Length; i++)
                        if (CanBuy(c, b, i) == null && c.stock[Res.Money] > UpgradeCost(c, b, i) + 2000f)
                        { Buy(w, c, b, i); return true; }
            }
            // The count includes unbuilt venues: population 30000 allows 1 + 2 = 3.
            if (leisure >= 1 + Mathf.FloorToInt(c.population / 12000f)) return false;
            var city = c.capital;
            // Each larger city replaces the current pick with 60% chance, so the largest city is
            // likely but not certain.
            foreach (var ci in c.cities) if (ci.population > city.population && w.rnd.NextDouble() < 0.6) city = ci;
            var avail = new System.Collections.Generic.List<BuildingDef>();
            foreach (var d in LeisureDB.All)
                if (w.Unlocked(c, d) && city.level >= d.leisure.minCity)
                {
                    bool dup = false;
                    // A type already present in the chosen city is skipped.
                    foreach (var ex in city.buildings) if (ex.def == d) { dup = true; break; }
                    if (!dup) avail.Add(d);
                }
            if (avail.Count == 0) return false;
            var pick = avail[w.rnd.Next(avail.Count)];
            return AIController.TryBuild(w, c, pick.id, city, false);
        }

        /// <summary>
        /// One summary line per country, then one line per leisure venue; unbuilt venues are marked
        /// with an asterisk after their level.
        /// </summary>
        public static string DebugReport(World w)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in w.countries)
            {
                int cnt = 0;
                foreach (var b in c.buildings) if (b.def.leisure != null) cnt++;
                sb.AppendLine($"{c.name} leisure={cnt} tourists={c.tourists:0} beds={c.hotelBeds:0} pull={c.tourismPull:0.0} transport={c.transportScore:0.00} income={c.tourismIncome:0.0} (tick {c.leisureTickets:0.0} shop {c.leisureShops:0.0} biz {c.localBiz:0.0} land {c.landIncome:0.0} ads {c.leisureAds:0.0}) happy+{c.leisureHappy:0.0} jam-{c.trafficPenalty:0.0} | tax={c.taxIncome:0} com={c.commerceIncome:0} upk={c.upkeepCost:0} bal={c.lastBalance:0} pop={c.population:0} happy={c.happiness:0}");
                foreach (var b in c.buildings)
                    if (b.def.leisure != null)
                        sb.AppendLine($"   {b.Name} L{b.level}{(b.built ? "" : "*")} @{(b.city != null ? b.city.name + "(" + b.city.population.ToString("0") + ",lv" + b.city.level + ",att" + b.city.attract.ToString("0.00") + ",traf" + b.city.traffic.ToString("0.00") + ")" : "-")} eff={b.efficiency:0.00} vis={b.visitors:0}/{b.demand:0} guests={b.guests:0} ticket={b.incTicket:0.0} shop={b.incShop:0.0} upkeep={b.def.upkeep * b.LM * 2f:0} rating={b.rating:0.0} pop={b.popularity:0.00} ups={b.ups}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Works on the player country; an out-of-range city index is clamped to the first or last
        /// city. The spot search uses 8 when the def needs a city and 40 otherwise.
        /// </summary>
        public static string DebugPlace(World w, string id, int cityIndex)
        {
            var c = w.player;
            var def = BuildingDB.Get(id);
            var city = c.cities[Mathf.Clamp(cityIndex, 0, c.cities.Count - 1)];
            if (!w.FindSpot(c, def, city.x, city.y, def.needsCity ? 8 : 40, false, out var spot)) return "no spot for " + id;
            var b = w.PlaceBuilding(def, spot.x, spot.y, c, true, 1);
            return "placed " + b.Name + " at " + spot + " city=" + (b.city != null ? b.city.name : "-");
        }
    }
}
