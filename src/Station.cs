using System.Drawing;

/// <summary>
/// One radio station, read from a line of the station list:
/// id|stream url|JSON page url or empty|buffer ms (0 = default)|start|end|highlight colour|then a name and a
/// description for each language, in the order of Translations.Codes.
/// </summary>
class Station
{
    public readonly string Id, Url, MetaUrl;
    public readonly int BufferMs;
    public readonly Color ColorStart, ColorEnd, HighlightColor;
    readonly string[] f;

    public Station(string line)
    {
        f = line.Split('|');
        Id = f[0];
        Url = f[1];
        MetaUrl = f[2].Length > 0 ? f[2] : null;
        BufferMs = int.Parse(f[3]);
        ColorStart = ColorTranslator.FromHtml(f[4]);
        ColorEnd = ColorTranslator.FromHtml(f[5]);
        HighlightColor = ColorTranslator.FromHtml(f[6]);
    }

    public string LocalName { get { return f[7 + 2 * Translations.Lang]; } }
    public string LocalDescription { get { return f[8 + 2 * Translations.Lang]; } }
}
