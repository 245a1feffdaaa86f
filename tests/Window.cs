using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// MainForm opened as Program opens it, on one UI thread for the whole run, with its own data folder,
/// the stub player and the stub radio server; input goes through the form's own handlers.
/// </summary>
sealed class Window : IDisposable
{
    public static readonly string Stubs = Path.Combine(FindRoot(AppDomain.CurrentDomain.BaseDirectory), "stubs");
    public static readonly RadioServer Server;
    static Control ui;

    static Window()
    {
        Environment.SetEnvironmentVariable("PLAYMUSIC_STATIONS", Path.Combine(Stubs, "stations.txt"));
        Environment.SetEnvironmentVariable("PLAYMUSIC_PLAYER", "StubPlayer, Stubs");
        Server = new RadioServer(Path.Combine(Stubs, "stations.txt"), Path.Combine(Stubs, "titles.txt"));
        Server.Start();
        // The UI thread must not touch this class's statics while this constructor waits for it.
        Control c = null;
        var ready = new ManualResetEvent(false);
        var t = new Thread(() => { c = new Control(); var h = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        ui = c;
    }

    static string FindRoot(string dir) { return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))); }

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
    public readonly MainForm Form;

    public Window(string state = null, string lang = null)
    {
        Directory.CreateDirectory(Dir);
        if (state != null) File.WriteAllText(Path.Combine(Dir, "state.txt"), state);
        if (lang != null) File.WriteAllText(Path.Combine(Dir, "lang.txt"), lang);
        Environment.SetEnvironmentVariable("PLAYMUSIC_DIR", Dir);
        Form = Do(() => { var f = new MainForm(); f.Show(); return f; });
        // As a user would, waits for the window to be up and playing.
        Until(() => File.Exists(Path.Combine(Dir, "log.txt")) && Log.Contains("lecture "));
    }

    public static T Do<T>(Func<T> f) { return (T)ui.Invoke(f); }
    public static void Do(Action a) { ui.Invoke(a); }

    public string Caption { get { return Do(() => Form.Text); } }
    public string Log { get { return File.ReadAllText(Path.Combine(Dir, "log.txt")); } }
    public string State { get { return File.ReadAllText(Path.Combine(Dir, "state.txt")); } }
    public string Lang { get { return File.ReadAllText(Path.Combine(Dir, "lang.txt")); } }

    public object this[string field]
    {
        get { return Do(() => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)); }
        set { Do(() => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value)); }
    }

    public static object Call(object target, string method, params object[] args)
    {
        var m = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        return Do(() => m.Invoke(target, args));
    }

    public void Key(Keys k) { Call(Form, "OnKeyDown", new KeyEventArgs(k)); }

    // A left click at design coordinates, as the mouse would give it at the form's scale.
    public void Click(float x, float y)
    {
        var scale = (float)this["scale"];
        var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(x * scale), (int)(y * scale), 0);
        // Both in one turn of the UI thread, so no mouse move from the display falls between them.
        Do(() => { Call(Form, "OnMouseDown", e); Call(Form, "OnMouseUp", e); });
    }

    public static bool Until(Func<bool> cond, int seconds = 15)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            if (cond()) return true;
        return cond();
    }

    public void Dispose() { Do(() => Form.Close()); }
}
