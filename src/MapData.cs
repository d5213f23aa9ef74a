using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Карта. Клетка 2×2 м. Высота живёт в ВЕРШИНАХ ((W+1)×(H+1)), поэтому весь мир
    /// — один сплошной меш без ступенек: частицы боя, снаряды, юниты гладко едут
    /// по любой точке поверхности вместо того, чтобы перекатываться через края клеток.
    /// Здания и важные объекты ставятся только на клетки с ПЛАСКИМ квадом по высоте
    /// (перепад вершин не больше Steep), так что ничего не утонет в склоне.
    /// Клетка по-прежнему короткий цилиндр: кликабельность, окраска, территория.
    /// </summary>
    public class MapData
    {
        public const float TileSize = 2f;
        /// <summary>
        /// Compared against Slope, the spread between a tile's highest and lowest corners, in world
        /// units.
        /// </summary>
        public const float MaxBuildSlope = 1f;     // перепад вершин клетки, при котором клетка пригодна под здание

        public readonly int W;
        public readonly int H;

        /// <summary>Y вершин, (W+1)*(H+1).</summary>
        public float[] vy;
        /// <summary>Сырой шум вершины (для подсветки подо льдом).</summary>
        public float[] vt;

        public Biome[] biome;          // W*H
        public float[] fertility;      // 0..1
        public int[] owner;            // страна-владелец, -1 = ничья
        public bool[] river;
        public int[] deposit;          // разведанное месторождение, -1 нет
        public Building[] building;    // функциональный объект на клетке
        public City[] cityArea;        // город, если он на этой клетке
        /// <summary>4 бита связей с Башни снабжения по сторонам света (1=N,2=E,4=S,8=W).</summary>
        public byte[] link;            // W*H

        public MapData(int w, int h)
        {
            W = w;
            H = h;
            // Vertex arrays are one larger than the tile grid in each axis, so tile (x, y) reads
            // corners x..x+1 and y..y+1.
            vy = new float[(w + 1) * (h + 1)];
            vt = new float[(w + 1) * (h + 1)];
            biome = new Biome[w * h];
            fertility = new float[w * h];
            owner = new int[w * h];
            river = new bool[w * h];
            deposit = new int[w * h];
            building = new Building[w * h];
            cityArea = new City[w * h];
            link = new byte[w * h];
            // -1 is the sentinel for "no owner" and "no deposit". Zero cannot be used, because it
            // is a valid country index and a valid Res value.
            for (int i = 0; i < w * h; i++) { owner[i] = -1; deposit[i] = -1; }
        }

        public float WorldW { get { return W * TileSize; } }
        public float WorldH { get { return H * TileSize; } }
        /// <summary>
        /// Row-major with no bounds check. Call In first, because an out-of-range x wraps into the
        /// neighbouring row.
        /// </summary>
        public int Idx(int x, int y) { return y * W + x; }
        public bool In(int x, int y) { return x >= 0 && y >= 0 && x < W && y < H; }

        /// <summary>
        /// The row stride is W+1, not W, so this index cannot be used with the per-tile arrays.
        /// </summary>
        public int VIdx(int vx, int vz) { return vz * (W + 1) + vx; }

        public float TileY(int x, int y)
        {
            // A tile's height is the mean of its four corners. For example, corners 0, 0, 2 and 2
            // give 1.
            return (vy[VIdx(x, y)] + vy[VIdx(x + 1, y)] + vy[VIdx(x, y + 1)] + vy[VIdx(x + 1, y + 1)]) * 0.25f;
        }

        public float TileT(int x, int y)
        {
            return (vt[VIdx(x, y)] + vt[VIdx(x + 1, y)] + vt[VIdx(x, y + 1)] + vt[VIdx(x + 1, y + 1)]) * 0.25f;
        }

        /// <summary>Перепад высот между вершинами клетки — насколько она «плоская».</summary>
        public float Slope(int x, int y)
        {
            float a = vy[VIdx(x, y)], b = vy[VIdx(x + 1, y)], c = vy[VIdx(x, y + 1)], d = vy[VIdx(x + 1, y + 1)];
            float mn = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
            float mx = Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));
            return mx - mn;
        }

        /// <summary>Центр клетки на поверхности, не ниже воды.</summary>
        public Vector3 Center(int x, int y)
        {
            // Tiles below sea level report height 0, so objects sit on the water surface rather
            // than the seabed.
            float t = Mathf.Max(TileY(x, y), 0f);
            return new Vector3((x + 0.5f) * TileSize, t, (y + 0.5f) * TileSize);
        }

        /// <summary>Высота поверхности в произвольной точке мира (билинейная, по вершинам).</summary>
        public float SampleY(float wx, float wz)
        {
            // Clamping to just below W and H keeps x+1 and y+1 inside the vertex grid. Points
            // outside the map take the edge height.
            float gx = Mathf.Clamp(wx / TileSize, 0f, W - 0.001f);
            float gz = Mathf.Clamp(wz / TileSize, 0f, H - 0.001f);
            int x = (int)gx, y = (int)gz;
            float fx = gx - x, fz = gz - y;
            float a = Mathf.Lerp(vy[VIdx(x, y)], vy[VIdx(x + 1, y)], fx);
            float b = Mathf.Lerp(vy[VIdx(x, y + 1)], vy[VIdx(x + 1, y + 1)], fx);
            return Mathf.Lerp(a, b, fz);
        }

        public bool WorldToTile(Vector3 p, out int x, out int y)
        {
            // FloorToInt rather than a cast, so negative coordinates land on tile -1 and fail the
            // In check instead of rounding to 0.
            x = Mathf.FloorToInt(p.x / TileSize);
            y = Mathf.FloorToInt(p.z / TileSize);
            return In(x, y);
        }

        public bool IsWater(int x, int y) { Biome b = biome[Idx(x, y)]; return b == Biome.Ocean || b == Biome.Lake; }

        public bool NearWater(int x, int y)
        {
            return (In(x + 1, y) && IsWater(x + 1, y)) || (In(x - 1, y) && IsWater(x - 1, y)) ||
                   (In(x, y + 1) && IsWater(x, y + 1)) || (In(x, y - 1) && IsWater(x, y - 1));
        }

        /// <summary>Уравнять высоту квада по его центру, чтобы здания не утапливались.</summary>
        public void Flatten(int x, int y)
        {
            float t = TileY(x, y);
            float r = TileT(x, y);
            for (int dz = 0; dz <= 1; dz++)
                for (int dx = 0; dx <= 1; dx++)
                {
                    int i = VIdx(x + dx, y + dz);
                    vy[i] = t;
                    vt[i] = r;
                }
        }

        /// <summary>
        /// Indexed by the Biome value, so this array must follow the enum order.
        /// </summary>
        public static readonly string[] BiomeNames =
        {
            "Океан", "Озеро", "Побережье", "Равнина", "Плодородные поля", "Лес", "Пустыня", "Холмы", "Горы", "Снежные вершины"
        };
    }
}
