/*
 * Runs a TCP game session in one of two roles, chosen by calling Host or Join. Background threads
 * only accept or connect; they pass the new socket to the main thread through the accepted queue
 * or pendingClient. Poll, called on the main thread, takes those sockets, drains each peer's inbox
 * and dispatches decoded messages to an IHandler. Every message is one Msg type byte followed by a
 * body from Pack's BinaryWriter, and each reader reads fields in the writer's order. A peer's
 * country also marks its state: -2 means still in handshake, and only peers at -1 or above get
 * broadcasts, handler calls and a place in PeerIds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WorldOfObmerex
{
    /// <summary>
    /// Сетевая сессия. Хост — центральный сервер (процесс игры целиком); клиент — геймплейный
    /// прокси: его действия уходят хосту, мировой снимок и принятие ходов живут на хосте.
    /// Очередь входящих — потокобезопасная, разбирается в главном потоке (Poll).
    /// </summary>
    public class NetSession
    {
        /// <summary>
        /// Sent in Hello; the host kicks any client whose number differs, so change it whenever a
        /// message layout changes.
        /// </summary>
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Host and Join both call Stop first, so these two flags are never set together by this
        /// class.
        /// </summary>
        public bool IsHost;
        public bool IsClient;
        public bool Active { get { return IsHost || IsClient; } }

        /// <summary>Свой id: у хоста 0, у клиента присваивается при Welcome.</summary>
        public int myId;

        /// <summary>Эра партии: 0 — базовая, 1 — Смута. Задаёт хост.</summary>
        public int lobbyEra;

        // ---------------- сервер (хост) ----------------

        private TcpListener listener;
        /// <summary>
        /// The loop ends when Stop stops the listener: the blocked AcceptTcpClient then throws, and
        /// the catch swallows it.
        /// </summary>
        private Thread acceptThread;
        /// <summary>
        /// Besides guarding the list, this object is the lock for pendingClient and the joinAttempt
        /// increment in Stop and the connect thread.
        /// </summary>
        private readonly List<NetPeer> peers = new List<NetPeer>();
        /// <summary>
        /// Filled by the accept thread and emptied only in Poll, so NetPeer objects are created on
        /// the main thread.
        /// </summary>
        private readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
        /// <summary>
        /// Starts at 1 because the host is 0, and Stop never resets it, so ids keep growing across
        /// sessions in one process.
        /// </summary>
        private int nextId = 1;

        // ---------------- клиент ----------------

        private NetPeer server;
        /// <summary>
        /// Set by Join and cleared when the connect thread ends, whether it succeeded, timed out or
        /// threw.
        /// </summary>
        private volatile bool connecting;
        /// <summary>
        /// Written by the connect thread only if its attempt is still current; Poll reports it once
        /// through OnDisconnected and clears it.
        /// </summary>
        private volatile string connectError;
        private TcpClient pendingClient;
        private volatile int joinAttempt;  // растёт при каждом Stop: опоздавшее подключение закрывается
        private string joinName;

        /// <summary>Игроки в лобби.</summary>
        public readonly List<LobbyPlayer> lobby = new List<LobbyPlayer>();
        /// <summary>
        /// The client overwrites this from every Lobby message, so on a client it mirrors the
        /// host's value.
        /// </summary>
        public int lobbyDifficulty = 1;

        public string status = "";

        /// <summary>
        /// Counts peers still in handshake too, unlike PeerIds, which skips country -2.
        /// </summary>
        public int PeerCount { get { lock (peers) return peers.Count; } }

        /// <summary>
        /// The first five callbacks come from the host path of Poll, the rest from the client path;
        /// all run on whatever thread calls Poll.
        /// </summary>
        public interface IHandler
        {
            void OnPeerJoined(int id, string name);
            void OnPeerLeft(int id, int country);
            void OnPick(int id, int country);
            void OnCommandFromPeer(int id, Command c);
            void OnResyncRequest(int id);

            void OnLobby();
            void OnWelcome(int id);
            void OnSnapshot(byte[] world, int country, bool started);
            void OnCommand(Command c);
            void OnTick(int month);
            void OnSpeed(int speed);
            void OnHash(int month, long hash);
            void OnDisconnected(string reason);
        }

        // ---------------- создание / вход ----------------

        /// <summary>Вернуть текст ошибки, если порт не открылся.</summary>
        public string Host(int port, string name)
        {
            // Closes any earlier session's sockets and listener before the port is bound again.
            Stop();
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            catch (Exception e)
            {
                // On failure IsHost stays false and no accept thread starts, so the session
                // remains inactive.
                return "Не удалось открыть порт " + port + ": " + e.Message;
            }
            IsHost = true;
            myId = 0;
            lobby.Clear();
            // The host's own entry uses id 0 and country -1, the same state a client reaches after
            // Hello.
            lobby.Add(new LobbyPlayer { id = 0, name = name, country = -1 });
            acceptThread = new Thread(delegate ()
            {
                try
                {
                    while (IsHost && listener != null)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        accepted.Enqueue(c);
                    }
                }
                catch { /* остановка сервера */ }
            });
            acceptThread.IsBackground = true;
            acceptThread.Name = "wos-net-accept";
            acceptThread.Start();
            // The shown address comes from LocalIp, so it is only the first IPv4 address found and
            // may not be reachable from outside the LAN.
            status = "Ждём игроков. Ваш адрес: " + LocalIp() + ":" + port;
            // Null signals success; any other return is the error text to show.
            return null;
        }

        public void Join(string ip, int port, string name)
        {
            Stop();
            // Терпимость к адресу: пробелы убираются, порт, дописанный через двоеточие «203.0.113.4:5555»,
            // заменяет переданный; хвост, не похожий на порт, молча отбрасывается.
            ip = (ip ?? "").Trim().Replace(" ", "");
            int colon = ip.LastIndexOf(':');
            if (colon > 0 && ip.IndexOf(':') == colon)
            {
                int p;
                if (int.TryParse(ip.Substring(colon + 1), out p) && p > 0 && p < 65536) port = p;
                ip = ip.Substring(0, colon);
            }
            IsClient = true;
            connecting = true;
            connectError = null;
            status = "Подключение к " + ip + ":" + port + "…";
            // Captured before the thread starts; if Stop runs meanwhile, joinAttempt moves on and
            // this thread's result is thrown away.
            int attempt = joinAttempt;
            new Thread(delegate ()
                {
                    TcpClient c = null;
                    try
                    {
                        c = new TcpClient();
                        // Таймаут: BeginConnect на заблокированный фаерволом адрес на той же Wi-Fi
                        // зависает без отказа — игра стояла бы в «Подключение…» вечно.
                        IAsyncResult ar = c.BeginConnect(ip, port, null, null);
                        // Waits 6000 ms for the connect to complete; after that the socket is
                        // closed and an error is set.
                        if (!ar.AsyncWaitHandle.WaitOne(6000))
                        {
                            c.Close();
                            if (attempt == joinAttempt) connectError = "Хост не отвечает (проверьте адрес, порт и брандмауэр)";
                        }
                        else
                        {
                            c.EndConnect(ar);
                            // Done under the peers lock, like Stop's increment. Either Stop has
                            // already run, so the socket is closed here, or it runs later and
                            // closes pendingClient itself.
                            lock (peers) { if (attempt == joinAttempt) pendingClient = c; else c.Close(); }
                        }
                    }
                    catch (Exception e) { if (c != null) c.Close(); if (attempt == joinAttempt) connectError = "Не удалось подключиться: " + e.Message; }
                    // Cleared on every path, including timeout and exception.
                    connecting = false;
                })
            { IsBackground = true }.Start();
            // Read only in Poll when the pending socket is adopted. That happens after the connect
            // finishes, so the assignment after Start is seen in time in practice.
            joinName = name;
        }

        public void Stop()
        {
            if (server != null)
            {
                // Bye is sent before closing so the other side can tell a deliberate exit from a
                // lost connection.
                SendTo(server, Msg.Bye, null);
                server.Close();
                server = null;
            }
            lock (peers)
            {
                foreach (NetPeer p in peers)
                {
                    SendTo(p, Msg.Bye, null);
                    p.Close();
                }
                peers.Clear();
                // Bumping the attempt makes any Join still connecting discard its socket instead
                // of handing it to a stopped session.
                joinAttempt++;
                if (pendingClient != null) { pendingClient.Close(); pendingClient = null; }
            }
            // Stopping the listener may throw if it is already closed; the error is ignored
            // because the session is being torn down anyway.
            try { if (listener != null) listener.Stop(); }
            catch { }
            listener = null;
            IsClient = IsHost = false;
            lobby.Clear();
            status = "";
        }

        /// <summary>Локальный IP, который узнал бы собеседник в той же сети.</summary>
        public static string LocalIp()
        {
            try
            {
                // Returns the first IPv4 non-loopback address; if there is none or the DNS lookup
                // fails, it falls back to loopback.
                foreach (IPAddress a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
            }
            catch { }
            return "127.0.0.1";
        }

        // ---------------- упаковка сообщений ----------------

        static byte[] Pack(Msg type, Action<BinaryWriter> body)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // The type byte comes first; HostMessageBody and ClientMessage read it back to
                // choose their switch case.
                w.Write((byte)type);
                if (body != null) body(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        void SendTo(NetPeer p, Msg type, Action<BinaryWriter> body)
        {
            if (p == null) return;
            p.Send(Pack(type, body));
        }

        public void Broadcast(Msg type, Action<BinaryWriter> body)
        {
            // Packed once and the same array is sent to every eligible peer.
            byte[] data = Pack(type, body);
            lock (peers)
                foreach (NetPeer p in peers)
                    if (p.country >= -1) p.Send(data);
        }

        public void SendToServer(Msg type, Action<BinaryWriter> body)
        {
            SendTo(server, type, body);
        }

        public void SendToPeer(int id, Msg type, Action<BinaryWriter> body)
        {
            lock (peers)
                foreach (NetPeer p in peers)
                    if (p.id == id) p.Send(Pack(type, body));
        }

        /// <summary>Лобби раздаёт хост: сложность, эра, id игроков, их имена и страны.</summary>
        public void BroadcastLobby()
        {
            // Layout is difficulty, era, count, then id, name and country per player; the Lobby
            // case in ClientMessage reads the same order.
            Broadcast(Msg.Lobby, delegate (BinaryWriter w)
            {
                w.Write(lobbyDifficulty);
                w.Write(lobbyEra);
                w.Write(lobby.Count);
                for (int i = 0; i < lobby.Count; i++)
                {
                    w.Write(lobby[i].id);
                    w.Write(lobby[i].name ?? "");
                    w.Write(lobby[i].country);
                }
            });
        }

        // ---------------- отправка ----------------

        public void SendCommand(Command c)
        {
            // Clients never apply their own commands here; the command only goes to the host.
            SendToServer(Msg.Cmd, delegate (BinaryWriter w) { c.Write(w); });
        }

        public void BroadcastCommand(Command c)
        {
            Broadcast(Msg.Cmd, delegate (BinaryWriter w) { c.Write(w); });
        }

        public void SendSnapshot(int peerId, byte[] world, int country, bool started)
        {
            SendToPeer(peerId, Msg.Snapshot, delegate (BinaryWriter w)
            {
                // Order is country, started flag, byte length, then the world bytes, matching the
                // Snapshot case of ClientMessage.
                w.Write(country);
                w.Write(started);
                w.Write(world.Length);
                w.Write(world);
            });
        }

        // ---------------- разбор очереди (главный поток) ----------------

        public void Poll(IHandler h)
        {
            if (IsHost)
            {
                // принять подключения
                TcpClient tc;
                // New peers start at country -2 until their Hello is accepted.
                while (accepted.TryDequeue(out tc))
                {
                    NetPeer p = new NetPeer(tc);
                    p.id = nextId++;
                    p.country = -2;     // рукопожатие ждём
                    lock (peers) peers.Add(p);
                }
                // сообщения от клиентов
                NetPeer[] copy;
                // Iterates over a copy because the lock is not held during handler calls. Peers
                // are also removed from the list inside this loop.
                lock (peers) copy = peers.ToArray();
                for (int i = 0; i < copy.Length; i++)
                {
                    NetPeer p = copy[i];
                    byte[] data;
                    while (p.inbox.TryDequeue(out data)) HostMessage(h, p, data);
                    // Dead peers are removed only after their queued messages are handled.
                    // OnPeerLeft fires only for peers that had passed the handshake.
                    if (!p.alive)
                    {
                        lock (peers) peers.Remove(p);
                        lobby.RemoveAll(delegate (LobbyPlayer l) { return l.id == p.id; });
                        if (p.country >= -1) h.OnPeerLeft(p.id, p.country);
                    }
                }
            }
            else if (IsClient)
            {
                if (pendingClient != null)
                {
                    server = new NetPeer(pendingClient);
                    server.id = 0;
                    pendingClient = null;
                    // The first message on a new connection is Hello with the protocol version and
                    // the player name, falling back to a default name if none was given.
                    SendTo(server, Msg.Hello, delegate (BinaryWriter w)
                    {
                        w.Write(ProtocolVersion);
                        w.Write(joinName ?? "Игрок");
                    });
                    status = "Подключено, ждём ответа хоста…";
                }
                // Checked after adopting the socket, so a failed attempt ends the client role and
                // is reported once.
                if (connectError != null)
                {
                    string e = connectError;
                    connectError = null;
                    IsClient = false;
                    h.OnDisconnected(e);
                    return;
                }
                if (server != null)
                {
                    byte[] data;
                    while (server != null && server.inbox.TryDequeue(out data)) ClientMessage(h, data);
                    // Waits until the inbox is empty so a final Kick or Bye is reported with its
                    // own reason rather than as a lost link.
                    if (server != null && !server.alive && server.inbox.IsEmpty)
                    {
                        server = null;
                        IsClient = false;
                        h.OnDisconnected("Связь с хостом потеряна");
                    }
                }
            }
        }

        /// <summary>
        /// A truncated or malformed message marks only that peer dead; Poll then removes it. Other
        /// exception types reach the caller of Poll.
        /// </summary>
        void HostMessage(IHandler h, NetPeer p, byte[] data)
        {
            try
            {
                HostMessageBody(h, p, data);
            }
            catch (IOException)
            {
                // обрезанное сообщение — клиент отключается
                p.alive = false;
            }
            catch (FormatException)
            {
                p.alive = false;
            }
        }

        void HostMessageBody(IHandler h, NetPeer p, byte[] data)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                // An unknown type byte matches no case and is ignored.
                Msg t = (Msg)r.ReadByte();
                switch (t)
                {
                    case Msg.Hello:
                        int ver = r.ReadInt32();
                        p.name = r.ReadString();
                        // The name is read before the version check, so a kicked peer still has
                        // its name set.
                        if (ver != ProtocolVersion)
                        {
                            SendTo(p, Msg.Kick, delegate (BinaryWriter w)
                            {
                                w.Write("Другая версия игры у хоста");
                            });
                            p.alive = false;
                            break;
                        }
                        // Moving to -1 admits the peer to broadcasts, PeerIds and the Pick, Cmd
                        // and Resync cases below.
                        p.country = -1;
                        lobby.Add(new LobbyPlayer { id = p.id, name = p.name, country = -1 });
                        SendTo(p, Msg.Welcome, delegate (BinaryWriter w) { w.Write(p.id); });
                        h.OnPeerJoined(p.id, p.name);
                        break;

                    case Msg.Pick:
                        if (p.country < -1) break;      // ещё не в лобби
                        h.OnPick(p.id, r.ReadInt32());
                        break;

                    case Msg.Cmd:
                        if (p.country < -1) break;      // ещё не в лобби
                        h.OnCommandFromPeer(p.id, Command.Read(r));
                        break;

                    case Msg.Resync:
                        if (p.country < -1) break;      // ещё не в лобби
                        h.OnResyncRequest(p.id);
                        break;

                    case Msg.Bye:
                        p.alive = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Unlike the host path, there is no catch here: a read error from the host propagates out
        /// of Poll.
        /// </summary>
        void ClientMessage(IHandler h, byte[] data)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                Msg t = (Msg)r.ReadByte();
                switch (t)
                {
                    case Msg.Welcome:
                        myId = r.ReadInt32();
                        status = "Подключено к хосту";
                        h.OnWelcome(myId);
                        break;

                    case Msg.Lobby:
                        lobbyDifficulty = r.ReadInt32();
                        lobbyEra = r.ReadInt32();
                        int n = r.ReadInt32();
                        // The lobby list is replaced whole on each message, so removed players
                        // vanish on the client too.
                        lobby.Clear();
                        for (int i = 0; i < n; i++)
                            lobby.Add(new LobbyPlayer
                            {
                                id = r.ReadInt32(),
                                name = r.ReadString(),
                                country = r.ReadInt32()
                            });
                        h.OnLobby();
                        break;

                    case Msg.Snapshot:
                        int country = r.ReadInt32();
                        bool started = r.ReadBoolean();
                        int len = r.ReadInt32();
                        byte[] world = r.ReadBytes(len);
                        h.OnSnapshot(world, country, started);
                        break;

                    case Msg.Cmd:
                        h.OnCommand(Command.Read(r));
                        break;

                    case Msg.Tick:
                        h.OnTick(r.ReadInt32());
                        break;

                    case Msg.Speed:
                        h.OnSpeed(r.ReadInt32());
                        break;

                    case Msg.Hash:
                        int m = r.ReadInt32();
                        h.OnHash(m, r.ReadInt64());
                        break;

                    case Msg.Reject:
                    case Msg.Kick:
                        string why = r.ReadString();
                        // The client stops at once without sending Bye, since the host ended the
                        // connection.
                        if (server != null) server.Close();
                        server = null;
                        IsClient = false;
                        h.OnDisconnected(why);
                        break;

                    case Msg.Bye:
                        if (server != null) server.Close();
                        server = null;
                        IsClient = false;
                        h.OnDisconnected("Хост закрыл игру");
                        break;
                }
            }
        }

        /// <summary>
        /// Values of -1 or more keep the peer eligible for broadcasts; a value below -1 would
        /// exclude it again.
        /// </summary>
        public void SetPeerCountry(int id, int country)
        {
            lock (peers)
                foreach (NetPeer p in peers)
                    if (p.id == id) p.country = country;
        }

        /// <summary>
        /// Returns a new list built under the lock, so callers can iterate it without holding the
        /// lock. Peers still in handshake are skipped.
        /// </summary>
        public IEnumerable<int> PeerIds()
        {
            lock (peers)
            {
                List<int> ids = new List<int>();
                foreach (NetPeer p in peers)
                    if (p.country >= -1) ids.Add(p.id);
                return ids;
            }
        }
    }
}
