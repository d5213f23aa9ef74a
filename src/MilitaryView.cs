/*
 * Draws ground and naval units on the map, and vehicle decor at military bases. Until Init sets
 * the world, LateUpdate and MonthlySync return at once. Each frame, LateUpdate drops tokens whose
 * unit is dead or whose owner is no longer alive, and creates a token on first sight for every
 * living non-air unit of a living country. It then decides visibility, fans out tokens that share
 * a cell and picks the close-up formation or the distant counter by camera distance. Afterwards it
 * animates shells and places selection rings. MonthlySync adds or removes up to four vehicle
 * models per base, based on the owner's equipment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WorldOfObmerex
{
    // Отображение войск на карте: жетоны юнитов, кольца выделения и декор у военных баз.
    public class MilitaryView : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; while it is null, both LateUpdate and MonthlySync do nothing.
        /// </summary>
        World w;

        // Жетоны юнитов: корень на клетке, Counter = плоская табличка со счётчиком, Detail = строй техники в мире
        class Token
        {
            /// <summary>
            /// Root is the object moved over the map; detail and counter are its children, and
            /// LateUpdate keeps exactly one of them active based on camera distance.
            /// </summary>
            public GameObject root, detail, counter;
            /// <summary>
            /// Green fill returned by BuildCounter; LateUpdate rescales and shifts it every frame
            /// to match unit strength.
            /// </summary>
            public Transform bar;
            /// <summary>
            /// Smoothed world position the root is placed at; it is also the start of the shell arc
            /// and the centre of selection rings.
            /// </summary>
            public Vector3 pos;
            /// <summary>
            /// Stays false until the first placement, so a new token jumps straight to its cell
            /// instead of sliding from the world origin.
            /// </summary>
            public bool placed;
            public GameObject shell; // летящий снаряд (анимируется в LateUpdate)
        }
        /// <summary>
        /// Filled lazily in LateUpdate; an entry is removed, and its objects destroyed, once the
        /// unit is dead or its owner is not alive.
        /// </summary>
        readonly Dictionary<MilUnit, Token> tokens = new Dictionary<MilUnit, Token>();
        // декор по зданиям: до 4 моделей, их число зависит от количества техники у страны
        readonly Dictionary<Building, List<GameObject>> decor = new Dictionary<Building, List<GameObject>>();
        /// <summary>
        /// Scratch list reused every frame: removals are collected here first, because a Dictionary
        /// cannot be modified while it is being enumerated.
        /// </summary>
        readonly List<MilUnit> gone = new List<MilUnit>();
        /// <summary>
        /// Per-frame count of tokens already placed on each cell, keyed as x*100000+y; it is
        /// cleared at the start of each placement pass.
        /// </summary>
        readonly Dictionary<long, int> stack = new Dictionary<long, int>();
        /// <summary>
        /// Pool of clones of the main ring for group selection; it only grows, and unused entries
        /// are simply deactivated.
        /// </summary>
        readonly List<GameObject> extraRings = new List<GameObject>();

        // вблизи строй в мире, вдали — табличка с полосой
        const float DetailDistance = 75f;

        GameObject ring;
        Transform decorRoot;

        public void Init(World world)
        {
            w = world;
            decorRoot = new GameObject("BaseDecor").transform;
            decorRoot.SetParent(transform, false);

            // The ring is built once and reused. CreatePrimitive adds a collider, which is removed
            // so the ring has no physics presence.
            ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "UnitSelection";
            Destroy(ring.GetComponent<Collider>());
            ring.transform.SetParent(transform, false);
            ring.transform.localScale = new Vector3(2.2f, 0.02f, 2.2f);
            var m = Visuals.NewMat(new Color(1f, .9f, .2f), 0);
            m.EnableKeyword("_EMISSION");
            // The emission colour is set only when the material's shader exposes that property.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(.9f, .8f, .1f));
            var r = ring.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Hidden until LateUpdate finds something selected; LateUpdate also overwrites this
            // scale every frame.
            ring.SetActive(false);
        }

        static readonly Color Olive = new Color(.33f, .38f, .22f);
        static readonly Color Dark = new Color(.16f, .17f, .15f);
        static readonly Color Steel = new Color(.5f, .54f, .58f);

        /// <summary>
        /// Shorthand over Visuals.Prim that packs position and scale from six floats; it returns
        /// the object so callers can rotate individual pieces.
        /// </summary>
        static GameObject P(PrimitiveType type, Transform parent, float x, float y, float z, float sx, float sy, float sz, Color c)
        {
            return Visuals.Prim(type, parent, new Vector3(x, y, z), new Vector3(sx, sy, sz), c, false);
        }

        // --- стилизованные модели техники; из них собираются строи юнитов и декор баз ---
        static void Soldier(Transform t, float x, float z, Color c) => P(PrimitiveType.Capsule, t, x, .10f, z, .07f, .10f, .07f, c);

        /// <summary>
        /// The factor s scales both sizes and heights. The barrel points along +z, so the model
        /// faces +z, which is the axis LookRotation later turns toward the direction of travel.
        /// </summary>
        static void Tank(Transform t, float x, float z, float s, Color c)
        {
            P(PrimitiveType.Cube, t, x, .07f * s, z, .22f * s, .12f * s, .36f * s, c); // корпус
            P(PrimitiveType.Cube, t, x, .17f * s, z - .03f * s, .15f * s, .09f * s, .17f * s, Color.Lerp(c, Color.black, .2f)); // башня
            P(PrimitiveType.Cube, t, x, .17f * s, z + .17f * s, .03f * s, .03f * s, .26f * s, Dark); // ствол
        }

        static void Truck(Transform t, float x, float z, Color c)
        {
            P(PrimitiveType.Cube, t, x, .08f, z - .04f, .13f, .12f, .20f, c);
            P(PrimitiveType.Cube, t, x, .07f, z + .11f, .12f, .09f, .09f, Dark);
        }

        static void Gun(Transform t, float x, float z)
        {
            P(PrimitiveType.Cube, t, x, .05f, z, .16f, .05f, .10f, Dark); // лафет
            var b = P(PrimitiveType.Cube, t, x, .12f, z + .10f, .03f, .03f, .30f, Steel); // ствол вверх
            b.transform.localRotation = Quaternion.Euler(-25, 0, 0);
        }

        /// <summary>
        /// Unlike the other models, height y is passed in, so planes can sit on a carrier deck
        /// (0.18) or on a base.
        /// </summary>
        static void Plane(Transform t, float x, float y, float z, float s, Color c)
        {
            P(PrimitiveType.Cube, t, x, y, z, .07f * s, .06f * s, .45f * s, Steel); // фюзеляж
            P(PrimitiveType.Cube, t, x, y, z + .03f * s, .50f * s, .02f * s, .10f * s, Steel); // крылья
            P(PrimitiveType.Cube, t, x, y + .05f * s, z - .2f * s, .16f * s, .02f * s, .06f * s, c); // киль
        }

        static void Ship(Transform t, float x, float z, float s, Color c)
        {
            P(PrimitiveType.Cube, t, x, .05f, z, .16f * s, .12f, .6f * s, Steel); // корпус
            P(PrimitiveType.Cube, t, x, .15f, z - .05f * s, .10f * s, .10f, .20f * s, Color.Lerp(Steel, Color.white, .3f)); // надстройка
            P(PrimitiveType.Cube, t, x, .22f, z - .05f * s, .04f, .08f, .04f, c); // труба
        }

        /// <summary>
        /// Builds the close-up formation for the unit's type id under t. Land colours mix 35% owner
        /// colour into olive, while ships use the owner colour directly; any unlisted id gets one
        /// truck and three soldiers.
        /// </summary>
        static void BuildDetail(Transform t, MilUnit u)
        {
            var c = Color.Lerp(Olive, u.owner.color, .35f);
            string id = u.t.id;
            switch (id)
            {
                case "inf":
                    // A 4×2 grid: i%4 picks the column and i/4 picks the row, so for example i=5
                    // gives x=-0.10, z=0.12.
                    for (int i = 0; i < 8; i++) Soldier(t, -.30f + (i % 4) * .20f, -.10f + (i / 4) * .22f, c);
                    break;
                case "mech":
                    Tank(t, -.25f, 0f, .8f, c);
                    Tank(t, .25f, 0f, .8f, c);
                    for (int i = 0; i < 3; i++) Soldier(t, -.2f + i * .2f, -.35f, c);
                    break;
                case "armor":
                    Tank(t, -.3f, -.1f, 1f, c);
                    Tank(t, 0f, .15f, 1f, c);
                    Tank(t, .3f, -.1f, 1f, c);
                    break;
                case "heavy":
                    Tank(t, -.30f, -.1f, 1.35f, c);
                    Tank(t, .30f, -.1f, 1.35f, c);
                    Tank(t, 0f, .30f, 1.35f, c);
                    break;
                case "art":
                    Gun(t, -.3f, 0f);
                    Gun(t, 0f, 0f);
                    Gun(t, .3f, 0f);
                    Soldier(t, -.15f, -.25f, c);
                    Soldier(t, .15f, -.25f, c);
                    break;
                case "aa":
                    for (int i = 0; i < 2; i++)
                    {
                        P(PrimitiveType.Cube, t, -.2f + i * .4f, .05f, 0f, .18f, .08f, .18f, Dark);
                        var b = P(PrimitiveType.Cube, t, -.2f + i * .4f, .2f, .04f, .03f, .03f, .28f, Steel);
                        b.transform.localRotation = Quaternion.Euler(-60, 0, 0);
                    }
                    Soldier(t, 0f, -.25f, c);
                    break;
                case "patrol":
                    Ship(t, -.20f, 0f, .7f, u.owner.color);
                    Ship(t, .20f, 0f, .7f, u.owner.color);
                    break;
                case "corvette":
                    Ship(t, -.25f, 0f, .9f, u.owner.color);
                    Ship(t, .25f, .10f, .9f, u.owner.color);
                    break;
                case "frigate":
                    Ship(t, -.25f, 0f, 1.1f, u.owner.color);
                    Ship(t, .25f, .10f, 1.1f, u.owner.color);
                    break;
                case "destroyer":
                    Ship(t, -.30f, 0f, 1.3f, u.owner.color);
                    Ship(t, 0f, .25f, 1.3f, u.owner.color);
                    Ship(t, .30f, 0f, 1.3f, u.owner.color);
                    break;
                case "sub":
                    var hull = P(PrimitiveType.Capsule, t, -.15f, .03f, 0f, .12f, .30f, .12f, Dark);
                    hull.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    var hull2 = P(PrimitiveType.Capsule, t, .15f, .03f, .10f, .12f, .30f, .12f, Dark);
                    hull2.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    P(PrimitiveType.Cube, t, -.15f, .12f, 0f, .05f, .10f, .12f, Dark); // рубка
                    P(PrimitiveType.Cube, t, .15f, .12f, .10f, .05f, .10f, .12f, Dark);
                    break;
                case "carrier":
                    P(PrimitiveType.Cube, t, 0f, .07f, 0f, .34f, .14f, 1.30f, Steel);
                    P(PrimitiveType.Cube, t, 0f, .15f, 0f, .40f, .02f, 1.25f, Dark); // полётная палуба
                    P(PrimitiveType.Cube, t, .16f, .24f, -.10f, .07f, .16f, .20f, Color.Lerp(Steel, Color.white, .3f)); // остров
                    Plane(t, -.05f, .18f, .3f, .4f, u.owner.color);
                    Plane(t, -.05f, .18f, -.3f, .4f, u.owner.color);
                    Ship(t, .45f, .3f, .8f, u.owner.color); // корабль эскорта рядом
                    break;
                case "sealift":
                    P(PrimitiveType.Cube, t, 0f, .06f, 0f, .24f, .14f, .7f, new Color(.35f, .3f, .28f));
                    P(PrimitiveType.Cube, t, 0f, .17f, -.22f, .18f, .12f, .16f, Color.white); // надстройка
                    break;
                case "eng":
                    Truck(t, -.2f, 0f, new Color(.8f, .6f, .15f));
                    P(PrimitiveType.Cube, t, .2f, .15f, 0f, .04f, .30f, .04f, new Color(.8f, .6f, .15f)); // стрела
                    for (int i = 0; i < 3; i++) Soldier(t, -.2f + i * .2f, -.3f, c);
                    break;
                default:
                    Truck(t, -.15f, 0f, c);
                    for (int i = 0; i < 3; i++) Soldier(t, .05f + i * .14f, 0f, c);
                    break;
            }
            // The banner pole and flag are added only for non-sea units, on top of whatever the
            // switch built.
            if (!u.IsSea)
            {
                // малое знамя страны у сухопутных частей
                P(PrimitiveType.Cube, t, .42f, .25f, .3f, .02f, .5f, .02f, Dark);
                P(PrimitiveType.Cube, t, .42f, .44f, .40f, .02f, .12f, .2f, u.owner.color);
            }
        }

        // табличка: рамка цветом страны, символ рода войск, зелёная полоса боеготовности
        Transform BuildCounter(Transform t, MilUnit u)
        {
            // Symbols sit at negative z, in front of the frame. LateUpdate gives the counter the
            // camera's yaw rotation, so this -z face is the one turned toward the camera.
            var pc = u.owner.color;
            var blk = new Color(.08f, .08f, .08f);
            P(PrimitiveType.Cube, t, 0, .5f, 0, 1.1f, .7f, .06f, pc);           // рамка
            P(PrimitiveType.Cube, t, 0, .5f, -.035f, 1.0f, .6f, .02f, Color.Lerp(pc, Color.white, .75f)); // светлая основа
            // символ рода войск
            switch (u.t.cat)
            {
                case UCat.Infantry:
                    P(PrimitiveType.Cube, t, 0, .5f, -.05f, 1.1f, .05f, .02f, blk).transform.localRotation = Quaternion.Euler(0, 0, 31);
                    P(PrimitiveType.Cube, t, 0, .5f, -.05f, 1.1f, .05f, .02f, blk).transform.localRotation = Quaternion.Euler(0, 0, -31);
                    // Mechanised infantry shares the Infantry cross and adds a horizontal stroke.
                    if (u.t.id == "mech") P(PrimitiveType.Cube, t, 0, .5f, -.055f, .6f, .05f, .02f, blk); // черта у механизированной
                    break;
                case UCat.Armor:
                    // A cylinder turned 90° about x becomes a flat disc facing z, and unequal x/z
                    // scale stretches it into an oval. The lighter, smaller disc just in front
                    // leaves only a dark rim visible.
                    P(PrimitiveType.Cylinder, t, 0, .5f, -.05f, .75f, .012f, .36f, blk).transform.localRotation = Quaternion.Euler(90, 0, 0); // овал
                    P(PrimitiveType.Cylinder, t, 0, .5f, -.055f, .62f, .012f, .26f, Color.Lerp(pc, Color.white, .75f)).transform.localRotation = Quaternion.Euler(90, 0, 0);
                    break;
                case UCat.Artillery:
                    P(PrimitiveType.Sphere, t, 0, .5f, -.05f, .26f, .26f, .03f, blk); // точка
                    break;
                case UCat.AA:
                    P(PrimitiveType.Cube, t, 0, .3f, -.05f, .7f, .05f, .02f, blk); // основание
                    P(PrimitiveType.Sphere, t, 0, .52f, -.05f, .2f, .2f, .03f, blk); // точка выше
                    break;
                case UCat.Recon:
                    P(PrimitiveType.Cube, t, 0, .5f, -.05f, 1.1f, .05f, .02f, blk).transform.localRotation = Quaternion.Euler(0, 0, 31); // диагональ
                    break;
                case UCat.Navy: // силуэт корабля
                    P(PrimitiveType.Cube, t, 0, .40f, -.05f, .75f, .12f, .02f, blk);
                    P(PrimitiveType.Cube, t, -.05f, .53f, -.05f, .30f, .14f, .02f, blk);
                    P(PrimitiveType.Cube, t, .20f, .60f, -.05f, .04f, .28f, .02f, blk);
                    break;
                default: // гарнизон
                    P(PrimitiveType.Cube, t, 0, .5f, -.05f, .6f, .05f, .02f, blk);
                    P(PrimitiveType.Cube, t, 0, .5f, -.05f, .05f, .4f, .02f, blk);
                    break;
            }
            // полоса боеготовности (зелёная) в самом низу
            P(PrimitiveType.Cube, t, 0, .08f, 0, 1.1f, .08f, .05f, new Color(.1f, .1f, .1f));
            // The initial size matches full strength (s=1: width 1.06, x 0); LateUpdate rewrites
            // both for the current strength.
            var bar = P(PrimitiveType.Cube, t, 0, .08f, -.03f, 1.06f, .06f, .02f, new Color(.2f, .85f, .3f));
            // стойка под табличкой
            P(PrimitiveType.Cube, t, 0, -.3f, 0, .04f, .7f, .04f, blk);
            return bar.transform;
        }

        /// <summary>
        /// Builds the token hierarchy: the formation sits at the root origin, and the counter is
        /// lifted 0.6 above it. The shell starts hidden.
        /// </summary>
        Token Create(MilUnit u)
        {
            var tok = new Token();
            tok.root = new GameObject(u.name);
            tok.root.transform.SetParent(transform, false);
            tok.detail = new GameObject("Detail");
            tok.detail.transform.SetParent(tok.root.transform, false);
            BuildDetail(tok.detail.transform, u);
            tok.counter = new GameObject("Counter");
            tok.counter.transform.SetParent(tok.root.transform, false);
            tok.counter.transform.localPosition = new Vector3(0, 0.6f, 0);
            tok.bar = BuildCounter(tok.counter.transform, u);
            // The shell is parented to the view, not to the root, so it moves freely in world
            // space along its arc. Deactivating the root therefore does not hide it.
            tok.shell = Visuals.Prim(PrimitiveType.Sphere, transform, Vector3.zero, new Vector3(.14f, .14f, .14f), new Color(1f, .75f, .2f), false);
            tok.shell.SetActive(false);
            return tok;
        }

        // жетоны наземных и морских юнитов: видимость для игрока, расстановка по клеткам, снаряды и кольца выделения
        void LateUpdate()
        {
            var gm = GameManager.I;
            // The camera wrapper and its inner camera are both needed below for distance and yaw.
            if (w == null || gm == null || gm.cam == null || gm.cam.cam == null) return;
            var map = w.map;
            // Outside play, null is passed to Military.VisibleTo as the viewer.
            var player = gm.playing ? w.player : null;
            float camDist = gm.cam.distance;
            // Below 75 units the world formations show; at 75 and beyond the counters show.
            bool detail = camDist < DetailDistance;
            var camRot = Quaternion.Euler(0f, gm.cam.yaw, 0f);
            // табличка растёт с удалением камеры, чтобы оставаться читаемой
            float ds = Mathf.Clamp(camDist / 55f, 1f, 4f);
            // Frame-rate independent smoothing factor: at 60 fps, dt≈0.0167 gives about 0.095 per
            // frame; it also drives the turning of formations.
            float lerp = 1f - Mathf.Exp(-6f * Time.deltaTime);
            gone.Clear();
            foreach (var kv in tokens)
                if (kv.Key.dead || !kv.Key.owner.alive) gone.Add(kv.Key);
            foreach (var u in gone)
            {
                if (tokens[u].shell != null) Destroy(tokens[u].shell);
                Destroy(tokens[u].root);
                tokens.Remove(u);
            }
            stack.Clear();
            // Only living countries are walked; units of dead countries lose their tokens in the
            // removal pass above.
            foreach (var c in w.countries) if (c.alive) foreach (var u in c.mil.units)
                {
                    // Air units never get a token; the selection code below handles them
                    // separately.
                    if (u.dead || u.IsAir) continue;
                    Token tok;
                    if (!tokens.TryGetValue(u, out tok))
                    {
                        tok = Create(u);
                        tokens[u] = tok;
                    }
                    // A unit aboard a carrier keeps its token, but the token is hidden.
                    bool vis = u.carrier == null && Military.VisibleTo(w, player, u);
                    if (tok.root.activeSelf != vis) tok.root.SetActive(vis);
                    // The shell is not under the root, so it has to be hidden here explicitly.
                    if (!vis) { if (tok.shell.activeSelf) tok.shell.SetActive(false); continue; }
                    // снаряд летит по дуге к цели обстрела, пока игра не на паузе
                    bool shellOn = u.fx >= 0 && gm.speed > 0;
                    if (tok.shell.activeSelf != shellOn) tok.shell.SetActive(shellOn);
                    if (shellOn)
                    {
                        // Loop phase f runs 0→1 about every 1.11 s; the cell-based offset keeps
                        // units from firing in lockstep.
                        float f = Mathf.Repeat(Time.time * 0.9f + (u.x * 7 + u.y * 13) * 0.137f, 1f);
                        Vector3 impact = map.Center(u.fx, u.fy);
                        // The impact point never goes below height 0, plus 0.2 so the burst sits
                        // above the surface.
                        impact.y = Mathf.Max(0f, map.SampleY(impact.x, impact.z)) + 0.2f;
                        Vector3 pt = Vector3.Lerp(tok.pos + new Vector3(0f, .3f, 0f), impact, f);
                        // Arc height grows with range: at distance 8 the peak rises 1+2=3 above
                        // the straight line at f=0.5.
                        pt.y += Mathf.Sin(f * Mathf.PI) * (1f + Vector3.Distance(tok.pos, impact) * .25f);
                        tok.shell.transform.position = pt;
                        // During the last 8% of each loop the shell swells from 0.14 to 0.6 as a
                        // burst.
                        float shellSize = f > .92f ? 0.6f : 0.14f; // в конце полёта — вспышка разрыва
                        tok.shell.transform.localScale = new Vector3(shellSize, shellSize, shellSize);
                    }
                    // несколько юнитов на одной клетке раздвигаются поперёк взгляда камеры
                    long key = u.x * 100000L + u.y;
                    int idx;
                    // A missing cell gives idx 0: the first unit stays centred and the later ones
                    // are offset.
                    stack.TryGetValue(key, out idx);
                    stack[key] = idx + 1;
                    Vector3 p = map.Center(u.x, u.y);
                    // The offset is across the camera view and alternates sides: idx 1 → -0.75, 2
                    // → +0.75, 3 → -1.5, 4 → +1.5.
                    if (idx > 0) p += camRot * new Vector3(((idx + 1) / 2) * (idx % 2 == 0 ? .75f : -.75f), 0f, 0f);
                    // The token sits 0.05 above the terrain, never below height 0.
                    p.y = Mathf.Max(0f, map.SampleY(p.x, p.z)) + 0.05f;
                    // плавное движение к новой клетке; прыжок при создании или при большом смещении
                    if (!tok.placed || (tok.pos - p).sqrMagnitude > 400f)
                    {
                        tok.pos = p;
                        tok.placed = true;
                    }
                    else tok.pos = Vector3.Lerp(tok.pos, p, lerp);
                    tok.root.transform.position = tok.pos;
                    // вблизи виден строй техники, вдали — табличка с полосой
                    if (tok.detail.activeSelf != detail) tok.detail.SetActive(detail);
                    // The counter is toggled to the opposite of the formation's state, so only one
                    // of them is ever active.
                    if (tok.counter.activeSelf == detail) tok.counter.SetActive(!detail);
                    if (!detail)
                    {
                        // The counter copies only the camera's yaw, so it stays upright while
                        // facing the view.
                        tok.counter.transform.rotation = camRot;
                        tok.counter.transform.localScale = new Vector3(ds, ds, ds);
                        // The fill shrinks while its left edge stays at -0.53. At s=0.5 it has
                        // width 0.53 and centre -0.265.
                        float s = Mathf.Clamp01(u.strength);
                        tok.bar.localScale = new Vector3(1.06f * s, .06f, .02f);
                        tok.bar.localPosition = new Vector3(-.53f * (1f - s), .08f, -.03f);
                    }
                    else if (u.path != null && u.pathIdx < u.path.Count)
                    {
                        // Up close, the formation turns smoothly toward the next cell on its path;
                        // a near-zero direction is skipped so LookRotation never gets a zero
                        // vector.
                        var nx = u.path[u.pathIdx];
                        var dv = map.Center(nx.x, nx.y) - map.Center(u.x, u.y);
                        dv.y = 0f;
                        if (dv.sqrMagnitude > .01f) tok.detail.transform.rotation = Quaternion.Slerp(tok.detail.transform.rotation, Quaternion.LookRotation(dv), lerp);
                    }
                }
            var sel = gm.selUnit;
            // A unit aboard a carrier is marked by a ring on the carrier's token.
            if (sel != null && sel.carrier != null) sel = sel.carrier;
            // A ring is drawn only if the token exists and is currently shown; its size follows
            // the same near/far switch as the tokens.
            if (sel != null && !sel.dead && !sel.IsAir && tokens.TryGetValue(sel, out var st) && st.root.activeSelf)
            {
                ring.SetActive(true);
                ring.transform.position = st.pos + new Vector3(0, .03f, 0);
                float rs = detail ? 2.2f : 1.6f * ds;
                ring.transform.localScale = new Vector3(rs, .02f, rs);
            }
            else if (sel != null && !sel.dead && sel.IsAir)
            {
                // выделенный самолёт — маркер на его текущей клетке
                var p = map.Center(sel.x, sel.y);
                // Air units have no token, so their ring goes straight on their cell centre,
                // slightly above the ground.
                p.y = Mathf.Max(0f, map.SampleY(p.x, p.z)) + 0.08f;
                ring.SetActive(true);
                ring.transform.position = p;
                float rs = detail ? 3.2f : 2.0f * ds;
                ring.transform.localScale = new Vector3(rs, .02f, rs);
            }
            else ring.SetActive(false);
            // при групповом выделении — кольца у остальных выделенных
            int used = 0;
            // Extra rings appear only for group selections. The main selected unit is skipped
            // because the main ring covers it, and air units are skipped because they have no
            // token.
            if (gm.selUnits.Count > 1) foreach (var u in gm.selUnits)
            {
                if (u == gm.selUnit || u.dead || !tokens.TryGetValue(u, out var tok) || !tok.root.activeSelf) continue;
                if (used >= extraRings.Count)
                {
                    // The clone copies the main ring in its current state, material included.
                    var g = Object.Instantiate(ring, transform);
                    extraRings.Add(g);
                }
                var extraRing = extraRings[used++];
                extraRing.SetActive(true);
                extraRing.transform.position = tok.pos + new Vector3(0, .03f, 0);
                float rs = detail ? 1.8f : 1.3f * ds;
                extraRing.transform.localScale = new Vector3(rs, .02f, rs);
            }
            // Pool entries left over from a larger earlier selection are hidden.
            for (int i = used; i < extraRings.Count; i++) if (extraRings[i].activeSelf) extraRings[i].SetActive(false);
        }

        // раз в месяц: у военных баз модели техники по её количеству у страны (до 4)
        public void MonthlySync()
        {
            if (w == null) return;
            foreach (var c in w.countries)
                foreach (var b in c.buildings)
                {
                    // Only finished buildings that already have a visual get decor.
                    if (!b.built || b.visual == null) continue;
                    string id = b.def.id;
                    if (id != "airbase" && id != "tankbase" && id != "armybase") continue;
                    int n = 0;
                    if (c.alive)
                    {
                        // For example, 20 tanks and heavy tanks give floor(20/6)=3 models; 30 give
                        // 5, which is capped at 4.
                        if (id == "tankbase") n = Mathf.Min(4, Mathf.FloorToInt((c.mil[Eq.Tanks] + c.mil[Eq.HeavyTanks]) / 6f));
                        else if (id == "armybase") n = Mathf.Min(4, Mathf.FloorToInt(c.mil[Eq.Trucks] / 6f));
                        else n = Mathf.Min(4, Military.Based(c, b));
                    }
                    // When the owner is not alive, n stays 0, so all decor on that base is
                    // removed.
                    if (n < 0) n = 0;
                    List<GameObject> list;
                    // A building's list is created the first time the building passes the filter.
                    if (!decor.TryGetValue(b, out list)) decor[b] = list = new List<GameObject>();
                    // Trimming from the end keeps the remaining models in their original slots.
                    while (list.Count > n)
                    {
                        Destroy(list[list.Count - 1]);
                        list.RemoveAt(list.Count - 1);
                    }
                    while (list.Count < n)
                    {
                        // The slot index fixes the x offset; for example, a tank base with i=2
                        // places its tank at x=0.2.
                        int i = list.Count;
                        var g = new GameObject("Decor");
                        g.transform.SetParent(b.visual.transform, false);
                        var t = g.transform;
                        if (id == "airbase") Plane(t, -.55f + i * .36f, .08f, .65f, .7f, c.color);
                        else if (id == "tankbase") Tank(t, -.6f + i * .4f, .75f, .9f, Color.Lerp(Olive, c.color, .3f));
                        else if (id == "armybase") Truck(t, -.6f + i * .4f, .75f, Color.Lerp(Olive, c.color, .3f));
                        else Ship(t, -.75f + i * .5f, 1.55f, 1f, c.color);
                        list.Add(g);
                    }
                }
        }
    }
}
