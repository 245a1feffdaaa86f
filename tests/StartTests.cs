using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensOnTheSavedStationVolumeAndLanguage()
    {
        using (var w = new Window("kan88|35", "EN"))
        {
            Assert.Equal(35, w["vol"]);
            Assert.True(Window.Until(() => w.Caption == "Kan 88 - Radiohead - Reckoner"));
            Assert.Contains("lecture kan88", w.Log);
        }
    }

    [Fact]
    public void UnknownSavedValuesFallBackToTheFirstStationFullVolumeAndHebrew()
    {
        using (var w = new Window("nope|250", "XX"))
        {
            Assert.Equal(100, w["vol"]);
            Assert.True(Window.Until(() => w.Caption.StartsWith("גלגלצ")));
        }
    }

    [Fact]
    public void LanguageKeyAndButtonCycleTheLanguageAndSaveIt()
    {
        using (var w = new Window("glz|50", "EN"))
        {
            Assert.True(Window.Until(() => w.Caption.StartsWith("Galei Tzahal")));
            w.Key(Keys.L);
            Assert.StartsWith("גלי צה״ל", w.Caption);
            Assert.Equal("HE", w.Lang);
            w.Click(232, 22);
            Assert.StartsWith("Galei Tzahal", w.Caption);
            Assert.Equal("EN", w.Lang);
        }
    }

    [Fact]
    public void EscMinimizes()
    {
        using (var w = new Window())
        {
            w.Key(Keys.Escape);
            Assert.True(Window.Until(() => Window.Do(() => w.Form.WindowState) == FormWindowState.Minimized, 3));
        }
    }

    [Fact]
    public void ASecondLaunchEndsAndBringsTheRunningWindowBackPlaying()
    {
        using (var w = new Window("glz|50"))
        {
            Program.Listen(w.Form);
            w.Key(Keys.Space);
            w.Key(Keys.Escape);
            Assert.True(Window.Until(() => w.Caption == "Play Music" && Window.Do(() => w.Form.WindowState) == FormWindowState.Minimized));
            var second = Process.Start(new ProcessStartInfo("mono", '"' + typeof(MainForm).Assembly.Location + '"') { UseShellExecute = false });
            try { Assert.True(second.WaitForExit(10000)); }
            finally { if (!second.HasExited) second.Kill(); }
            Assert.True(Window.Until(() => w.Caption.StartsWith("גלי צה״ל") && Window.Do(() => w.Form.WindowState) == FormWindowState.Normal));
        }
    }
}
