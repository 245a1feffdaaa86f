/*
 * Runs a single-window internet radio player. The constructor loads the saved station and volume,
 * creates the media player object and starts two timers: a one-second timer that drives Watchdog
 * and a faster one that drives Animate and repaints. Play records the wanted station, opens its
 * stream and starts a background thread that polls the now-playing title; results return to the UI
 * thread through BeginInvoke, and the shared metaGen counter makes stale ones drop out. Watchdog
 * reads the player's playState to move st between Connecting and Playing and reopens streams that
 * stall. Drawing and hit testing share one fixed design space multiplied by the DPI scale, and
 * mouse, keyboard and global media keys all end in Play, StopRadio, Step, SetVolume or SetSleep.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Borderless radio window drawn entirely in OnPaint; playback goes through the
/// Windows Media Player COM object.
/// </summary>
class MainForm : Form
{
    /// <summary>
    /// Design size in unscaled units; ClientSize is S(W) by S(H), so at 144 DPI (scale 1.5) the
    /// window is 480 by 519 pixels.
    /// </summary>
    const float W = 320, H = 346;
    /// <summary>
    /// Playing is only ever set by Watchdog when the player reports playState 3; OpenStream sets
    /// Connecting, and StopRadio sets Off.
    /// </summary>
    enum PlayState { Off, Connecting, Playing }
    /// <summary>
    /// Also serves as the upper bound when SetVolume and the slider drag clamp the volume.
    /// </summary>
    const int DefaultVol = 100;

    readonly string fontName = Theme.UiFont();
    readonly string stateFile;
    readonly string logFile;
    /// <summary>
    /// Ratio of screen DPI to 96, read once in the constructor; every design coordinate is
    /// multiplied by it for drawing and divided by it for mouse input.
    /// </summary>
    float scale = 1f;

    /// <summary>
    /// Must be an element of Theme.Stations, because Array.IndexOf and ReferenceEquals locate it by
    /// reference.
    /// </summary>
    Station cur = Theme.Stations[0];
    /// <summary>
    /// Late-bound, so every member call is resolved at run time; if creation failed it stays null,
    /// and each use sits inside a try block.
    /// </summary>
    dynamic wmp;
    /// <summary>
    /// The user's intent to hear audio, set by Play and cleared by StopRadio and closing; Watchdog
    /// does nothing while it is false, and the paint code uses it rather than st for the lit look.
    /// </summary>
    bool want;
    PlayState st;
    /// <summary>
    /// Watchdog reopens the stream once the current time passes this; MaxValue means no deadline.
    /// </summary>
    DateTime retryAt = DateTime.MaxValue;
    /// <summary>
    /// Last time the reported playback position changed, used to detect a frozen stream.
    /// </summary>
    DateTime lastMove = DateTime.Now;
    /// <summary>
    /// Time of the last OpenStream call, used for the six-second stall check.
    /// </summary>
    DateTime openedAt = DateTime.Now;
    /// <summary>
    /// -1 ensures the first position read after reaching Playing counts as movement.
    /// </summary>
    double lastPos = -1;
    /// <summary>
    /// Current now-playing text; empty means none is known, and Play and StopRadio clear it.
    /// </summary>
    string title = "";
    int vol = DefaultVol;
    /// <summary>
    /// Generation counter for title polling: StartMeta, StopRadio and closing each increment it,
    /// and any thread or queued SetTitle holding an older value stops or discards its result.
    /// </summary>
    int metaGen;

    int sleepMin;                       // 0 = בלי טיימר
    /// <summary>
    /// Only meaningful while sleepMin is above zero.
    /// </summary>
    DateTime sleepEnd;
    /// <summary>
    /// Minutes offered by the sleep chips; chip i sets SleepSteps[i], and the 0 chip clears the
    /// timer.
    /// </summary>
    static readonly int[] SleepSteps = { 0, 15, 30, 45, 60, 90, 120 };

    /// <summary>
    /// pressed records that a left press started on the play button, so a release there toggles;
    /// dragging marks a captured volume-slider drag.
    /// </summary>
    bool pressed, dragging;
    /// <summary>
    /// Hit-test id under the cursor, such as "btn", "chip3" or "card1"; it drives highlights and
    /// the cursor shape.
    /// </summary>
    string hover = "";
    /// <summary>
    /// Fractional station index that eases toward the current station's index, blending colors and
    /// dot widths during a switch.
    /// </summary>
    float pillPos;
    /// <summary>
    /// Spectrum bar heights in the range 0 to 1, eased toward targets by Animate.
    /// </summary>
    readonly float[] bars = new float[30];
    DateTime lastKey = DateTime.MinValue;

    /// <summary>
    /// Cache keyed by point size and style; the pixel size includes scale, so entries hold only for
    /// the scale in use.
    /// </summary>
    readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
    readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
    readonly Bitmap logo = Theme.IconBitmap(64);

    // --- גיאומטריה (קואורדינטות בעיצוב) ---
    static readonly RectangleF CloseRc = new RectangleF(282, 9, 26, 26);
    /// <summary>
    /// Rectangles in design units; HitTest and OnPaint both use them, so moving one moves both the
    /// drawing and the click area.
    /// </summary>
    static readonly RectangleF MinRc = new RectangleF(254, 9, 26, 26);
    static readonly RectangleF LangRc = new RectangleF(216, 11, 32, 22);
    static readonly RectangleF SelRc = new RectangleF(16, 46, 288, 40);
    /// <summary>
    /// The arrow buttons sit 3 units inside the left and right ends of the selector pill, 44 units
    /// wide each.
    /// </summary>
    static readonly RectangleF PrevRc = new RectangleF(SelRc.X + 3, SelRc.Y + 3, 44, SelRc.Height - 6);
    static readonly RectangleF NextRc = new RectangleF(SelRc.Right - 47, SelRc.Y + 3, 44, SelRc.Height - 6);
    /// <summary>
    /// Bounds and vertical center line of the 30-bar spectrum.
    /// </summary>
    const float SpecX0 = 26, SpecX1 = 294, SpecY = 192, Bars = 30;
    const float BtnR = 28f;
    /// <summary>
    /// Play/stop button center; HitTest accepts clicks up to BtnR plus 4 from it.
    /// </summary>
    static readonly PointF BtnC = new PointF(160, 246);
    /// <summary>
    /// The track's x range maps linearly to volume 0 to 100 in both VolumeAt and the knob position.
    /// </summary>
    const float TrackX0 = 46, TrackX1 = 264, TrackY = 294;
    const float ChipX0 = 38, ChipY = 313, ChipH = 22, ChipGap = 4;
    /// <summary>
    /// Click area for the slider, larger than the 4-unit-high track so presses near it still grab
    /// it.
    /// </summary>
    static readonly RectangleF SliderHit = new RectangleF(38, 278, 234, 32);

    /// <summary>
    /// Centers the station dots around x 160 at a 22-unit pitch; with 5 stations x0 is 116, so dot
    /// 0 spans 106 to 126 and dot 4 is centered at 204.
    /// </summary>
    static RectangleF DotRc(int i)
    {
        int n = Theme.Stations.Length;
        float x0 = 160f - 22f * (n - 1) / 2f;
        return new RectangleF(x0 + i * 22f - 10, SelRc.Y + 3, 20, SelRc.Height - 6);
    }

    /// <summary>
    /// Splits 266 units among the chips with 4-unit gaps; with 7 chips each is (266 - 24) / 7 ≈
    /// 34.57 wide, and chip i starts at 38 + i × 38.57, so the last chip ends at 304.
    /// </summary>
    static RectangleF ChipRc(int i)
    {
        float w = (266f - ChipGap * (SleepSteps.Length - 1)) / SleepSteps.Length;
        return new RectangleF(ChipX0 + i * (w + ChipGap), ChipY, w, ChipH);
    }

    public MainForm()
    {
        // PLAYMUSIC_DIR overrides the data folder; otherwise it is PlayMusic under the local
        // application data folder, created if absent.
        var dir = Environment.GetEnvironmentVariable("PLAYMUSIC_DIR");
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlayMusic");
        Directory.CreateDirectory(dir);
        stateFile = Path.Combine(dir, "state.txt");
        Translations.Init(Path.Combine(dir, "lang.txt"));
        logFile = Path.Combine(dir, "log.txt");
        // The log is deleted at startup once it exceeds 64 KB, so it grows freely during a run;
        // any failure here is ignored.
        try { if (File.Exists(logFile) && new FileInfo(logFile).Length > 64 * 1024) File.Delete(logFile); }
        catch { }

        Text = "Play Music";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        // Lets OnKeyDown see keys before any child control would.
        KeyPreview = true;
        BackColor = Theme.Background;

        Icon = Theme.MakeIcon();
        // All painting happens in OnPaint into an off-screen buffer, which keeps the frequent
        // animation repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // DPI is read once here; ClientSize and all later drawing use this value.
        using (var g = CreateGraphics())
            scale = g.DpiX / 96f;
        ClientSize = new Size(S(W), S(H));

        // TLS 1.3 (0x3000) | TLS 1.2
        try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)0x3000 | SecurityProtocolType.Tls12; }
        catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }

        // Loaded before pillPos is set, so the dot highlight starts at the saved station instead
        // of sliding from the first one.
        LoadState();
        pillPos = Array.IndexOf(Theme.Stations, cur);
        // PLAYMUSIC_PLAYER names a player type to create instead of the COM object.
        var player = Environment.GetEnvironmentVariable("PLAYMUSIC_PLAYER");
        // Creates the Windows Media Player control by ProgID, or the named type with throwOnError;
        // on failure wmp stays null, which is only logged, so the window still runs and draws.
        try { wmp = Activator.CreateInstance(string.IsNullOrEmpty(player) ? Type.GetTypeFromProgID("WMPlayer.OCX.7") : Type.GetType(player, true)); }
        catch { Log("Windows Media Player introuvable"); }

        // One-second Watchdog tick and a 40 ms animation tick, about 25 frames per second.
        tick.Interval = 1000;
        tick.Tick += delegate { Watchdog(); };
        tick.Start();
        anim.Interval = 40;
        anim.Tick += delegate { Animate(); };
        anim.Start();
    }

    /// <summary>
    /// Converts design units to whole pixels; for example, 346 at scale 1.5 gives 519.
    /// </summary>
    int S(float v) { return (int)Math.Round(v * scale); }

    protected override CreateParams CreateParams
    {
        get
        {
            // Adds the minimize-box style so the borderless window can be minimized from the
            // taskbar, and the drop-shadow class style so it gets a shadow.
            var p = base.CreateParams;
            p.Style |= 0x00020000;      // WS_MINIMIZEBOX
            p.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        // The DWM attribute calls are wrapped in try blocks so Windows versions without them keep
        // running; hotkeys are tied to this handle and the ids declared below.
        base.OnHandleCreated(e);
        // DWMWA_WINDOW_CORNER_PREFERENCE = round (Windows 11)
        int corner = 2;
        try { Native.DwmSetWindowAttribute(Handle, 33, ref corner, 4); } catch { }
        // DWMWA_BORDER_COLOR (COLORREF)
        int fill = 0x302A26;
        try { Native.DwmSetWindowAttribute(Handle, 34, ref fill, 4); } catch { }
        // Registers the media play/pause, next-track and previous-track keys with no modifiers; a
        // refusal only means another application owns the key, and the in-window keys still work.
        Log("touche lecture du clavier : " + (Native.RegisterHotKey(Handle, HotPlay, 0, 179 /* VK_MEDIA_PLAY_PAUSE */) ? "enregistree" : "refusee (prise par une autre application)"));
        Log("touche suivante du clavier : " + (Native.RegisterHotKey(Handle, HotNext, 0, 176) ? "enregistree" : "refusee (prise par une autre application)"));
        Log("touche precedente du clavier : " + (Native.RegisterHotKey(Handle, HotPrev, 0, 177) ? "enregistree" : "refusee (prise par une autre application)"));
    }

    /// <summary>
    /// Shared by RegisterHotKey, UnregisterHotKey and WndProc; the three must agree.
    /// </summary>
    const int HotPlay = 1, HotNext = 2, HotPrev = 3;
    const int WM_HOTKEY = 0x0312;

    // 25 fps while active, 5 fps in the background
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); anim.Interval = 40; }
    /// <summary>
    /// The slower interval applies whenever the window is not active; OnActivated restores 40 ms.
    /// </summary>
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); anim.Interval = 200; }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregistered before the base call, while Handle still refers to the live window.
        try { Native.UnregisterHotKey(Handle, HotPlay); Native.UnregisterHotKey(Handle, HotNext); Native.UnregisterHotKey(Handle, HotPrev); }
        catch { }
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // WParam carries the id given to RegisterHotKey; hotkey messages are consumed here and
        // never reach the base WndProc.
        if (m.Msg == WM_HOTKEY)
        {
            int id = m.WParam.ToInt32();
            // ignore repeated key presses within 350 ms
            if ((DateTime.Now - lastKey).TotalMilliseconds > 350)
            {
                // Updated only on an accepted press, so a key held or hammered fires at most once
                // per 350 ms.
                lastKey = DateTime.Now;
                if (id == HotPlay) { Log("touche lecture du clavier"); Toggle(); }
                else if (id == HotNext) { Log("touche suivante du clavier"); Step(+1); }
                else if (id == HotPrev) { Log("touche precedente du clavier"); Step(-1); }
            }
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Playback of the saved (or first) station starts automatically as soon as the window
        // first appears.
        Play(cur);
    }

    // ---------- state ----------
    void Log(string msg)
    {
        // Each line carries only a time of day; write errors are swallowed so logging never
        // interrupts playback.
        try { File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\r\n"); }
        catch { }
    }

    void SaveState()
    {
        try
        {
            // Writes the station Id, a bar and the volume, such as Id|75; LoadState reads the same
            // layout.
            File.WriteAllText(stateFile, cur.Id + "|" + vol);
        }
        catch { }
    }

    void LoadState()
    {
        try
        {
            // A missing file keeps the defaults; an unknown Id leaves cur unchanged; the volume is
            // clamped, so 150 becomes 100 and -5 becomes 0; a non-numeric volume is ignored.
            if (!File.Exists(stateFile)) return;
            var p = File.ReadAllText(stateFile).Trim().Split('|');
            // If several stations share an Id, the last match wins.
            foreach (var s in Theme.Stations) if (s.Id == p[0]) cur = s;
            int v;
            if (p.Length > 1 && int.TryParse(p[1], out v)) vol = Math.Max(0, Math.Min(100, v));
        }
        catch { }
    }

    void SetSt(PlayState s)
    {
        st = s;
        // Window and taskbar text: "Station - title" when playing with a known title, "Play Music"
        // when off, and otherwise the station name alone.
        Text = st == PlayState.Playing && title.Length > 0 ? cur.LocalName + " - " + title
             : st == PlayState.Off ? "Play Music" : cur.LocalName;
        Invalidate();
    }

    // ---------- playback ----------
    void Play(Station s)
    {
        // cur changes before SaveState so the new Id is stored; StartMeta runs after OpenStream
        // and its increment of metaGen ends any earlier title thread.
        cur = s;
        want = true;
        title = "";
        SaveState();
        OpenStream();
        StartMeta();
    }

    void OpenStream()
    {
        // Stops the old stream, applies volume and buffering (5000 ms when the station gives
        // none), then setting URL starts the new stream.
        try
        {
            wmp.controls.stop();
            wmp.settings.volume = vol;
            try
            {
                // Has its own try so a failure setting buffering does not skip setting the URL.
                wmp.network.bufferingTime = cur.BufferMs > 0 ? cur.BufferMs : 5000;
            }
            catch { }
            wmp.URL = cur.Url;
            Log("ouverture " + cur.Id);
        }
        catch { Log("echec d'ouverture de " + cur.Id); }
        // Runs even when opening failed, so Watchdog retries at the 20-second deadline or earlier
        // through the stall check.
        openedAt = DateTime.Now;
        retryAt = openedAt.AddSeconds(20);
        SetSt(PlayState.Connecting);
    }

    void StopRadio()
    {
        Log("arret");
        // Clearing want makes Watchdog idle; resetting sleepMin cancels the timer, and bumping
        // metaGen ends the title thread.
        want = false;
        title = "";
        sleepMin = 0;
        Interlocked.Increment(ref metaGen);
        try
        {
            wmp.controls.stop();
        }
        catch { }
        // No deadline while stopped, so nothing reopens the stream until Play is called.
        retryAt = DateTime.MaxValue;
        SetSt(PlayState.Off);
    }

    void Watchdog()
    {
        // Checked before want so an expired sleep timer always stops playback; StopRadio zeroes
        // sleepMin, so this fires once.
        if (sleepMin > 0 && DateTime.Now >= sleepEnd)
        {
            Log("minuteur : arret");
            StopRadio();
            return;
        }
        if (!want) return;
        DateTime now = DateTime.Now;
        int state;
        // The values follow Windows Media Player's playState codes: 3 playing, 6 buffering, 1
        // stopped, 8 media ended, 10 ready; a failed read counts as 0.
        try { state = (int)wmp.playState; }
        catch { state = 0; }

        if (state == 3 /* wmppsPlaying */)
        {
            // Entering Playing resets the frozen-stream tracking so the 10-second window starts
            // fresh.
            if (st != PlayState.Playing)
            {
                Log("lecture " + cur.Id);
                lastPos = -1;
                lastMove = now;
                SetSt(PlayState.Playing);
            }
            double pos;
            // A failed read reuses lastPos and so counts as no movement.
            try { pos = (double)wmp.controls.currentPosition; }
            catch { pos = lastPos; }
            if (pos != lastPos)
            {
                lastPos = pos;
                lastMove = now;
            }
            else if ((now - lastMove).TotalSeconds > 10)
            {
                Log("flux fige, relance");
                OpenStream();
            }
            return;
        }

        if (st == PlayState.Playing)
        {
            Log("lecture interrompue (etat " + state + ")");
            // After a drop, the player gets 15 seconds to recover if it is buffering and 3 seconds
            // otherwise, before Watchdog reopens it.
            retryAt = now.AddSeconds(state == 6 /* bufferisation */ ? 15 : 3);
            SetSt(PlayState.Connecting);
            return;
        }

        // Stopped, ended, ready or undefined more than 6 s after opening counts as stalled; other
        // states such as buffering wait for retryAt. For example, with the stream opened at second
        // 0, state 10 at second 7 reopens at once, while state 6 waits until second 20.
        bool stalled = (state == 1 || state == 8 || state == 10 /* pret */ ||
                        state == 0) && (now - openedAt).TotalSeconds > 6;
        if (now > retryAt || stalled)
        {
            Log("relance (etat " + state + ")");
            OpenStream();
        }
    }

    void SetSleep(int minutes)
    {
        // Zero disables the check in Watchdog; otherwise the end time is counted from now.
        sleepMin = minutes;
        sleepEnd = DateTime.Now.AddMinutes(minutes);
        Log("minuteur " + minutes + " min");
        Invalidate();
    }

    /// <summary>
    /// Rounds up to whole seconds and clamps negatives to zero, so 3725.2 s gives "1:02:06", 65 s
    /// gives "1:05", and a past time gives "0:00".
    /// </summary>
    static string Remaining(TimeSpan ts)
    {
        long sec = Math.Max(0, (long)Math.Ceiling(ts.TotalSeconds));
        long h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
        return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00")
                     : m + ":" + s.ToString("00");
    }

    void SetVolume(int v)
    {
        // Clamped to 0..100 and pushed to the player, but not saved; callers that end a change
        // call SaveState.
        vol = Math.Max(0, Math.Min(DefaultVol, v));
        try
        {
            wmp.settings.volume = vol;
        }
        catch { }
        Invalidate();
    }

    // ---------- title ----------
    void StartMeta()
    {
        // The new generation number ends any older polling thread within half a second.
        int gen = Interlocked.Increment(ref metaGen);
        // The station is captured so this thread keeps polling the one it started for until the
        // generation changes.
        var s = cur;
        new Thread(() =>
        {
            while (gen == Thread.VolatileRead(ref metaGen))
            {
                // The network call can take many seconds, so the generation is checked again
                // before its result is used.
                string t = FetchTitle(s);
                if (gen != Thread.VolatileRead(ref metaGen)) return;
                // A null result means failure and keeps the previous title, while an empty string
                // clears it.
                if (t != null) SetTitle(gen, t);
                // Waits 24 × 500 ms, 12 seconds between polls, in short slices so a new generation
                // stops the thread quickly.
                for (int i = 0; i < 24 && gen == Thread.VolatileRead(ref metaGen); i++)
                    Thread.Sleep(500);
            }
        }) { IsBackground = true }.Start();
    }

    void SetTitle(int gen, string t)
    {
        // Called from the polling thread; BeginInvoke moves the update onto the UI thread, and
        // exceptions from it are swallowed.
        if (!IsHandleCreated) return;
        try
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // Re-checked on the UI thread because another StartMeta may have run after the
                // thread's own check; an unchanged title skips the refresh.
                if (gen != metaGen || t == title) return;
                title = t;
                // Re-applies the current state only to rebuild the window text with the new title
                // and repaint.
                SetSt(st);
            });
        }
        catch { }
    }

    // station site JSON first (when configured), then ICY stream metadata
    static string FetchTitle(Station s)
    {
        // Only a null site result falls back to the stream metadata; an empty string from the site
        // is returned as-is.
        if (s.MetaUrl != null)
        {
            var t = FetchSiteTitle(s.MetaUrl);
            if (t != null) return t;
        }
        return FetchIcyTitle(s.Url);
    }

    static string FetchSiteTitle(string url)
    {
        try
        {
            // Reads the whole body as text and takes the first "playing" string value, escapes
            // included, without parsing the JSON.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 PlayMusic/1.0";
            req.Timeout = req.ReadWriteTimeout = 8000;
            using (var res = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                var m = Regex.Match(sr.ReadToEnd(), "\"playing\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (!m.Success) return null;
                var v = Regex.Unescape(m.Groups[1].Value).Trim();
                // Values shorter than 2 characters become "", meaning no title; any network error,
                // 8-second timeout or missing match gives null.
                return v.Length < 2 ? "" : v;
            }
        }
        catch { return null; }
    }

    static string FetchIcyTitle(string url)
    {
        HttpWebRequest req = null;
        try
        {
            // Uses the ICY protocol: with Icy-MetaData set to 1, a server that supports it reports
            // icy-metaint and inserts a metadata block after every metaint audio bytes.
            req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "PlayMusic/1.0";
            req.Headers.Add("Icy-MetaData", "1");
            req.Timeout = req.ReadWriteTimeout = 10000;
            string title = null;
            using (var res = (HttpWebResponse)req.GetResponse())
            {
                int metaint;
                // Without a positive icy-metaint the server sends no metadata, so there is nothing
                // to read.
                if (!int.TryParse(res.Headers["icy-metaint"], out metaint) || metaint <= 0)
                { req.Abort(); return null; }
                using (var rs = res.GetResponseStream())
                {
                    var buf = new byte[4096];
                    // Skips the first metaint audio bytes; with metaint 16000 that is four
                    // 4096-byte reads or fewer.
                    int left = metaint;
                    while (left > 0)
                    {
                        int n = rs.Read(buf, 0, Math.Min(buf.Length, left));
                        if (n <= 0) { req.Abort(); return null; }
                        left -= n;
                    }
                    // The block length is one byte times 16, so 5 means 80 bytes and 0 means an
                    // empty block; -1 at end of stream turns negative and aborts.
                    int bl = rs.ReadByte() * 16;
                    if (bl < 0) { req.Abort(); return null; }
                    var m = new byte[bl];
                    int got = 0;
                    while (got < bl)
                    {
                        int n = rs.Read(m, got, bl - got);
                        // A short read keeps what arrived, and only those got bytes are decoded.
                        if (n <= 0) break;
                        got += n;
                    }
                    title = ParseTitle(DecodeMeta(m, got));
                }
                // Abort closes the connection, since the response is an endless audio stream that
                // would otherwise keep downloading.
                req.Abort();
            }
            return title;
        }
        catch { return null; }
    }

    // strict UTF-8 first, then Hebrew Windows-1255, then Latin-1
    static string DecodeMeta(byte[] buf, int n)
    {
        // throwOnInvalidBytes is set, so bytes that are not valid UTF-8 throw and fall through to
        // code page 1255; Latin-1 maps every byte, so it always succeeds.
        try { return new UTF8Encoding(false, true).GetString(buf, 0, n); }
        catch { }
        try { return Encoding.GetEncoding(1255).GetString(buf, 0, n); }
        catch { return Encoding.GetEncoding("iso-8859-1").GetString(buf, 0, n); }
    }

    static string ParseTitle(string meta)
    {
        // Takes the text between StreamTitle=' and the next "';", or to the end if there is none;
        // 13 is the length of the marker.
        int i = meta.IndexOf("StreamTitle='", StringComparison.Ordinal);
        if (i < 0) return "";
        i += 13;
        int j = meta.IndexOf("';", i, StringComparison.Ordinal);
        // Metadata blocks are padded with NUL bytes, which are removed before trimming; for
        // example "StreamTitle='Artist - Song';" gives "Artist - Song".
        var t = (j < 0 ? meta.Substring(i) : meta.Substring(i, j - i)).Replace("\0", "").Trim();
        // Results shorter than 2 characters, or equal to "line", become "", meaning no title.
        return t.Length < 2 || t == "line" ? "" : t;
    }

    public void ShowFromShortcut()
    {
        // Restores, shows and brings the window to the front, and starts playback of the current
        // station if it was stopped.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        Native.SetForegroundWindow(Handle);
        if (!want) Play(cur);
        Invalidate();
    }

    // ---------- drawing helpers ----------
    Font Fnt(float pt, FontStyle style)
    {
        // Converts points to pixels at 96 DPI and then applies scale; 9.5 pt at scale 1.5 gives 19
        // px.
        var key = pt + "|" + (int)style;
        Font f;
        if (!fonts.TryGetValue(key, out f))
        {
            f = new Font(fontName, pt * 96f / 72f * scale, style, GraphicsUnit.Pixel);
            fonts[key] = f;
        }
        return f;
    }

    static bool HasHebrew(string t)
    {
        // Any character in the Unicode Hebrew block U+0590 to U+05FF makes the whole string
        // right-to-left.
        foreach (var c in t) if (c >= '\u0590' && c <= '\u05FF') return true;
        return false;
    }

    void Txt(Graphics g, string text, float pt, FontStyle style, Color c, RectangleF r, TextFormatFlags align)
    {
        // Single line, vertically centered, with an ellipsis when too long and no '&' mnemonic
        // handling.
        var flags = align | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        if (HasHebrew(text)) flags |= TextFormatFlags.RightToLeft;
        // TextRenderer draws through GDI, which does not apply the Graphics scale transform, so
        // the rectangle is scaled here and Fnt already includes scale in the font size.
        var rc = new Rectangle(
            (int)Math.Round(r.X * scale), (int)Math.Round(r.Y * scale),
            (int)Math.Round(r.Width * scale), (int)Math.Round(r.Height * scale));
        TextRenderer.DrawText(g, text, Fnt(pt, style), rc, c, flags);
    }

    float TxtW(Graphics g, string text, float pt, FontStyle style)
    {
        // Measures in pixels and divides by scale to return design units.
        return TextRenderer.MeasureText(g, text, Fnt(pt, style), Size.Empty,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width / scale;
    }

    static Color Mix(Color a, Color b, float t) { return Theme.Lerp(a, b, t); }

    /// <summary>
    /// Fills a circle whose color fades from the given alpha at the center to fully transparent at
    /// the edge, giving a soft glow.
    /// </summary>
    static void Orb(Graphics g, float cx, float cy, float r, Color c, int alpha)
    {
        using (var gp = new GraphicsPath())
        {
            gp.AddEllipse(cx - r, cy - r, r * 2, r * 2);
            using (var pgb = new PathGradientBrush(gp))
            {
                pgb.CenterColor = Color.FromArgb(alpha, c);
                pgb.SurroundColors = new[] { Color.FromArgb(0, c) };
                g.FillPath(pgb, gp);
            }
        }
    }

    // ---------- animation ----------
    void Animate()
    {
        // Moves 26% of the remaining distance per tick; going from index 0 to 2 gives 0.52, then
        // about 0.90, then about 1.19.
        pillPos += (Array.IndexOf(Theme.Stations, cur) - pillPos) * 0.26f;

        double t = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 1000.0;
        for (int i = 0; i < Bars; i++)
        {
            // A bell-shaped envelope, 0.45 at the outer bars and about 1.0 in the middle, so
            // center bars swing highest.
            float env = 0.45f + 0.55f * (float)Math.Sin(Math.PI * (i + 0.5) / Bars);
            float target;
            if (st == PlayState.Playing)
            {
                // A product of sines with per-bar frequencies and phases gives irregular motion
                // that is the same on every run.
                float n = (float)Math.Abs(Math.Sin(t * (2.1 + i * 0.37) + i * 1.1) * Math.Cos(t * 1.3 + i * 0.5));
                target = 0.10f + 0.90f * n * env;
            }
            else if (st == PlayState.Connecting)
            {
                // While connecting, a low ripple between 0.10 and 0.20 runs across the bars.
                target = 0.10f + 0.10f * (float)(0.5 + 0.5 * Math.Sin(t * 4 - i * 0.5));
            }
            else target = 0.07f;
            // Each bar closes 35% of the gap to its target per tick, so at the slower background
            // interval the motion also slows in real time.
            bars[i] += (target - bars[i]) * 0.35f;
        }
        // Repaints are skipped while the window is hidden or minimized.
        if (Visible && WindowState != FormWindowState.Minimized) Invalidate();
    }

    // ---------- paint ----------
    protected override void OnPaint(PaintEventArgs e)
    {
        // All drawing uses design coordinates through ScaleTransform, in back-to-front order:
        // glows, header, selector, status, name, spectrum, button, timer, volume and chips.
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.ScaleTransform(scale, scale);
        g.Clear(Theme.Background);

        double t = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond / 1000.0;
        int last = Theme.Stations.Length - 1;
        // Clamps the eased index and blends the colors of the two stations around it; pillPos 1.3
        // gives lo 1, hi 2 and ft 0.3, and at the last station lo and hi are equal.
        float pos = Math.Max(0, Math.Min(last, pillPos));
        int lo = Math.Min((int)pos, last), hi = Math.Min(lo + 1, last);
        var sLo = Theme.Stations[lo];
        var sHi = Theme.Stations[hi];
        float ft = pos - lo;
        Color c1 = Mix(sLo.ColorStart, sHi.ColorStart, ft), c2 = Mix(sLo.ColorEnd, sHi.ColorEnd, ft), hi2 = Mix(sLo.HighlightColor, sHi.HighlightColor, ft);
        // Follows want, not st, so the controls look active during Connecting too.
        bool playing = want;

        // clip to window bounds so glow never extends beyond the border
        g.SetClip(new RectangleF(0, 0, W, H));
        // Three drifting glows whose opacity is higher while playback is wanted.
        Orb(g, 40 + 26 * (float)Math.Sin(t * 0.4), 60 + 16 * (float)Math.Cos(t * 0.31), 190, c1, playing ? 120 : 46);
        Orb(g, 290 + 22 * (float)Math.Cos(t * 0.35), 270 + 20 * (float)Math.Sin(t * 0.45), 200, c2, playing ? 110 : 38);
        Orb(g, 260 + 18 * (float)Math.Sin(t * 0.5), 40, 120, hi2, playing ? 46 : 14);
        g.ResetClip();

        var txt = Theme.Text;
        var dim = Theme.Dim;
        var dim2 = Color.FromArgb(92, 98, 112);

        // header
        g.DrawImage(logo, 16, 11, 22, 22);
        Txt(g, "Play Music", 9.5f, FontStyle.Bold, txt,
            new RectangleF(46, 9, 140, 26), TextFormatFlags.Default);
        DrawHeaderBtn(g, CloseRc, "close", true);
        DrawHeaderBtn(g, MinRc, "min", false);
        using (var pp = Theme.Round(LangRc, 8))
        {
            using (var bb = new SolidBrush(Color.FromArgb(hover == "lang" ? 40 : 20, 255, 255, 255)))
                g.FillPath(bb, pp);
            using (var lp = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
                g.DrawPath(lp, pp);
        }
        // Shows the code of the current language, brighter when hovered.
        Txt(g, Translations.Codes[Translations.Lang], 7.5f, FontStyle.Bold, hover == "lang" ? txt : dim, LangRc, TextFormatFlags.HorizontalCenter);

        // station selector
        using (var pill = Theme.Round(SelRc, 20))
        {
            using (var bg = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillPath(bg, pill);
            using (var lp = new Pen(Color.FromArgb(34, 255, 255, 255), 1f)) g.DrawPath(lp, pill);
        }
        foreach (var kind in new[] { "prev", "next" })
        {
            var rc = (kind == "prev") ? PrevRc : NextRc;
            bool h = hover == kind;
            using (var gp = Theme.Round(rc, 17))
            {
                // A hovered arrow gets the station gradient, blended 45% toward the background
                // when stopped.
                if (h) using (var b = new LinearGradientBrush(rc, playing ? c1 : Mix(c1, Theme.Background, 0.45f), playing ? c2 : Mix(c2, Theme.Background, 0.45f), 20)) g.FillPath(b, gp);
                else using (var b = new SolidBrush(Color.FromArgb(18, 255, 255, 255))) g.FillPath(b, gp);
            }
            float cx = rc.X + rc.Width / 2, cy = rc.Y + rc.Height / 2;
            // d mirrors the chevron so prev points left and next points right.
            float d = (kind == "prev") ? -1 : 1;
            using (var p = new Pen(h ? txt : dim, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(p, cx - 3f * d, cy - 6, cx + 3f * d, cy);
                g.DrawLine(p, cx + 3f * d, cy, cx - 3f * d, cy + 6);
            }
        }
        for (int i = 0; i < Theme.Stations.Length; i++)
        {
            var rc = DotRc(i);
            // k is 1 when pillPos equals i and falls to 0 one station away; at pillPos 1.3, dot 1
            // is 17.8 units wide and dot 2 is 12.2.
            float k = Math.Max(0, 1f - Math.Abs(pillPos - i));
            float w = 8f + 14f * k, h = 8f;
            var rc2 = new RectangleF(rc.X + rc.Width / 2 - w / 2, rc.Y + rc.Height / 2 - h / 2, w, h);
            var col = playing ? Theme.Stations[i].HighlightColor : Mix(Theme.Stations[i].HighlightColor, Theme.Background, 0.45f);
            var gray = hover == "card" + i ? Color.FromArgb(150, 155, 168) : Color.FromArgb(78, 83, 96);
            var fill = k > 0.01f ? Mix(gray, col, k) : gray;
            using (var gp = Theme.Round(rc2, 4))
            using (var b = new SolidBrush(fill)) g.FillPath(b, gp);
        }
        string status = st == PlayState.Playing ? Translations.Translate("live") : st == PlayState.Connecting ? Translations.Translate("conn") : Translations.Translate("off");
        var stCol = st == PlayState.Playing ? hi2 : st == PlayState.Connecting ? dim : dim2;
        // The status group (dot plus text) is centered on x 160; its width is the text width plus
        // 14 units for the dot and spacing.
        float sw = TxtW(g, status, 7.5f, FontStyle.Bold) + 14;
        float cx0 = 160 - sw / 2;
        // pulse swings between 0 and 1, so the halo behind the dot grows by 8 units while fading
        // out.
        float pulse = st == PlayState.Playing ? (float)(0.5 + 0.5 * Math.Sin(t * 3.2)) : 0;
        if (st == PlayState.Playing)
            using (var b = new SolidBrush(Color.FromArgb((int)(60 * (1 - pulse)), hi2)))
                g.FillEllipse(b, cx0 - 3 - 4 * pulse, 101 - 4 * pulse, 12 + 8 * pulse, 12 + 8 * pulse);
        using (var b = new SolidBrush(stCol)) g.FillEllipse(b, cx0, 104, 6, 6);
        Txt(g, status, 7.5f, FontStyle.Bold, stCol, new RectangleF(cx0 + 12, 98, sw, 18), TextFormatFlags.Default);

        Txt(g, cur.LocalName, 22, FontStyle.Bold, playing ? txt : Mix(txt, Theme.Background, 0.35f),
            new RectangleF(16, 118, 288, 38), TextFormatFlags.HorizontalCenter);
        // The subtitle shows the track title when playing with one, a connecting message while
        // connecting, and otherwise the station description.
        string sub = st == PlayState.Playing && title.Length > 0 ? title
            : st == PlayState.Connecting ? Translations.Translate("connSub") : cur.LocalDescription;
        Txt(g, sub, 10, st == PlayState.Playing && title.Length > 0 ? FontStyle.Bold : FontStyle.Regular,
            st == PlayState.Playing && title.Length > 0 ? Color.FromArgb(226, 230, 238) : dim,
            new RectangleF(20, 156, 280, 22), TextFormatFlags.HorizontalCenter);

        // spectrum
        float gap = 4f;
        // Bars are gap units wide at a stride of gap + bw; with 30 bars bw is 148 / 29 ≈ 5.10, so
        // the last bar starts at 290 and ends at 294.
        float bw = (SpecX1 - SpecX0 - Bars * gap) / (Bars - 1);
        for (int i = 0; i < Bars; i++)
        {
            // Heights run from 3 to 33 units, centered vertically on SpecY.
            float h = 3f + bars[i] * 30;
            float x = SpecX0 + i * (gap + bw);
            var r = new RectangleF(x, SpecY - h / 2, gap, h);
            var bc = Mix(hi2, c2, i / (float)(Bars - 1));
            using (var gp = Theme.Round(r, 2))
            using (var b = new SolidBrush(Color.FromArgb(playing ? 235 : 70, bc))) g.FillPath(b, gp);
        }

        // button with animated halo
        bool bh = hover == "btn";
        // The button shrinks 1.5 units while pressed with the cursor still over it.
        float R = pressed && bh ? BtnR - 1.5f : BtnR;
        var br = new RectangleF(BtnC.X - R, BtnC.Y - R, R * 2, R * 2);
        // While playback is wanted the button shows a stop square with a pulsing ring, turning to
        // the Danger color on hover; otherwise it shows a play triangle.
        if (playing)
        {
            float hp = st == PlayState.Playing ? (float)(0.5 + 0.5 * Math.Sin(t * 2.4)) : 0.3f;
            using (var hpen = new Pen(Color.FromArgb((int)(60 + 60 * hp), hi2), 1.5f))
                g.DrawEllipse(hpen, RectangleF.Inflate(br, 6 + 3f * hp, 6 + 3f * hp));
            using (var b = new SolidBrush(Color.FromArgb(bh ? 70 : 44, 255, 255, 255))) g.FillEllipse(b, br);
            using (var p = new Pen(Color.FromArgb(bh ? 220 : 130, bh ? Theme.Danger : hi2), 1.5f)) g.DrawEllipse(p, br);
            using (var gp = Theme.Round(new RectangleF(BtnC.X - 7, BtnC.Y - 7, 14, 14), 3.5f))
            using (var b = new SolidBrush(bh ? Theme.Danger : txt)) g.FillPath(b, gp);
        }
        else
        {
            // Three translucent rings 12, 8 and 4 units wider than the button, drawn outer first.
            for (int i = 3; i >= 1; i--)
                using (var b = new SolidBrush(Color.FromArgb(bh ? 30 : 20, hi2)))
                    g.FillEllipse(b, RectangleF.Inflate(br, i * 4, i * 4));
            using (var b = new LinearGradientBrush(br, bh ? Mix(hi2, Color.White, 0.25f) : hi2, c1, 60f))
                g.FillEllipse(b, br);
            using (var b = new SolidBrush(Color.White))
                g.FillPolygon(b, new[] {
                    new PointF(BtnC.X - 6, BtnC.Y - 11), new PointF(BtnC.X - 6, BtnC.Y + 11),
                    new PointF(BtnC.X + 12, BtnC.Y) });
        }

        // sleep timer strip
        if (sleepMin > 0)
        {
            // Shown only while a sleep timer runs: the end time on the left and a live countdown
            // on the right, refreshed by the animation timer.
            var left = new RectangleF(16, BtnC.Y - 22, 98, 44);
            var right = new RectangleF(206, BtnC.Y - 22, 98, 44);
            Txt(g, Translations.Translate("stopAt"), 6.5f, FontStyle.Bold, dim2, new RectangleF(left.X, left.Y + 2, left.Width, 14), TextFormatFlags.Right);
            Txt(g, sleepEnd.ToString("HH:mm"), 13, FontStyle.Bold, txt, new RectangleF(left.X, left.Y + 16, left.Width, 24), TextFormatFlags.Right);
            Txt(g, Translations.Translate("in"), 6.5f, FontStyle.Bold, dim2, new RectangleF(right.X, right.Y + 2, right.Width, 14), TextFormatFlags.Default);
            Txt(g, Remaining(sleepEnd - DateTime.Now), 13, FontStyle.Bold, hi2, new RectangleF(right.X, right.Y + 16, right.Width, 24), TextFormatFlags.Default);
        }

        // volume row
        DrawSpeaker(g, 21, TrackY, vol == 0 ? dim2 : dim);
        // The knob position follows the volume; volume 50 puts it at 46 + 218 × 0.5 = 155.
        float kx = TrackX0 + (TrackX1 - TrackX0) * vol / 100f;
        using (var track = Theme.Round(new RectangleF(TrackX0, TrackY - 2, TrackX1 - TrackX0, 4), 2))
        using (var b = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) g.FillPath(b, track);
        // The colored fill is drawn only when it is more than 1 unit long; the gradient rectangle
        // needs a positive width.
        if (kx - TrackX0 > 1)
        {
            using (var fill = Theme.Round(new RectangleF(TrackX0, TrackY - 2, kx - TrackX0, 4), 2))
            using (var b = new LinearGradientBrush(new RectangleF(TrackX0 - 1, 0, kx - TrackX0 + 2, 1), c1, hi2, 0f))
                g.FillPath(b, fill);
        }
        // The knob grows from 6.5 to 7.5 on hover and to 8 while dragging.
        float kr = dragging ? 8 : hover == "slider" ? 7.5f : 6.5f;
        using (var b = new SolidBrush(Color.FromArgb(dragging ? 90 : 50, hi2)))
            g.FillEllipse(b, kx - kr - 4, TrackY - kr - 4, kr * 2 + 8, kr * 2 + 8);
        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, kx - kr, TrackY - kr, kr * 2, kr * 2);
        Txt(g, vol + "%", 8.5f, FontStyle.Bold, txt, new RectangleF(270, TrackY - 10, 34, 20), TextFormatFlags.Right);

        // sleep timer chips
        DrawClock(g, 21, ChipY + ChipH / 2, sleepMin > 0 ? hi2 : dim);
        for (int i = 0; i < SleepSteps.Length; i++)
        {
            var rc = ChipRc(i);
            // Because sleepMin is 0 without a timer, the "none" chip shows as selected then.
            bool sel = SleepSteps[i] == sleepMin;
            // Hover feedback appears only while playback is wanted, matching OnMouseUp, which
            // ignores chip clicks when stopped.
            bool h = hover == "chip" + i && playing;
            using (var gp = Theme.Round(rc, 8))
            {
                if (sel)
                    using (var b = new LinearGradientBrush(rc, Mix(hi2, c1, 0.3f), c1, 90f))
                        g.FillPath(b, gp);
                else
                {
                    using (var b = new SolidBrush(Color.FromArgb(h ? 40 : 20, 255, 255, 255))) g.FillPath(b, gp);
                    using (var p = new Pen(Color.FromArgb(30, 255, 255, 255), 1f)) g.DrawPath(p, gp);
                }
            }
            var col = sel ? Color.White : playing ? Color.FromArgb(206, 210, 220) : dim2;
            Txt(g, SleepSteps[i] == 0 ? Translations.Translate("none") : SleepSteps[i].ToString(), 7.5f, FontStyle.Bold, col, rc, TextFormatFlags.HorizontalCenter);
        }
    }

    void DrawHeaderBtn(Graphics g, RectangleF rc, string id, bool cross)
    {
        // Draws an X for close or a low horizontal bar for minimize, brighter when hovered.
        if (hover == id)
            using (var gp = Theme.Round(rc, 8))
            using (var b = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) g.FillPath(b, gp);
        using (var p = new Pen(hover == id ? Theme.Text : Theme.Dim, 1.5f))
        {
            float cx = rc.X + rc.Width / 2, cy = rc.Y + rc.Height / 2, d = 4.5f;
            if (cross) { g.DrawLine(p, cx - d, cy - d, cx + d, cy + d); g.DrawLine(p, cx - d, cy + d, cx + d, cy - d); }
            else g.DrawLine(p, cx - d, cy + 3, cx + d, cy + 3);
        }
    }

    static void DrawSpeaker(Graphics g, float cx, float cy, Color c)
    {
        // A speaker body polygon followed by two arcs as sound waves.
        using (var b = new SolidBrush(c))
            g.FillPolygon(b, new[] {
                new PointF(cx - 7, cy - 3), new PointF(cx - 3, cy - 3), new PointF(cx + 1, cy - 7),
                new PointF(cx + 1, cy + 7), new PointF(cx - 3, cy + 3), new PointF(cx - 7, cy + 3) });
        using (var p = new Pen(c, 1.4f))
        {
            g.DrawArc(p, cx - 2, cy - 4, 8, 8, -50, 100);
            g.DrawArc(p, cx - 4, cy - 7, 14, 14, -50, 100);
        }
    }

    static void DrawClock(Graphics g, float cx, float cy, Color c)
    {
        using (var p = new Pen(c, 1.4f))
        {
            // A clock face with two hands.
            g.DrawEllipse(p, cx - 6.5f, cy - 6.5f, 13, 13);
            g.DrawLine(p, cx, cy, cx, cy - 4);
            g.DrawLine(p, cx, cy, cx + 3, cy + 1.5f);
        }
    }

    // ---------- input ----------
    PointF L(Point p) { return new PointF(p.X / scale, p.Y / scale); }

    string HitTest(PointF p)
    {
        // The first match wins, so the order sets priority; the top 44-unit strip outside the
        // header buttons is the window-drag area, and "" means no control.
        if (CloseRc.Contains(p)) return "close";
        if (MinRc.Contains(p)) return "min";
        if (LangRc.Contains(p)) return "lang";
        if (PrevRc.Contains(p)) return "prev";
        if (NextRc.Contains(p)) return "next";
        for (int i = 0; i < Theme.Stations.Length; i++)
            if (DotRc(i).Contains(p)) return "card" + i;
        float dx = p.X - BtnC.X, dy = p.Y - BtnC.Y;
        // Circular test against BtnR plus 4, so the clickable radius is 32 units.
        if (dx * dx + dy * dy <= (BtnR + 4) * (BtnR + 4)) return "btn";
        for (int i = 0; i < SleepSteps.Length; i++)
            if (ChipRc(i).Contains(p)) return "chip" + i;
        if (SliderHit.Contains(p)) return "slider";
        if (p.Y < 44) return "drag";
        return "";
    }

    int VolumeAt(float x)
    {
        // Unclamped; x 100 gives 100 × 54 / 218 ≈ 24.8, rounded to 25, and points left of the
        // track go negative.
        return (int)Math.Round(100 * (x - TrackX0) / (TrackX1 - TrackX0));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = L(e.Location);
        // While dragging, only the volume follows the cursor and the hover state is frozen.
        if (dragging)
        {
            int v = Math.Max(0, Math.Min(DefaultVol, VolumeAt(p.X)));
            if (v != vol) SetVolume(v);
            return;
        }
        string h = HitTest(p);
        if (h != hover)
        {
            hover = h;
            // A hand cursor over any control, and the default cursor over empty space or the drag
            // strip.
            Cursor = h == "drag" || h == "" ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Hover is kept during a drag, since the captured mouse still reports to the form.
        if (!dragging && hover != "") { hover = ""; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var p = L(e.Location);
        string h = HitTest(p);
        // Sending WM_NCLBUTTONDOWN with HTCAPTION (2) after releasing capture makes Windows move
        // the window as if its title bar were dragged.
        if (h == "drag")
        {
            Native.ReleaseCapture();
            Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            return;
        }
        // Capturing the mouse keeps move events arriving outside the window; the volume jumps to
        // the pressed point at once.
        if (h == "slider") { dragging = true; Capture = true; SetVolume(VolumeAt(p.X)); return; }
        if (h == "btn") { pressed = true; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        var p = L(e.Location);
        // The end of a volume drag saves state once here rather than on every move.
        if (dragging) { dragging = false; Capture = false; SaveState(); Invalidate(); return; }
        // Actions fire on release over the target; the button toggles only if the press also
        // started on it.
        bool wasPressed = pressed;
        pressed = false;
        string h = HitTest(p);
        if (h == "close") { Close(); return; }
        if (h == "min") { WindowState = FormWindowState.Minimized; return; }
        // Cycles the language; SetSt rebuilds the window text and repaints.
        if (h == "lang") { Translations.Next(); SetSt(st); return; }
        if (h == "prev") { Step(-1); return; }
        if (h == "next") { Step(+1); return; }
        if (h.StartsWith("card"))
        {
            // The number after "card" is the station index; clicking the station that is already
            // wanted does nothing, while clicking it when stopped restarts it.
            var s = Theme.Stations[int.Parse(h.Substring(4))];
            if (!ReferenceEquals(s, cur) || !want) Play(s);
            return;
        }
        if (h.StartsWith("chip"))
        {
            // Chips do nothing while stopped.
            if (want) SetSleep(SleepSteps[int.Parse(h.Substring(4))]);
            return;
        }
        if (h == "btn" && wasPressed) { Toggle(); return; }
        Invalidate();
    }

    void Toggle()
    {
        // Stop when playback is wanted, otherwise play the current station.
        if (want) StopRadio(); else Play(cur);
    }

    void Step(int dir)
    {
        int n = Theme.Stations.Length;
        // Adding n keeps the index non-negative before the modulo, so with 5 stations, -1 from
        // index 0 gives (0 - 1 + 5) % 5 = 4.
        int i = (Array.IndexOf(Theme.Stations, cur) + dir + n) % n;
        Play(Theme.Stations[i]);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel event moves the volume by 5 whatever the delta size, and each change is
        // saved.
        SetVolume(vol + (e.Delta > 0 ? 5 : -5));
        SaveState();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { WindowState = FormWindowState.Minimized; return; }
        if (e.KeyCode == Keys.Space) { Toggle(); return; }
        if (e.KeyCode == Keys.L) { Translations.Next(); SetSt(st); return; }
        // Digit keys choose a station by position when it exists; 3 or NumPad3 picks index 2.
        if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9 && e.KeyCode - Keys.D1 < Theme.Stations.Length)
            { Play(Theme.Stations[e.KeyCode - Keys.D1]); return; }
        if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9 && e.KeyCode - Keys.NumPad1 < Theme.Stations.Length)
            { Play(Theme.Stations[e.KeyCode - Keys.NumPad1]); return; }
        // Right, Page Down and N step forward; Left, Page Up and P step back, wrapping at both
        // ends.
        if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Next || e.KeyCode == Keys.N)
            { Step(+1); return; }
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Prior || e.KeyCode == Keys.P)
            { Step(-1); return; }
        if (e.KeyCode == Keys.Up) { SetVolume(vol + 5); SaveState(); return; }
        if (e.KeyCode == Keys.Down) { SetVolume(vol - 5); SaveState(); return; }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Clearing want idles Watchdog, and bumping metaGen ends the title thread before the
        // player is stopped and closed.
        want = false;
        Interlocked.Increment(ref metaGen);
        try
        {
            wmp.controls.stop();
            wmp.close();
        }
        catch { }
        base.OnFormClosing(e);
    }
}
