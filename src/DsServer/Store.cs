/*
 * Keeps a display server's persistent state as files under one root folder: a config object (key,
 * name, settings, alert, reload stamp), the playlist, the media index and a CSV play log. Config,
 * playlist and media-index writes go through WriteAtomic, which writes a sibling .tmp file and
 * then moves it over the target. Those three share _lock, while the play log has its own _logLock,
 * so logging never waits on config or media writes. Media files are registered only after they
 * already sit in MediaDir, and PDFs are rendered to per-page JPEGs at that point.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PDFtoImage;
using SkiaSharp;

namespace DsServer;

public class Store
{
    /// <summary>
    /// In-memory copy of config.json: getters read it directly, while setters change it under _lock
    /// and rewrite the whole file.
    /// </summary>
    private JsonObject _cfg;

    public string Root { get; }
    public string MediaDir { get; }
    public DateTime StartedAt { get; } = DateTime.UtcNow;

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public Store(string root, string? name)
    {
        Root = root;
        MediaDir = Path.Combine(root, "media");
        Directory.CreateDirectory(MediaDir);
        // A missing, unparsable or non-object config file yields a fresh object, because ReadObj
        // turns all of these into null.
        _cfg = ReadObj(ConfigFile) ?? new JsonObject();
        // The key is generated only once, as a six-digit number from 100000 to 999999 (the upper
        // bound is exclusive), and it survives restarts because it is saved below.
        if (_cfg["key"] == null)
            _cfg["key"] = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        if (!string.IsNullOrWhiteSpace(name))
            _cfg["name"] = name.Trim();
        // Saving unconditionally creates config.json on the first start.
        SaveCfg();
    }

    private string ConfigFile => Path.Combine(Root, "config.json");
    private string PlaylistFile => Path.Combine(Root, "playlist.json");
    private string MediaFile => Path.Combine(Root, "media.json");
    private string LogFile => Path.Combine(Root, "playlog.csv");
    private string OldLogFile => Path.Combine(Root, "playlog.old.csv");

    private static JsonObject? ReadObj(string f)
    {
        try
        {
            // Returns null both for a missing file and for valid JSON whose root is not an object,
            // such as an array.
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;
        }
        catch { return null; }
    }

    private static void WriteAtomic(string f, string content)
    {
        var tmp = f + ".tmp";
        File.WriteAllText(tmp, content);
        // The overwrite move replaces the target with the finished file, so an interrupted write
        // leaves the previous file rather than a truncated one.
        File.Move(tmp, f, true);
    }

    private void SaveCfg()
    {
        // C# lock is reentrant, so callers that already hold _lock, like the Name setter, can call
        // this.
        lock (_lock) WriteAtomic(ConfigFile, _cfg.ToJsonString());
    }

    public string Key => _cfg["key"]!.GetValue<string>();

    private readonly object _lock = new();
    public string Name
    {
        get => _cfg["name"]?.GetValue<string>() ?? "DS-Webserver";
        // Names longer than 60 characters keep only their first 60.
        set { lock (_lock) { _cfg["name"] = value.Length > 60 ? value[..60] : value; SaveCfg(); } }
    }

    public long FreeBytes
    {
        get
        {
            // Reports free space on the drive holding Root, and any failure reports 0.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Root))!).AvailableFreeSpace; }
            catch { return 0; }
        }
    }
    public JsonObject Settings() =>
        (_cfg["settings"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();

    public JsonObject SaveSettings(JsonObject o)
    {
        // A missing rotation counts as 0 and passes, while a non-integer value makes GetValue
        // throw.
        var rot = o["rotation"]?.GetValue<int>() ?? 0;
        if (rot is not (0 or 90 or 180 or 270))
            throw new ArgumentException("rotation muss 0, 90, 180 oder 270 sein");
        lock (_lock) { _cfg["settings"] = o.DeepClone(); SaveCfg(); }
        return o;
    }

    /// <summary>Eilmeldung: liegt bis zum Ablaufzeitpunkt (unix-ms, vom Aufrufer gesetzt)
    /// vor. Abgelaufene Meldungen zählen nicht mehr.</summary>
    public JsonObject? Alert()
    {
        if (_cfg["alert"] is not JsonObject a) return null;
        // An alert without "until" counts as 0 and is already expired, and an "until" equal to now
        // is expired as well.
        if ((a["until"]?.GetValue<long>() ?? 0) <= NowMs) return null;
        return a.DeepClone().AsObject();
    }

    public void SetAlert(JsonObject? a)
    {
        // Passing null removes the alert.
        lock (_lock) { _cfg["alert"] = a?.DeepClone(); SaveCfg(); }
    }

    /// <summary>Zeitstempel des zuletzt angestoßenen Neuladens.</summary>
    public long ReloadToken
    {
        get => _cfg["reload"]?.GetValue<long>() ?? 0;
        set { lock (_lock) { _cfg["reload"] = value; SaveCfg(); } }
    }
    public JsonObject Playlist()
    {
        // With no playlist file, this returns version 0 and an empty item list.
        lock (_lock) return ReadObj(PlaylistFile) ?? new JsonObject { ["version"] = 0L, ["items"] = new JsonArray() };
    }

    public JsonObject SavePlaylist(JsonObject body)
    {
        if (body["items"] is not JsonArray) throw new ArgumentException("items fehlt");
        // Each save stamps the current unix-ms, so a later save normally carries a larger version.
        body["version"] = NowMs;
        lock (_lock) WriteAtomic(PlaylistFile, body.ToJsonString());
        return body;
    }

    public JsonArray MediaList()
    {
        lock (_lock)
            try
            {
                // Content that is not an array gives an empty list, the same as a read error.
                return File.Exists(MediaFile) ? (JsonNode.Parse(File.ReadAllText(MediaFile)) as JsonArray ?? new()) : new JsonArray();
            }
            catch { return new JsonArray(); }
    }

    /// <summary>
    /// Expects the extension without a dot and ignores case, and unknown extensions give null.
    /// </summary>
    public static string? TypeFor(string ext) => ext.ToLowerInvariant() switch
    {
        "jpg" or "png" or "gif" or "bmp" or "jpeg" or "webp" => "image",
        "mp4" or "m4v" or "mov" or "mkv" or "webm" => "video",
        "pdf" => "pdf",
        _ => null
    };

    /// <summary>Medien-Eintrag schreiben (die Datei liegt schon unter MediaDir).</summary>
    public JsonObject RegisterMedia(string id, string name, string ext, string type)
    {
        // PDF rendering runs before taking the lock, and pages is the number of rendered images
        // for PDFs, otherwise 0.
        int pages = type == "pdf" ? RenderPdf(id) : 0;
        var path = Path.Combine(MediaDir, id + "." + ext);
        var entry = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["type"] = type, ["ext"] = ext,
            ["size"] = new FileInfo(path).Length, ["pages"] = pages
        };
        // Read-modify-write of the index under the lock, so concurrent registrations cannot
        // overwrite each other's entries.
        lock (_lock)
        {
            var list = MediaList();
            list.Add(entry.DeepClone());
            WriteAtomic(MediaFile, list.ToJsonString());
        }
        return entry;
    }

    public bool DeleteMedia(string id)
    {
        lock (_lock)
        {
            var list = MediaList();
            var rest = new JsonArray();
            bool found = false;
            foreach (var it in list)
            {
                // Every entry with a matching id is dropped, not just the first one.
                if (it?["id"]?.GetValue<string>() == id) found = true;
                else rest.Add(it?.DeepClone());
            }
            if (!found) return false;
            WriteAtomic(MediaFile, rest.ToJsonString());
            // The prefix pattern removes the original file together with its rendered pages, such
            // as id_p0.jpg.
            foreach (var f in Directory.GetFiles(MediaDir, id + "*")) File.Delete(f);
            return true;
        }
    }

    /// <summary>PDF seitenweise als JPEG rendern. Rückgabe: Seitenzahl.</summary>
    private int RenderPdf(string id)
    {
        var data = File.ReadAllBytes(Path.Combine(MediaDir, id + ".pdf"));
        int n = 0;
        // Pages are scaled to 1920 px wide with their aspect ratio kept, on a white background.
        var opts = new RenderOptions(Dpi: 300, Width: 1920, WithAspectRatio: true, BackgroundColor: SKColors.White);
        foreach (var img in Conversion.ToImages(data, options: opts))
        {
            using (img)
            using (var ms = img.Encode(SKEncodedImageFormat.Jpeg, 88).AsStream())
            using (var f = File.Create(Path.Combine(MediaDir, $"{id}_p{n}.jpg")))
                ms.CopyTo(f);
            // n is incremented after writing, so names are zero-based: a 3-page PDF yields _p0 to
            // _p2 and returns 3.
            if (++n >= 100) break; // höchstens 100 Seiten
        }
        return n;
    }

    /// <summary>Zuletzt gemeldeter Eintrag samt Startzeit (unix-ms).</summary>
    public JsonObject? Current { get; private set; }

    /// <summary>Anzeige eines Eintrags festhalten. Feldtrenner ';' ersetzen, damit die
    /// CSV auch bei Titeln mit Semikolon stimmig bleibt.</summary>
    public void Played(string? id, string? type, string? title)
    {
        // Zeilenumbrüche wären in der CSV nicht quotiert → Fehlformatierung.
        string Clean(string? s) => (s ?? "").Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ') is var r && r.Length > 200 ? r[..200] : r;

        // Current is set before logging, so it reflects this call even if the log write fails.
        Current = new JsonObject { ["id"] = id, ["type"] = type, ["title"] = title, ["since"] = NowMs };
        lock (_logLock)
        try
        {
            // Once the log exceeds 2,000,000 bytes it replaces the old file, so only one previous
            // generation is kept.
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2_000_000)
                File.Move(LogFile, OldLogFile, true);
            // Timestamps use local time, unlike NowMs, which is UTC.
            File.AppendAllText(LogFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{Clean(id)};{Clean(type)};{Clean(title)}\n");
        }
        catch { /* Protokoll-Fehler dürfen die Anzeige nie stören */ }
    }

    private readonly object _logLock = new();

    public string Playlog()
    {
        lock (_logLock)
        {
            // The header comes first, then the old log and the current log, which keeps the rows
            // in chronological order.
            var sb = new StringBuilder("Zeitpunkt;ID;Typ;Titel\n");
            if (File.Exists(OldLogFile)) sb.Append(File.ReadAllText(OldLogFile));
            if (File.Exists(LogFile)) sb.Append(File.ReadAllText(LogFile));
            return sb.ToString();
        }
    }
}
