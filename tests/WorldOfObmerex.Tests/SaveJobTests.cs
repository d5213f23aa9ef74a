/*
 * Drives the running game through Play and StandIn input helpers to check saving, autosave,
 * loading, deleting saves, persisted settings, event dialogs, the tutorial and the notes feed.
 * Each test asserts on what the screen shows and on SaveSystem files. Every test first calls
 * Play.Game or Play.Start, then sends keys, clicks and frames in order. A StandIn.RunFrame with a
 * long time step is followed by Play.Frames so the game reacts to the time that passed. Saves are
 * addressed by slot names such as "save" and "autosave". Restart rebuilds statics and a
 * GameManager on a chosen data folder, so settings can be read back as after a new launch.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

public class SaveJobTests
{
    [Fact]
    public void J54_SavesWithF5TheButtonAndTheMenu()
    {
        Country p = Play.Game();
        Play.Key("f5");
        Assert.True(Play.Shows("Игра сохранена"));
        Assert.True(SaveSystem.Exists("save"));
        // Describe starts with the country name and then the game month, which is how the slot
        // list labels a save.
        Assert.StartsWith(p.name + ", 01.1800 — ", SaveSystem.Describe("save"));
        Play.Click("Сохр. [F5]");
        Play.Click("Меню");
        Play.Click("Сохранить игру");
        // F5, the panel button and the menu item each count one save, so 1 + 1 + 1 = 3.
        Assert.Equal(3, Play.GM.saveCount);
    }

    [Fact]
    public void J54_ASaveThatCannotBeWrittenIsReported()
    {
        Play.Game();
        Directory.CreateDirectory(SaveSystem.PathOf("save") + ".tmp");   // the temporary file cannot be created
        Play.Key("f5");
        // A failed write is reported as a toast with the error appended. It leaves no slot file
        // and does not count toward saveCount.
        Assert.StartsWith("Не удалось сохранить игру: ", Play.GM.toast);
        Assert.False(SaveSystem.Exists("save"));
        Assert.Equal(0, Play.GM.saveCount);
    }

    [Fact]
    public void J55_AutosavesEveryThreeMinutesOfPlay()
    {
        Play.Game();
        StandIn.RunFrame(200f);                                     // paused: the clock stands
        Play.Frames(1);
        Assert.False(SaveSystem.Exists("autosave"));
        Play.Key("space");
        // 170 s of running play is still under the three-minute mark of 180 s, so no autosave
        // exists yet.
        StandIn.RunFrame(170f);
        Play.Frames(1);
        Assert.False(SaveSystem.Exists("autosave"));
        // 11 s more makes 181 s of running time, past 180 s. The earlier 200 s spent paused did
        // not count toward it.
        StandIn.RunFrame(11f);
        Play.Frames(1);
        Assert.True(SaveSystem.Exists("autosave"));
        // The autosave writes its own slot and leaves the manual "save" slot absent.
        Assert.False(SaveSystem.Exists("save"));
        Assert.Equal(0, Play.GM.saveCount);                         // silent, unlike a manual save
        Assert.Null(Play.GM.toast);
    }

    [Fact]
    public void J56_LoadsWithF9AndFromTheMenus()
    {
        Country p = Play.Game();
        // Before any save exists, F9 only shows a toast.
        Play.Key("f9");
        Assert.True(Play.Shows("Сохранения пока нет"));
        Play.Key("f5");
        // The month at save time is kept; after two more months a load must bring it back.
        int month = Play.W.month;
        Play.Months(2);
        World before = Play.W;
        Play.Key("f9");
        // Loading replaces the world object rather than rewinding it in place.
        Assert.NotSame(before, Play.W);
        Assert.Equal(month, Play.W.month);
        Assert.Equal(p.name, Play.W.player.name);
        Assert.True(Play.GM.playing);
        Assert.Equal(0, Play.GM.speed);                             // a loaded game starts paused
        Assert.True(Play.Noted("Игра загружена. Пауза — нажмите пробел, чтобы продолжить."));

        Play.Click("Меню");
        Play.Click("В главное меню");
        // Continuing from the main menu loads the same slot, so the saved month returns again.
        Play.Click("Продолжить сохранённую");
        Assert.True(Play.GM.playing);
        Assert.Equal(month, Play.W.month);

        Play.Click("Меню");
        Play.Click("В главное меню");
        Play.Click("Играть");
        StandIn.RunFrame(2f);                                       // the save rows are read every 2 s
        Play.Frames(1);
        // The row is labelled with the country name and the month of the save.
        Assert.True(Play.Shows(p.name + ", 01.1800"));
        Play.Click("Загрузить игру");
        Assert.True(Play.GM.playing);
        Assert.Equal(p.name, Play.W.player.name);
    }

    [Fact]
    public void J56_ABrokenSaveIsRefused()
    {
        Play.Game();
        // First a short file of arbitrary bytes, then an empty file. The two failures give two
        // different toasts.
        File.WriteAllBytes(SaveSystem.PathOf("save"), new byte[] { 3, 65, 66, 67 });
        World w = Play.W;
        Play.Key("f9");
        Assert.Equal("Сохранение сделано в другой версии игры", Play.GM.toast);
        File.WriteAllBytes(SaveSystem.PathOf("save"), new byte[0]);
        Play.Key("f9");
        Assert.Equal("Не удалось загрузить сохранение (возможно, оно от другой версии игры)", Play.GM.toast);
        // After both refusals the same world object is kept and the game is still playing.
        Assert.Same(w, Play.W);
        Assert.True(Play.GM.playing);
    }

    [Fact]
    public void J57_DeletesASaveAfterConfirmation()
    {
        Play.Game();
        Play.Key("f5");
        Play.Click("Меню");
        Play.Click("В главное меню");
        Play.Click("Играть");
        StandIn.RunFrame(2f);                                       // the save rows are read every 2 s
        Play.Frames(1);
        // The first click only asks for confirmation. Letting the question lapse must leave the
        // file on disk.
        Play.Click("Удалить");
        Assert.True(Play.Shows("Точно?"));
        StandIn.RunFrame(5f);                                       // the question lapses after 4 s
        Play.Frames(1);
        Assert.False(Play.Shows("Точно?"));
        Assert.True(SaveSystem.Exists("save"));
        // A second click followed by the confirmation removes the file and the load button.
        Play.Click("Удалить");
        Play.Click("Точно?");
        Assert.True(Play.Shows("Сохранение удалено"));
        Assert.False(SaveSystem.Exists("save"));
        Assert.False(Play.Shows("Загрузить игру"));
        Play.Click("Назад в меню");
        // With no save left, the main menu's continue button is disabled.
        Assert.False(StandIn.Controls.First(c => c.Text == "Продолжить сохранённую").Enabled);
    }

    [Fact]
    public void J58_SettingsHoldAfterARestart()
    {
        Play.Start();
        // The data folder is kept so Restart can reopen the same settings, and the finally block
        // can switch to the defaults folder.
        string data = Application.persistentDataPath;
        try
        {
            Play.Click("Настройки");
            Slide("Громкость музыки", 0.3f);
            Slide("Громкость звуков", 0.5f);
            Slide("Скорость камеры", 2f);
            // 1.13 is nearer 1.15 than 1.10 on a 0.05 grid, which is the value expected after
            // Restart.
            Slide("Размер интерфейса", 1.13f);
            Play.Click("Выключить весь звук");
            Play.Click("Тени");
            // Choosing Low sets quality level 1, as checked before Готово.
            Play.Click("Low");
            // After the restart Settings.Autosave reads false.
            Play.Click("Автосохранение каждые 3 минуты");
            Play.Click("Полноэкранный режим");
            // The player name goes into the first text field on the settings page.
            StandIn.Type(StandIn.Controls.First(c => c.Kind == "field").Number, "Тестер");
            Play.Frames(2);
            Assert.True(Screen.fullScreen);
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Play.Click("Готово");
            Assert.Equal(0, Play.GM.menu);

            // Restart reloads Settings from disk in a fresh scene, so every value below must have
            // been written out, not only held in memory.
            Restart(data);
            Assert.Equal(0.3f, Settings.Music, 3);
            Assert.Equal(0.5f, Settings.Sfx, 3);
            Assert.Equal(2f, Settings.CamSpeed, 3);
            Assert.Equal(1.15f, Settings.UiScale, 3);                // snapped to steps of 5%
            Assert.False(Settings.Shadows);
            Assert.False(Settings.Autosave);
            Assert.Equal(1, Settings.Quality);
            Assert.Equal("Тестер", Settings.PlayerName);
            Assert.True(AudioFx.Muted);
            // Muting everything shows both in AudioFx.Muted and as zero listener volume.
            Assert.Equal(0f, AudioListener.volume);
            Assert.Equal(LightShadows.None, RenderSettings.sun.shadows);
            Play.Click("Настройки");
            Assert.True(Play.Shows("30%"));
            Assert.True(Play.Shows("Тестер"));
            // The mute toggle reports its state as the text "True".
            Assert.Equal("True", StandIn.Controls.First(c => c.Text.Contains("Выключить весь звук")).Value);
        }
        finally
        {
            // Fullscreen and quality level are engine-wide statics, so they are put back for the
            // tests that follow.
            Screen.fullScreen = false;
            QualitySettings.SetQualityLevel(3, true);
            Restart(Path.Combine(data, "defaults"));                 // the settings of a fresh install for the other tests
        }
    }

    [Fact]
    public void J59_AWorldEventPausesAndWaitsForAChoice()
    {
        Play.Game(1234, false, "1850");
        Play.GM.SetSpeed(4);
        // Runs 0.05 s frames at speed 4 until an event arrives or 60 months pass, so the loop
        // always ends.
        int end = Play.W.month + 60;
        while (Play.GM.events.Count == 0 && Play.W.month < end) StandIn.RunFrame(0.05f);
        Play.Frames(2);
        // Exactly one pending event, addressed to the player.
        GameEvent e = Assert.Single(Play.GM.events);
        Assert.Same(Play.W.player, e.country);
        Assert.Equal(0, Play.GM.speed);                             // the game stops for the dialog
        Assert.True(Play.Shows(e.title));
        Assert.True(Play.Shows(e.options[1].text));
        int notes = Play.GM.notes.Count;
        // Choosing the first option clears the event from both lists, adds a note and closes the
        // dialog.
        Play.Click(e.options[0].text);
        Assert.Empty(Play.GM.events);
        Assert.DoesNotContain(e, Play.W.events);
        Assert.True(Play.GM.notes.Count > notes);
        Assert.False(Play.Shows(e.title));
        Assert.Equal(4, Play.GM.speed);                             // and runs on at its speed
    }

    [Fact]
    public void J60_TutorialStepsFollowThePlayersActions()
    {
        // Seed 1234 with the tutorial on, which opens on step 1 of 17.
        Play.Game(1234, true);
        Assert.True(Play.Shows("Добро пожаловать!"));
        Assert.True(Play.Shows("1/17"));
        Play.Click("Далее");
        Assert.True(Play.Shows("Камера"));
        StandIn.MouseTo(new Vector2(640f, 360f));
        // Scrolling with the mouse at screen centre completes the camera step.
        StandIn.Scroll(3f);                                         // zoom in
        Play.Frames(20);
        Assert.True(Play.Shows("✓ готово"));
        Play.Frames(70);                                            // moves on by itself after 1.2 s
        Assert.True(Play.Shows("Верхняя панель"));
        Play.Click("Далее");
        Assert.True(Play.Shows("Пропустить"));
        // Pressing space completes this step; 75 frames cover the automatic move on, which lands
        // on step 5.
        Play.Key("space");
        Play.Frames(75);
        Assert.True(Play.Shows("Строительство"));
        Assert.True(Play.Shows("5/17"));
        // Назад goes back one step. Пропустить followed by X then closes the tutorial.
        Play.Click("Назад");
        Assert.True(Play.Shows("4/17"));
        Play.Click("Пропустить");
        Play.Click("X");
        Assert.False(Play.Shows("5/17"));
        // F1 reopens the tutorial at its first step, and the ? button closes it again.
        Play.Key("f1");
        Assert.True(Play.Shows("Добро пожаловать!"));
        Play.Click("?");
        Assert.False(Play.Shows("Добро пожаловать!"));
    }

    [Fact]
    public void J61_NotesKeepSixtyAndShowSeven()
    {
        Country p = Play.Game();
        // 70 player notes plus one note to everyone make 71 that the player sees; the note to
        // another country is not kept. Keeping 60 drops the 11 oldest, Весть 0 to 10.
        for (int i = 0; i < 70; i++) Play.W.Notify(p, "Весть " + i, i % 3);
        Play.W.Notify(Play.W.countries[1], "Чужая весть");
        Play.W.Notify(null, "Весть всем");
        Play.Frames(2);
        Assert.Equal(60, Play.GM.notes.Count);
        Assert.False(Play.Noted("Чужая весть"));
        Assert.False(Play.Noted("Весть 10"));                      // the oldest went first
        Assert.True(Play.Noted("Весть 11"));
        // Seven entries start with "Весть ": Весть 64 to 69 and Весть всем, so Весть 63 is not
        // shown.
        Assert.Equal(7, StandIn.Controls.Count(c => c.Text.StartsWith("Весть ")));
        Assert.True(Play.Shows("Весть всем"));
        Assert.True(Play.Shows("Весть 64"));
        Assert.False(Play.Shows("Весть 63"));
        Play.Key("f9");
        Assert.True(Play.Shows("Сохранения пока нет"));            // a toast
        // The toast is gone 3.5 s later.
        StandIn.RunFrame(3.5f);
        Play.Frames(1);
        Assert.False(Play.Shows("Сохранения пока нет"));
        // 3.5 + 20 = 23.5 s have passed, beyond the 22 s a note stays visible. The list itself
        // still holds 60.
        StandIn.RunFrame(20f);
        Play.Frames(1);
        Assert.False(Play.Shows("Весть всем"));                     // notes fade out after 22 s
        Assert.Equal(60, Play.GM.notes.Count);
    }

    static void Slide(string label, float v)
    {
        // Matches the slider by exact label, then gives two frames for the settings page to apply
        // the value.
        StandIn.Slide(StandIn.Controls.First(c => c.Kind == "slider" && c.Text == label).Number, v);
        Play.Frames(2);
    }

    /// <summary>
    /// The program starts again on the same data folder: a fresh scene and fresh statics (as a
    /// new process has), then the engine's GameManager and the main menu.
    /// </summary>
    static void Restart(string data)
    {
        StandIn.Reset();
        // The data folder is chosen through WOO_DATA_PATH before anything reads settings.
        System.Environment.SetEnvironmentVariable("WOO_DATA_PATH", data);
        // Clearing the private loaded flag makes Settings read the folder again on next use,
        // instead of keeping the values already in memory.
        typeof(Settings).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        new GameObject("GameManager").AddComponent<GameManager>();
        Play.Frames(2);
    }
}
