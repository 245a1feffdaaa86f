// Stand-in for the Windows Media Player COM object (WMPlayer.OCX.7), which MainForm creates from
// PLAYMUSIC_PLAYER="StubPlayer, Stubs". It reads the stream over HTTP on its own thread and plays no
// sound; only the members MainForm calls are here.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class StubPlayer
{
    public class Controls
    {
        readonly StubPlayer p;
        public Controls(StubPlayer p) { this.p = p; }
        public void stop() { p.Open(null); p.playState = 1; }
        // Seconds of a 128 kbit/s stream, so it grows only as bytes arrive.
        public double currentPosition { get { return Interlocked.Read(ref p.bytes) / 16000.0; } }
    }
    public class Settings { public int volume = 100; }
    public class Network { public int bufferingTime = 5000; }

    public readonly Controls controls;
    public readonly Settings settings = new Settings();
    public readonly Network network = new Network();
    // 1 stopped, 3 playing, 8 media ended, 9 transitioning, 10 ready (the open failed)
    public volatile int playState;
    long bytes;
    string url;
    int gen;
    TcpClient conn;

    public StubPlayer() { controls = new Controls(this); }

    public string URL { get { return url; } set { url = value; Open(value); } }

    public void close() { controls.stop(); }

    void Open(string address)
    {
        int g = Interlocked.Increment(ref gen);
        // Closing the old connection ends its reading thread at once.
        lock (this) { if (conn != null) conn.Close(); conn = null; }
        if (address == null) return;
        playState = 9;
        Interlocked.Exchange(ref bytes, 0);
        new Thread(() =>
        {
            int state;
            try
            {
                var uri = new Uri(address);
                var c = new TcpClient(uri.Host, uri.Port);
                lock (this) { if (g != gen) { c.Close(); return; } conn = c; }
                var s = c.GetStream();
                var req = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\n\r\n");
                s.Write(req, 0, req.Length);
                // The status line and headers end at the first empty line.
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = s.ReadByte();
                    if (b < 0) throw new IOException("no headers");
                    head.Append((char)b);
                }
                if (!head.ToString().Split(' ')[1].StartsWith("2")) throw new IOException(head.ToString());
                var buf = new byte[4096];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    Interlocked.Add(ref bytes, n);
                    if (g == gen) playState = 3;
                }
                state = 8;
            }
            catch { state = bytes > 0 ? 8 : 10; }
            if (g == gen) playState = state;
        }) { IsBackground = true }.Start();
    }
}
