using System.Text;
using Xunit;

public class TitleTests
{
    [Fact]
    public void ShowsTheJsonTitleOrElseTheIcyTitleUnderTheNameAndInTheCaption()
    {
        using (var w = new Window("103fm|50", "EN"))
        {
            Assert.True(Window.Until(() => w.Caption == "103FM - Talk show"));
            w.Key(System.Windows.Forms.Keys.D5);
            Assert.True(Window.Until(() => w.Caption == "Eco 99FM - אביתר בנאי - עד מתי"));
        }
    }

    static string Fetch(string url, string metaUrl)
    {
        var s = new Station("t|" + url + "|" + metaUrl + "|0|#000000|#000000|#000000|a|b|c|d");
        return (string)Window.Call(null, "FetchTitle", s);
    }

    [Fact]
    public void FetchTitleTakesTheJsonPageFirstAndFallsBackToIcy()
    {
        const string host = "http://127.0.0.1:18088/";
        Assert.Equal("עומר אדם - תגידו לה", Fetch(host + "missing", host + "glglz/playing.json"));
        Assert.Equal("Radiohead - Reckoner", Fetch(host + "KAN_88.mp3", host + "missing.json"));
        Assert.Null(Fetch(host + "missing", ""));
    }

    static string Title(byte[] meta) { return (string)Window.Call(null, "ParseTitle", Window.Call(null, "DecodeMeta", meta, meta.Length)); }

    [Fact]
    public void MetadataIsDecodedAsUtf8ThenWindows1255AndTheTitleTakenFromStreamTitle()
    {
        Assert.Equal("שלום עולם", Title(Encoding.UTF8.GetBytes("StreamTitle='שלום עולם';StreamUrl='';")));
        Assert.Equal("שלום עולם", Title(Encoding.GetEncoding(1255).GetBytes("StreamTitle='שלום עולם';")));
        // NUL padding, and no terminator: the rest of the block.
        Assert.Equal("Song", Title(Encoding.ASCII.GetBytes("StreamTitle='Song';\0\0\0\0\0")));
        Assert.Equal("Song", Title(Encoding.ASCII.GetBytes("StreamTitle='Song\0\0\0")));
        // Placeholders and blocks without a title show nothing.
        Assert.Equal("", Title(Encoding.ASCII.GetBytes("StreamTitle='line';")));
        Assert.Equal("", Title(Encoding.ASCII.GetBytes("StreamTitle='x';")));
        Assert.Equal("", Title(Encoding.ASCII.GetBytes("StreamUrl='x';")));
    }
}
