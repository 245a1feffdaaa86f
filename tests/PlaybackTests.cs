using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PlaybackTests
{
    [Fact]
    public void SpaceStopsAndTheRoundButtonPlays()
    {
        using (var w = new Window("glz|50", "EN"))
        {
            Assert.True(Window.Until(() => w.Caption == "Galei Tzahal - חדשות הערב"));
            w.Key(Keys.Space);
            Assert.Equal("Play Music", w.Caption);
            w.Click(160, 246);
            Assert.True(Window.Until(() => w.Caption == "Galei Tzahal - חדשות הערב"));
        }
    }

    [Fact]
    public void StationsStepWithWrapAroundAndDigitsPickOne()
    {
        using (var w = new Window("glglz|50", "EN"))
        {
            w.Key(Keys.Left);
            Assert.StartsWith("eco99|", w.State);
            w.Click(279, 66); // next arrow
            Assert.StartsWith("glglz|", w.State);
            w.Key(Keys.D4);
            Assert.StartsWith("103fm|", w.State);
            w.Click(116 + 22 * 2, 66); // third dot
            Assert.StartsWith("kan88|", w.State);
            Assert.True(Window.Until(() => w.Caption == "Kan 88 - Radiohead - Reckoner"));
        }
    }

    [Fact]
    public void VolumeMovesByFiveWithinZeroToHundredAndIsSaved()
    {
        using (var w = new Window("glz|95"))
        {
            w.Key(Keys.Up);
            w.Key(Keys.Up);
            Assert.Equal("glz|100", w.State);
            Window.Call(w.Form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
            Assert.Equal("glz|95", w.State);
            w.Click(155, 294); // the middle of the slider
            Assert.Equal("glz|50", w.State);
            w.Click(40, 294);
            w.Key(Keys.Down);
            Assert.Equal("glz|0", w.State);
        }
    }

    [Fact]
    public void SleepChipsReactOnlyWhilePlayingAndStopPlaybackWhenDue()
    {
        using (var w = new Window("glz|50"))
        {
            w.Key(Keys.Space);
            w.Click(94, 324); // the 15 min chip
            Assert.Equal(0, w["sleepMin"]);
            w.Key(Keys.Space);
            w.Click(94, 324);
            Assert.Equal(15, w["sleepMin"]);
            w["sleepEnd"] = DateTime.Now;
            Assert.True(Window.Until(() => w.Caption == "Play Music", 3));
            Assert.Contains("minuteur : arret", w.Log);
        }
    }

    [Fact]
    public void MediaKeysPlayStopAndStepIgnoringRepeatsWithin350Ms()
    {
        using (var w = new Window("glz|50"))
        {
            Action<int> hotkey = id =>
            {
                var m = Message.Create(w.Form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
                Window.Call(w.Form, "WndProc", m);
            };
            hotkey(1);
            Assert.Equal("Play Music", w.Caption);
            Thread.Sleep(400);
            hotkey(2);
            hotkey(2);
            Assert.StartsWith("kan88|", w.State);
            Thread.Sleep(400);
            hotkey(3);
            Assert.StartsWith("glz|", w.State);
            Assert.True(Window.Until(() => w.Caption == "גלי צה״ל - חדשות הערב"));
        }
    }

    [Fact]
    public void ReconnectsWhenTheServerComesBack()
    {
        using (var w = new Window("glz|50"))
        {
            Assert.True(Window.Until(() => w.Caption == "גלי צה״ל - חדשות הערב"));
            Window.Server.Stop();
            try { Assert.True(Window.Until(() => w.Caption == "גלי צה״ל")); }
            finally { Window.Server.Start(); }
            Assert.True(Window.Until(() => w.Caption == "גלי צה״ל - חדשות הערב", 20));
            Assert.Contains("relance", w.Log);
        }
    }
}
