/*
 * Holds game options in static fields and persists them through PlayerPrefs. Load fills them once
 * per run and applies the graphics options. Save writes them all back. SetFullscreen changes the
 * window mode right away. PlayerPrefs errors never escape: reads fall back to defaults and a
 * failed save is ignored.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace WorldOfObmerex
{
    /// <summary>Настройки (громкость, масштаб интерфейса, скорость камеры, графика) + PlayerPrefs.</summary>
    public static class Settings
    {
        public static float Music = 0.8f, Sfx = 1f, UiScale = 1f, CamSpeed = 1f;
        public static int Quality = -1;          // -1 = уровень графики не трогаем
        public static bool Shadows = true;
        public static bool Fullscreen;
        public static bool Autosave = true;
        public static bool Clouds = true;
        public static string PlayerName = "Игрок";
        public static string LastIp = "127.0.0.1";
        public static int   Port = 7777;
        /// <summary>
        /// After the first Load, later calls return at once, even if PlayerPrefs has changed in the
        /// meantime.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// These return the default when the key is absent or PlayerPrefs throws.
        /// </summary>
        static float F(string k, float d) { try { return PlayerPrefs.GetFloat(k, d); } catch { return d; } }
        static int   I(string k, int d) { try { return PlayerPrefs.GetInt(k, d); } catch { return d; } }
        static string S(string k, string d) { try { return PlayerPrefs.GetString(k, d); } catch { return d; } }

        public static void Load()
        {
            if (loaded) return; loaded = true;
            Music = F("wos_music", 0.8f); Sfx = F("wos_sfx", 1f);
            // UI scale and camera speed are clamped on load, so a stored camera speed of 3 becomes
            // 2.5. Volumes are not clamped.
            UiScale = Mathf.Clamp(F("wos_ui", 1f), 0.7f, 1.5f);
            CamSpeed = Mathf.Clamp(F("wos_cam", 1f), 0.4f, 2.5f);
            Quality = I("wos_quality", -1); Shadows = I("wos_shadows", 1) == 1;
            Autosave = I("wos_autosave", 1) == 1; Clouds = I("wos_clouds", 1) == 1;
            // Taken from the current screen rather than PlayerPrefs, and Save never stores it.
            Fullscreen = Screen.fullScreen;
            PlayerName = S("wos_name", "Игрок");
            LastIp = S("wos_ip", "127.0.0.1"); Port = I("wos_port", 7777);
            Apply();
        }

        public static void Save()
        {
            try
            {
                PlayerPrefs.SetFloat("wos_music", Music); PlayerPrefs.SetFloat("wos_sfx", Sfx);
                PlayerPrefs.SetFloat("wos_ui", UiScale); PlayerPrefs.SetFloat("wos_cam", CamSpeed);
                PlayerPrefs.SetInt("wos_quality", Quality); PlayerPrefs.SetInt("wos_shadows", Shadows ? 1 : 0);
                PlayerPrefs.SetInt("wos_autosave", Autosave ? 1 : 0); PlayerPrefs.SetInt("wos_clouds", Clouds ? 1 : 0);
                PlayerPrefs.SetString("wos_name", PlayerName);
                PlayerPrefs.SetString("wos_ip", LastIp); PlayerPrefs.SetInt("wos_port", Port);
                PlayerPrefs.Save();
            }
            catch { }
        }

        /// <summary>Применить к сцене: уровень графики, тени на источнике.</summary>
        public static void Apply()
        {
            // A stored level outside the available range, including -1, leaves quality untouched.
            // A valid level is applied only when it differs from the current one.
            if (Quality >= 0 && Quality < QualitySettings.names.Length
                && QualitySettings.GetQualityLevel() != Quality)
                QualitySettings.SetQualityLevel(Quality, true);
            // Only directional lights that exist when Apply runs are changed.
            foreach (var lt in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (lt.type == LightType.Directional)
                    lt.shadows = Shadows ? LightShadows.Soft : LightShadows.None;
        }

        public static void SetFullscreen(bool on)
        {
            Fullscreen = on;
            if (on)
            {
                // Uses the display's current resolution in borderless FullScreenWindow mode.
                var r = Screen.currentResolution;
                Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
            }
            else Screen.fullScreenMode = FullScreenMode.Windowed;
        }
    }
}
