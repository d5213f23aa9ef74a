/*
 * Runs the game's whole immediate-mode interface. OnGUI updates the typing flag, calls DrawAll,
 * then runs actions queued through Do. DrawAll scales the GUI to a 720-pixel-high virtual canvas
 * and clears the click blockers on each Repaint. It then draws city labels and either one menu
 * screen or the in-game layers in back-to-front order. Panels record their rectangles through
 * Block, and MouseOverUI tests the pointer against that list. The static helpers F, Signed and Col
 * produce the rich-text number and colour strings used across the screens.
 */
using System.Text;
using UnityEngine;

namespace WorldOfObmerex
{
    /// <summary>Игровой экран: верхняя панель, нижняя панель, миникарта, панели, лента событий.</summary>
    public partial class GameUI : MonoBehaviour
    {
        private const float VH = 720f; // весь интерфейс рассчитан на высоту 720px
        /// <summary>
        /// Height of the top bar. Dim overlays start below it, and city labels above it are hidden.
        /// </summary>
        private const float TopH = 82f;
        const float NW = 152f, NH = 44f, CW = 178f, RH = 54f;

        private GameManager gm;

        /// <summary>
        /// These styles are built once by InitStyles and shared by every screen.
        /// </summary>
        private GUIStyle label, small, smallWrap, richWrap, header, title, button, buttonSel, centered, cityLabel, rich;
        private Texture2D white;
        private bool stylesReady;

        /// <summary>
        /// 0 means no open panel. Values 1 to 5 match the bottom-bar buttons in order.
        /// </summary>
        public int panel;
        /// <summary>
        /// Snapshots of panel, buildCat and milTab taken on the Layout event, so Layout and Repaint
        /// see the same values within one frame.
        /// </summary>
        private int shownPanel, shownCat;
        private Vector2 scCountries;
        /// <summary>
        /// Slot awaiting a second Delete click, and the time of the first click.
        /// </summary>
        private string deleteAsk;
        private float deleteAskTime;
        private string saveInfo, autoInfo;
        /// <summary>
        /// Time after which the save descriptions are read again.
        /// </summary>
        private float saveInfoTime;
        private string nameEdit;
        /// <summary>
        /// The country whose name fills nameEdit.
        /// </summary>
        private Country nameEditFor;
        private int unKind;
        private Vector2 scLeisure;
        private bool showSettings;
        private string portText, ipText;
        private bool chatOpen;
        private int milTab, shownTab;
        private Vector2 scMil, scMilTech;
        private MilTechDef selMilTech;
        private bool tDmz, tRep, tLimit, tAlly;
        private int buildCat;
        private Vector2 scBuild, scTech, scEco, scDip, scArmy;
        private BuildingDef hoverDef;
        private TechDef selTech;
        private bool showAllGoods;

        Country tradeWin;
        bool tradeAllGoods;
        Vector2 scTradeRes, scTradeWin;

        // -------------------- обучение --------------------

        private TutStep[] tut;
        private int tutBase;
        private Vector3 tutCamPivot;
        private float tutCamDist;
        private float tutHeight;

        /// <summary>
        /// Both shortcuts read through gm.world on every access, so they follow a newly loaded or
        /// generated world.
        /// </summary>
        private World W { get { return gm.world; } }
        private Country P { get { return gm.world.player; } }

        // ---------- GUI ----------

        private void Awake() { gm = GetComponent<GameManager>(); }

        public bool MouseOverUI()
        {
            Vector2 m = In.MousePos;
            // Input measures y from the bottom of the screen and GUI measures it from the top.
            // Both are divided by scale to match the scaled GUI space the blockers are stored in.
            Vector2 pos = new Vector2(m.x / scale, (Screen.height - m.y) / scale);
            // The list holds the rectangles recorded during the latest Repaint.
            for (int i = 0; i < blockers.Count; i++) if (blockers[i].Contains(pos)) return true;
            return false;
        }
        /// <summary>
        /// Rectangles are added only on Repaint, matching the clear in DrawAll, so each panel is
        /// listed once per frame.
        /// </summary>
        private void Block(Rect r) { if (Event.current.type == EventType.Repaint) blockers.Add(r); }

        // ---------------- отрисовка ----------------

        private void Fill(Rect r, Color c)
        {
            // Tints the shared white texture through GUI.color and restores the previous colour,
            // so later drawing is unaffected.
            Color prev = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = prev;
        }
        private void Panel(Rect r)
        {
            // Background, a one-pixel border on each side, then Block, so every panel also counts
            // as interface for MouseOverUI.
            Fill(r, PanelBg);
            Fill(new Rect(r.x, r.y, r.width, 1f), PanelLine);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), PanelLine);
            Fill(new Rect(r.x, r.y, 1f, r.height), PanelLine);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), PanelLine);
            Block(r);
        }
        private void Bar(Rect r, float k, Color c)
        {
            // The fill fraction k is clamped to 0..1 over a half-transparent black track.
            Fill(r, new Color(0, 0, 0, 0.5f));
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(k), r.height), c);
        }

        /// <summary>
        /// Compact number text chosen by magnitude, keeping the sign. Example: 1234567 gives "1.23
        /// млн", 25000 gives "25.0 тыс", and 9999.6 rounds to "10000".
        /// </summary>
        public static string F(float v)
        {
            float a = Mathf.Abs(v);
            if (a >= 1000000f) return (v / 1000000f).ToString("0.00") + " млн";
            if (a >= 10000f) return (v / 1000f).ToString("0.0") + " тыс";
            return Mathf.RoundToInt(v).ToString();
        }
        private static string Signed(float v)
        {
            // Values within 0.05 of zero show as a grey 0. Below 10 one decimal is kept, otherwise
            // F is used. Positives get a green plus, and negatives are red with their own minus
            // sign.
            if (Mathf.Abs(v) < 0.05f) return "<color=#9aa>0</color>";
            string s = Mathf.Abs(v) < 10f ? v.ToString("0.#") : F(v);
            return v > 0 ? "<color=#7d7>+" + s + "</color>" : "<color=#f77>" + s + "</color>";
        }

        private static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
        private static string Col(Color c, string text) { return "<color=#" + Hex(c) + ">" + text + "</color>"; }

        private void InitStyles()
        {
            if (stylesReady && white != null) return; // без пересоздания текстур на каждом кадре
            // A 1×1 white texture that Fill tints to any colour.
            white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply();
            label = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
            label.normal.textColor = new Color(0.92f, 0.94f, 0.97f);
            rich = new GUIStyle(label) { wordWrap = false };
            small = new GUIStyle(label) { fontSize = 11, wordWrap = false };
            smallWrap = new GUIStyle(label) { fontSize = 11, wordWrap = true };
            richWrap = new GUIStyle(label) { wordWrap = true, richText = true };
            header = new GUIStyle(label) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false };
            title = new GUIStyle(label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            centered = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            cityLabel = new GUIStyle(label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            button = new GUIStyle(GUI.skin.button) { fontSize = 12, richText = true, wordWrap = true };
            // Selected buttons use the pressed look of the normal button, with yellowish text.
            buttonSel = new GUIStyle(button); buttonSel.normal = button.active;
            buttonSel.normal.textColor = new Color(1f, 0.9f, 0.4f);
            buttonSel.hover.textColor = new Color(1f, 0.9f, 0.4f);
            stylesReady = true;
        }

        /// <summary>
        /// Queues an action to run after the current GUI pass.
        /// </summary>
        private void Do(System.Action a) { deferred.Add(a); }

        private void OnGUI()
        {
            if (Event.current.type == EventType.Layout)
                In.Typing = GUIUtility.keyboardControl != 0; // курсор в поле ввода — игровые клавиши отключены
            DrawAll();
            if (deferred.Count == 0) return;
            // The queue is copied and cleared before running, so an action that queues another one
            // adds it for the next pass instead of changing the list being looped over.
            System.Action[] list = deferred.ToArray();
            deferred.Clear();
            foreach (System.Action a in list) a();
        }

        private void DrawAll()
        {
            // Nothing is drawn until the manager, world and camera exist.
            if (gm == null || gm.world == null || gm.cam == null) return;
            InitStyles();
            // Example: a 1080px-high screen with UiScale 1 gives scale = 1.5, so the virtual width is
            // 1920 / 1.5 = 1280. The 0.5 floor keeps tiny windows from shrinking the text to
            // nothing.
            scale = Mathf.Max(0.5f, Screen.height / VH * Settings.UiScale);
            VW = Screen.width / scale;
            // From here on every rectangle is in virtual units, and the matrix scales them to the
            // screen.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            if (Event.current.type == EventType.Layout) { shownPanel = panel; shownCat = buildCat; shownTab = milTab; }
            // The blocker list is rebuilt on each Repaint by the panels drawn below.
            if (Event.current.type == EventType.Repaint) blockers.Clear();

            DrawWorldLabels();

            // Outside play, menu 0 is the main menu, 1 the settings, 2 the network menu, and any
            // other value the country selection.
            if (!gm.playing)
            {
                if (gm.menu == 0) DrawMainMenu();
                else if (gm.menu == 1) DrawSettings(true);
                else if (gm.menu == 2) DrawNetMenu();
                else DrawCountrySelect();
                DrawToast();
                return;
            }

            // Without a player country only the world labels are drawn.
            if (P == null) return;
            // Later calls draw on top of earlier ones, so the event dialog, tooltip, settings and
            // game-over box cover the bars and cards.
            DrawTopBar();
            DrawNotes();
            DrawMinimap();
            DrawBottomBar();
            DrawInfo();
            DrawPanel();
            DrawTutorial();
            DrawBox();
            DrawToast();
            DrawEventDialog();
            DrawResTooltip();
            DrawNetStatus();
            if (showSettings) DrawSettings(false);
            if (!P.alive) DrawGameOver();
        }

        // подписи городов — имена в 3D на карте
        private void DrawWorldLabels()
        {
            // Labels are drawn only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            Camera cam = gm.cam.cam;
            float dist = gm.cam.distance;
            foreach (City c in W.cities)
            {
                bool isCap = c.owner.capital == c;
                // The zoom distance up to which a label shows grows with city level: 60 for levels
                // 0 to 1, 95 up to 3, 150 at 4, and 400 above that. Capitals always use 400.
                float maxDist = c.level <= 1 ? 60f : c.level <= 3 ? 95f : c.level == 4 ? 150f : 400f;
                if (isCap) maxDist = 400f;
                if (dist > maxDist) continue;
                Vector3 wp = W.map.Center(c.x, c.y) + Vector3.up * (1.6f + c.level * 0.5f);
                Vector3 sp = cam.WorldToScreenPoint(wp);
                // A non-positive z means the point is behind the camera.
                if (sp.z <= 0) continue;
                // Screen y is flipped and divided by scale to get GUI coordinates.
                float sx = sp.x / scale, sy = (Screen.height - sp.y) / scale;
                // Labels are skipped when more than 100 pixels off either side, above the top bar,
                // or more than 20 pixels below the canvas.
                if (sx < -100 || sx > VW + 100 || sy < TopH || sy > VH + 20f) continue;

                string text;
                // Beyond distance 120 a capital shows its country's name in capitals. Closer in,
                // population is appended below distance 80.
                if (dist > 120f && isCap) text = c.owner.name.ToUpper();
                else text = (isCap ? "★ " : "") + c.name + (dist < 80f ? "  " + F(c.population) : "");

                Rect lr = new Rect(sx - 110f, sy - 11f, 220f, 22f);
                cityLabel.fontSize = (dist > 120f && isCap) ? 15 : 12;
                // The text is drawn twice: black, offset by one pixel, as an outline, then in a
                // lightened owner colour on top.
                cityLabel.normal.textColor = Color.black; // обводка
                GUI.Label(new Rect(lr.x + 1, lr.y + 1, lr.width, lr.height), text, cityLabel);
                cityLabel.normal.textColor = Color.Lerp(c.owner.color, Color.white, 0.65f);
                GUI.Label(lr, text, cityLabel);
            }
        }

        // строка сохранения: загрузка и удаление с подтверждением
        private void SaveRow(string slot, string title, string info)
        {
            // A slot with no description draws no row.
            if (info == null) return;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(title + "\n<size=10>" + info + "</size>", button, GUILayout.Height(38f)))
                Do(() => gm.LoadGame(slot));
            // Deletion needs a second click on the same slot within 4 seconds of the first.
            bool confirm = deleteAsk == slot && Time.unscaledTime - deleteAskTime < 4f;
            if (GUILayout.Button(confirm ? "<color=#f77>Точно?</color>" : "Удалить", button, GUILayout.Width(70f), GUILayout.Height(38f)))
            {
                if (confirm)
                {
                    string err = SaveSystem.Delete(slot);
                    gm.Toast(err ?? "Сохранение удалено");
                    deleteAsk = null;
                    // Resetting the refresh time makes the save descriptions reload on the next
                    // draw.
                    saveInfoTime = 0f;
                }
                else { deleteAsk = slot; deleteAskTime = Time.unscaledTime; }
            }
            GUILayout.EndHorizontal();
        }

        private void DrawCountrySelect()
        {
            Rect top = new Rect(VW / 2f - 330f, 10f, 660f, 78f);
            Panel(top);
            GUI.Label(new Rect(top.x, top.y + 4f, top.width, 40f), "WORLD OF OBMEREX", title);
            GUI.Label(new Rect(top.x, top.y + 46f, top.width, 22f), "Выберите страну: кликните по её территории на карте или по названию в списке", centered);

            Rect left = new Rect(10f, 100f, 330f, 560f);
            Panel(left);
            GUILayout.BeginArea(new Rect(left.x + 10f, left.y + 8f, left.width - 20f, left.height - 16f));
            GUILayout.Label("Государства (" + W.countries.Count + ")", header);
            // List height is 29 per country plus 6, capped at 36% of the panel. Ten countries need
            // 296 but get 201.6.
            scCountries = GUILayout.BeginScrollView(scCountries, false, true, GUILayout.Height(Mathf.Min(W.countries.Count * 29f + 6f, left.height * 0.36f)));
            // In a network lobby (menu 4), countries held by other players are marked with the
            // player's name.
            bool lobby = gm.menu == 4 && gm.net.Active;
            foreach (Country c in W.countries)
            {
                bool sel = gm.chosen == c;
                string taken = "";
                if (lobby)
                {
                    foreach (LobbyPlayer lp in gm.net.lobby)
                        if (lp.country == c.id && lp.id != gm.net.myId) taken = "   <color=#fc6>— " + lp.name + "</color>";
                }
                if (GUILayout.Button("      <b>" + c.name + "</b>   население " + F(c.population) + ", городов " + c.cities.Count + taken, sel ? buttonSel : button, GUILayout.Height(26f)))
                {
                    // Picking a country also moves the camera to its capital.
                    gm.PickCountry(c);
                    gm.cam.Focus(W.map.Center(c.capital.x, c.capital.y), 110f);
                }
                Rect lr = GUILayoutUtility.GetLastRect();
                // The small flag is drawn over the leading spaces of the button text.
                DrawFlag(new Rect(lr.x + 8f, lr.y + 7f, 18f, 12f), c);
            }
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            if (gm.chosen != null)
            {
                Country ch = gm.chosen;
                GUILayout.Label(Col(Color.Lerp(ch.color, Color.white, 0.35f), "<b>" + ch.name + "</b>"), header);
                GUILayout.Label("Столица: " + ch.capital.name + "\nТерритория: " + ch.tiles + " клеток\n" + ch.trait + "\nМесторождения: " + DepositSummary(ch), label);
            }
            GUILayout.FlexibleSpace();
            // In the lobby the area closes early and the lobby panel replaces the save, difficulty
            // and editor controls.
            if (lobby)
            {
                GUILayout.EndArea();
                DrawLobbyPanel(new Rect(VW - 360f, 100f, 350f, 560f));
                Rect hint = new Rect(VW / 2f - 330f, 672f, 660f, 38f);
                Panel(hint);
                GUI.Label(hint, "Кликните по стране на карте или в списке, чтобы выбрать её", centered);
                return;
            }
            // Save descriptions are read at most once every 2 seconds instead of every frame.
            if (Time.unscaledTime > saveInfoTime)
            {
                saveInfoTime = Time.unscaledTime + 2f;
                saveInfo = SaveSystem.Exists("save") ? SaveSystem.Describe("save") : null;
                autoInfo = SaveSystem.Exists("autosave") ? SaveSystem.Describe("autosave") : null;
            }
            SaveRow("save", "<b>Загрузить игру</b>", saveInfo);
            SaveRow("autosave", "Загрузить автосохранение", autoInfo);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Новая карта", button, GUILayout.Height(28f)))
                Do(() => gm.NewGame(Random.Range(1, 99999)));
            if (GUILayout.Button("Назад в меню", button, GUILayout.Height(28f)))
                Do(() => { gm.menu = 0; });
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            Rect right = new Rect(VW - 340f, 100f, 330f, 360f);
            Panel(right);
            GUILayout.BeginArea(new Rect(right.x + 10f, right.y + 8f, right.width - 20f, right.height - 16f));
            GUILayout.Label("Сложность (сила ИИ)", header);
            // Difficulty buttons form a 2×2 grid, indices 0 to 3.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int i = row * 2; i < row * 2 + 2; i++)
                    if (GUILayout.Button(Difficulty.Names[i], gm.difficulty == i ? buttonSel : button, GUILayout.Height(26f))) gm.difficulty = i;
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(Difficulty.Hints[gm.difficulty], smallWrap);
            GUILayout.Space(6f);
            GUILayout.Label("Год начала", header);
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                // Era buttons fill two rows of three, stopping at the length of EraYears.
                for (int i = row * 3; i < row * 3 + 3 && i < TechDB.EraYears.Length; i++)
                    if (GUILayout.Button(TechDB.EraYears[i].ToString(), gm.startEra == i ? buttonSel : button, GUILayout.Height(24f))) gm.startEra = i;
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(gm.startEra == 0
                ? "Игра с самого начала: всё предстоит изучить самому."
                : "Все страны начинают с уже изученными технологиями до " + TechDB.EraYears[gm.startEra] + " года и казной по ценам своего времени.", smallWrap);
            if (gm.chosen != null)
            {
                GUILayout.Space(6f);
                if (GUILayout.Button("<b>Начать игру за страну " + gm.chosen.name + "</b>", button, GUILayout.Height(40f))) gm.StartGame(gm.chosen);
            }
            gm.tutorialOn = GUILayout.Toggle(gm.tutorialOn, " Обучение основам игры (потом — F1 или «?»)");
            if (gm.chosen == null)
                GUILayout.Label("<color=#fc6>Сначала выберите страну слева или на карте.</color>", smallWrap);
            GUILayout.EndArea();

            DrawCountryEditor();

            Rect help = new Rect(VW / 2f - 330f, 672f, 660f, 38f);
            Panel(help);
            GUI.Label(help, "Камера: WASD/стрелки — движение, колесо или Z/X — масштаб, Q/E или правая кнопка мыши — вращение", centered);
        }

        // месторождения на территории страны: «название ×количество»
        private string DepositSummary(Country c)
        {
            // Counts every deposit on tiles owned by the country, per resource. It returns "нет"
            // when there are none.
            int[] counts = new int[ResDB.Count];
            MapData map = W.map;
            for (int i = 0; i < map.owner.Length; i++)
                if (map.owner[i] == c.id && map.deposit[i] >= 0) counts[map.deposit[i]]++;
            StringBuilder sb = new StringBuilder();
            for (int r = 0; r < counts.Length; r++)
            {
                if (counts[r] == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(ResDB.Names[r]).Append(" ×").Append(counts[r]);
            }
            return sb.Length != 0 ? sb.ToString() : "нет";
        }

        private void DrawTopBar()
        {
            Country p = P;
            Panel(new Rect(0f, 0f, VW, TopH));
            DrawFlag(new Rect(6f, 8f, 21f, 14f), p);
            GUI.Label(new Rect(31f, 4f, 125f, 22f), p.name, header);
            GUI.Label(new Rect(158f, 5f, 180f, 22f), Months[W.MonthOfYear] + " " + W.Year + "   <color=#fc6>" + TechDB.EraShort[p.era] + "</color>", rich);

            // The button index is passed straight to gm.SetSpeed. The selected speed is
            // highlighted.
            string[] speeds = { "❚❚", "▶", "▶▶", "▶▶▶", "×20" };
            for (int i = 0; i < speeds.Length; i++)
                if (GUI.Button(new Rect(336f + i * 39f, 4f, 37f, 22f), speeds[i], gm.speed == i ? buttonSel : button)) gm.SetSpeed(i);

            float x = 545f;
            // The first row splits the width right of x = 545 into three columns.
            float step = (VW - x - 8f) / 3f;
            // The money change adds the last balance and the net treaty flow.
            Stat(ref x, 5f, step, "Деньги", F(p.stock[Res.Money]) + " " + Signed(p.lastBalance + W.diplo.TreatyNet(p)));
            Stat(ref x, 5f, step, "Население", F(p.population));
            Stat(ref x, 5f, step, "Счастье", Mathf.RoundToInt(p.happiness) + "%");

            x = 8f;
            step = (VW - 16f) / 6f;
            // Power counts as a deficit only when demand exceeds supply by more than 0.01.
            bool deficit = p.powerDemand > p.powerSupply + 0.01f;
            Stat(ref x, 29f, step, "Энергия", (deficit ? "<color=#f77>" : "") + F(p.powerSupply) + " / " + F(p.powerDemand) + " МВт" + (deficit ? "</color>" : ""));
            Stat(ref x, 29f, step, "Своб. рабочие", (p.FreeLabor >= 0f ? "" : "<color=#f77>") + F(p.FreeLabor) + (p.FreeLabor >= 0f ? "" : "</color>"));
            Stat(ref x, 29f, step, "Наука", "+" + p.sciencePerMonth.ToString("0.0") + (p.researching == null ? " <color=#fc6>(нет цели)</color>" : ""));
            Stat(ref x, 29f, step, "Уровень жизни", Mathf.RoundToInt(p.living) + "%");
            Stat(ref x, 29f, step, "Безработица", Mathf.RoundToInt(p.unemployment * 100f) + "%");
            Stat(ref x, 29f, step, "Армия", F(p.militaryPower));

            // The resource strip is rebuilt from scratch on every call.
            topRes.Clear();
            for (int i = 0; i < ResDB.Count; i++) if (ShowRes(p, i)) topRes.Add(i);
            if (topRes.Count == 0) return;

            // не помещаются — оставляем самые ценные запасы
            int maxCount = Mathf.Max(4, Mathf.FloorToInt((VW - 16f) / 104f));
            if (topRes.Count > maxCount)
            {
                // Sorts by stock times base price, highest first, and keeps the top maxCount. The
                // second sort restores resource-index order, so entries keep a fixed order.
                topRes.Sort((u, v) => (p.stock.v[v] * ResDB.BasePrice[v]).CompareTo(p.stock.v[u] * ResDB.BasePrice[u]));
                topRes.RemoveRange(maxCount, topRes.Count - maxCount);
                topRes.Sort();
            }
            // Entries share the width equally, up to 140 pixels each.
            float w = Mathf.Min(140f, (VW - 16f) / topRes.Count);
            float rx = 8f;
            foreach (int r in topRes)
            {
                float net = p.prod[r] - p.cons[r];
                Fill(new Rect(rx, 58f, 6f, 12f), ResDB.Colors[r]);
                Rect lr = new Rect(rx + 9f, 54f, w - 9f, 22f);
                GUI.Label(lr, ResDB.Short[r] + " <b>" + F(p.stock.v[r]) + "</b> " + Signed(net), small);
                // Records which resource label the mouse is over.
                if (lr.Contains(Event.current.mousePosition)) hoverRes = r;
                rx += w;
            }
        }

        private static bool ShowRes(Country p, int i)
        {
            // Shows storable resources that have a stock above 0.5 or a net monthly flow above
            // 0.05 either way.
            if (!ResDB.Storable((Res)i)) return false;
            return p.stock.v[i] > 0.5f || Mathf.Abs(p.prod[i] - p.cons[i]) > 0.05f;
        }

        private void Stat(ref float x, float y, float step, string name, string value)
        {
            GUI.Label(new Rect(x, y, step - 4f, 22f), "<color=#9ab>" + name + ":</color> <b>" + value + "</b>", rich);
            // Each call moves x one column to the right.
            x += step;
        }

        private void DrawBottomBar()
        {
            string[] names = { "Строительство [B]", "Исследования [T]", "Экономика", "Дипломатия", "Армия" };
            float bw = 128f;
            float x = 8f;
            float y = 680f;
            // The bar's width adds the five panel buttons and the fixed widths of the buttons
            // after them.
            Rect bar = new Rect(0f, y - 6f, x + names.Length * (bw + 4f) + 124f + 176f + 140f, 46f);
            Panel(bar);
            for (int i = 0; i < names.Length; i++)
            {
                string text = names[i];
                int offers = MyOffers();
                // The Diplomacy button (index 3) shows the count from MyOffers when it is above
                // zero.
                if (i == 3 && offers > 0) text += " <color=#fc6>(" + offers + ")</color>";
                if (GUI.Button(new Rect(x, y, bw, 32f), text, panel == i + 1 ? buttonSel : button))
                    panel = panel == i + 1 ? 0 : i + 1;
                x += bw + 4f;
            }
            if (GUI.Button(new Rect(x, y, 112f, 32f), "Границы [M]", gm.mapR.political ? buttonSel : button))
            {
                // Switching the border view also marks the world texture for redrawing.
                gm.mapR.political = !gm.mapR.political;
                W.textureDirty = true;
            }
            x += 116f;
            if (GUI.Button(new Rect(x, y, 84f, 32f), "Сохр. [F5]", button)) Do(() => gm.SaveGame("save"));
            x += 88f;
            if (GUI.Button(new Rect(x, y, 84f, 32f), "Загр. [F9]", button)) Do(() => gm.LoadGame("save"));
            x += 88f;
            if (GUI.Button(new Rect(x, y, 32f, 32f), "?", TutorialActive ? buttonSel : button))
                Do(() => { if (TutorialActive) tutStep = -1; else StartTutorial(0); });
            x += 36f;
            if (GUI.Button(new Rect(x, y, 32f, 32f), AudioFx.Muted ? "<color=#888>♪</color>" : "♪", button))
                AudioFx.Muted = !AudioFx.Muted;
            x += 36f;
            if (GUI.Button(new Rect(x, y, 64f, 32f), "Меню", showSettings ? buttonSel : button))
                Do(() => { showSettings = !showSettings; });
        }

        private void DrawMinimap()
        {
            Rect r = new Rect(VW - 176f - 10f, 534f, 176f, 176f);
            Panel(new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f));
            if (gm.mapR.miniTex != null) GUI.DrawTexture(r, gm.mapR.miniTex);

            // рамка видимой области камеры
            MapData map = W.map;
            Vector3 pivot = gm.cam.pivot;
            // Maps the camera pivot to the minimap. z is inverted because GUI y grows downward.
            float cx = r.x + pivot.x / map.WorldW * r.width;
            float cy = r.yMax - pivot.z / map.WorldH * r.height;
            // The view frame scales with camera distance, clamped between 6 and 120 pixels.
            float size = Mathf.Clamp(gm.cam.distance / map.WorldW * r.width * 0.9f, 6f, 120f);
            Rect view = new Rect(cx - size / 2f, cy - size / 2f, size, size);
            Fill(new Rect(view.x, view.y, view.width, 1f), Color.white);
            Fill(new Rect(view.x, view.yMax, view.width, 1f), Color.white);
            Fill(new Rect(view.x, view.y, 1f, view.height), Color.white);
            Fill(new Rect(view.xMax, view.y, 1f, view.height), Color.white);

            Event e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && r.Contains(e.mousePosition))
            {
                // Reverses the mapping to turn a click or drag into a world point. e.Use consumes
                // the event so nothing else handles it.
                float wx = (e.mousePosition.x - r.x) / r.width * map.WorldW;
                float wz = (r.yMax - e.mousePosition.y) / r.height * map.WorldH;
                gm.cam.Jump(new Vector3(wx, 0f, wz));
                e.Use();
            }
        }

        // лента последних событий справа сверху, плавно гаснет
        private void DrawNotes()
        {
            float now = Time.unscaledTime;
            // Notes start below the top bar, shifted down by TutorialOffset.
            float y = 88f + TutorialOffset;
            // Newest notes come first, up to 7, stopping at the first one older than 22 seconds.
            for (int shown = 0, i = gm.notes.Count - 1; i >= 0 && shown < 7; shown++, i--)
            {
                Note n = gm.notes[i];
                float age = now - n.time;
                if (age > 22f) break;
                // Notes fade over their last 3 seconds. At age 20 alpha is about 0.67.
                float alpha = Mathf.Clamp01((22f - age) / 3f);
                Rect r = new Rect(VW - 370f, y, 360f, 24f);
                // Kind 1 gets a green background, kind 2 red, and anything else blue.
                Color bg = n.kind == 1 ? new Color(0.1f, 0.3f, 0.15f, 0.85f * alpha)
                         : n.kind == 2 ? new Color(0.4f, 0.1f, 0.1f, 0.85f * alpha)
                         : new Color(0.1f, 0.15f, 0.25f, 0.85f * alpha);
                Fill(r, bg);
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(r.x + 6f, r.y + 2f, r.width - 10f, 20f), n.text, small);
                GUI.color = prev;
                y += 26f;
            }
        }

        private void DrawToast()
        {
            // A toast shows for 3 seconds after toastTime.
            if (string.IsNullOrEmpty(gm.toast)) return;
            if (Time.unscaledTime - gm.toastTime > 3f) return;
            Rect r = new Rect(VW / 2f - 220f, 96f, 440f, 28f);
            Fill(r, new Color(0.45f, 0.12f, 0.1f, 0.92f));
            GUI.Label(r, gm.toast, centered);
        }
    }
}
