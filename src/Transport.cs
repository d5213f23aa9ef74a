/*
 * Builds ground strips for road and rail routes, keeps a vehicle moving back and forth along each
 * route, and creates new sea and air routes when a port or airport is completed. Init must run
 * first: it stores the world, creates the materials and passes every existing route through
 * AddRoute, which TrySeaRoute and TryAirRoute also call for the routes they create. Ordinary
 * vehicles and military convoys share one list that Update advances every frame using
 * Route.PointAt. The convoys dictionary lets RefreshConvoys add or retire one convoy per route.
 * The roadRenderers dictionary lets RefreshRoadStyles swap road materials without rebuilding
 * meshes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Transport-network geometry and motion: building strips that follow terrain and change surface with
    /// road development, plus route vehicles and military convoys.
    /// </summary>
    public class Transport : MonoBehaviour
    {
        /// <summary>
        /// Null until Init is called, and Update returns early while it is null.
        /// </summary>
        World w;
        /// <summary>
        /// Holds both the per-route vehicles and the convoys. RefreshConvoys removes a convoy from
        /// this list as well as from convoys.
        /// </summary>
        readonly List<Vehicle> vehicles = new();
        Material roadMat, roadModernMat, railMat;
        /// <summary>
        /// Only road routes are recorded here. Rail strips never change material.
        /// </summary>
        readonly Dictionary<Route, MeshRenderer> roadRenderers = new();
        /// <summary>
        /// Holds at most one convoy per route, and the same Vehicle object is also in vehicles.
        /// </summary>
        readonly Dictionary<Route, Vehicle> convoys = new();
        /// <summary>
        /// Scratch list reused across RefreshConvoys calls. It is cleared at the start of each call
        /// and collects the routes whose convoy is removed after the scan.
        /// </summary>
        readonly List<Route> tmpRoutes = new();

        /// <summary>
        /// d is the distance along the route, kept within [0, route.length] by Update. dir is +1 or
        /// -1. followGround makes Update take the height from the terrain instead of from the route
        /// points.
        /// </summary>
        class Vehicle
        {
            public Transform t;
            public Route route;
            public float d, speed;
            public int dir = 1;
            public bool followGround;
        }

        public void Init(World world)
        {
            w = world;
            roadMat = Visuals.NewMat(new Color(0.55f, 0.44f, 0.3f));
            roadModernMat = Visuals.NewMat(new Color(0.24f, 0.24f, 0.26f), 0.2f);
            railMat = Visuals.NewMat(new Color(0.16f, 0.14f, 0.14f), 0.3f);
            foreach (Route r in w.routes) AddRoute(r);
        }

        /// <summary>
        /// Only routes with at least 2 points and a length of at least 1 actually get vehicles.
        /// Rail routes, and any route longer than 40, get a second vehicle; for example, a road of
        /// length 60 gets vehicles at d=0 and d=30, both heading forward.
        /// </summary>
        public void AddRoute(Route r)
        {
            if (r.type == Route.Road || r.type == Route.Rail) BuildStrip(r);
            SpawnVehicle(r, 0);
            if (r.type == Route.Rail || r.length > 40f) SpawnVehicle(r, r.length * 0.5f);
        }

        /// <summary>
        /// Splits each polyline edge into 3 pieces, and each piece becomes its own quad of 4
        /// vertices and 2 triangles, with no vertices shared between neighbours. Strip width is
        /// 2×half, which is 0.4 for road and 0.28 for rail.
        /// </summary>
        void BuildStrip(Route r)
        {
            MapData m = w.map;
            float half = r.type == Route.Road ? 0.2f : 0.14f, dip = r.type == Route.Road ? 0.07f : 0.1f;
            const int seg = 3;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 1; i < r.pts.Count; i++)
            {
                Vector3 a = r.pts[i - 1], b = r.pts[i];
                Vector3 along = b - a; along.y = 0;
                // Skips edges whose horizontal length is below 0.01, because normalizing a
                // near-zero vector would give a useless side direction.
                if (along.sqrMagnitude < 1e-4f) continue;
                // A horizontal perpendicular to the edge, scaled to half the strip width.
                Vector3 side = Vector3.Cross(Vector3.up, along.normalized) * half;
                for (int s = 0; s < seg; s++)
                {
                    Vector3 p0 = Vector3.Lerp(a, b, s / (float)seg), p1 = Vector3.Lerp(a, b, (s + 1) / (float)seg);
                    Vector3 pad = along.normalized * half * 0.6f;
                    if (s == 0) p0 -= pad;                     // 0.6×half end pad so segments overlap at bends
                    if (s == seg - 1) p1 += pad;
                    // Heights are sampled at the padded ends and clamped at 0, so a strip over
                    // ground below zero lies at 0 + dip.
                    p0.y = Mathf.Max(0, m.SampleY(p0.x, p0.z)) + dip;
                    p1.y = Mathf.Max(0, m.SampleY(p1.x, p1.z)) + dip;
                    int v = verts.Count;
                    verts.Add(p0 - side); verts.Add(p0 + side);
                    verts.Add(p1 - side); verts.Add(p1 + side);
                    // These two triangles cover the quad whose corners are p0±side and p1±side.
                    tris.Add(v); tris.Add(v + 2); tris.Add(v + 1);
                    tris.Add(v + 1); tris.Add(v + 2); tris.Add(v + 3);
                }
            }
            // 32-bit indices let a long route go past 65,535 vertices, the limit of 16-bit
            // indices.
            var mesh = new Mesh { name = "Route", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(r.type == Route.Road ? "Road" : "Railway");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Roads get the modern surface only when the owner's era is at least 2, and
            // rail always uses railMat; a road with no owner stays on roadMat. Only road renderers
            // are recorded for RefreshRoadStyles.
            var mr = go.AddComponent<MeshRenderer>();
            // Iron track keeps its rail-dark colour forever; roads get asphalt once era 2 —
            // material swap only, the strip mesh is untouched. Distinct surfaces either way. RefreshRoadStyles()
            // re-points these renderers later.
            mr.sharedMaterial = r.type == Route.Rail ? railMat
                : (r.owner != null && r.owner.era >= 2 ? roadModernMat : roadMat);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.go = go;
            if (r.type == Route.Road) roadRenderers[r] = mr;
        }

        /// <summary>Add a military convoy to every road or rail route whose owner is mobilized or at war; retire
        /// convoys whose owner no longer is.</summary>
        public void RefreshConvoys()
        {
            // A route counts as threatened only if its owner exists, is alive, and is mobilized or
            // at war with anyone. Repeated calls with no change do nothing, because a route that
            // already has a convoy is skipped.
            tmpRoutes.Clear();
            foreach (Route r in w.routes)
            {
                if (r.type != Route.Road && r.type != Route.Rail) continue; // convoys only run the road/rail nets
                bool threat = r.owner != null && r.owner.alive &&
                              (r.owner.mil.mobilization > 0 || w.diplo.AtWarAny(r.owner));
                bool hasConvoy = convoys.ContainsKey(r);
                if (threat && !hasConvoy && r.pts.Count >= 2 && r.length >= 1f)
                {
                    var rootGo = new GameObject("MilitaryConvoy");
                    rootGo.transform.SetParent(transform, false);
                    Transform t = rootGo.transform;
                    var green = new Color(0.33f, 0.38f, 0.22f);
                    if (r.type == Route.Road)
                    {
                        // Truck k sits 0.42×k behind the root along local −z, so the column trails
                        // behind the direction of travel.
                        for (int k = 0; k < 4; k++)
                        { // 4 trucks
                            Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0f, 0.09f, -k * 0.42f),
                                new Vector3(0.15f, 0.13f, 0.26f), green);                    // flatbed
                            Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0f, 0.08f, -k * 0.42f + 0.17f),
                                new Vector3(0.14f, 0.1f, 0.08f), new Color(0.18f, 0.2f, 0.15f)); // cab
                        }
                    }
                    else
                    {
                        // The locomotive is placed forward at z=0.55, and four car pairs follow it
                        // at 0.48 spacing.
                        Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0f, 0.14f, 0.55f), new Vector3(0.2f, 0.22f, 0.45f),
                            new Color(0.15f, 0.15f, 0.16f));
                        for (int k = 0; k < 4; k++)
                        {
                            Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0f, 0.08f, 0.05f - k * 0.48f),
                                new Vector3(0.19f, 0.06f, 0.42f), new Color(0.3f, 0.25f, 0.2f)); // flatcar deck
                            Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0f, 0.16f, 0.05f - k * 0.48f),
                                new Vector3(0.14f, 0.1f, 0.3f), green);                          // armored gun car
                        }
                    }
                    // The convoy starts at a quarter of the length (10 on a route of length 40),
                    // apart from the d=0 and mid-length spawn points used by AddRoute.
                    Vehicle v = new Vehicle
                    {
                        t = t, route = r, d = r.length * 0.25f,
                        speed = r.type == Route.Road ? 2.2f : 3.8f, followGround = true,
                    };
                    vehicles.Add(v);
                    convoys[r] = v;
                }
                else if (!threat && hasConvoy) tmpRoutes.Add(r);
            }
            // Each removal destroys the convoy's GameObject and then drops it from both
            // collections.
            foreach (Route r in tmpRoutes)
            {
                Vehicle v = convoys[r];
                // Unity's null check also catches a transform that has already been destroyed.
                if (v.t != null) Object.Destroy(v.t.gameObject);
                vehicles.Remove(v);
                convoys.Remove(r);
            }
        }

        /// <summary>Re-point road renderers to the surface material of their owner's era. The strip
        /// mesh is unchanged.</summary>
        public void RefreshRoadStyles()
        {
            // Uses the same era rule as BuildStrip. Destroyed renderers compare equal to null, so
            // they are skipped, but they stay in the dictionary.
            foreach (KeyValuePair<Route, MeshRenderer> kv in roadRenderers)
            {
                Route r = kv.Key;
                if (kv.Value == null) continue;
                kv.Value.sharedMaterial = r.owner != null && r.owner.era >= 2 ? roadModernMat : roadMat;
            }
        }

        /// <summary>
        /// Uses the owner's colour, or gray when there is no owner. Sea and air vehicles keep the
        /// route's own height: sea points are at y=0, and air points follow the climb built in
        /// TryAirRoute.
        /// </summary>
        void SpawnVehicle(Route r, float startD)
        {
            if (r.pts.Count < 2 || r.length < 1f) return;
            var go = new GameObject("Vehicle");
            go.transform.SetParent(transform, false);
            Transform t = go.transform;
            Vehicle v = new Vehicle { t = t, route = r, d = startD };
            Color col = r.owner != null ? r.owner.color : Color.gray;
            switch (r.type)
            {
                case Route.Road: // car with window
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.09f, 0), new Vector3(0.16f, 0.12f, 0.32f), col);
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.18f, -0.03f), new Vector3(0.14f, 0.08f, 0.16f),
                        new Color(0.85f, 0.9f, 0.95f));
                    v.speed = 2.6f; v.followGround = true;
                    break;
                case Route.Rail: // loco + 3 wagons
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.14f, 0.55f), new Vector3(0.2f, 0.22f, 0.45f), new Color(0.15f, 0.15f, 0.16f));
                    Visuals.Prim(PrimitiveType.Sphere, t, new Vector3(0, 0.3f, 0.68f), new Vector3(0.07f, 0.08f, 0.07f), new Color(0.1f, 0.1f, 0.1f));
                    for (int k = 0; k < 3; k++)
                        Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.12f, 0.05f - k * 0.48f), new Vector3(0.19f, 0.18f, 0.42f),
                            k % 2 == 0 ? col : new Color(0.5f, 0.35f, 0.25f));
                    v.speed = 4.2f; v.followGround = true;
                    break;
                case Route.Sea: // ship: hull, cabin, owner-coloured cargo
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.08f, 0), new Vector3(0.3f, 0.2f, 1.0f), new Color(0.25f, 0.25f, 0.3f));
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.26f, -0.3f), new Vector3(0.22f, 0.2f, 0.25f), Color.white);
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.22f, 0.15f), new Vector3(0.22f, 0.1f, 0.4f), col);
                    v.speed = 1.8f;
                    break;
                // Handles Route.Air and any other type that is not road, rail or sea.
                default: // tiny aircraft, flies the high route
                    Visuals.Prim(PrimitiveType.Capsule, t, Vector3.zero, new Vector3(0.14f, 0.14f, 0.9f), Color.white);
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0, 0.05f), new Vector3(1.0f, 0.04f, 0.2f), Color.white);
                    Visuals.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.1f, -0.4f), new Vector3(0.3f, 0.04f, 0.12f), col);
                    v.speed = 11f;
                    break;
            }
            vehicles.Add(v);
        }

        /// <summary>
        /// Only completed ports and airports create new routes. Other buildings do nothing here.
        /// </summary>
        public void OnBuildingCompleted(Building b)
        {
            if (b.def.id == "port") TrySeaRoute(b);
            else if (b.def.id == "airport") TryAirRoute(b);
        }

        /// <summary>
        /// Yields lazily across every country. The result includes the building that triggered the
        /// call, so callers skip it.
        /// </summary>
        IEnumerable<Building> AllBuilt(string id)
        {
            foreach (Country c in w.countries)
                foreach (Building b in c.buildings)
                    if (b.built && b.def.id == id) yield return b;
        }

        /// <summary>
        /// Checks the four edge-adjacent tiles in the order +x, −x, +y, −y and returns the first
        /// in-bounds water tile. The building's y is used as the map's second tile coordinate.
        /// </summary>
        bool WaterNextTo(Building b, out Vector2Int tile)
        {
            MapData m = w.map;
            int[] ox = { 1, -1, 0, 0 }, oz = { 0, 0, 1, -1 };
            for (int k = 0; k < 4; k++)
            {
                int x = b.x + ox[k], y = b.y + oz[k];
                if (m.In(x, y) && m.IsWater(x, y)) { tile = new Vector2Int(x, y); return true; }
            }
            tile = default;
            return false;
        }

        /// <summary>
        /// Tries at most the three nearest other ports, by tile distance. The first one that has
        /// adjacent water and a water path of at least 3 tiles becomes the single route created,
        /// owned by the new port's owner.
        /// </summary>
        void TrySeaRoute(Building port)
        {
            MapData map = w.map;
            if (!WaterNextTo(port, out Vector2Int pt)) return;
            List<Building> others = new List<Building>();
            foreach (Building ob in AllBuilt("port")) if (ob != port) others.Add(ob);
            others.Sort((p, q) => Dist(p, port).CompareTo(Dist(q, port)));
            for (int k = 0; k < others.Count && k < 3; k++)
            {
                if (!WaterNextTo(others[k], out Vector2Int ot)) continue;
                // The cost is 1 for water tiles and −1 for all other tiles.
                var path = Pathfinder.Find(map, pt.x, pt.y, ot.x, ot.y,
                    (x, y) => map.IsWater(x, y) ? 1f : -1f, true);
                if (path == null || path.Count < 3) continue;
                Route r = new Route { type = Route.Sea, owner = port.owner, a = port.city, b = others[k].city };
                // Converts each tile to its centre at sea level. For example, tile (3,5) becomes
                // (3.5×TileSize, 0, 5.5×TileSize).
                foreach (Vector2Int p in path) r.pts.Add(new Vector3((p.x + 0.5f) * MapData.TileSize, 0f, (p.y + 0.5f) * MapData.TileSize));
                // Bake is called before AddRoute, because AddRoute and SpawnVehicle read r.length.
                r.Bake();
                w.routes.Add(r);
                AddRoute(r);
                return;
            }
        }

        /// <summary>
        /// Links to the single nearest other airport by tile distance, and on a tie the first one
        /// found is kept. Without another airport, no route is made.
        /// </summary>
        void TryAirRoute(Building airport)
        {
            Building best = null;
            float bd = float.MaxValue;
            foreach (Building ob in AllBuilt("airport"))
            {
                if (ob == airport) continue;
                float d = Dist(ob, airport);
                if (d < bd) { bd = d; best = ob; }
            }
            if (best == null) return;
            MapData m = w.map;
            Vector3 p0 = m.Center(airport.x, airport.y), p1 = m.Center(best.x, best.y);
            // The cruise height is 9 above the higher of the two endpoints.
            float alt = 9f + Mathf.Max(p0.y, p1.y);
            Route r = new Route { type = Route.Air, owner = airport.owner, a = airport.city, b = best.city };
            r.pts.Add(p0 + Vector3.up * 0.3f);
            // Subtracting the interpolated base height puts both middle points exactly at alt. For
            // example, with p0.y=2 and p1.y=4, alt is 13, the base height at 20% is 2.4, so the
            // lift is 10.6 and the result is y=13.
            r.pts.Add(Vector3.Lerp(p0, p1, 0.2f) + Vector3.up * (alt - Mathf.Lerp(p0.y, p1.y, 0.2f)));
            r.pts.Add(Vector3.Lerp(p0, p1, 0.8f) + Vector3.up * (alt - Mathf.Lerp(p0.y, p1.y, 0.8f)));
            r.pts.Add(p1 + Vector3.up * 0.3f);
            r.Bake();
            w.routes.Add(r);
            AddRoute(r);
        }

        /// <summary>
        /// Straight-line distance in tile units between the buildings' tile coordinates.
        /// </summary>
        static float Dist(Building a, Building b)
            => Vector2.Distance(new Vector2(a.x, a.y), new Vector2(b.x, b.y));

        void Update()
        {
            GameManager gm = GameManager.I;
            if (gm == null || w == null) return;
            // The game speed factor is capped at 3. While paused, or at a speed of 0 or below,
            // every vehicle freezes in place.
            float k = gm.playing ? Mathf.Min(gm.speed, 3) : 0f;
            if (k <= 0) return;
            float dt = Time.deltaTime * k;
            MapData m = w.map;
            foreach (Vehicle v in vehicles)
            {
                // Destroyed vehicles are skipped but stay in the list.
                if (v.t == null) continue;
                v.d += v.speed * dt * v.dir;
                // Vehicles bounce between the ends. For example, with length 10, d=9.9, speed 2.6
                // and dt 0.1, d becomes 10.16, is clamped to 10, and dir flips to −1.
                if (v.d >= v.route.length) { v.d = v.route.length; v.dir = -1; }
                else if (v.d <= 0) { v.d = 0; v.dir = 1; }
                Vector3 p = v.route.PointAt(v.d, out Vector3 tan);
                if (v.followGround) p.y = Mathf.Max(0f, m.SampleY(p.x, p.z)) + (v.route.type == Route.Rail ? 0.12f : 0.08f);
                v.t.position = p;
                // Flipping the tangent by dir keeps the model facing its direction of travel. Only
                // aircraft keep the vertical part of the tangent, so only they pitch.
                tan *= v.dir;
                if (v.route.type != Route.Air) tan.y = 0;
                // A near-zero tangent would give LookRotation no usable direction, so the previous
                // rotation is kept instead.
                if (tan.sqrMagnitude > 1e-4f) v.t.rotation = Quaternion.LookRotation(tan, Vector3.up);
            }
        }
    }
}
