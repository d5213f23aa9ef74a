/*
 * MinHeap keeps parallel key and value lists ordered as a binary min-heap. Pathfinder.Find uses it
 * to run A* over the map grid. A cost delegate gives each cell's entry price, where a negative
 * price means impassable, and the goal cell always costs 1. The result runs from start to goal,
 * both included, or is null when the goal is unreachable. Working buffers are static and shared,
 * so only one search may run at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>Минимальная двоичная куча по float-ключу (для Дейкстры).</summary>
    public class MinHeap
    {
        private readonly List<float> keys = new List<float>();
        private readonly List<int> vals = new List<int>();
        public int Count { get { return keys.Count; } }

        /// <summary>
        /// The new entry is appended, then sifted up while its parent's key is larger.
        /// </summary>
        public void Push(float k, int v)
        {
            keys.Add(k); vals.Add(v);
            int i = keys.Count - 1;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (keys[p] <= keys[i]) break;
                Swap(i, p); i = p;
            }
        }

        /// <summary>
        /// Calling Pop on an empty heap throws. Duplicate values are allowed, and Find skips stale
        /// ones through its closed array.
        /// </summary>
        public int Pop(out float k)
        {
            k = keys[0]; int v = vals[0];
            int last = keys.Count - 1; keys[0] = keys[last]; vals[0] = vals[last];
            keys.RemoveAt(last); vals.RemoveAt(last);
            int n = keys.Count, i = 0;
            while (true)
            {
                int l = 2 * i + 1, r = l + 1; int m = i;
                if (l < n && keys[l] < keys[m]) m = l;
                if (r < n && keys[r] < keys[m]) m = r;
                if (m == i) break;
                Swap(i, m); i = m;
            }
            return v;
        }

        private void Swap(int a, int b)
        {
            float kk = keys[a]; keys[a] = keys[b]; keys[b] = kk;
            int vv = vals[a]; vals[a] = vals[b]; vals[b] = vv;
        }
    }

    /// <summary>
    /// A* / Дейкстра по сетке. Цена входа задаётся делегатом: так одни и те же
    /// алгоритмы годятся и для наземных армий, и для морских судов.
    /// Буферы переиспользуются между вызовами.
    /// </summary>
    public static class Pathfinder
    {
        /// <summary>
        /// The first four directions are orthogonal and the last four diagonal. Find relies on this
        /// order to apply the 1.414 factor when d &gt;= 4.
        /// </summary>
        private static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DY = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private static float[] gBuf;
        private static int[] fromBuf;
        private static bool[] closedBuf;

        /// <param name="diag">true — 8-связность (по умолчанию), false — 4-связность.</param>
        public static List<Vector2Int> Find(MapData m, int sx, int sy, int tx, int ty,
                                            System.Func<int, int, float> cost, bool diag = true)
        {
            int n = m.W * m.H;
            // The buffers are reallocated only when the map size changes. Otherwise they are
            // reused and reset below.
            if (gBuf == null || gBuf.Length != n) { gBuf = new float[n]; fromBuf = new int[n]; closedBuf = new bool[n]; }
            float[] g = gBuf; int[] from = fromBuf; bool[] closed = closedBuf;
            for (int i = 0; i < n; i++) g[i] = float.MaxValue;
            System.Array.Clear(closed, 0, n);

            var heap = new MinHeap();
            int start = m.Idx(sx, sy), goal = m.Idx(tx, ty);
            g[start] = 0f; from[start] = -1;
            heap.Push(0f, start);

            int nb = diag ? 8 : 4;
            // When start equals goal the result is a path of one cell.
            bool found = start == goal;
            while (heap.Count > 0)
            {
                float key;
                int cur = heap.Pop(out key);
                if (closed[cur]) continue;
                closed[cur] = true;
                if (cur == goal) { found = true; break; }

                int x = cur % m.W, y = cur / m.W;
                for (int d = 0; d < nb; d++)
                {
                    int nx = x + DX[d], ny = y + DY[d];
                    if (!m.In(nx, ny)) continue;
                    int ni = m.Idx(nx, ny);
                    if (closed[ni]) continue;
                    // The goal always costs 1, so a target cell the delegate would reject can
                    // still be entered.
                    float step = ni == goal ? 1f : cost(nx, ny);
                    if (step < 0f) continue;
                    // Example: a diagonal step into a cell of cost 2 adds 2.828.
                    float ng = g[cur] + (d >= 4 ? 1.414f : 1f) * step;
                    if (ng < g[ni])
                    {
                        g[ni] = ng; from[ni] = cur;
                        // Эвристика — расстояние Чебышёва, умноженное на 0.5.
                        float h0 = Mathf.Max(Mathf.Abs(nx - tx), Mathf.Abs(ny - ty)) * 0.5f;
                        heap.Push(ng + h0, ni);
                    }
                }
            }
            if (!found) return null;
            var path = new List<Vector2Int>();
            // The route is traced back through from, where the start's entry is −1. The path
            // includes the start cell, so callers use Count − 1 as the number of steps.
            for (int cur = goal; cur >= 0; cur = from[cur])
            {
                path.Add(new Vector2Int(cur % m.W, cur / m.W));
                if (cur == start) break;
            }
            path.Reverse();
            return path;
        }
    }
}
