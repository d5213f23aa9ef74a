/*
 * A transport link between two cities stored as a polyline; Bake precomputes cumulative segment
 * lengths so PointAt can map a travelled distance to a position and heading.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    public class Route
    {
        /// <summary>Route kinds stored in type; Sea and Air are Transport's port and airport routes.</summary>
        public enum Type { Road = 1, Rail, Sea, Air, Maglev }
        public const int Road = (int)Type.Road, Rail = (int)Type.Rail, Sea = (int)Type.Sea, Air = (int)Type.Air;
        public int type;   // 1 — шоссе, 2 — железная дорога
        public Country owner;
        public City a, b;
        public List<Vector3> pts = new List<Vector3>();
        public float[] cum;
        public float length;
        public GameObject go;

        /// <summary>
        /// Must run again after pts changes; cum[0] stays 0 and cum[i] is the distance from the
        /// first point to point i.
        /// </summary>
        public void Bake()
        {
            cum = new float[pts.Count];
            float s = 0f;
            for (int i = 1; i < pts.Count; i++)
            {
                s += Vector3.Distance(pts[i - 1], pts[i]);
                cum[i] = s;
            }
            length = s;
        }

        /// <summary>
        /// Expects a baked route with at least two points. For points (0,0,0), (3,0,0), (3,4,0) and
        /// dist 5, cum is 0, 3, 7, so i is 2 and u is 0.5, giving (3,2,0) with heading (0,1,0).
        /// </summary>
        public Vector3 PointAt(float dist, out Vector3 dir)
        {
            dist = Mathf.Clamp(dist, 0f, length);
            int i = 1;
            while (i < pts.Count - 1 && cum[i] < dist) i++;
            float seg = cum[i] - cum[i - 1];
            float u = seg > 0.0001f ? (dist - cum[i - 1]) / seg : 0f;
            dir = (pts[i] - pts[i - 1]).normalized;
            return Vector3.Lerp(pts[i - 1], pts[i], u);
        }
    }
}
