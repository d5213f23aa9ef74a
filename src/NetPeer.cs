/*
 * NetSelfTest is a client with no screen that joins a local server and keeps its own copy of the
 * world. It loads snapshots, replays received commands and ticks, and compares its hash with the
 * server's, asking for a resync on a mismatch. Report shows the server's world and the client's
 * world side by side when both exist in this process. NetPeer wraps one TCP connection. A
 * background thread reads length-prefixed frames into a thread-safe queue, and Send writes frames
 * under a lock. LobbyPlayer holds a lobby entry's id, name and chosen country.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace WorldOfObmerex
{
    public class NetSelfTest : MonoBehaviour, NetSession.IHandler
    {
        public readonly NetSession net = new NetSession();
        public World w;
        public int country = -1;
        public int wantCountry = 1;
        public int ticks, hashOk, hashBad, cmds;
        public int snapshots;
        public string last = "";

        public static NetSelfTest I;
        /// <summary>
        /// Only one instance is created and later calls reuse it. wantCountry is stored before
        /// joining so that OnWelcome can send the pick.
        /// </summary>
        public static void Join(int port, int pick) { if (I == null) I = new GameObject("NetSelfTest").AddComponent<NetSelfTest>(); I.wantCountry = pick; I.net.Join("127.0.0.1", port, "Тестовый игрок"); }
        public static void Stop() { if (I == null) return; I.net.Stop(); Destroy(I.gameObject); I = null; }

        /// <summary>
        /// Network callbacks arrive through Poll inside Update, so they run on Unity's main thread.
        /// </summary>
        void Update() { if (net.Active) net.Poll(this); }

        /// <summary>
        /// The country stays −1 until a started snapshot arrives.
        /// </summary>
        public void Send(Command c) { c.c = country; net.SendCommand(c); }

        public string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("client active=" + net.Active + " status=" + net.status + " country=" + country + " ticks=" + ticks
                + " cmds=" + cmds + " hashOk=" + hashOk + " hashBad=" + hashBad + " snapshots=" + snapshots + " last=" + last);
            var gm = GameManager.I;
            // The comparison runs only when the server's world lives in the same process through
            // GameManager.
            if (w != null && gm != null && gm.world != null)
            {
                var sw = gm.world;
                sb.AppendLine("host month=" + sw.month + " client month=" + w.month
                    + " hostHash=" + Commands.Hash(sw) + " clientHash=" + Commands.Hash(w));
                for (int i = 0; i < sw.countries.Count && i < w.countries.Count; i++)
                {
                    var a = sw.countries[i]; var b = w.countries[i];
                    sb.AppendLine(a.name + ": money " + a.stock[Res.Money].ToString("0.0") + " / " + b.stock[Res.Money].ToString("0.0")
                        + "  pop " + a.population.ToString("0") + " / " + b.population.ToString("0")
                        + "  bld " + a.buildings.Count + "/" + b.buildings.Count
                        + "  units " + a.mil.units.Count + "/" + b.mil.units.Count
                        + "  human " + a.isPlayer + "/" + b.isPlayer);
                }
            }
            return sb.ToString();
        }

        public void OnPeerJoined(int id, string name) { }
        public void OnPeerLeft(int id, int c) { }
        public void OnPick(int id, int c) { }
        public void OnCommandFromPeer(int id, Command c) { }
        public void OnResyncRequest(int id) { }

        public void OnWelcome(int id)
        {
            int pick = wantCountry;
            net.SendToServer(Msg.Pick, bw => bw.Write(pick));
            last = "welcome";
        }

        public void OnLobby() { }

        public void OnSnapshot(byte[] data, int c, bool started)
        {
            // A failed load keeps the previous world and records the error.
            World loaded = SaveSystem.FromBytes(data, out string err);
            if (loaded == null) { last = "snapshot error " + err; return; }
            w = loaded;
            snapshots++;
            // The country is bound only when the game has started. Until then OnTick ignores
            // ticks.
            if (started)
            {
                country = c;
                w.player = w.countries[c];
            }
            last = "snapshot started=" + started + " bytes=" + data.Length;
        }

        public void OnCommand(Command c)
        {
            if (w == null) return;
            cmds++;
            string err = Commands.Exec(w, c);
            // Errors are recorded only for this client's own commands.
            if (c.c == country && err != null) last = "cmd " + c.op + ": " + err;
        }

        public void OnTick(int month)
        {
            if (w == null || country < 0) return;
            w.Tick();
            ticks++;
            // A month mismatch after a tick means the local world has drifted from the server.
            if (w.month != month) last = "month mismatch " + w.month + " vs " + month;
        }

        public void OnSpeed(int s) { }

        public void OnHash(int month, long hash)
        {
            // Hashes are compared only when both sides are at the same month. Other months are
            // ignored.
            if (w == null || w.month != month) return;
            if (Commands.Hash(w) == hash) hashOk++;
            else { hashBad++; last = "hash mismatch at " + month; net.SendToServer(Msg.Resync, null); }
        }

        public void OnDisconnected(string reason) { last = "disconnected: " + reason; }
    }
    public class NetPeer
    {
        public int id;
        public string name = "";
        public int country = -1;
        public TcpClient tcp;
        public NetworkStream stream;
        /// <summary>
        /// The reader thread fills this queue and another thread drains it, so a concurrent queue
        /// is used.
        /// </summary>
        public readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// The reader thread clears this flag, so it is volatile for other threads to see.
        /// </summary>
        public volatile bool alive = true;
        private readonly object sendLock = new object();
        private Thread reader;

        public NetPeer(TcpClient c)
        {
            tcp = c;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            // Reading starts as soon as the peer is constructed. As a background thread it does
            // not keep the process alive.
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "wos-net-read" };
            reader.Start();
        }

        private void ReadLoop()
        {
            try
            {
                byte[] head = new byte[4];
                while (alive)
                {
                    if (!ReadExact(head, 4)) break;
                    // The 4-byte length uses the machine byte order of BitConverter, and Send
                    // writes it the same way.
                    int n = BitConverter.ToInt32(head, 0);
                    // Frames must be from 1 byte to 64 MiB (67,108,864 bytes). Any other length
                    // ends the connection.
                    if (n <= 0 || n > 64 * 1024 * 1024) break;
                    byte[] buf = new byte[n];
                    if (!ReadExact(buf, n)) break;
                    inbox.Enqueue(buf);
                }
            }
            catch { }
            // A closed stream, a bad length or any exception all end the loop and mark the peer
            // dead.
            alive = false;
        }

        private bool ReadExact(byte[] buf, int n)
        {
            int done = 0;
            while (done < n)
            {
                // Read may return fewer bytes than asked, so the loop repeats until n bytes
                // arrive. A return of 0 means the connection closed.
                int k = stream.Read(buf, done, n - done);
                if (k <= 0) return false;
                done += k;
            }
            return true;
        }

        public void Send(byte[] data)
        {
            if (!alive) return;
            try
            {
                // The lock keeps one frame's header and body together when several threads send.
                lock (sendLock)
                {
                    stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    stream.Write(data, 0, data.Length);
                }
            }
            catch { alive = false; }
        }

        public void Close()
        {
            alive = false;
            // Closing the socket also makes a blocked Read in the reader thread fail, which stops
            // that thread.
            try { tcp.Close(); } catch { }
        }
    }
    public class LobbyPlayer
    {
        public int id;
        public string name;
        public int country = -1;
    }
}
