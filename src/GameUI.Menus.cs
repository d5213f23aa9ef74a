/*
 * Draws the immediate-mode (OnGUI) screens for the main menu, the settings and in-game menu, the
 * network connect screen, the host/client lobby, the chat and network status strip, and the top of
 * the military panel. Most button handlers are passed as lambdas to Do instead of being run
 * inline, and they change state on gm (menu, difficulty, startEra, netMessage) or Settings.
 * Screens are picked by gm.menu and showSettings. Helpers at the end turn numbers into text or
 * colour-tagged percentages for the military tabs.
 */
using System.Text;
using UnityEngine;

namespace WorldOfObmerex
{
    public partial class GameUI : MonoBehaviour
    {
        // ---------- главное меню ----------
        void DrawMainMenu()
        {
            BigTitle(100.8f);
            GUI.Label(new Rect(VW / 2 - 300, 166.8f, 600, 24), "Стратегия: от 1800 года до космической эры", centered);

            // Buttons are stacked from y=by, each 50 high with a 12-pixel gap. The panel height
            // 5*(50+12)+40 = 350 fits the five buttons plus 20 pixels of padding on each side.
            float w = 320, bh = 50, cx = VW / 2 - w / 2, by = 244.8f;
            Rect panel = new Rect(cx - 20, by - 20, w + 40, 5 * (bh + 12) + 40);
            Panel(panel);
            GUIStyle big = new GUIStyle(button) { fontSize = 20 };
            if (GUI.Button(new Rect(cx, by, w, bh), "Играть", big)) Do(() => gm.menu = 3);
            by += bh + 12;
            // "Continue" is greyed out unless a manual or an auto save exists. If both exist, the
            // manual "save" slot is loaded first.
            bool hasSave = SaveSystem.Exists("save") || SaveSystem.Exists("autosave");
            GUI.enabled = hasSave;
            if (GUI.Button(new Rect(cx, by, w, bh), "Продолжить сохранённую", big))
                Do(() => gm.LoadGame(SaveSystem.Exists("save") ? "save" : "autosave"));
            // GUI.enabled is global IMGUI state, so it has to be turned back on here. Otherwise
            // every button drawn after this one would stay disabled.
            GUI.enabled = true;
            by += bh + 12;
            if (GUI.Button(new Rect(cx, by, w, bh), "Сетевая игра", big)) Do(() => { gm.menu = 2; gm.netMessage = ""; });
            by += bh + 12;
            if (GUI.Button(new Rect(cx, by, w, bh), "Настройки", big)) Do(() => gm.menu = 1);
            by += bh + 12;
            if (GUI.Button(new Rect(cx, by, w, bh), "Выход", big)) Do(() => Application.Quit());
        }

        // ---------- окно настроек (и внутриигровое меню) ----------
        float SliderRow(string name, float v, float min, float max, string text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(190));
            v = GUILayout.HorizontalSlider(v, min, max, GUILayout.Width(220));
            GUILayout.Label(text, label, GUILayout.Width(70));
            GUILayout.EndHorizontal();
            return v;
        }

        void DrawSettings(bool inMenu)
        {
            // The in-game menu (inMenu false) is 40 pixels taller than the main-menu settings. The
            // vertical position centres on y=360 but never goes above 88. For h=560, 360-280=80
            // becomes 88, and for h=520 it is 100.
            float w = 560, h = inMenu ? 520 : 560;
            Rect r = new Rect(VW / 2 - w / 2, Mathf.Max(88, 360 - h / 2), w, h);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 16, r.y + 10, r.width - 32, r.height - 20));
            GUILayout.Label(inMenu ? "Настройки" : "Меню", header);

            GUILayout.Label("<b>Звук</b>", rich);
            Settings.Music = SliderRow("Громкость музыки", Settings.Music, 0f, 1f, Mathf.RoundToInt(Settings.Music * 100) + "%");
            Settings.Sfx = SliderRow("Громкость звуков", Settings.Sfx, 0f, 1f, Mathf.RoundToInt(Settings.Sfx * 100) + "%");
            bool mute = GUILayout.Toggle(AudioFx.Muted, " Выключить весь звук");
            if (mute != AudioFx.Muted) AudioFx.Muted = mute;

            GUILayout.Space(6);
            GUILayout.Label("<b>Графика</b>", rich);
            string[] names = QualitySettings.names;
            // The quality row is hidden when only one quality level exists, and at most the first
            // six levels get a button.
            if (names.Length > 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Качество", label, GUILayout.Width(110));
                int cur = QualitySettings.GetQualityLevel();
                for (int i = 0; i < names.Length && i < 6; i++)
                    if (GUILayout.Button(names[i], i == cur ? buttonSel : button)) { int qq = i; Do(() => { Settings.Quality = qq; Settings.Apply(); }); }
                GUILayout.EndHorizontal();
            }
            bool sh = GUILayout.Toggle(Settings.Shadows, " Тени");
            // Shadows are applied at once through Settings.Apply, not through Do. Fullscreen below
            // goes through Do.
            if (sh != Settings.Shadows) { Settings.Shadows = sh; Settings.Apply(); }
            bool fs = GUILayout.Toggle(Screen.fullScreen, " Полноэкранный режим");
            if (fs != Screen.fullScreen) Do(() => Settings.SetFullscreen(fs));

            GUILayout.Space(6);
            GUILayout.Label("<b>Интерфейс и управление</b>", rich);
            float uv = SliderRow("Размер интерфейса", Settings.UiScale, 0.7f, 1.5f, Mathf.RoundToInt(Settings.UiScale * 100) + "%");
            // The scale is written only when the slider moved by more than 0.001, and it is
            // snapped to steps of 0.05. For example, 1.13 becomes round(22.6)=23, then 23/20 =
            // 1.15. If the slider still sits on the stored value, nothing is written.
            if (Mathf.Abs(uv - Settings.UiScale) > 0.001f) Settings.UiScale = Mathf.Round(uv * 20f) / 20f;
            Settings.CamSpeed = SliderRow("Скорость камеры", Settings.CamSpeed, 0.4f, 2.5f, Mathf.RoundToInt(Settings.CamSpeed * 100) + "%");
            Settings.Autosave = GUILayout.Toggle(Settings.Autosave, " Автосохранение каждые 3 минуты");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Имя в сетевой игре", label, GUILayout.Width(190));
            // The field is capped at 20 characters. A null name is shown as an empty field, and
            // that empty string is what gets stored back.
            Settings.PlayerName = GUILayout.TextField(Settings.PlayerName ?? "", 20, GUILayout.Width(220));
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (inMenu)
            {
                // Settings are saved to storage only when the window is closed (here and in the
                // two buttons below). The sliders above change Settings on every frame.
                if (GUILayout.Button("<b>Готово</b>", button, GUILayout.Height(36))) Do(() => { Settings.Save(); gm.menu = 0; });
            }
            else
            {
                if (GUILayout.Button("<b>Продолжить</b>", button, GUILayout.Height(36))) Do(() => { Settings.Save(); showSettings = false; });
                if (GUILayout.Button("Сохранить игру", button, GUILayout.Height(36))) Do(() => gm.SaveGame("save"));
                if (GUILayout.Button("<color=#f99>В главное меню</color>", button, GUILayout.Height(36)))
                    Do(() => { Settings.Save(); showSettings = false;
                               if (gm.net.Active) gm.LeaveMultiplayer();
                               else { gm.menu = 0; gm.NewGame((System.Environment.TickCount & 0xFFFF)); } });
            }
            GUILayout.EndHorizontal();
            if (!inMenu)
                GUILayout.Label(gm.net.Active ? "В сетевой игре выход в меню отключает вас от партии."
                    : "Несохранённый прогресс при выходе в меню пропадёт.", smallWrap);
            GUILayout.EndArea();
        }

        // ---------- сетевая игра ----------
        void DrawNetMenu()
        {
            BigTitle(30);
            float w = 600, h = 470;
            Rect r = new Rect(VW / 2 - w / 2, 120, w, h);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 16, r.y + 10, r.width - 32, r.height - 20));
            GUILayout.Label("Сетевая игра", header);
            // The port and address fields are filled from Settings only on the first draw, while
            // they are null. After that they keep the user's edits between frames.
            if (portText == null) portText = Settings.Port.ToString();
            if (ipText == null) ipText = Settings.LastIp;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Ваше имя:", label, GUILayout.Width(120));
            Settings.PlayerName = GUILayout.TextField(Settings.PlayerName ?? "", 20, GUILayout.Width(220));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Порт:", label, GUILayout.Width(120));
            portText = GUILayout.TextField(portText, 5, GUILayout.Width(80));
            GUILayout.EndHorizontal();
            // The port text allows at most 5 characters. Anything that does not parse or falls
            // outside 1024..65535 becomes 7777, so "80" or "abc" both give 7777.
            if (!int.TryParse(portText, out int port) || port < 1024 || port > 65535) port = 7777;

            GUILayout.Space(8);
            GUILayout.Label("<b>Создать игру</b> — вы хост: выбираете карту и настройки, друзья подключаются к вам.", richWrap);
            if (GUILayout.Button("<b>Создать игру</b>", button, GUILayout.Height(36)))
                Do(() => { Settings.Port = port; Settings.Save();
                           // HostGame returns null on success and an error text otherwise. The
                           // error text is shown through netMessage.
                           string err = gm.HostGame(); if (err != null) gm.netMessage = err; });

            GUILayout.Space(10);
            GUILayout.Label("<b>Подключиться</b> — введите адрес хоста (его показывает экран хоста):", richWrap);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Адрес хоста:", label, GUILayout.Width(120));
            ipText = GUILayout.TextField(ipText, 40, GUILayout.Width(220));
            // Connect is disabled while a client connection already exists, so repeated clicks
            // don't start a second Join.
            GUI.enabled = !gm.net.IsClient;
            if (GUILayout.Button("<b>Подключиться</b>", button, GUILayout.Width(150), GUILayout.Height(28)))
                Do(() => { Settings.Port = port; Settings.LastIp = ipText.Trim(); Settings.Save();
                           gm.net.Join(ipText.Trim(), port, Settings.PlayerName); gm.netMessage = ""; });
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // The session's own status has priority. netMessage is added on a second line only if
            // it is non-empty and different. When status is empty, status takes netMessage, and
            // the equality check then stops it from being shown twice.
            string status = gm.net.status.Length > 0 ? gm.net.status : gm.netMessage;
            if (gm.netMessage.Length > 0 && gm.netMessage != status)
                status = status + "\n" + gm.netMessage;
            if (status.Length > 0)
                GUILayout.Label("<color=#fc6>" + status + "</color>", richWrap);

            GUILayout.FlexibleSpace();
            GUILayout.Label("Играть можно по одной сети (Wi-Fi дома) — тогда адрес вида 192.168.x.x. Через интернет: хост открывает порт на роутере"
                            + " или вы оба ставите программу виртуальной сети (Radmin VPN, ZeroTier, Hamachi) и подключаетесь по её адресу. У всех должна быть одна и та же версия игры.", smallWrap);
            // Back stops any network session before returning to menu 0.
            if (GUILayout.Button("Назад", button, GUILayout.Height(32))) Do(() => { gm.net.Stop(); gm.menu = 0; });
            GUILayout.EndArea();
        }

        /// <summary>
        /// Lobby side panel drawn from net.lobby. Only the host can change difficulty, start era
        /// and map, or start the match. Clients see the host's choices as read-only.
        /// </summary>
        void DrawLobbyPanel(Rect rs)
        {
            var net = gm.net;
            Panel(rs);
            GUILayout.BeginArea(new Rect(rs.x + 10, rs.y + 8, rs.width - 20, rs.height - 16));
            GUILayout.Label(net.IsHost ? "Вы — хост" : "Сетевая игра", header);
            if (net.IsHost)
                GUILayout.Label("Адрес для друзей: <b>" + NetSession.LocalIp() + ":" + Settings.Port + "</b>", richWrap);
            GUILayout.Label("<b>Игроки</b>", rich);
            foreach (var lp in net.lobby)
            {
                // A country index outside W.countries, such as an unchosen -1, shows "no country".
                // Otherwise the name is tinted with the country colour blended 35% toward white,
                // so dark colours stay readable.
                string ctry = lp.country >= 0 && lp.country < W.countries.Count
                    ? Col(Color.Lerp(W.countries[lp.country].color, Color.white, 0.35f), W.countries[lp.country].name)
                    : "<color=#888>страна не выбрана</color>";
                // The player with id 0 is marked with a star, and the local player is tagged
                // "(you)".
                GUILayout.Label((lp.id == 0 ? "★ " : "• ") + "<b>" + lp.name + "</b>" + (lp.id == net.myId ? " (вы)" : "") + " — " + ctry, rich);
            }
            GUILayout.Space(6);
            if (net.IsHost)
            {
                GUILayout.Label("Сложность ИИ", label);
                GUILayout.BeginHorizontal();
                for (int i = 0; i < 4; i++)
                    if (GUILayout.Button(Difficulty.Names[i], gm.difficulty == i ? buttonSel : button)) { gm.difficulty = i; gm.HostLobbyChanged(); }
                GUILayout.EndHorizontal();
                GUILayout.Label("Год начала", label);
                GUILayout.BeginHorizontal();
                for (int i = 0; i < TechDB.EraYears.Length; i++)
                    if (GUILayout.Button(TechDB.EraYears[i].ToString(), gm.startEra == i ? buttonSel : button)) { gm.startEra = i; gm.HostLobbyChanged(); }
                GUILayout.EndHorizontal();
                if (GUILayout.Button("Новая карта", button, GUILayout.Height(26)))
                    Do(() => gm.HostNewMap(Random.Range(1, 99999)));
                // CanStartMultiplayer returns null when the match can start, or a reason text. A
                // reason disables the Start button, and the reason is printed under it.
                string block = gm.CanStartMultiplayer();
                GUI.enabled = block == null;
                if (GUILayout.Button("<b>Начать игру</b>", button, GUILayout.Height(40)))
                    Do(() => gm.StartMultiplayer());
                GUI.enabled = true;
                if (block != null) GUILayout.Label("<color=#fc6>" + block + "</color>", richWrap);
            }
            else
            {
                GUILayout.Label("Сложность: " + Difficulty.Names[net.lobbyDifficulty]
                    + "   Год начала: " + TechDB.EraYears[Mathf.Clamp(net.lobbyEra, 0, TechDB.EraYears.Length - 1)], label);
                GUILayout.Label("<color=#fc6>Выберите страну и ждите, пока хост начнёт игру.</color>", richWrap);
            }
            if (gm.netMessage.Length > 0) GUILayout.Label("<color=#9ab>" + gm.netMessage + "</color>", smallWrap);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Выйти из лобби", button, GUILayout.Height(30))) Do(() => gm.LeaveMultiplayer());
            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws a small status strip while a session is active, and a wider chat box when chatOpen
        /// is set. Enter opens and closes chat, and Esc closes it.
        /// </summary>
        void DrawNetStatus()
        {
            var net = gm.net;
            if (!net.Active) return;
            Rect pr = new Rect(VW - 196 - 300, 636, 296, 34);
            if (chatOpen) pr = new Rect(VW / 2 - 260, 600, 520, 64);
            Panel(pr);
            GUILayout.BeginArea(new Rect(pr.x + 6, pr.y + 4, pr.width - 12, pr.height - 8));
            int players = 0;
            // The count covers countries flagged as players that are still alive, not the lobby
            // list.
            foreach (var c in W.countries) if (c.isPlayer && c.alive) players++;
            if (!chatOpen)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(($"{(net.IsHost ? "Хост" : "Сеть")}: игроков {players}" + (gm.resyncs > 0 ? $", синхр. {gm.resyncs}" : "")), small, GUILayout.Width(170));
                if (GUILayout.Button("Чат [Enter]", button, GUILayout.Width(110))) Do(() => chatOpen = true);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label("Сообщение всем игрокам (Enter — отправить, Esc — закрыть):", small);
                GUI.SetNextControlName("chat");
                chatText = GUILayout.TextField(chatText ?? "", 200);
                // Focus is forced onto the chat field on every frame, so typing goes to it while
                // it is open.
                GUI.FocusControl("chat");
            }
            GUILayout.EndArea();
            Event ev = Event.current;
            // The keyboard is handled after EndArea, on the raw event. With chat closed, Enter
            // only opens it. With chat open and non-blank text, the trimmed text is sent as an
            // Op.Chat command. Either way the state flips and the text is cleared.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                if (chatOpen && chatText.Trim().Length > 0)
                {
                    string m = chatText.Trim();
                    Do(() => gm.Exec(Command.Make(Op.Chat, 0, 0, 0, 0, m, 0f, 0f)));
                }
                chatOpen = !chatOpen;
                chatText = "";
                // Use() marks the key as consumed, so the Escape check below and other GUI code
                // don't handle the same key again.
                ev.Use();
            }
            if (chatOpen && ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { chatOpen = false; ev.Use(); }
        }

        public bool ChatOpen => chatOpen;
        public void ToggleMenu() => showSettings = !showSettings;

        /// <summary>
        /// Adds up, over living units only, each matching equipment amount times unit strength. Two
        /// units each needing 100 at strength 0.5 and 1.0 give 150.
        /// </summary>
        static float InUnits(MilState m, Eq e)
        {
            float n = 0;
            foreach (var u in m.units) if (!u.dead) foreach (var ea in u.t.equip) if (ea.eq == e) n += ea.amount * u.strength;
            return n;
        }

        static string EquipList(UnitTemplate t)
        {
            // Gives text like "людей N, name amount, ..." with equipment names in lower case.
            var sb = new StringBuilder("людей " + t.manpower);
            foreach (var ea in t.equip) sb.Append(", ").Append(EqDB.Name(ea.eq).ToLower()).Append(' ').Append(ea.amount);
            return sb.ToString();
        }

        /// <summary>
        /// The value is clamped to 0..1 before rounding, so 1.3 shows as 100%. ColorPct is green
        /// from 0.7, yellow from 0.4 and red below that: 0.55 gives yellow "55%".
        /// </summary>
        static string Pct(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 100) + "%";
        static string ColorPct(float v) => "<color=" + (v >= 0.7f ? "#7d7" : v >= 0.4f ? "#fc6" : "#f77") + ">" + Pct(v) + "</color>";

        /// <summary>
        /// Reserves a 1-pixel-high layout rect that stretches with the width and fills it as a
        /// divider.
        /// </summary>
        void Line() => Fill(GUILayoutUtility.GetRect(10, 4000, 1, 1), PanelLine);

        void ArmyPanel()
        {
            // Tab 5 gets a wide window (screen width minus 16, at most 1110). The other tabs use
            // 600.
            float ww = shownTab == 5 ? Mathf.Min(VW - 16, 1110) : 600;
            Rect r = LeftRect(ww);
            Panel(r);
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 6, r.width - 16, 56));
            GUILayout.Label("Вооружённые силы", header);
            milTab = GUILayout.Toolbar(milTab, MilTabs, button);
            GUILayout.EndArea();
            Rect cr = new Rect(r.x + 8, r.y + 66, r.width - 16, r.height - 72);
            // The designer tab draws its own layout in cr and returns before the shared scroll
            // view below is opened.
            if (shownTab == 5) { MilTechTab(cr); return; }   // конструктор — на весь экран, без общей прокрутки
            GUILayout.BeginArea(cr);
            scMil = GUILayout.BeginScrollView(scMil, false, true);
            // The column is 24 pixels narrower than the area to leave room for the always-shown
            // vertical scrollbar.
            GUILayout.BeginVertical(GUILayout.Width(cr.width - 24));
            switch (shownTab)
            {
                case 0: OverviewTab(); break;
                case 1: FactoriesTab(); break;
                case 2: UnitsTab(Domain.Land); break;
                case 3: UnitsTab(Domain.Air); break;
                // Any tab value other than 0 to 3 (and 5, handled above) shows the organisation
                // tab.
                default: OrganizationTab(); break;
            }
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
