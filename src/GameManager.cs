/*
 * Runs one game scene. It owns the current World and builds the map, building, city, transport and
 * military views around it. It turns mouse and keyboard input into Commands and advances the
 * simulation month by month according to the speed setting. Every player action goes through Exec,
 * which runs it locally when offline, forwards it to the host as a client, or runs and broadcasts
 * it as the host; NetSession calls back into the IHandler methods at the bottom. AttachWorld is
 * the single place a new, loaded or received World is installed: it tears down the previous scene
 * objects and wires the World's callbacks to the views.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>
    /// Central mediator between simulation, rendering and UI (Mediator pattern).
    /// Single instance per scene, manages the game's lifecycle, time scale and input routing.
    /// </summary>
    public class GameManager : MonoBehaviour, NetSession.IHandler
    {
        /// <summary>
        /// Static access point assigned in Awake; if a second GameManager wakes, it replaces the
        /// first here.
        /// </summary>
        public static GameManager I;

        public World world;
        public MapRenderer mapR;
        public CameraController cam;
        public Transport transport;
        public MilitaryView milView;
        public EnvironmentFx env;
        public GameUI ui;

        public bool playing;
        /// <summary>
        /// Also the index into MonthsPerSecond, so values outside 0..4 are clamped by SetSpeed and
        /// by the tick loop before use.
        /// </summary>
        public int speed = 1; // 0 pause, 1..4
        /// <summary>
        /// Fractional months built up from frame time; Update runs one World.Tick for each whole
        /// month in it.
        /// </summary>
        private float acc;
        /// <summary>
        /// Minus one means no tile: the hover values are reset every frame before the raycast, and
        /// selX below zero means no tile selection.
        /// </summary>
        public int hoverX = -1, hoverY = -1, selX = -1, selY = -1;

        // Interaction tools
        public Tool tool;
        public BuildingDef toolDef;
        /// <summary>
        /// Route kind passed unchanged as the first argument of the Link command.
        /// </summary>
        public int linkType;
        /// <summary>
        /// First city picked with the link tool; null until the first click, and reset after the
        /// second click or by ClearTool.
        /// </summary>
        public City linkFrom;
        /// <summary>
        /// Result of ToolCheck for the hovered tile, refreshed each frame while a tool is active;
        /// null means the tool can be applied there.
        /// </summary>
        public string hoverReason;
        public Building selBuilding;
        public City selCity;
        public MilUnit selUnit;
        public Order pendingOrder;
        /// <summary>
        /// When set, the Order tool commands this whole formation instead of selUnit.
        /// </summary>
        public Formation orderFormation;   // формация, о которой идёт речь при приказе ей

        // New game setup
        public int difficulty = 1;
        public int startEra = 0;
        public bool tutorialOn = true;
        public int saveCount;

        // Box selection
        public bool boxActive;
        public Vector2 boxStart;
        /// <summary>
        /// Units from the last box selection; right-click sends a group order only while it holds
        /// more than one unit and includes selUnit.
        /// </summary>
        public readonly List<MilUnit> selUnits = new List<MilUnit>();
        /// <summary>
        /// True from a left press on the map with no tool until the button is released; only such a
        /// press can turn into a box selection.
        /// </summary>
        private bool lmbOnMap;

        // Active country choice on the main menu before starting
        public AudioFx audioFx;
        /// <summary>
        /// Country picked on the menu or in the lobby before the game starts; StartMultiplayer
        /// requires it and passes it to StartGame.
        /// </summary>
        public Country chosen;

        /// <summary>
        /// Queue of pending events for the player; ResolveEvent always answers the head of the
        /// list.
        /// </summary>
        public readonly List<GameEvent> events = new List<GameEvent>();
        /// <summary>
        /// Speed saved when the first event paused the game, or minus one when nothing is saved.
        /// </summary>
        private int speedBeforeEvent = -1;

        public string toast;
        public float toastTime;
        /// <summary>
        /// Messages shown to the player; OnNotify drops the oldest once there are more than sixty.
        /// </summary>
        public List<Note> notes = new List<Note>();

        /// <summary>
        /// The World object is the parent of every per-world view, so destroying it in AttachWorld
        /// removes the whole previous scene.
        /// </summary>
        private Transform worldRoot, buildingsRoot, citiesRoot;

        // Two save slots: your manual save and the one written every few minutes.
        public const string ManualSlot = "save";
        public const string AutoSlot = "autosave";
        private float autosaveTimer;
        /// <summary>
        /// Cursor for the round-robin building sync in Update, which continues through countries
        /// and their buildings across frames.
        /// </summary>
        private int smokeCountry, smokeIndex;

        public readonly NetSession net = new NetSession();
        /// <summary>
        /// Last speed the host broadcast; minus one makes the first comparison in Update differ so
        /// the current speed is always sent once.
        /// </summary>
        private int sentSpeed = -1;
        public string netMessage = "";

        private Vector2 rmbStart;
        /// <summary>
        /// Right-button press state, used to tell a click (little mouse movement) from a camera
        /// drag.
        /// </summary>
        private bool rmbWasHeld, rmbOnMap;

        /// <summary>
        /// Index 1 is not used in this code; Update picks a country on click only on 3 and 4 and
        /// spins the camera below 3.
        /// </summary>
        public int menu; // 0 = closed overlay, 2 = connect screen, 3 main, 4 lobby
        public int resyncs;

        /// <summary>
        /// Months simulated per second of frame time for each speed; at speed 3 and 60 frames per
        /// second that is 0.1 month per frame, so one tick about every ten frames.
        /// </summary>
        private static readonly float[] MonthsPerSecond = { 0f, 0.6f, 2f, 6f, 20f };

        void Awake() { I = this; }

        /// <summary>
        /// Settings load first and the audio component exists before NewGame, because AttachWorld
        /// attaches audio only when it is present; the UI is added afterwards, so the first
        /// AttachWorld skips the tutorial reset.
        /// </summary>
        void Start()
        {
            Settings.Load();
            audioFx = gameObject.AddComponent<AudioFx>();
            // The mask keeps the seed in 0..65535.
            NewGame(System.Environment.TickCount & 0xFFFF);
            ui = gameObject.AddComponent<GameUI>();
        }

        /// <summary>
        /// Builds a fresh World from the seed with the current difficulty and installs it; the game
        /// is not playing until StartGame chooses a country.
        /// </summary>
        public void NewGame(int seed)
        {
            var w = new World();
            w.onNotify = (c, msg, kind) => { };
            w.difficulty = difficulty;
            w.Setup(seed);
            AttachWorld(w);
        }

        /// <summary>
        /// Queues an event for the player. Offline, the first queued event remembers the running
        /// speed and pauses; later events leave the saved speed alone, so resolving them all
        /// restores the speed from before the first one.
        /// </summary>
        void ShowEvent(GameEvent e)
        {
            events.Add(e);
            if (net.Active) return;   // multiplayer does not stop
            if (speedBeforeEvent < 0) speedBeforeEvent = speed;
            speed = 0;
        }

        /// <summary>
        /// Answers the oldest event through Exec, so in multiplayer the choice reaches the host
        /// like any other command.
        /// </summary>
        public void ResolveEvent(int option)
        {
            if (events.Count == 0) return;
            var e = events[0];
            events.RemoveAt(0);
            Exec(Command.Make(Op.EventChoice, e.id, option));
            // The saved speed is restored only once the queue is empty; a saved 0 comes back as 1,
            // so resolving events always resumes play.
            if (events.Count == 0 && speedBeforeEvent >= 0)
            {
                speed = Mathf.Max(1, speedBeforeEvent);
                speedBeforeEvent = -1;
            }
        }

        /// <summary>
        /// Rebuilds the cities and houses of a country whose era or style changed.
        /// </summary>
        public void RefreshCountryVisuals(Country c)
        {
            if (world == null || c == null) return;
            // Each city is rebuilt, but among buildings only houses with an existing visual are
            // recreated.
            foreach (var city in c.cities) Visuals.RebuildCity(city, world.map, citiesRoot);
            foreach (var b in c.buildings)
                if (b.def.id == "house" && b.visual != null)
                {
                    Destroy(b.visual);
                    Visuals.CreateBuilding(b, world.map, buildingsRoot);
                }
        }

        /// <summary>
        /// Arms the nuke tool; ApplyTool clears it again after one strike attempt that passes
        /// ToolCheck.
        /// </summary>
        public void SetNukeTool()
        {
            ClearTool();
            tool = Tool.Nuke;
            Toast("Выберите цель ядерного удара на территории противника (Esc — отмена)");
        }

        /// <summary>
        /// Needs a running game with a player country. The manual slot reports success or the error
        /// and counts successful saves; the autosave slot stays silent unless it fails.
        /// </summary>
        public void SaveGame(string slot = ManualSlot)
        {
            if (!playing || world == null || world.player == null) return;
            string err = SaveSystem.Save(world, slot);
            if (slot == ManualSlot)
            {
                Toast(err ?? "Игра сохранена");
                if (err == null) saveCount++;
            }
            else if (err != null) Toast(err);   // an autosave warns only about failures
        }

        /// <summary>
        /// Only offline or as host. After loading, deposits under existing buildings are hidden,
        /// because AttachWorld creates the map with every deposit visible.
        /// </summary>
        public void LoadGame(string slot = ManualSlot)
        {
            if (net.IsClient) { Toast("В сетевой игре загружает сохранение только хост"); return; }
            if (!SaveSystem.Exists(slot)) { Toast("Сохранения пока нет"); return; }
            string err;
            var w = SaveSystem.Load(slot, out err);
            if (w == null) { Toast(err); return; }
            AttachWorld(w);
            foreach (var c in world.countries)
                foreach (var b in c.buildings)
                    mapR.SetDepositVisible(b.x, b.y, false);
            difficulty = world.difficulty;
            // A save without a player country loads into the not-playing menu state.
            playing = world.player != null;
            // As the host, player flags are rebuilt from the lobby and the loaded world is pushed
            // to all peers; offline, only the saved player keeps the flag.
            if (net.IsHost) HostAfterLoad();
            else foreach (var c in world.countries) c.isPlayer = c == world.player;
            speed = 0;                         // a loaded game starts paused
            if (world.player != null && world.player.capital != null)
                cam.Focus(world.map.Center(world.player.capital.x, world.player.capital.y), 55f);
            OnNotify(world.player, "Игра загружена. Пауза — нажмите пробел, чтобы продолжить.", 1);
        }

        /// <summary>
        /// Installs a World and resets all per-game state: selection, tools, notes, event queue and
        /// timers. The views are created in dependency order (map, buildings, cities, transport,
        /// military, air effects) before the World's callbacks are pointed at them. The camera
        /// controller and environment effects are created only once and reused for later worlds.
        /// </summary>
        void AttachWorld(World w)
        {
            if (worldRoot != null) Destroy(worldRoot.gameObject);
            Visuals.Reset();
            // Every new world starts outside play at speed 1; StartGame, LoadGame and OnSnapshot
            // decide afterwards whether it becomes playing.
            playing = false;
            speed = 1;
            acc = 0f;
            autosaveTimer = 0f;
            ClearTool();
            selBuilding = null;
            selCity = null;
            selUnit = null;
            selX = selY = -1;
            chosen = null;
            notes.Clear();

            worldRoot = new GameObject("World").transform;
            buildingsRoot = new GameObject("Buildings").transform;
            buildingsRoot.SetParent(worldRoot, false);
            citiesRoot = new GameObject("Cities").transform;
            citiesRoot.SetParent(worldRoot, false);

            world = w;
            // Replaces the notify handler set in NewGame, so world notifications go to OnNotify
            // from now on.
            world.onNotify = OnNotify;
            if (ui != null) ui.tutStep = -1;

            mapR = new GameObject("Map").AddComponent<MapRenderer>();
            mapR.transform.SetParent(worldRoot, false);
            mapR.Init(world);

            // Visuals for buildings already on the map at attach time; later ones come through
            // onBuildingCreated.
            foreach (var c in world.countries)
                foreach (var b in c.buildings)
                    Visuals.CreateBuilding(b, world.map, buildingsRoot);
            foreach (var c in world.cities) Visuals.RebuildCity(c, world.map, citiesRoot);

            transport = new GameObject("Transport").AddComponent<Transport>();
            transport.transform.SetParent(worldRoot, false);
            transport.Init(world);

            milView = new GameObject("Military").AddComponent<MilitaryView>();
            milView.transform.SetParent(worldRoot, false);
            milView.Init(world);
            milView.MonthlySync();

            var airFx = new GameObject("AirFx").AddComponent<AirFx>();
            airFx.transform.SetParent(worldRoot, false);
            airFx.Init(world);

            // Each new building gets a visual, hides the deposit on its tile and marks the map
            // texture for redraw.
            world.onBuildingCreated = b =>
            {
                Visuals.CreateBuilding(b, world.map, buildingsRoot);
                mapR.SetDepositVisible(b.x, b.y, false);
                world.textureDirty = true;
            };
            // Removal shows the deposit again and clears the selection if it pointed at the
            // removed building.
            world.onBuildingRemoved = b =>
            {
                if (b.visual != null) Destroy(b.visual);
                mapR.SetDepositVisible(b.x, b.y, true);
                if (selBuilding == b) selBuilding = null;
                world.textureDirty = true;
            };
            world.onBuildingCompleted = b =>
            {
                Visuals.SyncBuilding(b);
                transport.OnBuildingCompleted(b);
            };
            world.onBuildingUpgraded = b =>
            {
                if (b.visual != null) Destroy(b.visual);
                Visuals.CreateBuilding(b, world.map, buildingsRoot);
            };
            world.onCityCreated = city => Visuals.RebuildCity(city, world.map, citiesRoot);
            world.onNuke = (x, y) =>
            {
                NukeFx.Spawn(world.map.Center(x, y), worldRoot);
                if (audioFx != null) audioFx.Nuke(world.map.Center(x, y));
            };
            // Only events addressed to the local player's country are queued.
            world.onEvent = e => { if (e.country == world.player) ShowEvent(e); };
            // Static hook, so it always points at the map renderer of the most recently attached
            // world.
            WorldEvents.onDepositFound = (x, y) => mapR.AddDeposit(x, y);
            events.Clear();
            speedBeforeEvent = -1;
            selUnits.Clear();
            if (audioFx != null) audioFx.Attach(world);
            world.onRouteCreated = r => transport.AddRoute(r);

            // The views were just built from this world, so leftover dirty flags are cleared to
            // spare Update a redundant refresh.
            world.textureDirty = world.treesDirty = world.meshDirty = false;

            var camera = Camera.main;
            // A camera is created with a listener when the scene has none tagged as main.
            if (camera == null)
            {
                var camObj = new GameObject("Main Camera");
                camObj.tag = "MainCamera";
                camera = camObj.AddComponent<Camera>();
                camObj.AddComponent<AudioListener>();
            }

            if (cam == null) cam = gameObject.AddComponent<CameraController>();
            cam.Init(camera, world.map);

            if (env == null)
            {
                env = gameObject.AddComponent<EnvironmentFx>();
                env.Init();
            }
        }

        /// <summary>
        /// Turns the chosen country into the player, applies the start era, then rebuilds that
        /// country's buildings and cities because the era change alters their look.
        /// </summary>
        public void StartGame(Country c)
        {
            if (c == null) return;
            world.player = c;
            world.difficulty = difficulty;
            c.isPlayer = true;
            world.ApplyStartEra(startEra);
            foreach (var b in c.buildings)
            {
                if (b.visual != null) Destroy(b.visual);
                Visuals.CreateBuilding(b, world.map, buildingsRoot);
            }
            foreach (var city in c.cities) Visuals.RebuildCity(city, world.map, citiesRoot);
            world.textureDirty = true;
            if (ui != null)
            {
                if (tutorialOn) ui.StartTutorial(0);
                else ui.tutStep = -1;
            }
            playing = true;
            speed = 1;
            // Assumes the country has a capital; LoadGame and OnSnapshot check for one, this
            // method does not.
            cam.Focus(world.map.Center(c.capital.x, c.capital.y), 55f);
            OnNotify(c, "Вы возглавили страну " + c.name + ". Столица — " + c.capital.name + ".", 1);
            if (startEra > 0)
                OnNotify(c, "Партия начинается в " + world.Year + " году: технологии прошлых эпох уже изучены.", 1);
            // The difficulty value indexes Difficulty.Names directly, so it must be within that
            // array.
            OnNotify(c, "Сложность: " + Difficulty.Names[difficulty] + ". Совет: начните с ферм и домов, затем выберите исследование (клавиша T).", 0);
        }

        /// <summary>
        /// Notes with a null country go to everyone; notes for another country are ignored. Each
        /// note stores the real time and the game month.
        /// </summary>
        void OnNotify(Country c, string msg, int kind)
        {
            if (c != null && c != world.player) return;
            notes.Add(new Note { text = msg, kind = kind, time = Time.unscaledTime, month = world.month });
            if (notes.Count > 60) notes.RemoveAt(0);
        }

        /// <summary>
        /// Stores the message with the real time so the UI can time its display even while the game
        /// is paused.
        /// </summary>
        public void Toast(string msg)
        {
            toast = msg;
            toastTime = Time.unscaledTime;
        }

        /// <summary>
        /// Resets the tool and all of its per-tool state, but leaves pendingOrder and the selection
        /// alone.
        /// </summary>
        public void ClearTool()
        {
            tool = Tool.None;
            toolDef = null;
            linkFrom = null;
            linkType = 0;
            hoverReason = null;
            orderFormation = null;
        }

        /// <summary>
        /// Choosing something to build also clears the building, city and tile selection.
        /// </summary>
        public void SetBuildTool(BuildingDef d)
        {
            ClearTool();
            tool = Tool.Build;
            toolDef = d;
            selBuilding = null;
            selCity = null;
            selX = -1;
        }

        public void SetLinkTool(int type) { ClearTool(); tool = Tool.Link; linkType = type; }
        public void SetOrderTool(Order o, Formation f = null) { ClearTool(); tool = Tool.Order; pendingOrder = o; orderFormation = f; }
        public void SetTool(Tool t) { ClearTool(); tool = t; }

        /// <summary>
        /// Returns null when the active tool can be used on the tile, otherwise a message for the
        /// cursor and toast. Build uses the placement error first and the missing requirement only
        /// when placement passes; Flatten needs open land of the player's own with no building or
        /// city and at least 200 money; Claim needs land with no owner.
        /// </summary>
        string ToolCheck(int x, int y)
        {
            var c = world.player;
            var m = world.map;
            int i = m.Idx(x, y);
            switch (tool)
            {
                case Tool.Build: return world.CanPlace(toolDef, x, y, c) ?? world.MissingFor(c, toolDef);
                case Tool.Link: return m.cityArea[i] != null && m.cityArea[i].owner == c ? null : "Кликните по своему городу";
                case Tool.Demolish: return m.building[i] != null && m.building[i].owner == c ? null : "Здесь нет вашего здания";
                case Tool.Flatten:
                    if (m.IsWater(x, y)) return "Здесь нельзя";
                    if (m.owner[i] != c.id) return "Это не ваша территория";
                    if (m.building[i] != null || m.cityArea[i] != null) return "Клетка занята";
                    return c.stock[Res.Money] >= 200f ? null : "Не хватает денег";
                case Tool.Claim:
                    if (m.IsWater(x, y)) return "Здесь нельзя";
                    if (m.owner[i] == c.id) return "Это уже ваша земля";
                    return m.owner[i] < 0 ? null : "Земля принадлежит другой стране";
                case Tool.Nuke: return WorldEvents.CanNuke(world, c, x, y);
                case Tool.Order:
                    if (orderFormation == null && (selUnit == null || selUnit.dead)) return "Подразделение не выбрано";
                    // With no formation this relies on the first check having ensured selUnit is
                    // set and alive.
                    if (m.IsWater(x, y) && (orderFormation != null || selUnit.IsLand))
                        return "Сухопутные войска не ходят по воде";
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Re-checks the tile, then turns the tool into a command through Exec. Only Nuke and Order
        /// clear the tool afterwards; build, flatten, claim and demolish stay armed for repeated
        /// clicks.
        /// </summary>
        void ApplyTool(int x, int y)
        {
            var c = world.player;
            var m = world.map;
            int i = m.Idx(x, y);
            string fail = ToolCheck(x, y);
            if (fail != null) { Toast(fail); return; }
            // Pause hint appended to unit order errors when the game is paused locally; a client
            // does not control the pause, so it gets no hint.
            string hint = speed == 0 && !net.IsClient ? " Игра на паузе — снимите паузу." : "";
            switch (tool)
            {
                case Tool.Build:
                    ToastIf(Exec(Command.Make(Op.Build, x, y, 0, 0, toolDef.id)));
                    break;
                case Tool.Link:
                    var city = m.cityArea[i];
                    // The link tool takes two clicks: the first stores the city, the second sends
                    // both as indexes into world.cities.
                    if (linkFrom == null) { linkFrom = city; Toast("Теперь выберите второй город"); break; }
                    ToastIf(Exec(Command.Make(Op.Link, linkType,
                        world.cities.IndexOf(linkFrom), world.cities.IndexOf(city))));
                    linkFrom = null;
                    break;
                case Tool.Demolish: Exec(Command.Make(Op.Demolish, x, y)); break;
                case Tool.Flatten: ToastIf(Exec(Command.Make(Op.Flatten, x, y))); break;
                case Tool.Claim: ToastIf(Exec(Command.Make(Op.Claim, x, y))); break;
                case Tool.Nuke: ToastIf(Exec(Command.Make(Op.Nuke, x, y))); ClearTool(); break;
                case Tool.Order:
                    if (orderFormation != null)
                        Exec(Command.Make(Op.FormationOrder, Commands.FormationIndex(orderFormation, c), (int)pendingOrder, x, y));
                    else
                    {
                        var err = Exec(Command.Make(Op.UnitOrder, Commands.UnitIndex(selUnit), (int)pendingOrder, x, y));
                        if (err != null) Toast(err + hint);
                    }
                    ClearTool();
                    break;
            }
        }

        /// <summary>
        /// Sends one GroupClick with the target tile and, as a comma-separated string, the unit
        /// indexes of every selected unit that is alive, the player's own and not carried.
        /// </summary>
        void GroupOrder(int x, int y)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var u in selUnits)
                if (!u.dead && u.owner == world.player && u.carrier == null)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(Commands.UnitIndex(u));
                }
            var err = Exec(Command.Make(Op.GroupClick, x, y, 0, 0, sb.ToString()));
            if (err != null)
                Toast(err + (speed == 0 && !net.IsClient ? ". Игра на паузе — снимите паузу." : ""));
        }

        /// <summary>
        /// Selects the player's living ground and sea units whose tile centre, lifted 0.3 up,
        /// projects inside the dragged screen rectangle; points with z not above zero lie behind
        /// the camera and are skipped. The rectangle is normalised so dragging in any direction
        /// works.
        /// </summary>
        void BoxSelect()
        {
            var cam = this.cam.cam;
            var a = boxStart;
            var b = In.MousePos;
            var rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            selUnits.Clear();
            foreach (var u in world.player.mil.units)
            {
                if (u.dead || u.IsAir || u.carrier != null) continue;
                Vector3 sp = cam.WorldToScreenPoint(world.map.Center(u.x, u.y) + new Vector3(0, .3f, 0));
                if (sp.z > 0 && rect.Contains(new Vector2(sp.x, sp.y))) selUnits.Add(u);
            }
            // An empty box keeps the previous selection untouched.
            if (selUnits.Count == 0) return;
            selUnit = selUnits[0];
            selBuilding = null;
            selCity = null;
            selX = -1;
            Toast(selUnits.Count > 1 ? "Выбрано подразделений: " + selUnits.Count + ". Правый клик — приказ всем." : selUnit.name);
        }

        /// <summary>
        /// With a group selected, a right click orders the group; otherwise it orders selUnit if
        /// that is a living unit of the player's own. An armed Order tool is dropped either way,
        /// and without a usable unit any tool is cleared.
        /// </summary>
        void RightClick(int x, int y)
        {
            if (selUnits.Count > 1 && selUnits.Contains(selUnit))
            {
                if (tool == Tool.Order) ClearTool();
                GroupOrder(x, y);
                return;
            }
            var u = selUnit;
            if (u == null || u.dead || u.owner != world.player) { if (tool != Tool.None) ClearTool(); return; }
            if (tool == Tool.Order) ClearTool();
            string hint = speed == 0 && !net.IsClient ? " Игра на паузе — снимите паузу." : "";
            var err = Exec(Command.Make(Op.UnitClick, Commands.UnitIndex(u), x, y));
            // The pause hint is added only to errors that start with the unit's name.
            if (err != null) Toast(err + (err.StartsWith(u.name) ? hint : ""));
        }

        /// <summary>
        /// Left click with no tool. Visible units on the tile are cycled: second is the next
        /// visible unit after the current selUnit. With units A, B, C and A selected, B is chosen;
        /// with C selected, second stays null, so the building is chosen if the tile has one,
        /// otherwise A again. Without units the building, then the city area, then the tile itself
        /// is selected.
        /// </summary>
        void Select(int x, int y)
        {
            selUnits.Clear();
            var m = world.map;
            int i = m.Idx(x, y);
            MilUnit first = null, second = null;
            bool hasSel = false;

            foreach (var o in world.countries)
            {
                if (!o.alive) continue;
                foreach (var u in o.mil.units)
                {
                    if (u.dead || u.x != x || u.y != y || u.carrier != null) continue;
                    // Air units are listed only for their owner; other units use the visibility
                    // rule from Military.
                    bool visible = u.IsAir ? o == world.player
                        : Military.VisibleTo(world, world.player, u);
                    if (!visible) continue;
                    if (first == null) first = u;
                    if (hasSel && second == null) second = u;
                    if (u == selUnit) hasSel = true;
                }
            }

            // Clicking again when the last unit on a tile with a building is already
            // selected picks the building instead of cycling back to the first unit.
            bool pickBuilding = first != null && hasSel && second == null && m.building[i] != null;
            if (first != null && !pickBuilding)
            {
                selUnit = second ?? first;
                selBuilding = null;
                selCity = null;
                selX = -1;
                return;
            }

            selUnit = null;
            selBuilding = m.building[i];
            selCity = selBuilding == null ? m.cityArea[i] : null;
            selX = x;
            selY = y;
        }

        /// <summary>
        /// Order each frame: poll the network, find the hovered tile, handle the menu or the
        /// in-game input, show the selection, sync building visuals, autosave, broadcast speed, run
        /// simulation ticks, then refresh whatever map layers the world marked dirty.
        /// </summary>
        void Update()
        {
            if (net.Active) net.Poll(this);
            if (world == null || mapR == null) return;

            bool mouseOverUi = ui != null && ui.MouseOverUI();
            cam.blockScroll = mouseOverUi;
            // Clicking the map takes keyboard focus away from any UI text field.
            if (In.LeftDown && !mouseOverUi) GUIUtility.keyboardControl = 0;
            hoverX = hoverY = -1;
            RaycastHit hit;
            if (!mouseOverUi && cam.cam != null && Physics.Raycast(cam.cam.ScreenPointToRay(In.MousePos), out hit, 4000f))
                if (world.map.WorldToTile(hit.point, out int tx, out int ty))
                {
                    hoverX = tx; hoverY = ty;
                }

            // Outside play, a click on owned land picks that country on the main menu and lobby
            // screens; the cursor and selection markers stay hidden.
            if (!playing)
            {
                mapR.SetCursor(0, 0, false, false);
                if (In.LeftDown && hoverX >= 0
                    && (menu == 3 || menu == 4)
                    && world.map.owner[world.map.Idx(hoverX, hoverY)] >= 0)
                    PickCountry(world.countries[world.map.owner[world.map.Idx(hoverX, hoverY)]]);
                if (menu < 3 && cam != null) cam.yaw += Time.unscaledDeltaTime * 2.5f;   // slow spin outside the country choice
                mapR.SetSelection(0, 0, false, 1f);
                return;
            }

            Hotkeys();

            // Input is handled only while the player's country is alive; afterwards the view and
            // simulation continue without input.
            if (world.player != null && world.player.alive)
            {
                if (tool != Tool.None && hoverX >= 0)
                {
                    hoverReason = ToolCheck(hoverX, hoverY);
                    mapR.SetCursor(hoverX, hoverY, true, hoverReason == null);
                }
                else
                {
                    hoverReason = null;
                    mapR.SetCursor(0, 0, false, false);
                }

                if (In.LeftDown && hoverX >= 0)
                {
                    if (tool != Tool.None) ApplyTool(hoverX, hoverY);
                    else Select(hoverX, hoverY);
                }

                if (In.RightDown) { rmbStart = In.MousePos; rmbOnMap = !mouseOverUi; }
                bool rHeld = In.RightHeld;
                // A release counts as a right click only if the press started off the UI and the
                // mouse moved less than 6 pixels (36 is 6 squared); larger moves are treated as
                // camera drags.
                if (rmbWasHeld && !rHeld && rmbOnMap)
                    if ((In.MousePos - rmbStart).sqrMagnitude < 36f && hoverX >= 0)
                        RightClick(hoverX, hoverY);
                rmbWasHeld = rHeld;

                // Runs after the click handling above, so the same press both selects and may
                // start a box.
                if (In.LeftDown && hoverX >= 0 && tool == Tool.None)
                {
                    boxStart = In.MousePos;
                    lmbOnMap = true;
                }
                // The box becomes active once the drag exceeds 12 pixels (144 is 12 squared);
                // shorter drags are plain clicks.
                if (lmbOnMap && In.LeftHeld && (In.MousePos - boxStart).sqrMagnitude > 144f)
                    boxActive = true;
                if (lmbOnMap && !In.LeftHeld)
                {
                    if (boxActive) BoxSelect();
                    boxActive = false;
                    lmbOnMap = false;
                }
                selUnits.RemoveAll(u => u.dead);
            }

            if (selUnit != null && selUnit.dead) selUnit = null;
            // A selected unit has no tile marker; a city uses a marker of size 3 instead of 1.
            if (selUnit != null) mapR.SetSelection(0, 0, false, 1f);
            else if (selBuilding != null) mapR.SetSelection(selBuilding.x, selBuilding.y, true, 1f);
            else if (selCity != null) mapR.SetSelection(selCity.x, selCity.y, true, 3f);
            else if (selX >= 0) mapR.SetSelection(selX, selY, true, 1f);
            else mapR.SetSelection(0, 0, false, 1f);

            Visuals.camFocus = cam.pivot;
            Visuals.camDistance = cam.distance;
            // Syncs at most 250 building visuals per frame, continuing where the previous frame
            // stopped; reaching the end of a country's list moves to the next country and counts
            // against the budget.
            for (int b = 0; b < 250 && world.countries.Count > 0; b++)
            {
                smokeCountry %= world.countries.Count;
                var c = world.countries[smokeCountry];
                if (smokeIndex >= c.buildings.Count) { smokeIndex = 0; smokeCountry++; continue; }
                Visuals.SyncBuilding(c.buildings[smokeIndex++]);
            }

            // Autosave between real ticks, with the pause button as usual.
            if (speed > 0 && world.player != null && world.player.alive && Settings.Autosave && !net.IsClient)
            {
                autosaveTimer += Time.unscaledDeltaTime;
                if (autosaveTimer > 180f) { autosaveTimer = 0f; SaveGame(AutoSlot); }
            }

            // The host sends the speed whenever it differs from the last one sent, which also
            // covers speed requested by clients.
            if (net.IsHost && speed != sentSpeed)
            { sentSpeed = speed; int sp2 = speed; net.Broadcast(Msg.Speed, w => w.Write(sp2)); }

            // Only offline or on the host; clients tick when the host's Tick message arrives. The
            // host keeps ticking after its own country dies so the other players can go on.
            if (speed > 0 && world.player != null && (world.player.alive || net.IsHost) && !net.IsClient)
            {
                // Time.deltaTime, unlike the unscaled timers above, drives the simulation.
                acc += Time.deltaTime * MonthsPerSecond[Mathf.Clamp(speed, 0, MonthsPerSecond.Length - 1)];
                int ticks = 0;
                var sw = Stopwatch.StartNew();
                const int TickBudgetMs = 35;
                // One frame may run up to four months, but after the first one only
                // within about thirty-five milliseconds, so a slow month shows up as
                // a slower clock rather than as a frozen window.
                while (acc >= 1f && ticks < 4 && (ticks == 0 || sw.ElapsedMilliseconds < TickBudgetMs))
                {
                    acc -= 1f;
                    ticks++;
                    world.Tick();
                    if (net.IsHost) HostAfterTick();
                    var p = Stopwatch.StartNew();
                    AfterTick();
                    World.prof[4] += p.ElapsedTicks;
                }
                // Backlog above four months is dropped instead of being caught up in later frames.
                if (acc > 4f) acc = 0f;
            }

            if (world.meshDirty) { mapR.RefreshMesh(); world.meshDirty = false; }
            if (world.treesDirty) { mapR.RefreshTrees(); world.treesDirty = false; }
            if (world.textureDirty) { mapR.RefreshTexture(); world.textureDirty = false; }
        }

        /// <summary>
        /// Escape works as a chain: cancel the tool, else close the open panel, else open the menu
        /// when nothing is selected, else clear every selection. The load key ends the method at
        /// once because the world has just been replaced.
        /// </summary>
        void Hotkeys()
        {
            if (In.EscapeDown)
            {
                if (tool != Tool.None) ClearTool();
                else if (ui != null && ui.panel != 0) ui.panel = 0;
                else if (selBuilding == null && selCity == null && selUnit == null && selX < 0 && ui != null)
                    ui.ToggleMenu();
                else { selBuilding = null; selCity = null; selUnit = null; selX = -1; selUnits.Clear(); }
            }
            // Space toggles between pause and speed 1, not back to the speed before pausing.
            if (In.SpaceDown) SetSpeed(speed == 0 ? 1 : 0);
            if (In.SaveDown) SaveGame();
            // The help key toggles the new player's short tour of the first steps.
            if (In.HelpDown && ui != null)
            {
                if (ui.TutorialActive) ui.tutStep = -1;
                else ui.StartTutorial(0);
            }
            if (In.LoadDown) { LoadGame(ManualSlot); return; }
            int sp = In.SpeedKeyDown;
            if (sp > 0) SetSpeed(sp);
            if (In.MapModeDown) { mapR.political = !mapR.political; world.textureDirty = true; }
            if (ui != null)
            {
                if (In.BuildDown) ui.panel = ui.panel == 1 ? 0 : 1;
                if (In.TechDown) ui.panel = ui.panel == 2 ? 0 : 2;
            }
        }

        /// <summary>
        /// View upkeep after each month, shared by the host's tick loop and the client's OnTick:
        /// cities whose level, era or style no longer match their visual are rebuilt, road styles
        /// are refreshed every twelfth month and military views every third, and a selected
        /// building is dropped once its tile holds something else.
        /// </summary>
        void AfterTick()
        {
            foreach (var city in world.cities)
                if (city.level != city.visualLevel
                    || city.owner.era != city.visualEra || city.owner.style != city.visualStyle)
                    Visuals.RebuildCity(city, world.map, citiesRoot);
            if (world.month % 12 == 0) transport.RefreshRoadStyles();
            transport.RefreshConvoys();
            if (world.month % 3 == 0) milView.MonthlySync();
            if (mapR.supplyOverlay) world.textureDirty = true;
            if (selBuilding != null && world.map.building[world.map.Idx(selBuilding.x, selBuilding.y)] != selBuilding)
                selBuilding = null;
        }

        /// <summary>
        /// The only way a player command touches the world. Offline it executes at once;
        /// as a client it is sent to the host and comes back from there; as the host it is executed and broadcast.
        /// All three go through the same code, so the simulation is identical everywhere.
        /// </summary>
        public string Exec(Command c)
        {
            // Stamps the command with the local player's country; the host only accepts peer
            // commands whose country matches that peer's lobby entry.
            if (world == null || world.player == null) return null;
            c.c = world.player.id;
            // Speed requests go through SetSpeed, which sends them to the host as a client.
            if (c.op == Op.Speed) { SetSpeed(c.i[0]); return null; }

            // Clients return no error here; errors come back when the host broadcasts the command
            // and OnCommand executes it.
            if (net.IsClient) { net.SendCommand(c); return null; }

            var err = Commands.Exec(world, c);
            if (net.IsHost) net.BroadcastCommand(c);
            return err;
        }

        public void ToastIf(string msg) { if (!string.IsNullOrEmpty(msg)) Toast(msg); }

        public void SetSpeed(int s)
        {
            s = Mathf.Clamp(s, 0, 4);
            // A client cannot set its own speed; it asks the host, which applies it in
            // OnCommandFromPeer and broadcasts it from Update.
            if (net.IsClient) { var cmd = Command.Make(Op.Speed, s); cmd.c = world.player != null ? world.player.id : 0; net.SendCommand(cmd); }
            else speed = s;
        }

        // --- multiplayer: session control ---

        public string HostGame()
        {
            // Returns NetSession's error unchanged if hosting fails; otherwise the lobby takes the
            // current difficulty and start era and the lobby screen opens.
            string err = net.Host(Settings.Port, Settings.PlayerName);
            if (err != null) return err;
            net.lobbyDifficulty = difficulty;
            net.lobbyEra = startEra;
            menu = 4;
            chosen = null;
            netMessage = "";
            return null;
        }

        /// <summary>
        /// The host's own lobby entry has id 0; its country follows chosen, minus one when nothing
        /// is picked, before the whole lobby is sent out.
        /// </summary>
        public void HostLobbyChanged()
        {
            if (!net.IsHost) return;
            var me = net.lobby.Find(l => l.id == 0);
            if (me != null) me.country = chosen != null ? chosen.id : -1;
            net.lobbyDifficulty = difficulty;
            net.lobbyEra = startEra;
            net.BroadcastLobby();
        }

        /// <summary>
        /// A new map invalidates every pick, so all peers are reset to no country and receive the
        /// fresh world as a not-started snapshot.
        /// </summary>
        public void HostNewMap(int seed)
        {
            NewGame(seed);
            foreach (var l in net.lobby) l.country = -1;
            var bytes = SaveSystem.ToBytes(world);
            foreach (var id in net.PeerIds())
            {
                net.SetPeerCountry(id, -1);
                net.SendSnapshot(id, bytes, -1, false);
            }
            HostLobbyChanged();
        }

        /// <summary>
        /// A client rejects countries other players already hold, sets chosen straight away and
        /// asks the host, which checks again in OnPick. The host checks against every entry but its
        /// own id 0.
        /// </summary>
        public void PickCountry(Country c)
        {
            if (net.IsClient)
            {
                if (net.lobby.Exists(l => l.country == c.id && l.id != net.myId))
                { Toast("Эту страну уже выбрал другой игрок"); return; }
                chosen = c;
                int cid = c.id;
                net.SendToServer(Msg.Pick, w => w.Write(cid));
                return;
            }
            if (net.IsHost && net.lobby.Exists(l => l.country == c.id && l.id != 0))
            { Toast("Эту страну уже выбрал другой игрок"); return; }
            chosen = c;
            if (net.IsHost) HostLobbyChanged();
        }

        /// <summary>Returns an error if there is still something missing before the start.</summary>
        public string CanStartMultiplayer()
        {
            if (chosen == null) return "Выберите свою страну";
            foreach (var l in net.lobby)
                if (l.country < 0) return "Не все игроки выбрали страну (" + l.name + ")";
            return null;
        }

        /// <summary>
        /// Marks every lobby country as a player, starts the game on the host without the tutorial,
        /// then sends each peer the started world with its country.
        /// </summary>
        public void StartMultiplayer()
        {
            string err = CanStartMultiplayer();
            if (err != null) { Toast(err); return; }
            HostLobbyChanged();
            foreach (var l in net.lobby)
                if (l.country >= 0 && l.country < world.countries.Count)
                    world.countries[l.country].isPlayer = true;
            tutorialOn = false;
            StartGame(chosen);
            SendWorldToAll(true);
        }

        void SendWorldToAll(bool started)
        {
            // The world is serialised once and the same bytes go to every peer; the host's own
            // entry is skipped.
            var bytes = SaveSystem.ToBytes(world);
            foreach (var l in net.lobby)
            {
                if (l.id == 0) continue;
                net.SetPeerCountry(l.id, l.country);
                net.SendSnapshot(l.id, bytes, l.country, started);
            }
            int sp = speed;
            // Sending the speed right after the snapshot also updates sentSpeed, so Update does
            // not send it again.
            net.Broadcast(Msg.Speed, w => w.Write(sp));
            sentSpeed = speed;
        }

        /// <summary>
        /// Called after each host tick so clients run the same month.
        /// </summary>
        void HostAfterTick()
        {
            // The month goes out first; once a year the world's hash follows
            // so the clients can compare their simulation with the host's.
            int month = world.month;
            net.Broadcast(Msg.Tick, w => w.Write(month));
            if (month % 12 == 0)
            {
                long h = Commands.Hash(world);
                net.Broadcast(Msg.Hash, w => { w.Write(month); w.Write(h); });
            }
        }

        /// <summary>
        /// After loading, player flags come from the current lobby plus the host's saved country,
        /// and everyone receives the world as already started.
        /// </summary>
        void HostAfterLoad()
        {
            foreach (var c in world.countries) c.isPlayer = false;
            foreach (var l in net.lobby)
                if (l.country >= 0 && l.country < world.countries.Count)
                    world.countries[l.country].isPlayer = true;
            if (world.player != null) world.player.isPlayer = true;
            SendWorldToAll(true);
        }

        public void LeaveMultiplayer()
        {
            // Leaving always stops the session and starts a fresh offline world.
            net.Stop();
            menu = 0;
            NewGame(System.Environment.TickCount & 0xFFFF);
        }

        // --- multiplayer: event handlers (NetSession.IHandler) ---

        public void OnPeerJoined(int id, string name)
        {
            // Peers can join only before the start; later they are sent a rejection.
            if (playing)
            {
                net.SendToPeer(id, Msg.Reject, w => w.Write("Партия уже началась — подключитесь до старта"));
                return;
            }
            net.SendSnapshot(id, SaveSystem.ToBytes(world), -1, false);
            HostLobbyChanged();
            OnNotify(null, name + " подключился к игре", 1);
            netMessage = name + " подключился";
        }

        /// <summary>
        /// During play the departed player's country gets a Leave command, executed here and
        /// broadcast; before the start the lobby is resent.
        /// </summary>
        public void OnPeerLeft(int id, int country)
        {
            netMessage = "Игрок отключился";
            if (playing && country >= 0 && country < world.countries.Count)
            {
                var cmd = new Command { op = Op.Leave, c = country };
                Commands.Exec(world, cmd);
                net.BroadcastCommand(cmd);
            }
            if (!playing) HostLobbyChanged();
        }

        /// <summary>
        /// A peer's pick is accepted when the country exists and no other entry holds it; a
        /// negative value clears the pick; anything else keeps the previous pick. The result is
        /// always written back to the session and broadcast.
        /// </summary>
        public void OnPick(int id, int country)
        {
            if (playing) return;
            var l = net.lobby.Find(x => x.id == id);
            if (l == null) return;
            bool taken = net.lobby.Exists(x => x.id != id && x.country == country);
            if (country >= 0 && country < world.countries.Count && !taken) l.country = country;
            else if (country < 0) l.country = -1;
            net.SetPeerCountry(id, l.country);
            HostLobbyChanged();
        }

        public void OnCommandFromPeer(int id, Command c)
        {
            var l = net.lobby.Find(x => x.id == id);
            // Commands are dropped unless they come from a known peer and name that peer's own
            // country.
            if (l == null || l.country != c.c) return;
            if (c.op == Op.Speed) { speed = Mathf.Clamp(c.i[0], 0, 4); return; }
            if (!playing) return;
            Commands.Exec(world, c);
            net.BroadcastCommand(c);
        }

        /// <summary>
        /// Sends a full started snapshot for the peer's country and counts the resync.
        /// </summary>
        public void OnResyncRequest(int id)
        {
            if (!playing) return;
            var l = net.lobby.Find(x => x.id == id);
            if (l == null) return;
            resyncs++;
            net.SendSnapshot(id, SaveSystem.ToBytes(world), l.country, true);
        }

        public void OnWelcome(int id)
        {
            menu = 4;
            netMessage = "Подключено. Выберите страну.";
        }

        public void OnLobby()
        {
            difficulty = net.lobbyDifficulty;
            startEra = net.lobbyEra;
        }

        /// <summary>
        /// Installs a world sent by the host. A started snapshot with a valid country makes that
        /// country the player and starts paused until the host's speed arrives; if this client was
        /// already playing, as in a resync, the camera keeps its view, otherwise it flies to the
        /// capital. Any other snapshot returns to the lobby with chosen taken from this client's
        /// lobby entry.
        /// </summary>
        public void OnSnapshot(byte[] data, int country, bool started)
        {
            string err;
            var w = SaveSystem.FromBytes(data, out err);
            if (w == null) { Toast(err); return; }
            var pivot = cam != null ? cam.pivot : Vector3.zero;
            var dist = cam != null ? cam.distance : 70f;
            bool keepView = playing && started;

            AttachWorld(w);
            // Deposits under buildings are hidden again, as in LoadGame.
            foreach (var c in w.countries)
                foreach (var b in c.buildings)
                    mapR.SetDepositVisible(b.x, b.y, false);
            difficulty = w.difficulty;

            if (started && country >= 0 && country < w.countries.Count)
            {
                w.player = w.countries[country];
                playing = true;
                speed = 0;
                if (keepView) cam.Focus(pivot, dist);
                else if (w.player.capital != null)
                {
                    cam.Focus(w.map.Center(w.player.capital.x, w.player.capital.y), 55f);
                    OnNotify(w.player, "Сетевая игра началась. Вы управляете страной " + w.player.name + ".", 1);
                }
                return;
            }
            playing = false;
            menu = 4;
            var me = net.lobby.Find(l => l.id == net.myId);
            chosen = me != null && me.country >= 0 && me.country < w.countries.Count ? w.countries[me.country] : null;
        }

        /// <summary>
        /// Clients run every broadcast command; errors are shown only for commands of their own
        /// country.
        /// </summary>
        public void OnCommand(Command c)
        {
            if (world == null) return;
            string err = Commands.Exec(world, c);
            if (world.player != null && c.c == world.player.id && !string.IsNullOrEmpty(err))
            {
                Toast(err);
                if (ui != null) ui.SetDipMsg(err);
            }
        }

        /// <summary>
        /// The client ticks once per host month, then requests a full snapshot if its month count
        /// differs from the host's.
        /// </summary>
        public void OnTick(int month)
        {
            if (!playing || world == null) return;
            world.Tick();
            AfterTick();
            if (world.month != month)
            {
                net.SendToServer(Msg.Resync, null);
                Toast("Синхронизация с хостом…");
            }
        }

        public void OnSpeed(int s) { speed = s; }

        public void OnHash(int month, long hash)
        {
            // Hashes are compared only in the month they were taken; a mismatch asks the host for
            // a snapshot.
            if (!playing || world == null || world.month != month) return;
            if (Commands.Hash(world) != hash)
            {
                resyncs++;
                net.SendToServer(Msg.Resync, null);
                Toast("Мир разошёлся с хостом — синхронизация…");
            }
        }

        /// <summary>
        /// Any disconnect returns to the connect screen; a world from a game in progress is
        /// replaced with a fresh offline one.
        /// </summary>
        public void OnDisconnected(string reason)
        {
            Toast(reason);
            netMessage = reason;
            bool wasPlaying = playing;
            net.Stop();
            menu = 2;
            if (wasPlaying || world == null) NewGame(System.Environment.TickCount & 0xFFFF);
        }
    }
}
