using System;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    const string Pipe = "PlayMusic";

    [STAThread]
    static void Main()
    {
        // A second launch (from the shortcut) that reaches the running window only brings it back.
        try { using (var c = new NamedPipeClientStream(".", Pipe, PipeDirection.Out)) c.Connect(500); return; }
        catch { }
        var form = new MainForm();
        Listen(form);
        Application.Run(form);
    }

    // Named pipes, unlike a named Mutex or EventWaitHandle, also cross processes under Mono.
    public static void Listen(MainForm form)
    {
        new Thread(() =>
        {
            try
            {
                while (true)
                    using (var s = new NamedPipeServerStream(Pipe, PipeDirection.In))
                    {
                        s.WaitForConnection();
                        form.BeginInvoke((MethodInvoker)form.ShowFromShortcut);
                    }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }
}
