using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensOnTheSavedStationVolumeAndLanguage()
    {
        using (var w = new Window("kan88|35", "EN"))
        {
            Assert.Equal("Kan 88", Window.Do(() => ((Station)w["cur"]).LocalName));
            Assert.Equal(35, w["vol"]);
            Assert.True(Window.Until(() => w.Caption == "Kan 88 - Radiohead - Reckoner"));
            Assert.Contains("lecture kan88", w.Log);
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
}
