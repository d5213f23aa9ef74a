/*
 * Drives a whole game through the Play and StandIn helpers to check the camera, map texture, scene
 * objects and audio. Each test starts a game, sends keys, clicks and mouse moves, advances frames
 * or game months, and then reads scene objects, render settings and the map texture. Objects are
 * found by their GameObject names, and MapRenderer's private pixel buffer is read by reflection,
 * so renaming either breaks these tests. The helpers at the end pick tiles by searching outward
 * from the player's capital, so which tile is chosen depends on the map the game seed produces.
 * Pausing matters: several checks toggle the pause with space and expect motion to stop while
 * paused.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

// Nothing is drawn or heard on the stand-in: these tests show that the picture and sound code
// ran — the camera moved, the map texture was repainted, objects were made and animated, a clip
// got its samples.
public class PictureSoundJobTests
{
    [Fact]
    public void J62_CameraPansOrbitsZoomsAndJumpsFromTheMinimap()
    {
        Play.Game();
        CameraController cam = Play.GM.cam;
        Play.Frames(60);                                            // the focus on the capital settles
        // These baselines are taken after the settle. lens is compared at the end to show that the
        // camera object itself moved, not only the pivot.
        Vector3 pivot = cam.pivot, lens = Camera.main.transform.position;
        float yaw = cam.yaw, dist = cam.distance, pitch = cam.pitch;
        // Each call presses both keys. Eight rounds are expected to pan the pivot more than 3
        // units and turn it more than 5 degrees.
        for (int i = 0; i < 8; i++) Play.Key("d", "e");
        Play.Frames(30);
        Assert.True(Vector3.Distance(pivot, cam.pivot) > 3f);
        Assert.True(cam.yaw > yaw + 5f);
        // The cursor is placed and a frame is run before the scroll, so the zoom starts from a
        // known cursor position.
        StandIn.MouseTo(new Vector2(640f, 360f));
        Play.Frames(1);
        StandIn.Scroll(-2f);                                        // zoom out
        Play.Frames(30);
        Assert.True(cam.distance > dist * 1.2f);
        // Yaw is rebased after the zoom so that the orbit check measures only the drag.
        yaw = cam.yaw;
        StandIn.MouseDown(1);                                       // a right-button drag orbits
        Play.Frames(1);
        // The drag from (640, 360) to (700, 340) is 60 pixels right and 20 up. The asserts expect
        // this to add exactly 15 degrees of yaw and 4 of pitch, to two decimals.
        StandIn.MouseTo(new Vector2(700f, 340f));
        Play.Frames(1);
        StandIn.MouseUp(1);
        Play.Frames(1);
        Assert.Equal(yaw + 15f, cam.yaw, 2);
        Assert.Equal(pitch + 4f, cam.pitch, 2);
        StandIn.MouseTo(new Vector2(1182f, 98f));                   // the minimap's centre
        StandIn.MouseClick(0);
        Play.Frames(2);
        MapData map = Play.W.map;
        // A click at the minimap's centre should put the pivot at half the world's width and
        // height, to one decimal.
        Assert.Equal(map.WorldW / 2f, cam.pivot.x, 1);
        Assert.Equal(map.WorldH / 2f, cam.pivot.z, 1);
        Assert.NotEqual(lens, Camera.main.transform.position);
    }

    [Fact]
    public void J63_PoliticalAndTerrainMapsRepaintTheTexture()
    {
        Play.Game();
        // This snapshot is taken on the terrain view the game starts in.
        Color32[] terrain = Pixels();
        Play.Key("m");
        Assert.True(Play.GM.mapR.political);
        Assert.True(Differ(terrain, Pixels()) > terrain.Length / 4);   // owned land gets its country's tint
        Play.Click("Границы [M]");
        Assert.False(Play.GM.mapR.political);
        // Turning the political view off must restore every terrain pixel exactly, so no trace of
        // the tint may remain.
        Assert.Equal(0, Differ(terrain, Pixels()));
    }

    [Fact]
    public void J64_MapShowsFrontsAndCityLabels()
    {
        Country p = Play.Game();
        Assert.True(Play.Shows("★ " + p.capital.name));
        // The front colour is matched on RGB only, through Same, and no pixel has it before any
        // war.
        Color32 red = new Color(0.9f, 0.08f, 0.05f, 1f);
        Assert.Equal(0, Pixels().Count(c => Same(c, red)));
        Country foe = Neighbour(out _, out _);
        // Exec returns a status string, and its exact text is checked.
        Assert.Equal("Война объявлена", Play.GM.Exec(Command.Make(Op.DeclareWar, foe.id, 0, 0, 0, "")));
        Play.Frames(2);
        Assert.True(Pixels().Count(c => Same(c, red)) > 0);        // a red ring along the front
        // Three scroll steps of -3 zoom far out, and the 60 frames let the distance settle past
        // 120.
        for (int i = 0; i < 3; i++) { StandIn.Scroll(-3f); Play.Frames(2); }
        Play.Frames(60);
        Assert.True(Play.GM.cam.distance > 120f);
        Assert.True(Play.Shows(p.name.ToUpper()));                 // far out a capital reads as its country
        Assert.False(Play.Shows("★ " + p.capital.name));
    }

    [Fact]
    public void J65_VehiclesDriveAlongANewRoad()
    {
        Country p = Play.Game();
        BuildingDef village = BuildingDB.Get("village");
        // The build panel is opened and the village item is picked by its labels before the map
        // click.
        Play.Key("b");
        Play.Click("Жильё");
        Play.Click("Посёлок (новое поселение)");
        // CanPlace returning null counts as allowed. The spot must also be at least 4 from the
        // capital by Military.Dist.
        Vector2Int spot = Spot(p, (x, y) => Play.W.CanPlace(village, x, y, p) == null && Military.Dist(x, y, p.capital.x, p.capital.y) >= 4);
        Play.Key("b");                                              // the panel closes, the tool stays
        Look(spot.x, spot.y);
        Play.LeftClickTile(spot.x, spot.y);
        // The village is founded over time: up to ten months are stepped, stopping as soon as the
        // country has a second city.
        for (int i = 0; i < 10 && p.cities.Count < 2; i++) Play.Months(1);
        Assert.True(Play.Noted("Основан новый посёлок"));
        Play.Key("b");
        Play.Click("Инфраструктура");
        Play.Click("Автодорога между городами");
        Play.Key("b");
        // The road tool takes two clicks, one on each city, and the first click must prompt for
        // the second.
        Look(p.capital.x, p.capital.y);
        Play.LeftClickTile(p.capital.x, p.capital.y);
        Assert.True(Play.Shows("Теперь выберите второй город"));
        Look(spot.x, spot.y);
        Play.LeftClickTile(spot.x, spot.y);
        // Assert.Single checks that exactly one route exists and also returns it.
        Route road = Assert.Single(Play.W.routes);
        GameObject strip = GameObject.Find("Road");
        Assert.True(strip.GetComponent<MeshFilter>().sharedMesh.vertices.Length > 0);
        Transform car = GameObject.Find("Vehicle").transform;
        Vector3 at = car.position;
        Play.Frames(10);
        Assert.Equal(at, car.position);                             // paused: the traffic stands
        Play.Key("space");
        Play.Frames(30);
        Assert.True(Vector3.Distance(at, car.position) > 0.5f);
        // The car should stay no farther from the road's first point than the road is long.
        Assert.True(Vector3.Distance(road.pts[0], car.position) < road.length);
    }

    [Fact]
    public void J66_UnitTokensFollowTheirUnits()
    {
        Country p = Play.Game();
        Play.Frames(60);                                            // the camera settles over the capital
        MilUnit u = p.mil.units[0];
        GameObject token = GameObject.Find(u.name);
        int x0 = u.x, y0 = u.y;
        Vector3 c = Play.W.map.Center(x0, y0);
        // sqrMagnitude under 4 means the token is within 2 units of the tile centre in the
        // horizontal plane. Height is ignored.
        Assert.True(new Vector2(token.transform.position.x - c.x, token.transform.position.z - c.z).sqrMagnitude < 4f);
        Assert.True(token.transform.GetChild(0).gameObject.activeSelf);     // close up: the formation
        Play.LeftClickTile(u.x, u.y);
        Assert.Same(u, Play.GM.selUnit);
        Assert.True(GameObject.Find("UnitSelection").activeSelf);
        // The target is a land tile three columns east of the unit and at most one row off.
        Vector2Int to = Spot(p, (x, y) => !Play.W.map.IsWater(x, y) && x - u.x == 3 && System.Math.Abs(y - u.y) <= 1);
        Play.RightClickTile(to.x, to.y);
        // The months move the unit in the simulation, and the extra frames let the token catch up.
        Play.Months(3);
        Play.Frames(60);
        Assert.True(u.x != x0 || u.y != y0);
        Vector3 now = Play.W.map.Center(u.x, u.y);
        Assert.True(new Vector2(token.transform.position.x - now.x, token.transform.position.z - now.z).sqrMagnitude < 4f);
        // Two zoom-out steps should switch the token's visible child from 0 to 1.
        for (int i = 0; i < 2; i++) { StandIn.Scroll(-3f); Play.Frames(2); }
        Play.Frames(60);
        Assert.True(token.transform.GetChild(1).gameObject.activeSelf);     // far out: the counter
        Assert.False(token.transform.GetChild(0).gameObject.activeSelf);
    }

    [Fact]
    public void J66_AirRaidsAndANuclearBlastAreShown()
    {
        Country p = Play.Game(1234, false, "1950");
        // tx, ty is the enemy tile at the border nearest the capital. It serves as both the raid
        // target and the strike target.
        Country foe = Neighbour(out int tx, out int ty);
        Play.GM.Exec(Command.Make(Op.DeclareWar, foe.id, 0, 0, 0, ""));
        // a bomber wing on a raid over the enemy tile next to the border
        MilUnit wing = new MilUnit { t = TemplateDB.Get("bomber"), owner = p, name = "1-е бомбардировочное крыло",
            x = p.capital.x, y = p.capital.y, mission = Mission.Bombing, ax = tx, ay = ty };
        // The wing is added straight to the unit list, so its raid appears once the game is
        // unpaused.
        p.mil.units.Add(wing);
        Play.Key("space");
        Play.Frames(2);
        // The raid object is looked up by "Raid " followed by the wing's name.
        Transform raid = GameObject.Find("Raid " + wing.name).transform;
        Vector3 at = raid.position;
        Play.Frames(30);
        Assert.True(Vector3.Distance(at, raid.position) > 0.1f);
        Play.Key("space");

        // One warhead is granted so that the strike option can be used.
        p.mil.nukes = 1;
        Play.Click("Армия");
        Play.Click("Ядерный удар");
        Assert.Equal(Tool.Nuke, Play.GM.tool);
        Play.Click("Армия");
        Look(tx, ty);
        Play.LeftClickTile(tx, ty);
        Assert.True(Play.Noted(p.name + " нанесла ядерный удар по территории страны " + foe.name));
        GameObject blast = GameObject.Find("NukeFx");
        Assert.NotNull(blast);
        // A source with pitch 0.8 is taken as the blast sound. The search includes inactive
        // children.
        Assert.Contains(Sources(), s => s.pitch == 0.8f);           // the boom
        float top = blast.transform.GetChild(1).localPosition.y;
        Play.Frames(60);
        Assert.True(blast.transform.GetChild(1).localPosition.y > top);   // the fireball rises
        // A single 11-second frame steps past the effect's lifetime in one go.
        StandIn.RunFrame(11f);
        Play.Frames(1);
        Assert.Null(GameObject.Find("NukeFx"));                    // gone after ten seconds
    }

    [Fact]
    public void J67_DayNightRainAndFog()
    {
        Play.Game();
        EnvironmentFx env = Play.GM.env;
        float t = env.timeOfDay;
        Play.Frames(30);
        Assert.Equal(t, env.timeOfDay);                             // paused: the sun stands
        Assert.True(RenderSettings.sun.intensity > 1f);             // morning
        Color fog = RenderSettings.fogColor;
        Play.Key("space");
        // If 75 seconds moves the clock by 0.5, a full day takes 150 seconds of frame time.
        StandIn.RunFrame(75f);                                      // half a day
        Play.Frames(1);
        Assert.Equal(t + 0.5f, env.timeOfDay, 2);
        Assert.True(RenderSettings.sun.intensity < 0.3f);           // night
        Assert.True(RenderSettings.fogColor.b < fog.b);
        env.raining = true;
        Play.Frames(60);
        ParticleSystem rain = GameObject.Find("Rain").GetComponent<ParticleSystem>();
        Assert.True(rain.emission.rateOverTime.constantMax > 100f);
        // The rain is expected to follow the camera pivot on x.
        Assert.Equal(Play.GM.cam.pivot.x, rain.transform.position.x, 1);
        // Fog end is expected to be 900 plus four times the camera distance. For example, a
        // distance of 50 gives 900 + 200 = 1100.
        Assert.Equal(900f + Play.GM.cam.distance * 4f, RenderSettings.fogEndDistance, 1);
    }

    [Fact]
    public void J68_MusicPerEraBattleSoundsAndMute()
    {
        Country p = Play.Game(1234, false, "1950");
        AudioSource music = Play.GM.GetComponent<AudioSource>();
        var clock = Stopwatch.StartNew();
        // The era's clip may take many frames to appear. Frames are stepped with short sleeps
        // until that clip is set or 30 seconds of wall time pass, and a slower result fails the
        // assert below.
        while ((music.clip == null || music.clip.name != "music" + p.era) && clock.ElapsedMilliseconds < 30000)
        {
            StandIn.RunFrame(1f / 60f);
            Thread.Sleep(5);
        }
        Assert.Equal("music" + p.era, music.clip.name);             // composed for the player's era
        Assert.True(music.clip.length > 10f);
        Assert.True(music.isPlaying && music.loop);
        StandIn.RunFrame(3f);
        Play.Frames(1);
        // After three seconds the volume is expected to be fully faded in, at 0.22 times the music
        // setting.
        Assert.Equal(0.22f * Settings.Music, music.volume, 3);      // faded in

        // Marking the first unit as in combat and unpausing should start battle sounds.
        p.mil.units[0].inCombat = true;                             // a fight by the capital
        Play.Key("space");
        Play.Frames(20);
        // The first two sources are skipped. A shot is any later source whose pitch is not 1.
        Assert.Contains(Sources().Skip(2), s => s.pitch != 1f);     // shots fired

        // The same button toggles mute, moving AudioListener.volume between 0 and 1.
        Play.Click("♪");
        Assert.True(AudioFx.Muted);
        Assert.Equal(0f, AudioListener.volume);
        Play.Click("♪");
        Assert.False(AudioFx.Muted);
        Assert.Equal(1f, AudioListener.volume);
    }

    /// <summary>The camera jumps over a tile, as a minimap click does.</summary>
    static void Look(int x, int y)
    {
        // The frames after the jump let the camera settle before a tile click is aimed.
        Play.GM.cam.Jump(Play.W.map.Center(x, y));
        Play.Frames(30);
    }

    static List<AudioSource> Sources()
    {
        var list = new List<AudioSource>();
        // The true argument also collects sources on inactive objects.
        Play.GM.GetComponentsInChildren(true, list);
        return list;
    }

    /// <summary>A copy of the map texture's pixels as MapRenderer last painted them.</summary>
    static Color32[] Pixels()
    {
        // The field is private, so it is read by reflection. The clone keeps the snapshot from
        // changing with later repaints.
        return (Color32[])((Color32[])typeof(MapRenderer).GetField("pixels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Play.GM.mapR)).Clone();
    }

    /// <summary>
    /// Alpha is ignored, and only RGB is compared.
    /// </summary>
    static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

    /// <summary>
    /// Counts the indices whose RGB differ. b must be at least as long as a.
    /// </summary>
    static int Differ(Color32[] a, Color32[] b)
    {
        int n = 0;
        for (int i = 0; i < a.Length; i++) if (!Same(a[i], b[i])) n++;
        return n;
    }

    /// <summary>The land neighbour of the player nearest the capital, and its tile at the border.</summary>
    static Country Neighbour(out int tx, out int ty)
    {
        World w = Play.W;
        MapData m = w.map;
        Country p = w.player;
        Vector2Int best = Spot(p, (x, y) =>
        {
            // A candidate must be a land tile owned by another country, with the player owning at
            // least one of its four side neighbours. m.In guards against stepping off the map
            // edge.
            int o = m.owner[m.Idx(x, y)];
            if (o < 0 || o == p.id || m.IsWater(x, y)) return false;
            return m.In(x + 1, y) && m.owner[m.Idx(x + 1, y)] == p.id || m.In(x - 1, y) && m.owner[m.Idx(x - 1, y)] == p.id
                || m.In(x, y + 1) && m.owner[m.Idx(x, y + 1)] == p.id || m.In(x, y - 1) && m.owner[m.Idx(x, y - 1)] == p.id;
        });
        tx = best.x; ty = best.y;
        // The owner value is used directly as an index into w.countries.
        return w.countries[m.owner[m.Idx(tx, ty)]];
    }

    /// <summary>The tile nearest the player's capital that fits.</summary>
    static Vector2Int Spot(Country p, System.Func<int, int, bool> fits)
    {
        MapData m = Play.W.map;
        // Tries distances 0 to 63 in turn. For each d it scans the square of half-width d around
        // the capital and tests only tiles whose Military.Dist equals d, so nearer tiles win and
        // ties go to the lowest row, then the lowest column.
        for (int d = 0; d < 64; d++)
            for (int y = p.capital.y - d; y <= p.capital.y + d; y++)
                for (int x = p.capital.x - d; x <= p.capital.x + d; x++)
                    if (Military.Dist(x, y, p.capital.x, p.capital.y) == d && m.In(x, y) && fits(x, y)) return new Vector2Int(x, y);
        // Reached when no tile within distance 63 fits.
        throw new Xunit.Sdk.XunitException("no tile fits");
    }
}
