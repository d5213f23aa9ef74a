/*
 * Tests the network game over loopback. The GameManager is either the host, with NetSelfTest
 * joining, or the client, with FarHost answering. Each test takes a fresh port from FreePort,
 * drives menus through clicks, and waits with Until, which runs frames and sleeps briefly so
 * socket threads can deliver, failing after a real-time limit. Assertions compare lobby entries,
 * snapshot counts and Commands.Hash of the two worlds. Dispose stops every session after each test
 * so ports and the shared GameManager start the next test closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using WorldOfObmerex;
using Xunit;

/// <summary>
/// The network game on loopback (127.0.0.1, a free port), host and client in one process. The
/// scene holds one GameManager, so the other side is either the game's own headless client
/// NetSelfTest (when the GameManager hosts) or a bare NetSession host driven here (when the
/// GameManager joins). Every wait is bounded in real time.
/// </summary>
public class NetJobTests : IDisposable
{
    /// <summary>
    /// Set only by tests that join a FarHost; Dispose stops it when present.
    /// </summary>
    FarHost far;

    /// <summary>
    /// xUnit calls this after every test. The far host and the GameManager are checked for null
    /// because a test may not have created them.
    /// </summary>
    public void Dispose()
    {
        NetSelfTest.Stop();
        if (far != null) far.net.Stop();
        if (GameManager.I != null) GameManager.I.net.Stop();
    }

    static int FreePort()
    {
        // Port 0 makes the system choose a free port. The listener closes at once, leaving the
        // number for the test to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs frames until the condition holds; the network answers on its own threads, so the limit is real time.</summary>
    static void Until(Func<bool> cond, string what, double seconds = 5)
    {
        // A Stopwatch bounds the wait in wall time, because a frame count would not bound threads.
        // The 2 ms sleep gives those threads time between frames, and the screen text goes into
        // the failure message.
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what + "\n" + Play.Screen);
            Play.Frames(1);
            Thread.Sleep(2);
        }
    }

    /// <summary>Types into the text field drawn after the given label.</summary>
    static void TypeField(string label, string text)
    {
        // The field is found by its drawn text containing the label; First throws if no such field
        // is drawn.
        var f = StandIn.Controls.First(c => c.Kind == "field" && (c.Text ?? "").Contains(label));
        StandIn.Type(f.Number, text);
        Play.Frames(2);
    }

    /// <summary>Main menu → «Сетевая игра», the port typed in; the network screen is open.</summary>
    static void NetMenu(int port)
    {
        Play.Start();
        Play.Click("Сетевая игра");
        // The port is typed in so each test's host and client meet on that test's own port.
        TypeField("Порт:", port.ToString());
    }

    /// <summary>The game hosts from the menu and NetSelfTest joins, picking a country.</summary>
    static NetSelfTest HostWithClient(int port, int pick)
    {
        NetMenu(port);
        Play.Click("Создать игру");
        // pick is the country NetSelfTest chooses; J50 passes -1 to leave it unpicked.
        NetSelfTest.Join(port, pick);
        // Two lobby entries plus the client's first snapshot mean the client holds the lobby
        // world.
        Until(() => Play.GM.net.lobby.Count == 2 && NetSelfTest.I.snapshots == 1, "the client in the lobby");
        return NetSelfTest.I;
    }

    /// <summary>Hosted game started with the host as country 0 and NetSelfTest as country 1, paused.</summary>
    static NetSelfTest StartedGame(int port)
    {
        var t = HostWithClient(port, 1);
        // The host picks country 0 only after the client's pick of 1 has arrived.
        Until(() => Play.GM.net.lobby.Exists(l => l.id != 0 && l.country == 1), "the client's pick");
        Play.Click(Play.W.countries[0].name);
        Play.Click("Начать игру");
        // Speed 0 pauses the host so tests advance months only through Play.Months.
        Play.GM.SetSpeed(0);
        Until(() => t.country == 1 && t.w != null, "the started snapshot");
        return t;
    }

    /// <summary>The game joins from the menu a FarHost on the port; the lobby is open.</summary>
    FarHost JoinFarHost(int port)
    {
        // FarHost with seed 77 is already listening when the menu connects.
        far = new FarHost(port, 77);
        NetMenu(port);
        Assert.True(Play.Shows("127.0.0.1"));          // Settings' default address
        Play.Click("Подключиться");
        // FarHost has to be polled inside the wait, because otherwise nothing answers the join.
        Until(() => { far.Poll(); return Play.GM.menu == 4 && Play.Shows("Подключено. Выберите страну."); }, "the lobby");
        return far;
    }

    /// <summary>Frames with the FarHost polled, until the condition holds.</summary>
    void FarUntil(Func<bool> cond, string what, double seconds = 5)
    {
        // The same as Until, with FarHost polled on every round.
        Until(() => { far.Poll(); return cond(); }, what, seconds);
    }

    [Fact]
    public void J47_HostsAGameAndAClientEntersTheLobby()
    {
        int port = FreePort();
        NetMenu(port);
        // A port another program holds cannot be opened.
        var busy = new TcpListener(IPAddress.Loopback, port);
        // The listener holds the port while the host tries to open it, so the open fails. It is
        // released before the second try.
        busy.Start();
        Play.Click("Создать игру");
        busy.Stop();
        Assert.True(Play.Shows("Не удалось открыть порт " + port + ": "));
        Assert.False(Play.GM.net.Active);
        Play.Click("Создать игру");
        Assert.True(Play.GM.net.IsHost);
        Assert.True(Play.Shows("Вы — хост"));
        Assert.True(Play.Shows("Адрес для друзей: " + NetSession.LocalIp() + ":" + port));
        // Hosting stores the port in Settings.
        Assert.Equal(port, Settings.Port);
        NetSelfTest.Join(port, 1);
        Until(() => Play.GM.net.lobby.Count == 2, "the client in the lobby");
        Assert.True(Play.Shows("• Тестовый игрок"));
        Assert.True(Play.Shows("Тестовый игрок подключился"));
        Assert.True(Play.Noted("Тестовый игрок подключился к игре"));
        Until(() => NetSelfTest.I.snapshots == 1, "the lobby world on the client");
        // Equal hashes show the client received the host's lobby world.
        Assert.Equal(Commands.Hash(Play.W), Commands.Hash(NetSelfTest.I.w));
        // The host leaving the lobby closes the game for the client.
        Play.Click("Выйти из лобби");
        Assert.False(Play.GM.net.Active);
        Until(() => NetSelfTest.I.last == "disconnected: Хост закрыл игру", "the client told");
    }

    [Fact]
    public void J48_JoinsAHostFromTheNetworkMenu()
    {
        JoinFarHost(FreePort());
        Assert.True(Play.GM.net.IsClient);
        // The joining client gets id 1.
        Assert.Equal(1, Play.GM.net.myId);
        Assert.True(Play.Shows("Выберите страну и ждите, пока хост начнёт игру."));
        FarUntil(() => Play.Shows("★ Хост") && Play.Shows("• Игрок (вы)"), "both players listed");
        // The client shows the host's map.
        Assert.Equal(Commands.Hash(far.w), Commands.Hash(Play.W));
        Assert.Equal(2, far.net.lobby.Count);
    }

    [Fact]
    public void J48_ClientShowsWhyItCouldNotJoin()
    {
        int port = FreePort();
        // With reject set, OnPeerJoined answers with that reason instead of a snapshot.
        far = new FarHost(port, 77) { reject = "Партия уже началась — подключитесь до старта" };
        NetMenu(port);
        Play.Click("Подключиться");
        FarUntil(() => !Play.GM.net.Active && Play.GM.menu == 2, "the refusal");
        Assert.Equal("Партия уже началась — подключитесь до старта", Play.GM.toast);
        Assert.True(Play.Shows("Партия уже началась — подключитесь до старта"));
        // Stopping the host leaves nothing listening, so the next connect is refused at once with
        // its own message.
        far.net.Stop();

        // Nothing listens on the port: the connection is refused at once.
        Play.Click("Подключиться");
        Until(() => !Play.GM.net.Active, "the refused connection");
        Assert.StartsWith("Не удалось подключиться: ", Play.GM.netMessage);

        // A listener that takes the connection and drops it without a word.
        var drop = new TcpListener(IPAddress.Loopback, port);
        drop.Start();
        Play.Click("Подключиться");
        // Accepting and closing inside the wait gives the client a connection that opens and then
        // ends without a word.
        Until(() => { if (drop.Pending()) drop.AcceptTcpClient().Close(); return !Play.GM.net.Active; }, "the dropped connection");
        drop.Stop();
        Assert.Equal("Связь с хостом потеряна", Play.GM.netMessage);

        // A listener whose queue is full never answers: the client gives up after its timeout.
        var mute = new TcpListener(IPAddress.Loopback, port);
        // Backlog 0 plus client connects that are never accepted fill the queue, so the game's
        // connect waits for its own timeout. The loop stops early once a connect no longer
        // completes within 300 ms, and the wait allows 9 seconds.
        mute.Start(0);
        var fill = new List<TcpClient>();
        try
        {
            for (int i = 0; i < 4; i++)
            {
                var c = new TcpClient();
                fill.Add(c);
                if (!c.ConnectAsync(IPAddress.Loopback, port).Wait(300)) break;
            }
            Play.Click("Подключиться");
            Assert.True(Play.Shows("Подключение к 127.0.0.1:" + port));
            Until(() => !Play.GM.net.Active, "the connect timeout", 9);
            Assert.Equal("Хост не отвечает (проверьте адрес, порт и брандмауэр)", Play.GM.netMessage);
            Assert.True(Play.Shows("Хост не отвечает (проверьте адрес, порт и брандмауэр)"));
        }
        finally
        {
            // The fillers and the listener are closed even after a failed assertion, so later
            // tests find the port free.
            foreach (var c in fill) c.Close();
            mute.Stop();
        }
    }

    [Fact]
    public void J48_HostRefusesALateJoinerAndAnotherVersion()
    {
        int port = FreePort();
        NetMenu(port);
        Play.Click("Создать игру");
        Play.Click(Play.W.countries[0].name);
        Play.Click("Начать игру");
        // The game starts with only the host, so later joins are refused.
        Assert.True(Play.GM.playing);

        NetSelfTest.Join(port, 1);
        Until(() => NetSelfTest.I.last.StartsWith("disconnected"), "the late joiner refused");
        Assert.Equal("disconnected: Партия уже началась — подключитесь до старта", NetSelfTest.I.last);
        Assert.False(NetSelfTest.I.net.Active);
        // The refused peer leaves the lobby, and country 1 is not taken by a player.
        Until(() => Play.GM.net.lobby.Count == 1, "the late joiner gone");
        Assert.False(Play.W.countries[1].isPlayer);

        // A client with another protocol version is turned away with the reason.
        using (var raw = new TcpClient())
        {
            raw.Connect(IPAddress.Loopback, port);
            var s = raw.GetStream();
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // A Hello is built by hand: the message byte, a protocol version one higher than the
            // game's, and a name. It is sent after a 4-byte length from BitConverter.
            bw.Write((byte)Msg.Hello); bw.Write(NetSession.ProtocolVersion + 1); bw.Write("Старый");
            bw.Flush();
            s.Write(BitConverter.GetBytes((int)ms.Length), 0, 4);
            s.Write(ms.ToArray(), 0, (int)ms.Length);
            // At least 5 bytes means the length prefix and the message byte have arrived.
            Until(() => raw.Available >= 5, "the host's answer");
            var r = new BinaryReader(s);
            // The length is read and dropped; the Kick byte and the reason string follow it.
            r.ReadInt32();
            Assert.Equal(Msg.Kick, (Msg)r.ReadByte());
            Assert.Equal("Другая версия игры у хоста", r.ReadString());
        }
        Play.Frames(2);
        // The raw client never enters the lobby, which keeps only the host.
        Assert.Equal(1, Play.GM.net.lobby.Count);
    }

    [Fact]
    public void J49_LobbyPicksDifficultyYearAndNewMapReachTheClient()
    {
        int port = FreePort();
        var t = HostWithClient(port, 1);
        string c1 = Play.W.countries[1].name;
        // Waits until the country's row shows the client's name beside it.
        Until(() => Play.Shows(c1 + "   население") && StandIn.Controls.Any(c => c.Text.Contains(c1) && c.Text.Contains("— Тестовый игрок")), "the client's pick shown");
        Play.Click(c1);
        // A country taken by the client cannot be chosen by the host.
        Assert.Equal("Эту страну уже выбрал другой игрок", Play.GM.toast);
        Assert.Null(Play.GM.chosen);
        Play.Click(Play.W.countries[0].name);
        Assert.Same(Play.W.countries[0], Play.GM.chosen);
        // Difficulty index 3 and era index 2 must reach the client together with the host's pick
        // of country 0.
        Play.Click(Difficulty.Names[3]);
        Play.Click(TechDB.EraYears[2].ToString());
        Until(() => t.net.lobbyDifficulty == 3 && t.net.lobbyEra == 2
            && t.net.lobby.Exists(l => l.id == 0 && l.country == 0), "the host's settings on the client");

        // A new map sends a second snapshot and clears every pick, the host's included.
        Play.Click("Новая карта");
        Until(() => t.snapshots == 2 && t.net.lobby.TrueForAll(l => l.country == -1), "the new map on the client");
        Assert.Equal(Commands.Hash(Play.W), Commands.Hash(t.w));
        Assert.Null(Play.GM.chosen);
        Assert.True(Play.Shows("Выберите свою страну"));
    }

    [Fact]
    public void J49_ClientLobbyShowsHostSettingsAndTakenCountries()
    {
        JoinFarHost(FreePort());
        // FarHost's handler never broadcasts settings, so they are set on its lobby and broadcast
        // here.
        far.net.lobby[0].country = 0;
        far.net.lobbyDifficulty = 2;
        far.net.lobbyEra = 1;
        far.net.BroadcastLobby();
        // Difficulty 2 and era 1 must show on screen and be copied into the GameManager.
        FarUntil(() => Play.Shows("Сложность: Сложно   Год начала: 1850"), "the host's settings");
        Assert.Equal(2, Play.GM.difficulty);
        Assert.Equal(1, Play.GM.startEra);
        Assert.Contains(StandIn.Controls, c => c.Text.Contains(Play.W.countries[0].name) && c.Text.Contains("— Хост"));
        Play.Click(Play.W.countries[0].name);
        Assert.Equal("Эту страну уже выбрал другой игрок", Play.GM.toast);
        Assert.Null(Play.GM.chosen);
        // The pick reaches FarHost's OnPick, which records it and rebroadcasts the lobby, so the
        // client's own list shows it.
        Play.Click(Play.W.countries[1].name);
        FarUntil(() => far.net.lobby.Exists(l => l.id == 1 && l.country == 1), "the pick on the host");
        FarUntil(() => Play.Shows("• Игрок (вы) — " + Play.W.countries[1].name), "the pick in the client's list");
    }

    [Fact]
    public void J50_StartWaitsForEveryPickThenStartsOnBoth()
    {
        var t = HostWithClient(FreePort(), -1);
        Assert.True(Play.Shows("Выберите свою страну"));
        // Start stays disabled while any player lacks a country.
        Assert.False(StandIn.Controls.First(c => c.Text == "Начать игру").Enabled);
        Play.Click(Play.W.countries[0].name);
        Assert.True(Play.Shows("Не все игроки выбрали страну (Тестовый игрок)"));
        // The client's pick is sent as a raw Pick message for country 2.
        t.net.SendToServer(Msg.Pick, b => b.Write(2));
        Until(() => !Play.Shows("Не все игроки выбрали страну"), "the client's pick");
        Play.Click("Начать игру");
        Assert.True(Play.GM.playing);
        Assert.Same(Play.W.countries[0], Play.W.player);
        // Both chosen countries become players on the host, the client agrees, and the worlds hash
        // the same.
        Assert.True(Play.W.countries[2].isPlayer);
        Assert.True(Play.Shows("Хост: игроков 2"));
        Until(() => t.country == 2, "the started game on the client");
        Assert.True(t.w.countries[0].isPlayer && t.w.countries[2].isPlayer);
        Assert.Equal(Commands.Hash(Play.W), Commands.Hash(t.w));
    }

    [Fact]
    public void J51_ClientCommandsTicksAndHashesAgreeWithTheHost()
    {
        var t = StartedGame(FreePort());
        var hc = Play.W.countries[1];
        // Research, market, diplomacy and a building from the client run on the host and come back.
        var tech = TechDB.All.First(d => hc.CanResearch(d) && Play.W.TechYearOk(d));
        t.Send(Command.Make(Op.Research, 0, 0, 0, 0, tech.id));
        t.Send(Command.Make(Op.MarketBuy, (int)Res.Grain, 0, 0, 0, "", 10f));
        t.Send(Command.Make(Op.Gift, 2, 0, 0, 0, "", 100f));
        var farm = BuildingDB.ById["farm"];
        int bx = -1, by = -1;
        // Scans row by row for the first tile of country 1 where a farm may be placed and nothing
        // is missing. The loops stop once bx is set.
        for (int y = 0; y < Play.W.map.H && bx < 0; y++)
            for (int x = 0; x < Play.W.map.W && bx < 0; x++)
                if (Play.W.map.owner[Play.W.map.Idx(x, y)] == 1 && Play.W.CanPlace(farm, x, y, hc) == null && Play.W.MissingFor(hc, farm) == null) { bx = x; by = y; }
        Assert.True(bx >= 0);
        int blds = hc.buildings.Count;
        float grain = hc.stock[Res.Grain];
        t.Send(Command.Make(Op.Build, bx, by, 0, 0, "farm"));
        // cmds counts commands echoed back to the client, so 4 means all four returned.
        Until(() => t.cmds == 4, "the commands back on the client");
        Assert.Same(tech, hc.researching);
        Assert.Same(tech, t.w.countries[1].researching);
        Assert.Equal(blds + 1, hc.buildings.Count);
        Assert.Equal(blds + 1, t.w.countries[1].buildings.Count);
        // The purchase raises grain and both copies agree. The gift raises relations between
        // countries 1 and 2 on both sides.
        Assert.True(hc.stock[Res.Grain] > grain && hc.stock[Res.Grain] == t.w.countries[1].stock[Res.Grain]);
        Assert.True(Play.W.diplo.rel[1, 2] > 0 && Play.W.diplo.rel[1, 2] == t.w.diplo.rel[1, 2]);
        Assert.Equal(Commands.Hash(Play.W), Commands.Hash(t.w));

        // Speed asked by the client is the host's.
        t.Send(Command.Make(Op.Speed, 3));
        // Speed requested by the client is applied on the host; the host is then paused again.
        Until(() => Play.GM.speed == 3, "the client's speed on the host");
        Play.GM.SetSpeed(0);

        // A year of the host's clock: the client ticks on the host's Tick messages and checks the yearly hash.
        Play.Months(12);
        // Twelve host months must give the client 12 ticks and one passed yearly hash check.
        Until(() => t.ticks == 12 && t.hashOk == 1, "the year on the client");
        Assert.Equal(Play.W.month, t.w.month);
        string rep = t.Report();
        // The client's hash is expected to equal the host's, so both fields in the report use
        // Commands.Hash(Play.W).
        Assert.Contains("host month=12 client month=12 hostHash=" + Commands.Hash(Play.W) + " clientHash=" + Commands.Hash(Play.W), rep);
        Assert.Contains("hashBad=0", rep);

        // A forced divergence: the next yearly hash differs, the client asks for the world and gets it.
        t.w.countries[3].stock[Res.Money] += 500f;
        Play.Months(12);
        Until(() => t.hashBad == 1 && t.snapshots == 3, "the resync");
        Assert.Equal(1, Play.GM.resyncs);
        Until(() => t.w.month == Play.W.month, "the client at the host's month");
        Assert.Equal(Commands.Hash(Play.W), Commands.Hash(t.w));
    }

    [Fact]
    public void J51_ClientFollowsTheHostsClockAndResyncsOnAMismatch()
    {
        JoinFarHost(FreePort());
        // The pick and the start are driven by hand: country 1 for the client, both countries
        // marked as players, then a started snapshot.
        far.OnPick(1, 1);
        far.w.countries[0].isPlayer = far.w.countries[1].isPlayer = true;
        far.net.SendSnapshot(1, SaveSystem.ToBytes(far.w), 1, true);
        FarUntil(() => Play.GM.playing, "the started game");
        Assert.Same(Play.W.countries[1], Play.W.player);
        Assert.True(Play.Noted("Сетевая игра началась. Вы управляете страной " + Play.W.player.name + "."));
        Assert.True(Play.Shows("Сеть: игроков 2"));

        // The client's speed key asks the host; the client's clock stays on the host's.
        Play.Key("digit3");
        // The key only sends a Speed command to the host; the client's speed changes when the host
        // broadcasts it.
        FarUntil(() => far.got.Exists(c => c.op == Op.Speed && c.i[0] == 3 && c.c == 1), "the speed request");
        far.net.Broadcast(Msg.Speed, b => b.Write(3));
        FarUntil(() => Play.GM.speed == 3, "the host's speed");
        // Thirty frames at speed 3 leave the client at month 0, because its month moves only on
        // Tick.
        Play.Frames(30);
        Assert.Equal(0, Play.W.month);
        // The host ticks its own world and broadcasts each new month. The client follows to month
        // 2 with a matching hash.
        for (int i = 0; i < 2; i++) { far.w.Tick(); int m = far.w.month; far.net.Broadcast(Msg.Tick, b => b.Write(m)); }
        FarUntil(() => Play.W.month == 2, "the host's ticks");
        Assert.Equal(Commands.Hash(far.w), Commands.Hash(Play.W));

        // A Tick for another month than the client reaches asks for the host's world too.
        far.net.Broadcast(Msg.Tick, b => b.Write(5));
        FarUntil(() => far.resyncs == 1, "the resync request after a month mismatch");
        Assert.Equal("Синхронизация с хостом…", Play.GM.toast);
        FarUntil(() => Play.W.month == 2, "the host's world again");

        // A hash that differs brings a full snapshot from the host.
        far.net.Broadcast(Msg.Hash, b => { b.Write(2); b.Write(12345L); });
        FarUntil(() => far.resyncs == 2, "the resync request");
        Assert.Equal("Мир разошёлся с хостом — синхронизация…", Play.GM.toast);
        Assert.Equal(1, Play.GM.resyncs);
        Play.Frames(5);
        Assert.True(Play.GM.playing);
        Assert.True(Play.Shows("Сеть: игроков 2, синхр. 1"));
        long h = Commands.Hash(far.w);
        // A matching hash afterwards asks for nothing more, as both counters show.
        far.net.Broadcast(Msg.Hash, b => { b.Write(2); b.Write(h); });
        Play.Frames(5);
        far.Poll();
        Assert.Equal(1, Play.GM.resyncs);
        Assert.Equal(2, far.resyncs);
    }

    [Fact]
    public void J52_ChatBothWays()
    {
        var t = StartedGame(FreePort());
        var heard = new List<string>();
        // The client's notifications are collected to see the host's chat line arrive.
        t.w.onNotify = (c, m, k) => heard.Add(m);
        // The first Enter opens the chat field and the second sends the typed line.
        Play.Key("enter");
        TypeField("Сообщение всем игрокам", "Привет, соседи");
        Play.Key("enter");
        Assert.True(Play.Noted(Play.W.countries[0].name + ":</color> Привет, соседи"));
        Until(() => heard.Exists(m => m.EndsWith(Play.W.countries[0].name + ":</color> Привет, соседи")), "the host's line on the client");

        // A Chat command from the client must show in the host's log and on its screen.
        t.Send(Command.Make(Op.Chat, 0, 0, 0, 0, "И тебе привет"));
        Until(() => Play.Noted(Play.W.countries[1].name + ":</color> И тебе привет"), "the client's line on the host");
        Assert.True(Play.Shows(Play.W.countries[1].name + ": И тебе привет"));
    }

    [Fact]
    public void J53_LeavingPlayerHandsTheCountryToTheComputer()
    {
        var t = StartedGame(FreePort());
        string name = Play.W.countries[1].name;
        Assert.True(Play.W.countries[1].isPlayer);
        // Stopping NetSelfTest drops the client, and the host hands its country to the computer.
        NetSelfTest.Stop();
        Until(() => !Play.W.countries[1].isPlayer, "the leaver's country to the computer");
        Assert.True(Play.Noted("Игрок за страну " + name + " вышел из игры — ею управляет компьютер."));
        Assert.Equal("Игрок отключился", Play.GM.netMessage);
        Assert.Equal(1, Play.GM.net.lobby.Count);
        // A month then runs with the computer in control of that country.
        Play.Months(1);
        // The host leaves through the game menu.
        Play.Key("escape");
        Play.Click("В главное меню");
        Assert.False(Play.GM.net.Active);
        Assert.Equal(0, Play.GM.menu);
    }

    [Fact]
    public void J53_ClientLeavesTheLobbyAndSeesTheHostClose()
    {
        int port = FreePort();
        JoinFarHost(port);
        // Leaving reaches FarHost as OnPeerLeft and removes the client from its lobby.
        Play.Click("Выйти из лобби");
        Assert.False(Play.GM.net.Active);
        FarUntil(() => far.left == 1 && far.net.lobby.Count == 1, "the host sees the client leave");

        // Joining again on the same port must work after leaving.
        Play.Click("Сетевая игра");
        Play.Click("Подключиться");
        FarUntil(() => Play.GM.menu == 4 && far.net.lobby.Count == 2, "joined again");
        // Stopping the host drops the client with the host-closed message.
        far.net.Stop();
        Until(() => !Play.GM.net.Active, "the host gone");
        Assert.Equal("Хост закрыл игру", Play.GM.toast);
        Assert.True(Play.Shows("Хост закрыл игру"));
    }

    /// <summary>
    /// The far side when the GameManager is the client: a bare NetSession host polled between
    /// frames; it answers with the same messages the game's host sends.
    /// </summary>
    sealed class FarHost : NetSession.IHandler
    {
        public readonly NetSession net = new NetSession();
        public readonly World w = new World();
        /// <summary>
        /// Commands from peers, kept so tests can look for a request.
        /// </summary>
        public readonly List<Command> got = new List<Command>();
        /// <summary>
        /// Counters of resync requests and of peers that left.
        /// </summary>
        public int resyncs, left;
        /// <summary>
        /// When set, every joiner is refused with this text.
        /// </summary>
        public string reject;

        public FarHost(int port, int seed)
        {
            // An empty onNotify gives the world's notifications nowhere to go. Host returns null
            // on success, which the assertion requires.
            w.onNotify = (c, m, k) => { };
            w.Setup(seed);
            Assert.Null(net.Host(port, "Хост"));
        }

        /// <summary>
        /// Hands received messages to this object's handler methods; nothing is handled between
        /// calls.
        /// </summary>
        public void Poll() { net.Poll(this); }

        public void OnPeerJoined(int id, string name)
        {
            // Otherwise it sends the lobby world as an unstarted snapshot for country -1, then the
            // lobby to everyone.
            if (reject != null) { net.SendToPeer(id, Msg.Reject, b => b.Write(reject)); return; }
            net.SendSnapshot(id, SaveSystem.ToBytes(w), -1, false);
            net.BroadcastLobby();
        }
        public void OnPeerLeft(int id, int country) { left++; }
        public void OnPick(int id, int country)
        {
            // Records the pick in the lobby and on the peer's session, then rebroadcasts so the
            // client sees it.
            net.lobby.Find(l => l.id == id).country = country;
            net.SetPeerCountry(id, country);
            net.BroadcastLobby();
        }
        public void OnCommandFromPeer(int id, Command c) { got.Add(c); }
        public void OnResyncRequest(int id)
        {
            // Counts the request and answers with a started snapshot for the peer's chosen
            // country.
            resyncs++;
            net.SendSnapshot(id, SaveSystem.ToBytes(w), net.lobby.Find(l => l.id == id).country, true);
        }
        /// <summary>
        /// The client-side callbacks do nothing, because this object only hosts.
        /// </summary>
        public void OnLobby() { }
        public void OnWelcome(int id) { }
        public void OnSnapshot(byte[] world, int country, bool started) { }
        public void OnCommand(Command c) { }
        public void OnTick(int month) { }
        public void OnSpeed(int speed) { }
        public void OnHash(int month, long hash) { }
        public void OnDisconnected(string reason) { }
    }
}
