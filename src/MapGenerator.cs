/*
 * Builds a map from a seed. One continental noise field, raised by ridged mountains and lowered
 * near the borders, fills the normalised elevation vt and the height vy at every vertex, and tiles
 * whose average falls below zero become water. A flood fill from the edge splits that water into
 * ocean and lakes. Land gets a biome and fertility from height, moisture, temperature and latitude
 * noise, low coastal land becomes beach, and rivers and then deposits are placed last.
 * PickCapitals and AssignTerritories run later, on a finished map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Ландшафт – по уровню моря: и океан, и материки делаются из ОДНОГО шума,
    /// просто ниже или выше линии уровня моря. Форма суши живёт в крупном масштабе,
    /// мелкий шум только рвёт края.
    ///
    /// Шум и высота хранятся в вершинах; T клетки = среднее её четырёх вершин,
    /// по нему клетке назначается единственный Biome.
    /// </summary>
    public static class MapGenerator
    {
        /// <summary>
        /// Sea level in raw noise units: t in Generate is 0 at this value and 1 at a noise value of
        /// 1.
        /// </summary>
        const float Sea = 0.45f;   // по этому значению шума берег на суше переходит в дно

        /// <summary>
        /// Sums oct Perlin octaves, each at double the frequency and half the weight of the one
        /// before, then divides by the total weight. With oct = 2 the weights are 0.5 and 0.25 out
        /// of 0.75.
        /// </summary>
        static float Fbm(float x, float y, int oct)
        {
            float a = 0.5f, f = 1f, v = 0f, sum = 0f;
            for (int i = 0; i < oct; i++)
            {
                v += a * Mathf.PerlinNoise(x * f, y * f);
                sum += a;
                a *= 0.5f;
                f *= 2f;
            }
            return v / sum;
        }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, and a cubic curve in between, so masks
        /// fade in without a crease; a and b must differ.
        /// </summary>
        static float SS(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// unchecked lets the products wrap around; keeping the low 24 bits and dividing by 2^24
        /// maps the hash into [0, 1).
        /// </summary>
        public static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1274126177);
                h = (h ^ (h >> 13)) * 1274126177;
                h = (h ^ (h >> 16)) & 0xffffff;
                return h / (float)0x1000000;
            }
        }

        public static MapData Generate(int seed, int w, int h)
        {
            // This one generator also feeds GenerateRivers and GenerateDeposits, so the same seed
            // and size reproduce the same map, and reordering any draw changes every later one.
            System.Random rnd = new System.Random(seed);
            MapData m = new MapData(w, h);

            // Смещения шумов из seed.
            float cox = rnd.Next(0, 10000), coy = rnd.Next(0, 10000);
            float rrx = rnd.Next(0, 10000), rry = rnd.Next(0, 10000);
            float rtx = rnd.Next(0, 10000), rty = rnd.Next(0, 10000);
            float rox = rnd.Next(0, 10000), roy = rnd.Next(0, 10000);

            // Noise frequencies scale with width so features keep their size in tiles; a 256-wide
            // map has sc = 2.
            float sc = w / 128f;        // шум в едином масштабе карты, частоты стегаются с размером
            for (int yy = 0; yy <= h; yy++)
                for (int xx = 0; xx <= w; xx++)
                {
                    float u = xx / (float)w;
                    float v = yy / (float)h;

                    float cont = Fbm(cox + u * 3.2f * sc, coy + v * 3.2f * sc, 4);
                    float ridge = 1f - Mathf.Abs(2f * Mathf.PerlinNoise(rrx + u * 6f * sc, rry + v * 6f * sc) - 1f);
                    float mount = SS(Sea, 0.65f, Mathf.PerlinNoise(rtx + u * 2.4f * sc, rty + v * 2.4f * sc));
                    // The ridge boost is at most 0.3. It fades in only between cont 0.45 and 0.53,
                    // and only where the separate mask noise exceeds 0.45, so no point that starts
                    // below sea level is raised.
                    cont += ridge * ridge * ridge * 0.3f * mount * SS(Sea, 0.53f, cont);

                    // у края карты всегда дно океана
                    float corner = Mathf.Max(Mathf.Abs(u - 0.5f), Mathf.Abs(v - 0.5f)) * 2f;
                    // corner is 0 at the centre and 1 on every edge. The falloff band is 0.2 / sc
                    // wide in those units, which works out to 12.8 tiles at any map width.
                    cont -= SS(1f - 0.2f / sc, 1f, corner) * 0.6f;

                    float t = (cont - Sea) / (1f - Sea);
                    // Depth is linear below sea level (t = −0.1 gives −0.9). Above it, height
                    // grows quadratically: t = 0.1 gives 0.91, and the snow threshold 0.42 gives
                    // about 8.56.
                    float y = t < 0f ? t * 9f : 16f * (0.35f * t + 2.2f * t * t);

                    int i = m.VIdx(xx, yy);
                    m.vt[i] = t;
                    m.vy[i] = y;
                }

            // Океан — вода, которая сливается с краем карты,
            // озёра — всё остальное там, где поверхность ниже нуля.
            int n = w * h;
            // Water is decided by the four-vertex average of t, so one corner of a water tile may
            // stand above sea level.
            bool[] water = new bool[n];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    water[m.Idx(x, y)] = m.TileT(x, y) < 0f;

            bool[] ocean = new bool[n];
            Queue<int> q = new Queue<int>();
            for (int x = 0; x < w; x++) { TryOcean(m, water, ocean, q, x, 0); TryOcean(m, water, ocean, q, x, h - 1); }
            for (int y = 0; y < h; y++) { TryOcean(m, water, ocean, q, 0, y); TryOcean(m, water, ocean, q, w - 1, y); }
            // Breadth-first search through 4-connected water, starting from every water tile on
            // the border. Whatever it reaches becomes ocean; enclosed basins stay lakes.
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                int x = i % w, y = i / w;
                TryOcean(m, water, ocean, q, x + 1, y); TryOcean(m, water, ocean, q, x - 1, y);
                TryOcean(m, water, ocean, q, x, y + 1); TryOcean(m, water, ocean, q, x, y - 1);
            }

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = m.Idx(x, y);
                    if (water[i]) { m.biome[i] = ocean[i] ? Biome.Ocean : Biome.Lake; continue; }

                    // The tile's normalised elevation t, not a slope.
                    // The height bands below are thresholds on t.
                    float elev = m.TileT(x, y);
                    float u = x / (float)w, v = y / (float)h;
                    float moist = Fbm(rox + u * 4f * sc, roy + v * 4f * sc, 3);
                    float temp = Fbm(rrx + u * 7f * sc + 50f, rty + v * 7f * sc + 50f, 2);
                    // lat runs from 1 at y = 0 down to 0 at the far edge, shifted by up to ±0.25
                    // of noise. Only the Desert test reads it.
                    float lat = 1f - v + (Mathf.PerlinNoise(rtx + u * 3f * sc + 99f, roy + v * 3f * sc) - 0.5f) * 0.5f;
                    // Example: moist 0.6 at elev 0.05 gives 0.9 − 0.075 − 0.05 = 0.775, enough for
                    // Fields if no earlier branch matches.
                    m.fertility[i] = Mathf.Clamp01(moist * 1.5f - elev * 1.5f - 0.05f);

                    // Height bands are tested first, so Desert, Forest and Fields occur only at
                    // elev 0.15 or below.
                    if (elev > 0.42f) m.biome[i] = Biome.Snow;
                    else if (elev > 0.27f) m.biome[i] = Biome.Mountains;
                    else if (elev > 0.15f) m.biome[i] = Biome.Hills;
                    else if (moist < 0.4f && lat > 0.6f) { m.biome[i] = Biome.Desert; m.fertility[i] *= 0.2f; }
                    else if (temp > 0.53f && moist > 0.42f) m.biome[i] = Biome.Forest;
                    else if (m.fertility[i] > 0.62f) m.biome[i] = Biome.Fields;
                    else m.biome[i] = Biome.Plains;
                }

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = m.Idx(x, y);
                    // This pass needs the final biomes from the pass above. Only land with t up to
                    // 0.035 qualifies, and only Ocean neighbours count, not Lake.
                    if (water[i] || m.TileT(x, y) > 0.035f) continue;
                    if ((m.biome[i] == Biome.Plains || m.biome[i] == Biome.Fields || m.biome[i] == Biome.Desert) && HasNeighbor(m, x, y, Biome.Ocean))
                        m.biome[i] = Biome.Beach;
                }

            // Deposits are placed after rivers because Scatter skips river tiles.
            GenerateRivers(m, rnd);
            GenerateDeposits(m, rnd);
            return m;
        }

        /// <summary>
        /// Each tile is marked before it is queued, so it is queued at most once.
        /// </summary>
        static void TryOcean(MapData m, bool[] water, bool[] ocean, Queue<int> q, int x, int y)
        {
            if (!m.In(x, y)) return;
            int i = m.Idx(x, y);
            if (!water[i] || ocean[i]) return;
            ocean[i] = true;
            q.Enqueue(i);
        }

        static bool HasNeighbor(MapData m, int x, int y, Biome b)
        {
            return (m.In(x + 1, y) && m.biome[m.Idx(x + 1, y)] == b) ||
                   (m.In(x - 1, y) && m.biome[m.Idx(x - 1, y)] == b) ||
                   (m.In(x, y + 1) && m.biome[m.Idx(x, y + 1)] == b) ||
                   (m.In(x, y - 1) && m.biome[m.Idx(x, y - 1)] == b);
        }

        /// <summary>
        /// Rivers are greedy downhill walks from random Hills or Mountains tiles. The target is 12
        /// rivers per 128 × 128 tiles in integer arithmetic (48 on 256 × 256), with up to 50 tries
        /// per wanted river.
        /// </summary>
        static void GenerateRivers(MapData m, System.Random rnd)
        {
            int made = 0, tries = 0;
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            int target = 12 * m.W * m.H / (128 * 128);
            while (made < target && tries++ < target * 50)
            {
                int bx = rnd.Next(4, m.W - 4);
                int by = rnd.Next(4, m.H - 4);
                Biome b = m.biome[m.Idx(bx, by)];
                if (b != Biome.Hills && b != Biome.Mountains) continue;

                List<int> path = new List<int>();
                HashSet<int> seen = new HashSet<int>();
                int x = bx, y = by;
                bool reached = false;
                for (int step = 0; step < 300; step++)
                {
                    int i = m.Idx(x, y);
                    // The tile that ends the walk is not added to the path, so a river stops
                    // beside the water or joins an earlier river.
                    if (m.IsWater(x, y) || m.river[i]) { reached = true; break; }
                    path.Add(i); seen.Add(i);

                    float best = float.MaxValue;
                    int nx = -1, ny = -1;
                    for (int d = 0; d < 4; d++)
                    {
                        int ax = x + dx[d], ay = y + dy[d];
                        if (!m.In(ax, ay) || seen.Contains(m.Idx(ax, ay))) continue;
                        // Up to 0.05 of random jitter breaks ties on flat ground; seen stops the
                        // walk from revisiting its own tiles.
                        float hh = m.TileY(ax, ay) + (float)rnd.NextDouble() * 0.05f;
                        if (hh < best) { best = hh; nx = ax; ny = ay; }
                    }
                    // A rise of up to 0.6 is allowed so rivers can cross small bumps; a larger
                    // rise or a dead end abandons the walk.
                    if (nx < 0 || best > m.TileY(x, y) + 0.6f) break;
                    x = nx; y = ny;
                }
                // A path that is shorter than 8 tiles or never reached water leaves nothing
                // behind.
                if (!reached || path.Count < 8) continue;

                foreach (int i in path)
                {
                    m.river[i] = true;
                    if (m.biome[i] == Biome.Desert) m.biome[i] = Biome.Plains;
                }
                // вдоль реки земля становится плодороднее
                foreach (int i in path)
                {
                    int ax = i % m.W, ay = i / m.W;
                    // Each path tile adds 0.06 across its 5 × 5 square, clamped to 1. The squares
                    // overlap, so a tile near three path tiles gains 0.18.
                    for (int oy = -2; oy <= 2; oy++)
                        for (int ox = -2; ox <= 2; ox++)
                            if (m.In(ax + ox, ay + oy)) { int j = m.Idx(ax + ox, ay + oy); m.fertility[j] = Mathf.Clamp01(m.fertility[j] + 0.06f); }
                }
                made++;
            }
        }

        /// <summary>
        /// count is one deposit per 260 tiles (63 on a 128 × 128 map). Each tile holds only one
        /// deposit, so earlier kinds pick first: 63 iron, 42 copper, 31 bauxite, 21 silver, then 15
        /// each of gold, uranium and rare earth.
        /// </summary>
        static void GenerateDeposits(MapData m, System.Random rnd)
        {
            int count = m.W * m.H / 260;
            Scatter(m, rnd, Res.IronOre, count, b => b == Biome.Hills || b == Biome.Mountains);
            Scatter(m, rnd, Res.CopperOre, count * 2 / 3, b => b == Biome.Hills || b == Biome.Mountains);
            Scatter(m, rnd, Res.Bauxite, count / 2, b => b == Biome.Hills || b == Biome.Plains || b == Biome.Desert);
            Scatter(m, rnd, Res.Silver, count / 3, b => b == Biome.Hills || b == Biome.Mountains);
            Scatter(m, rnd, Res.Gold, count / 4, b => b == Biome.Mountains || b == Biome.Hills || b == Biome.Desert);
            Scatter(m, rnd, Res.Uranium, count / 4, b => b == Biome.Mountains || b == Biome.Hills || b == Biome.Desert);
            Scatter(m, rnd, Res.RareEarth, count / 4, b => b == Biome.Mountains || b == Biome.Hills || b == Biome.Desert);
            Scatter(m, rnd, Res.Coal, count, b => b == Biome.Hills || b == Biome.Mountains || b == Biome.Forest);
            Scatter(m, rnd, Res.Oil, count * 2 / 3, b => b == Biome.Desert || b == Biome.Plains || b == Biome.Beach);
            Scatter(m, rnd, Res.Gas, count * 2 / 3, b => b == Biome.Plains || b == Biome.Desert || b == Biome.Fields);
        }

        static void Scatter(MapData m, System.Random rnd, Res res, int count, System.Func<Biome, bool> ok)
        {
            int made = 0, tries = 0;
            // Gives up after count × 200 samples, so a scarce biome can leave a quota short.
            while (made < count && tries++ < count * 200)
            {
                int x = rnd.Next(2, m.W - 2), y = rnd.Next(2, m.H - 2);
                int i = m.Idx(x, y);
                if (m.deposit[i] >= 0 || m.river[i] || !ok(m.biome[i])) continue;
                m.deposit[i] = (int)res;
                made++;
            }
        }

        /// <summary>Места для столиц: ровная земля, расставлены подальше друг от друга.
        /// Если место не нашлось, расстояние между ними понемногу сужается.</summary>
        public static List<Vector2Int> PickCapitals(MapData m, Rng rnd, int count)
        {
            List<Vector2Int> caps = new List<Vector2Int>();
            // The spacing is 30% of the shorter side, divided by √(count / 6) once there are more
            // than six capitals. For example, 128 × 128 with 12 capitals gives about 27.2 tiles.
            float minDist = Mathf.Min(m.W, m.H) * 0.3f / Mathf.Sqrt(Mathf.Max(1f, count / 6f));
            int attempts = 0;
            while (caps.Count < count && minDist > 6f)
            {
                int x = rnd.Next(8, m.W - 8), y = rnd.Next(8, m.H - 8);
                attempts++;
                // Every 2000 samples the spacing drops by 10%. Once it reaches 6 or less the loop
                // ends, possibly with fewer than count capitals.
                if (attempts > 2000) { attempts = 0; minDist *= 0.9f; }
                int i = m.Idx(x, y);
                Biome b = m.biome[i];
                if (b != Biome.Plains && b != Biome.Fields) continue;
                if (m.river[i] || m.Slope(x, y) > 0.8f) continue;
                bool ok = true;
                foreach (Vector2Int c in caps)
                    if (Vector2Int.Distance(c, new Vector2Int(x, y)) < minDist) { ok = false; break; }
                if (!ok) continue;
                // в стороне от берега
                int land = 0;
                for (int oy = -4; oy <= 4; oy++)
                    for (int ox = -4; ox <= 4; ox++)
                        if (m.In(x + ox, y + oy) && !m.IsWater(x + ox, y + oy)) land++;
                // At least 60 of the 81 tiles in the 9 × 9 window must be land; tiles off the map
                // don't count as land.
                if (land < 60) continue;
                caps.Add(new Vector2Int(x, y));
            }
            return caps;
        }

        /// <summary>Страны раздают землю между собой: очередь по стоимости пути
        /// от столиц с учётом трения местности и воды.</summary>
        public static void AssignTerritories(MapData m, List<Vector2Int> capitals)
        {
            // Multi-source shortest path: each tile goes to the capital with the cheapest route to
            // it. Entering a tile costs 1, or 2.5 for Hills, 3 for Lake and 5 for Mountains or
            // Snow, so going from a capital through Plains, Hills and then Mountains costs 8.5.
            int n = m.W * m.H;
            float[] cost = new float[n];
            for (int i = 0; i < n; i++) cost[i] = float.MaxValue;
            MinHeap q = new MinHeap();
            for (int i = 0; i < capitals.Count; i++)
            {
                int idx = m.Idx(capitals[i].x, capitals[i].y);
                cost[idx] = 0f;
                m.owner[idx] = i;
                q.Push(0f, idx);
            }
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            while (q.Count > 0)
            {
                int i = q.Pop(out float c);
                // A tile is pushed again whenever a cheaper route appears; entries whose cost is
                // above the recorded one are stale and skipped.
                if (c > cost[i]) continue;          // пометка устарела
                int x = i % m.W, y = i / m.W;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + dx[d], ny = y + dy[d];
                    if (!m.In(nx, ny)) continue;
                    int j = m.Idx(nx, ny);
                    Biome b = m.biome[j];
                    if (b == Biome.Ocean) continue;          // страны в океане не растут
                    float step =
                        b == Biome.Mountains || b == Biome.Snow ? 5f :
                        b == Biome.Hills ? 2.5f :
                        b == Biome.Lake ? 3f : 1f;
                    float nc = cost[i] + step;
                    // The comparison is strict, so when two capitals reach a tile at equal cost,
                    // the one that got there first keeps it.
                    if (nc < cost[j]) { cost[j] = nc; m.owner[j] = m.owner[i]; q.Push(nc, j); }
                }
            }
            // в озёрах ни у кого земли нет
            for (int i = 0; i < n; i++)
                if (m.biome[i] == Biome.Lake) m.owner[i] = -1;
            // части суши, до которых ни одна столица не дотянулась, не принадлежат никому
        }
    }
}
