using System;
using System.Collections.Generic;
using System.IO;

/// <summary>The interface languages; the choice is kept in lang.txt as its code.</summary>
static class Translations
{
    public static readonly string[] Codes = { "HE", "EN" };
    public static int Lang;
    static string file;

    // One entry per key, in the order of Codes.
    static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
    {
        { "live", new[] { "בשידור חי", "LIVE" } },
        { "conn", new[] { "מתחבר", "CONNECTING" } },
        { "off", new[] { "כבוי", "OFF" } },
        { "connSub", new[] { "מתחבר לשידור…", "Connecting to the stream…" } },
        { "stopAt", new[] { "עצירה ב־", "STOPS AT" } },
        { "in", new[] { "בעוד", "IN" } },
        { "none", new[] { "בלי", "None" } },
    };

    public static void Init(string path)
    {
        file = path;
        Lang = 0;
        // A missing or unknown code keeps the first language.
        try { if (File.Exists(file)) Lang = Math.Max(0, Array.IndexOf(Codes, File.ReadAllText(file).Trim())); }
        catch { }
    }

    public static void Next()
    {
        Lang = (Lang + 1) % Codes.Length;
        try { File.WriteAllText(file, Codes[Lang]); }
        catch { }
    }

    public static string Translate(string key) { return Texts[key][Lang]; }
}
