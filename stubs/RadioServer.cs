// Stand-in for the radio stations' servers, on 127.0.0.1 at the port of a station list's addresses
// (stubs/stations.txt). Each station's stream path sends an endless byte stream at 16 KB/s, with ICY
// metadata when asked (Icy-MetaData: 1); a station's JSON page answers {"playing":"…"}. The titles
// come from a file of id|title lines, read afresh for each request.
// Run: mono Stubs.exe stations.txt titles.txt
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class RadioServer
{
    const int MetaInt = 8192;
    readonly Dictionary<string, string> streams = new Dictionary<string, string>(), pages = new Dictionary<string, string>();
    readonly string titlesFile;
    readonly TcpListener listener;
    readonly List<TcpClient> clients = new List<TcpClient>();

    static void Main(string[] args)
    {
        new RadioServer(args[0], args[1]).Start();
        Console.WriteLine("radio server on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public RadioServer(string stationsFile, string titlesFile)
    {
        this.titlesFile = titlesFile;
        int port = 0;
        foreach (var f in File.ReadAllLines(stationsFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('|')))
        {
            var u = new Uri(f[1]);
            port = u.Port;
            streams[u.AbsolutePath] = f[0];
            if (f[2].Length > 0) pages[new Uri(f[2]).AbsolutePath] = f[0];
        }
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            try { while (true) { var c = listener.AcceptTcpClient(); lock (clients) clients.Add(c); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }
            catch { }
        }) { IsBackground = true }.Start();
    }

    // Drops the listener and every open stream, as a server that went away.
    public void Stop()
    {
        listener.Stop();
        lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
    }

    string Title(string id)
    {
        foreach (var l in File.ReadAllLines(titlesFile, Encoding.UTF8))
            if (l.StartsWith(id + "|")) return l.Substring(id.Length + 1);
        return "";
    }

    void Serve(TcpClient c)
    {
        try
        {
            var s = c.GetStream();
            var r = new StreamReader(s, Encoding.ASCII);
            var path = r.ReadLine().Split(' ')[1];
            bool icy = false;
            for (string h; (h = r.ReadLine()) != null && h.Length > 0;)
                if (h.StartsWith("Icy-MetaData:", StringComparison.OrdinalIgnoreCase) && h.EndsWith("1")) icy = true;
            string id;
            if (pages.TryGetValue(path, out id))
            {
                var json = "{\"playing\":\"" + Title(id).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                Send(s, "HTTP/1.0 200 OK\r\nContent-Type: application/json; charset=utf-8\r\n\r\n" + json);
            }
            else if (streams.TryGetValue(path, out id))
            {
                Send(s, "HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\n" + (icy ? "icy-metaint: " + MetaInt + "\r\n" : "") + "\r\n");
                var meta = Meta(Title(id));
                var chunk = new byte[1600];
                // A metadata block goes after every MetaInt bytes of audio, so a write stops there.
                for (int left = MetaInt; ; Thread.Sleep(100))
                {
                    int n = icy ? Math.Min(chunk.Length, left) : chunk.Length;
                    s.Write(chunk, 0, n);
                    if (icy && (left -= n) == 0) { s.Write(meta, 0, meta.Length); left = MetaInt; }
                }
            }
            else Send(s, "HTTP/1.0 404 Not Found\r\n\r\n");
        }
        catch { }
        finally { c.Close(); }
    }

    // StreamTitle='…'; in UTF-8, after a length byte that counts 16-byte blocks, padded with NULs.
    static byte[] Meta(string title)
    {
        var t = Encoding.UTF8.GetBytes("StreamTitle='" + title + "';");
        var m = new byte[1 + (t.Length + 15) / 16 * 16];
        m[0] = (byte)((t.Length + 15) / 16);
        t.CopyTo(m, 1);
        return m;
    }

    static void Send(Stream s, string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        s.Write(b, 0, b.Length);
    }
}
