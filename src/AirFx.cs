/*
 * Each frame Update rebuilds the picture from the live world, and Init must run first because
 * Update does nothing while the world is unset. Every two seconds it refreshes the lists of
 * anti-aircraft and coastal sites. It then lets every air unit with a current target fly its
 * formation through UpdateRaid, and hides or discards formations whose unit no longer qualifies.
 * Coastal guns come next, then StepFx moves every pooled projectile and puff. Fire and Puff reuse
 * inactive pooled objects, so bombs, shells, tracers and smoke share a few capped lists instead of
 * being created and destroyed each shot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    // Visual-only flying things above the map:
    //  * a small formation of planes (or helicopters) that flies from its base to the
    //    target of a bombing or ground-support mission, circles it while dropping bombs,
    //    and flies back again;
    //  * anti-aircraft fire at the raiders from nearby anti-aircraft buildings and units;
    //  * coastal guns that fire at an enemy warship in range.
    // Nothing here is saved; every effect follows the current state of units and buildings.
    // While paused the planes stop moving and no new bombs or shots start.
    public class AirFx : MonoBehaviour
    {
        /// <summary>
        /// One formation per raiding unit: the root is moved and turned, and the planes are
        /// children kept at fixed formation offsets.
        /// </summary>
        private class Raid
        {
            public GameObject root;
            public Transform[] planes;
            /// <summary>
            /// time is the raid's own clock for its flight cycle, and nextBomb counts down to the
            /// next drop while over the target.
            /// </summary>
            public float time, nextBomb;
            public Vector3 last;
            /// <summary>
            /// Cleared at the start of each Update and set again if the unit still has a target, so
            /// formations not refreshed that frame can be found.
            /// </summary>
            public bool seen;
        }

        /// <summary>
        /// Flies from a to b, with t as progress from 0 to 1 over dur seconds; arc is the extra
        /// height at the middle of the path.
        /// </summary>
        private class Proj
        {
            public GameObject go;
            public int kind; // 0 bomb, 1 shell, 2 tracer
            public Vector3 a, b;
            public float t, dur, arc;
        }

        /// <summary>
        /// A growing sphere; rise ones drift upward and keep full size, the others shrink as they
        /// fade.
        /// </summary>
        private class Boom
        {
            public GameObject go;
            public float t, dur, size;
            public bool rise;
        }

        private static readonly Color Steel = new Color(0.55f, 0.58f, 0.62f);

        private World w;
        /// <summary>
        /// Entries outlive a missing target: the formation is only hidden, so its clock and objects
        /// are reused when the unit raids again.
        /// </summary>
        private readonly Dictionary<MilUnit, Raid> raids = new Dictionary<MilUnit, Raid>();
        /// <summary>
        /// Scratch list, so the raid dictionary is never changed while it is being enumerated.
        /// </summary>
        private readonly List<MilUnit> stale = new List<MilUnit>();
        private readonly List<Proj> projs = new List<Proj>();
        private readonly List<Boom> booms = new List<Boom>();
        private readonly List<Building> aaSites = new List<Building>();
        private readonly List<Building> coastForts = new List<Building>();
        /// <summary>
        /// A fort without an entry reads as zero, so it fires on the first frame it has a target.
        /// </summary>
        private readonly Dictionary<Building, float> fireTimer = new Dictionary<Building, float>();
        /// <summary>
        /// Starts at zero, so the first Update scans at once.
        /// </summary>
        private float nextScan;
        private Material bombMat, shellMat, tracerMat, fireMat, flakMat, splashMat;

        public void Init(World world)
        {
            w = world;
            bombMat = Mat(new Color(0.15f, 0.15f, 0.15f), false);
            shellMat = Mat(new Color(1f, 0.75f, 0.25f), true);
            tracerMat = Mat(new Color(1f, 0.9f, 0.35f), true);
            fireMat = Mat(new Color(1f, 0.5f, 0.12f), true);
            flakMat = Mat(new Color(0.25f, 0.24f, 0.23f), false);
            splashMat = Mat(new Color(0.85f, 0.92f, 1f), false);
        }

        /// <summary>
        /// Glowing materials get an emission colour 2.5 times their base colour, so shells, tracers
        /// and fire stand out.
        /// </summary>
        private static Material Mat(Color c, bool glow)
        {
            Material m = Visuals.NewMat(c);
            if (glow)
            {
                m.EnableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", c * 2.5f);
            }
            return m;
        }

        private GameObject Piece(PrimitiveType type, Material m)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Destroy(go.GetComponent<Collider>()); // pooled effects must not catch ray casts
            go.transform.SetParent(transform, false);
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Heights below zero are raised to zero, so nothing is placed under that level.
        /// </summary>
        private float Ground(Vector3 p)
        {
            return Mathf.Max(0f, w.map.SampleY(p.x, p.z));
        }

        private Vector3 TilePos(int x, int y, float up)
        {
            Vector3 p = w.map.Center(x, y);
            p.y = Ground(p) + up;
            return p;
        }

        // ----------------- flying raids -----------------

        private Raid CreateRaid(MilUnit u)
        {
            Raid rd = new Raid();
            rd.root = new GameObject("Raid " + u.name);
            rd.root.transform.SetParent(transform, false);
            // Strategic units get three planes at scale 1.5; others get two, at 0.7 for the drone
            // and 1.1 otherwise.
            int count = u.t.strategic > 0 ? 3 : 2; // bombers fly in a loose trio
            float s = u.t.strategic > 0 ? 1.5f : u.t.id == "drone" ? 0.7f : 1.1f;
            bool heli = u.t.id == "heli";
            rd.planes = new Transform[count];
            for (int i = 0; i < count; i++)
            {
                Transform p = new GameObject("Plane").transform;
                p.SetParent(rd.root.transform, false);
                Color col = u.owner.color;
                Visuals.Prim(PrimitiveType.Cube, p, Vector3.zero, new Vector3(0.09f * s, 0.08f * s, 0.6f * s), Steel); // fuselage
                if (heli)
                {
                    // Rotor: a blur disc above the cabin.
                    Visuals.Prim(PrimitiveType.Cylinder, p, new Vector3(0f, 0.08f * s, 0f), new Vector3(0.7f * s, 0.005f, 0.7f * s), new Color(0.2f, 0.2f, 0.2f));
                }
                else
                    Visuals.Prim(PrimitiveType.Cube, p, new Vector3(0f, 0f, 0.04f * s), new Vector3(0.7f * s, 0.025f, 0.13f * s), Steel); // wings
                Visuals.Prim(PrimitiveType.Cube, p, new Vector3(0f, 0.06f * s, -0.26f * s), new Vector3(0.22f * s, 0.025f, 0.07f * s), col); // tail
                Visuals.Prim(PrimitiveType.Cube, p, new Vector3(0f, 0.09f * s, -0.27f * s), new Vector3(0.02f, 0.1f * s, 0.07f * s), col); // rudder
                rd.planes[i] = p;
            }
            // A random start of up to 3 seconds keeps formations that appear together from flying
            // in step.
            rd.time = Random.value * 3f;
            return rd;
        }

        // The mission target of a raiding air unit, or (-1,-1) if it has none now.
        private bool RaidTarget(MilUnit u, out int tx, out int ty)
        {
            // An assigned target of a bombing or ground-support mission wins; otherwise a tile hit
            // this month or last is used (hitMonth 5 passes in month 6, fails in month 7, and 0
            // means none).
            tx = ty = -1;
            if (u.dead || !u.IsAir || u.mission == Mission.Reserve) return false;
            if (u.ax >= 0 && w.map.In(u.ax, u.ay) && (u.mission == Mission.Bombing || u.mission == Mission.GroundSupport))
            {
                tx = u.ax;
                ty = u.ay;
            }
            else if (u.hitMonth > 0 && w.month - u.hitMonth <= 1 && w.map.In(u.hitX, u.hitY))
            {
                tx = u.hitX;
                ty = u.hitY;
            }
            else
                return false;
            int owner = w.map.owner[w.map.Idx(tx, ty)];
            // No raid over unowned tiles, the raider's own tiles, or tiles of a country it is not
            // at war with, nor beyond the unit's range.
            if (owner < 0 || owner == u.owner.id || !w.diplo.AtWar(u.owner, w.countries[owner])) return false;
            return Military.Dist(u.x, u.y, tx, ty) <= u.t.range;
        }

        private void UpdateRaid(MilUnit u, Raid rd, int tx, int ty, bool running)
        {
            float dt = Time.deltaTime;
            // The clock stops while paused, but position is still recomputed, so the formation
            // stays over its base and target if they change.
            if (running) rd.time += dt;
            Vector3 from = TilePos(u.x, u.y, 0.30f), to = TilePos(tx, ty, 0f);
            float len = Vector3.Distance(from, to);
            // Longer trips take longer: at a distance of 50 the period is 10 s, with 4 s out, 2.2
            // s circling and 3.8 s back.
            float period = 7f + len * 0.06f;
            float p = Mathf.Repeat(rd.time / period, 1f);
            Vector3 pos;
            bool dropping = false;
            if (p < 0.4f)
            {
                pos = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, p / 0.4f));
            }
            else if (p < 0.62f)
            {
                // The turn over the target is the bomb run.
                float ang = (p - 0.4f) / 0.22f * Mathf.PI * 2f;
                // The circle of radius 1.3 starts and ends exactly at the target (sin 0 = 0, cos 0
                // − 1 = 0), so it joins both straight legs without a jump.
                pos = to + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang) - 1f) * 1.3f;
                dropping = true;
            }
            else
            {
                pos = Vector3.Lerp(to, from, Mathf.SmoothStep(0f, 1f, (p - 0.62f) / 0.38f));
            }
            // alt rises from 0 to 1 over the first tenth of the cycle and falls over the last; at
            // p = 0.05 it is 0.5, putting the formation 2.2 above the ground or target height.
            float alt = Mathf.Clamp01(Mathf.Min(p, 1f - p) * 10f); // climb out, descend in
            pos.y = Mathf.Max(Ground(pos), to.y) + 0.4f + 3.6f * alt;
            // Heading comes from this frame's movement; a step under about 0.003 keeps the old
            // rotation, and the exponential factor makes the turn smoothing the same at any frame
            // rate.
            Vector3 dir = pos - rd.last;
            dir.y = 0f;
            rd.last = pos;
            Quaternion yaw = dir.sqrMagnitude > 1e-5f ? Quaternion.LookRotation(dir) : rd.root.transform.rotation;
            rd.root.transform.position = pos;
            rd.root.transform.rotation = Quaternion.Slerp(rd.root.transform.rotation, yaw, 1f - Mathf.Exp(-8f * dt));
            for (int k = 0; k < rd.planes.Length; k++)
            {
                // Lead plane at the centre; odd planes 0.6 left and even planes 0.6 right, both
                // 0.5 behind.
                float off = k == 0 ? 0f : (k % 2 == 1 ? -0.6f : 0.6f);
                rd.planes[k].localPosition = new Vector3(off, 0f, k == 0 ? 0f : -0.5f);
            }
            if (!running) return; // paused: no bombs, tracers or shells
            if (dropping)
            {
                rd.nextBomb -= dt;
                if (rd.nextBomb <= 0f)
                {
                    // Bombs fall every 0.10 to 0.22 s from a random plane onto a point within 0.6
                    // of the target, taking 0.7 s.
                    rd.nextBomb = Random.Range(0.10f, 0.22f);
                    Transform plane = rd.planes[Random.Range(0, rd.planes.Length)];
                    Vector3 at = to + new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f));
                    at.y = Ground(at);
                    Fire(0, plane.position, at, 0.7f, 0f);
                }
            }
            // Anti-aircraft fire while the raider is over their sky.
            if (!w.map.WorldToTile(pos, out int px, out int py)) return;
            int targetOwner = w.map.owner[w.map.Idx(tx, ty)];
            foreach (Building aa in aaSites)
            {
                // Sites of the attacked side fire, and so do sites of anyone else at war with the raider.
                if (aa.owner.id != targetOwner && !(aa.owner.alive && w.diplo.AtWar(aa.owner, u.owner))) continue;
                if (Military.Dist(aa.x, aa.y, px, py) > 6) continue;
                // Sites with damage over 0.8 stay silent; the others shoot with chance dt × 14 per
                // frame, about 14 tracers a second at normal frame rates, within 6 tiles.
                if (aa.damage > 0.8f || Random.value > dt * 14f) continue;
                Fire(2, TilePos(aa.x, aa.y, 0.6f), pos + Random.insideUnitSphere * 0.7f, 0.30f, 0f);
                if (Random.value < 0.25f)
                    Puff(pos + Random.insideUnitSphere * 1.1f, 0.35f, flakMat, 0.6f, false);
            }
            // Enemy land units with anti-aircraft power also shoot at raiders over them.
            foreach (Country other in w.countries)
            {
                if (!other.alive || other == u.owner || !w.diplo.AtWar(other, u.owner)) continue;
                foreach (MilUnit f in other.mil.units)
                {
                    // Units aboard a carrier and units without anti-aircraft power do not shoot;
                    // the rest reach 4 tiles at about 8 tracers a second.
                    if (f.dead || !f.IsLand || f.carrier != null || f.t.aaPower <= 0f) continue;
                    if (Military.Dist(f.x, f.y, px, py) > 4 || Random.value > dt * 8f) continue;
                    Fire(2, TilePos(f.x, f.y, 0.35f), pos + Random.insideUnitSphere * 0.8f, 0.30f, 0f);
                }
            }
        }

        /// <summary>
        /// Mesh, size and material are fixed per kind, so only an inactive object of the same kind
        /// is reused; with more than 260 in the pool a new shot is dropped.
        /// </summary>
        private void Fire(int kind, Vector3 a, Vector3 b, float dur, float arc)
        {
            Proj pr = null;
            foreach (Proj p in projs)
                if (p.kind == kind && !p.go.activeSelf) { pr = p; break; }
            if (pr == null)
            {
                if (projs.Count > 260) return;
                pr = new Proj { kind = kind };
                pr.go = Piece(kind == 2 ? PrimitiveType.Cube : PrimitiveType.Sphere, kind == 0 ? bombMat : kind == 1 ? shellMat : tracerMat);
                pr.go.transform.localScale = kind == 1 ? Vector3.one * 0.13f : kind == 0 ? new Vector3(0.09f, 0.14f, 0.09f) : new Vector3(0.03f, 0.03f, 0.45f);
                projs.Add(pr);
            }
            pr.a = a;
            pr.b = b;
            pr.t = 0f;
            pr.dur = dur;
            pr.arc = arc;
            pr.go.SetActive(true);
            pr.go.transform.position = a;
            // Tracers are long along local z, so they are aimed down their path.
            if (kind == 2) pr.go.transform.rotation = Quaternion.LookRotation(b - a);
        }

        /// <summary>
        /// The material is fixed when a puff is made, so reuse matches on it; past 120 puffs new
        /// ones are dropped.
        /// </summary>
        private void Puff(Vector3 at, float size, Material m, float dur, bool rise)
        {
            Boom bm = null;
            foreach (Boom b in booms)
                if (!b.go.activeSelf && b.go.GetComponent<Renderer>().sharedMaterial == m) { bm = b; break; }
            if (bm == null)
            {
                if (booms.Count > 120) return;
                bm = new Boom { go = Piece(PrimitiveType.Sphere, m) };
                booms.Add(bm);
            }
            bm.t = 0f;
            bm.dur = dur;
            bm.size = size;
            bm.rise = rise;
            bm.go.transform.position = at;
            // Placeholder scale until StepFx sets the growing size on the next step.
            bm.go.transform.localScale = Vector3.one * size * 0.2f;
            bm.go.SetActive(true);
        }

        /// <summary>
        /// A short fire flash with a slower rising smoke cloud above it.
        /// </summary>
        private void Explode(Vector3 at, float size)
        {
            Puff(at + Vector3.up * 0.1f, size, fireMat, 0.45f, false);
            Puff(at + Vector3.up * 0.3f, size * 0.9f, flakMat, 1.4f, true);
        }

        /// <summary>
        /// Effects already in flight advance by Time.deltaTime whether or not the game runs, so
        /// shots started before a pause still finish.
        /// </summary>
        private void StepFx(bool running)
        {
            float dt = Time.deltaTime;
            foreach (Proj p in projs)
            {
                if (!p.go.activeSelf) continue;
                p.t += dt / p.dur;
                if (p.t >= 1f)
                {
                    p.go.SetActive(false);
                    // Landing: bombs explode at size 0.9; shells on water splash half the time and
                    // otherwise explode at 0.6; tracers leave a flak puff 30% of the time.
                    if (p.kind == 0) Explode(p.b, 0.9f);
                    else if (p.kind == 1)
                    {
                        bool water = w.map.WorldToTile(p.b, out int px, out int py) && w.map.IsWater(px, py);
                        if (water && Random.value < 0.5f) Puff(p.b, 0.5f, splashMat, 0.5f, true);
                        else Explode(p.b, 0.6f);
                    }
                    else if (Random.value < 0.3f) Puff(p.b, 0.3f, flakMat, 0.5f, false); // miss in the sky
                    continue;
                }
                Vector3 at;
                if (p.kind == 0)
                {
                    // Squared progress: at half the time the bomb has covered a quarter of the
                    // way.
                    float t = p.t * p.t; // a falling bomb accelerates
                    at = Vector3.Lerp(p.a, p.b, t);
                }
                else
                {
                    at = Vector3.Lerp(p.a, p.b, p.t);
                    // The sine adds arc at mid-flight and nothing at either end.
                    at.y += Mathf.Sin(p.t * Mathf.PI) * p.arc;
                }
                p.go.transform.position = at;
            }
            foreach (Boom b in booms)
            {
                if (!b.go.activeSelf) continue;
                b.t += dt / b.dur;
                if (b.t >= 1f) { b.go.SetActive(false); continue; }
                // Rising puffs grow from 0.3 to 1.2 times size; others are also scaled by 1 − t/2,
                // so at t = 0.25 a size-1 puff is 0.75 × 0.875 ≈ 0.66.
                float grow = b.size * (0.3f + 0.9f * Mathf.Sqrt(b.t)) * (b.rise ? 1f : 1f - b.t * 0.5f);
                b.go.transform.localScale = Vector3.one * grow;
                if (b.rise) b.go.transform.position += Vector3.up * dt * 0.6f;
            }
        }

        // ----------------- anti-aircraft & coastal guns -----------------

        private void Rescan()
        {
            // Only finished buildings of living countries count, and one with both values lands in
            // both lists.
            aaSites.Clear();
            coastForts.Clear();
            foreach (Country c in w.countries)
            {
                if (!c.alive) continue;
                foreach (Building b in c.buildings)
                {
                    if (!b.built) continue;
                    if (b.def.aaValue > 0) aaSites.Add(b);
                    if (b.def.coastValue > 0) coastForts.Add(b);
                }
            }
        }

        /// <summary>
        /// Each fort fires at the nearest enemy warship within 5 tiles, keeping the first one found
        /// on ties.
        /// </summary>
        private void CoastGuns(bool running)
        {
            if (!running) return;
            float dt = Time.deltaTime;
            foreach (Building fort in coastForts)
            {
                if (fort.damage > 0.8f || !fort.owner.alive) continue;
                MilUnit target = null;
                int bd = 99;
                foreach (Country other in w.countries)
                {
                    if (!other.alive || other == fort.owner || !w.diplo.AtWar(other, fort.owner)) continue;
                    foreach (MilUnit s in other.mil.units)
                    {
                        if (s.dead || !s.IsSea) continue;
                        int d = Military.Dist(fort.x, fort.y, s.x, s.y);
                        if (d <= 5 && d < bd) { bd = d; target = s; }
                    }
                }
                if (target == null) continue;
                // The countdown only runs while the fort has a target.
                fireTimer.TryGetValue(fort, out float timer);
                timer -= dt;
                if (timer <= 0f)
                {
                    timer = Random.Range(1.0f, 1.8f);
                    Vector3 from = TilePos(fort.x, fort.y, 0.45f);
                    Vector3 to = w.map.Center(target.x, target.y) + new Vector3(Random.Range(-0.4f, 0.4f), 0f, Random.Range(-0.4f, 0.4f));
                    to.y = Mathf.Max(0f, w.map.SampleY(to.x, to.z)) + 0.1f;
                    // Farther targets get slower, higher shots: at distance 5 the flight is 1.3 s
                    // with an arc of 2.45.
                    Fire(1, from, to, 0.9f + bd * 0.08f, 1.2f + bd * 0.25f);
                    // Muzzle flash at the gun.
                    Puff(from + Vector3.up * 0.1f, 0.35f, fireMat, 0.2f, false);
                }
                fireTimer[fort] = timer;
            }
        }

        private void Update()
        {
            GameManager gm = GameManager.I;
            if (w == null || gm == null) return;
            // A speed of zero counts as paused.
            bool running = gm.speed > 0;
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 2f;
                Rescan();
            }
            foreach (KeyValuePair<MilUnit, Raid> kv in raids) kv.Value.seen = false;
            foreach (Country c in w.countries)
            {
                if (!c.alive) continue;
                foreach (MilUnit u in c.mil.units)
                {
                    if (!RaidTarget(u, out int tx, out int ty)) continue;
                    if (!raids.TryGetValue(u, out Raid rd))
                    {
                        rd = CreateRaid(u);
                        raids[u] = rd;
                    }
                    rd.seen = true;
                    // Brings back a formation hidden on an earlier frame.
                    if (!rd.root.activeSelf) rd.root.SetActive(true);
                    UpdateRaid(u, rd, tx, ty, running);
                }
            }
            stale.Clear();
            foreach (KeyValuePair<MilUnit, Raid> kv in raids)
                if (!kv.Value.seen) stale.Add(kv.Key);
            foreach (MilUnit u in stale)
            {
                // Formations of dead units are destroyed; living units without a target only have
                // theirs hidden.
                if (u.dead)
                {
                    Destroy(raids[u].root);
                    raids.Remove(u);
                }
                else raids[u].root.SetActive(false);
            }
            CoastGuns(running);
            StepFx(running);
        }

        private void OnDestroy()
        {
            // The null check covers Init never having run.
            foreach (Material m in new[] { bombMat, shellMat, tracerMat, fireMat, flakMat, splashMat })
                if (m != null) Destroy(m);
        }
    }
}
