/*
 * Walks the main menu and the country selection through Play clicks. It covers starting a game,
 * generating a new map, editing a nation's name, colours, flag and style, changing speed, leaving
 * after defeat and quitting. Number and Type find controls by their visible text and act on them
 * by control number. Two frames follow typing so the screen catches up.
 */
using System.Linq;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

public class SetupJobTests
{
    [Fact]
    public void J1_StartsASinglePlayerGameFromTheMenu()
    {
        Play.Start();
        Play.Click("Играть");
        // Until a country is picked, the selection screen shows this hint.
        Assert.True(Play.Shows("Сначала выберите страну слева или на карте."));
        Play.Click(Play.W.countries[2].name);
        Play.Click("1900");
        Play.Click("Начать игру за страну");
        Assert.Same(Play.W.countries[2], Play.W.player);
        Assert.True(Play.GM.playing);
        Assert.True(Play.Noted("Вы возглавили страну " + Play.W.player.name));
        Assert.True(Play.Noted("Партия начинается в 1900 году"));
        Play.Months(2);
    }

    [Fact]
    public void J2_NewMapFromTheCountrySelect()
    {
        Play.Start();
        Play.Click("Играть");
        World old = Play.W;
        Play.Click("Новая карта");
        Assert.NotSame(old, Play.W);
        // A new map replaces the world but stays on menu 3 without starting play.
        Assert.Equal(3, Play.GM.menu);
        Assert.False(Play.GM.playing);
        Assert.True(Play.Shows("Государства (" + Play.W.countries.Count + ")"));
        Assert.True(Play.Shows(Play.W.countries[0].name + "   население"));
        Assert.All(Play.W.countries, c => Assert.NotNull(c.capital));
    }

    [Fact]
    public void J3_CustomisesTheNationBeforeTheStart()
    {
        Play.Start();
        Play.Click("Играть");
        Country c = Play.W.countries[1];
        Play.Click(c.name);
        string old = c.name;
        Type("Ваша страна — название:", "   ");
        Play.Click("Применить");
        Assert.Equal(old, c.name);                                  // blank name ignored
        Type("Ваша страна — название:", "Великая Республика Обмерекс");
        Play.Click("Применить");
        Assert.Equal("Великая Республика Обм", c.name);           // 22 characters at most
        // k picks a swatch other than the current colour: if the country already has
        // FlagColors[0], index 1 is used. Swatches follow their label, so label number + 1 + k
        // clicks FlagColors[k].
        int k = c.color == World.FlagColors[0] ? 1 : 0;
        Assert.True(StandIn.Click(Number("Цвет на карте:") + 1 + k));
        Play.Frames(2);
        Assert.Equal(World.FlagColors[k], c.color);
        Assert.Equal(World.FlagColors[k], c.flag1);
        Play.Click("Крест");
        Assert.Equal(2, c.flagStyle);
        // Label number + 3 is the third swatch after the label, FlagColors[2].
        Assert.True(StandIn.Click(Number("Цвет флага 2:") + 3));
        Play.Frames(2);
        Assert.Equal(World.FlagColors[2], c.flag2);
        Play.Click("Русский");
        Assert.Equal(3, c.style);
        Play.Click("Начать игру за страну");
        Assert.True(Play.Shows("Великая Республика Обм"));
        Assert.True(Play.Noted("Вы возглавили страну Великая Республика Обм"));
    }

    [Fact]
    public void J4_SpeedKeysButtonsAndPause()
    {
        Play.Game();
        int m = Play.W.month;
        Play.Frames(120);
        Assert.Equal(m, Play.W.month);                              // paused: no month passes
        Play.Key("space");
        Assert.Equal(1, Play.GM.speed);
        Play.Frames(120);                                           // 2 s at 0.6 months a second
        Assert.Equal(m + 1, Play.W.month);
        Play.Key("digit3");
        Assert.Equal(3, Play.GM.speed);
        Play.Click("×20");
        Assert.Equal(4, Play.GM.speed);
        m = Play.W.month;
        Play.Frames(30);                                            // 0.5 s at 20 months a second
        // 20 months a second for 0.5 s is about 10 months; the range 8 to 11 allows for frame
        // timing.
        Assert.InRange(Play.W.month - m, 8, 11);
        Play.Click("❚❚");
        Assert.Equal(0, Play.GM.speed);
        m = Play.W.month;
        Play.Frames(60);
        Assert.Equal(m, Play.W.month);
        Play.Key("space");
        Assert.Equal(1, Play.GM.speed);
    }

    [Fact]
    public void J5_BackToTheMainMenuAndTheDefeatCard()
    {
        Play.Game();
        Play.Click("Меню");
        Assert.True(Play.Shows("Несохранённый прогресс при выходе в меню пропадёт."));
        Play.Click("В главное меню");
        Assert.False(Play.GM.playing);
        Assert.Equal(0, Play.GM.menu);
        Assert.True(Play.Shows("Играть"));

        Play.Click("Играть");
        Play.Click(Play.W.countries[0].name);
        Play.Click("Начать игру за страну");
        Country me = Play.W.player, enemy = Play.W.countries[1];
        // Giving the capital tile to a neighbour makes the player's country fall at the next
        // month.
        Play.W.TransferTile(me.capital.x, me.capital.y, enemy);     // the capital falls
        Play.Months(1);
        Assert.False(me.alive);
        Assert.True(Play.Shows("Страна пала"));
        Assert.True(Play.Shows("Ваше государство прекратило существование."));
        Play.Click("В главное меню");
        Assert.False(Play.GM.playing);
        Assert.Equal(0, Play.GM.menu);
        // Leaving the defeat card builds a fresh world for the menu.
        Assert.NotSame(me, Play.W.countries[0]);                    // a fresh world waits in the menu
    }

    [Fact]
    public void J6_QuitFromTheMainMenu()
    {
        Play.Start();
        Assert.False(StandIn.QuitRequested);
        Play.Click("Выход");
        // The Выход button only sets StandIn's quit request.
        Assert.True(StandIn.QuitRequested);
    }

    /// <summary>
    /// Control number of the first control whose text equals the label exactly; First throws if
    /// none matches.
    /// </summary>
    static int Number(string text) => StandIn.Controls.First(c => c.Text == text).Number;

    static void Type(string field, string text)
    {
        // Only fields whose label matches exactly are used.
        StandIn.Type(StandIn.Controls.First(c => c.Kind == "field" && c.Text == field).Number, text);
        Play.Frames(2);
    }
}
