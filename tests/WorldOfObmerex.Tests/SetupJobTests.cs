using WorldOfObmerex;
using Xunit;

public class SetupJobTests
{
    [Fact]
    public void J1_StartsASinglePlayerGameFromTheMenu()
    {
        Play.Start();
        Play.Click("Играть");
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
}
