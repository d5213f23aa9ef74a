/*
 * Checks that Pathfinder.Find on an all-plains map returns a path that starts at its start tile,
 * detours through the one gap in a water wall, and returns null once the gap is closed; the cost
 * delegate returns -1 for water, which the test expects to be impassable.
 */
using WorldOfObmerex;
using Xunit;

public class PathfinderTests
{
    static MapData Land(int w, int h)
    {
        var m = new MapData(w, h);
        for (int i = 0; i < w * h; i++) m.biome[i] = Biome.Plains;
        return m;
    }

    [Fact]
    public void FindsAStraightPathBetweenTwoLandTilesAndGoesAroundWater()
    {
        var m = Land(10, 10);
        var straight = Pathfinder.Find(m, 1, 5, 8, 5, (x, y) => m.IsWater(x, y) ? -1f : 1f, false);
        // From x 1 to x 8 on row 5 is eight tiles, counting both ends.
        Assert.Equal(8, straight.Count);
        Assert.Equal(new UnityEngine.Vector2Int(1, 5).ToString(), straight[0].ToString());

        for (int y = 0; y < 9; y++) m.biome[m.Idx(5, y)] = Biome.Ocean;   // a wall of water with a gap at y = 9
        var around = Pathfinder.Find(m, 1, 5, 8, 5, (x, y) => m.IsWater(x, y) ? -1f : 1f, false);
        Assert.Contains(around, p => p.x == 5 && p.y == 9);
        Assert.DoesNotContain(around, p => m.IsWater(p.x, p.y));

        m.biome[m.Idx(5, 9)] = Biome.Ocean;
        Assert.Null(Pathfinder.Find(m, 1, 5, 8, 5, (x, y) => m.IsWater(x, y) ? -1f : 1f, false));
    }
}
