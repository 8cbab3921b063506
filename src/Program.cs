/*
 * Runs a small Kestrel web server that serves an embedded browser player page, uploaded media
 * files and a JSON API, and it also answers UDP discovery broadcasts. Main parses the command-line
 * options and builds a Store over the data directory. It then registers a catch-all error
 * middleware and the endpoints, starts the UDP responder in the background, starts the server and
 * waits for shutdown. Read endpoints for the player need no key, while writing endpoints compare
 * the X-Api-Key header with store.Key, and some /api/local routes answer only loopback callers. An
 * ArgumentException becomes a 400 JSON response and any other exception a 500, provided the
 * response has not started yet.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DsServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Digital Signage – Web-Player.
// Kleiner ASP.NET-Core-Server: Die Anzeige ist eine Webseite unter /player
// (passt auf jeden Fernseher-Browser). Der DS Controller spricht per HTTP mit den Endpunkten unter /api.
// Laufzeit: .NET 8.
internal class Program
{
    private static async Task Main(string[] args)
    {
        // --- Argumente ---
        var version  = Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "1.3";
        // Defaults to 8080; an unparsable --port value makes int.Parse throw a FormatException
        // before the server exists, so no middleware turns it into a JSON error.
        int port     = 8080;
        string? dataArg = null, nameArg = null;
        // Each option takes the following argument by advancing i. An option given as the last
        // argument is ignored, unknown arguments are skipped, and a repeated option keeps its last
        // value.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": if (i + 1 < args.Length) port = int.Parse(args[++i]); break;
                case "--data": if (i + 1 < args.Length) dataArg = args[++i]; break;
                case "--name": if (i + 1 < args.Length) nameArg = args[++i]; break;
                // Help prints the usage line and returns before the Store or the server is
                // created.
                case "--help": case "-h": case "/?":
                    Console.WriteLine("DsServer [--port 8080] [--data <ordner>] [--name \"Anzeigename\"]");
                    return;
            }
        }
        // Without --data the platform default from DefaultDataDir is used; a missing --name
        // reaches Store as null.
        string dataDir = dataArg ?? DefaultDataDir();

        var store = new Store(dataDir, nameArg);

        // The content root is the executable's directory, not the current working directory.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // Listens on every IPv4 interface so other devices on the network can open the player.
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null); // Uploads beliebiger Größe
        builder.Logging.ClearProviders();                                          // keine Konsolen-Logflut
        var app = builder.Build();

        // Cache of embedded resources keyed by manifest resource name, filled the first time each
        // name is requested.
        var res = new ConcurrentDictionary<string, byte[]>();
        // Returns the cached bytes or reads the manifest resource once. If two first requests run
        // at the same time, both may read the stream, and the later assignment stores the same
        // content.
        byte[] Resource(string n)
        {
            if (res.TryGetValue(n, out var b)) return b;
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(n)!;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return res[n] = ms.ToArray();
        }
        // Exact ordinal comparison of the header value with store.Key; every key-protected
        // endpoint calls this first and answers 401 on mismatch.
        bool Auth(HttpContext c) => c.Request.Headers["X-Api-Key"].ToString() == store.Key;

        // --- einheitliche Fehlerbehandlung: Body-/JSON-/Schreibfehler -> 400/500 JSON ---
        app.Use(async (c, next) =>
        {
            // The HasStarted filters let an exception thrown after bytes were sent reach the host
            // instead of a second response being written. ArgumentException is the code's marker
            // for client mistakes and maps to 400.
            try { await next(); }
            catch (ArgumentException ae) when (!c.Response.HasStarted) { await Err(400, ae.Message).ExecuteAsync(c); }
            catch (Exception e) when (!c.Response.HasStarted) { await Err(500, e.Message).ExecuteAsync(c); }
        });

        // --- statische Dateien (Player + Assets, eingebettet) ---
        app.MapGet("/", (HttpContext c) => { c.Response.Headers.CacheControl = "no-store"; return Results.Bytes(Resource("player.html"), "text/html; charset=utf-8"); });
        // Both / and /player serve the same embedded page with no-store, so browsers do not reuse
        // a cached copy.
        app.MapGet("/player", (HttpContext c) => { c.Response.Headers.CacheControl = "no-store"; return Results.Bytes(Resource("player.html"), "text/html; charset=utf-8"); });
        // Static assets come from the embedded cache without cache headers; for the QR code
        // library the URL path and the resource name differ.
        app.MapGet("/lib/qrcode.js", () => Results.Bytes(Resource("qrcode.min.js"), "application/javascript; charset=utf-8"));
        app.MapGet("/lib/logo.png", () => Results.Bytes(Resource("logo.png"), "image/png"));
        app.MapGet("/icon-192.png", () => Results.Bytes(Resource("icon-192.png"), "image/png"));
        app.MapGet("/icon-512.png", () => Results.Bytes(Resource("icon-512.png"), "image/png"));
        app.MapGet("/manifest.webmanifest", () => Results.Bytes(Resource("manifest.webmanifest"), "application/manifest+json"));
        app.MapGet("/sw.js", () => Results.Bytes(Resource("sw.js"), "application/javascript; charset=utf-8"));

        // --- Medien ausliefern ---
        app.MapGet("/media/{file}", (string file) =>
        {
            var path = Path.Combine(store.MediaDir, Path.GetFileName(file));   // GetFileName verhindert ../
            // Range processing lets video elements seek and stream partial content; MimeFor maps
            // unknown extensions to application/octet-stream.
            return File.Exists(path) ? Results.File(path, MimeFor(Path.GetExtension(path)), enableRangeProcessing: true) : Err(404, "");
        });

        // --- Player-API (ohne Schlüssel): Status / Playlist / Medien / Einstellungen / Alarm / Reload ---
        app.MapGet("/api/status", () => Json(new JsonObject
        {
            ["name"] = store.Name, ["version"] = version, ["platform"] = "web",
            ["playlistVersion"] = long.TryParse(store.Playlist()["version"]?.ToJsonString(), out var pv) ? pv : 0L,
            ["freeBytes"] = store.FreeBytes, ["uptimeSec"] = (long)(DateTime.UtcNow - store.StartedAt).TotalSeconds,
            ["current"] = store.Current?.DeepClone(), ["ip"] = GetLocalIP(), ["rotation"] = store.Settings()["rotation"]?.GetValue<int>() ?? 0
        }));
        app.MapGet("/api/playlist", () => Json(store.Playlist()));
        app.MapGet("/api/media", () => Json(store.MediaList()));
        app.MapGet("/api/settings", () => Json(store.Settings()));
        // Bundles the current alert, the settings and the reload token into one JSON object, so
        // the player needs a single request to get all three.
        app.MapGet("/api/display", () => Json(new JsonObject { ["alert"] = store.Alert(), ["settings"] = store.Settings(), ["reload"] = store.ReloadToken }));

        // --- Controller: Erkennung & Steuerung (Schlüssel per Header; Geräte nur vom Gerät) ---
        app.MapGet("/api/local/info", (HttpContext c) =>
        {
            // Only loopback callers receive the pairing key, so it can be read on the device
            // itself but not from the network.
            if (!IsLocalDevice(c)) return Err(403, "");
            return Json(new JsonObject { ["name"] = store.Name, ["ip"] = GetLocalIP(), ["port"] = port, ["key"] = store.Key });
        });
        app.MapPost("/api/local/played", async (HttpContext c) =>
        {
            var n = await ReadJsonBody(c);                                   // ungültiges JSON -> 400 statt 500
            // Fields missing from the body are passed to Store.Played as null.
            store.Played(n?["id"]?.ToString(), n?["type"]?.ToString(), n?["title"]?.ToString());
            return Results.Json(new { ok = true });
        });

        // CORS-Proxy für Webseiten-URIs im Player. Nur http(s), Antwort <= 3 MB.
        var proxyHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5 });
        // Because the request below uses ResponseHeadersRead, this timeout limits the wait until
        // the response headers arrive.
        proxyHttp.Timeout = TimeSpan.FromSeconds(10);
        proxyHttp.DefaultRequestHeaders.UserAgent.ParseAdd("DsServer/" + version);
        // Für andere Geräte keine Verbindung zu Adressen dieses Rechners (Loopback, 0.0.0.0, Link-Local), auch nach Umleitungen.
        var proxyRemote = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5, ConnectCallback = async (ctx, ct) =>
        {
            var ips = (await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct)).Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToArray();
            if (ips.Any(a => IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || a.Equals(IPAddress.IPv6Any) || a.GetAddressBytes() is [0, _, _, _] or [169, 254, _, _]))
                throw new ArgumentException("Adresse nicht erlaubt");
            var s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            // Connects to the addresses that were just checked instead of resolving the name
            // again. The NetworkStream owns the socket, and on failure the socket is disposed
            // before the exception is rethrown.
            try { await s.ConnectAsync(ips, ctx.DnsEndPoint.Port, ct); return new NetworkStream(s, true); }
            catch { s.Dispose(); throw; }
        } }) { Timeout = proxyHttp.Timeout };
        proxyRemote.DefaultRequestHeaders.UserAgent.ParseAdd("DsServer/" + version);
        app.MapGet("/api/local/proxy", async (HttpContext c, string? url) =>
        {
            // Only the scheme prefix is checked, and the comparison is case-sensitive; any other
            // value is answered with 400.
            if (url == null || !(url.StartsWith("http://") || url.StartsWith("https://"))) throw new ArgumentException("Nur http(s)-Adressen erlaubt");
            // Loopback callers use the client without the address filter, and every other caller
            // goes through proxyRemote.
            using var resp = await (IsLocalDevice(c) ? proxyHttp : proxyRemote).GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            using var src = await resp.Content.ReadAsStreamAsync();
            var ms = new MemoryStream(); var buf = new byte[16384]; int r;
            // Buffers the body in 16 KB chunks and aborts once more than 3,000,000 bytes have been
            // collected. Nothing has been written at that point, so an oversized page gives a 400
            // instead of a truncated response.
            while ((r = await src.ReadAsync(buf)) > 0) { ms.Write(buf, 0, r); if (ms.Length > 3_000_000) throw new ArgumentException("Antwort zu groß"); }
            // The upstream status code and content type are copied, so an upstream 404 reaches the
            // player as a 404.
            c.Response.StatusCode = (int)resp.StatusCode;
            c.Response.ContentType = resp.Content.Headers.ContentType?.ToString() ?? "text/plain";
            await c.Response.Body.WriteAsync(ms.ToArray());
        });

        app.MapMethods("/api/playlist", new[] { "PUT", "POST" }, async (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            // A body that parses to an array, a plain value or JSON null throws and is answered
            // with 400; on success the response carries the version of the saved playlist.
            var saved = store.SavePlaylist((await ReadJsonBody(c) as JsonObject) ?? throw new ArgumentException("items fehlt"));
            return Results.Json(new { version = saved["version"]!.GetValue<long>() });
        });
        app.MapMethods("/api/device", new[] { "PUT", "POST" }, async (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            // The name is trimmed first, so a name of only spaces is rejected.
            var nm = (await ReadJsonBody(c))?["name"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(nm)) throw new ArgumentException("name fehlt");
            store.Name = nm;
            return Results.Json(new { name = store.Name });
        });
        app.MapPost("/api/media", async (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            var name = c.Request.Query["name"].ToString();
            if (name.Length == 0) throw new ArgumentException("Parameter name fehlt");
            // Backslashes are turned into slashes so that Windows-style paths also reduce to their
            // last segment on every platform. For example, C:\Users\x\clip.MP4 becomes clip.MP4
            // with extension mp4. The display name is cut to 120 characters.
            var fname = Path.GetFileName(name.Replace('\\', '/')); if (fname.Length > 120) fname = fname[..120];
            var ext = Path.GetExtension(fname).TrimStart('.').ToLowerInvariant();
            // Store.TypeFor returns null for unsupported extensions, and the resulting exception
            // is answered with 400.
            var type = Store.TypeFor(ext) ?? throw new ArgumentException("Dateityp ." + ext + " wird nicht unterstützt");
            // Uploads without a Content-Length are rejected because the length is needed for both
            // the space check and the completeness check.
            long len = c.Request.ContentLength ?? 0;
            if (len <= 0) throw new ArgumentException("Content-Length fehlt");
            // The upload plus a reserve of 50,000,000 bytes must fit: a 10,000,000-byte file with
            // 55,000,000 bytes free is refused with 507.
            if (len + 50_000_000 > store.FreeBytes) return Err(507, "");
            // The file is stored under a random 12-hex-digit id instead of the client's name, so
            // uploads with the same name never overwrite each other.
            var id = Guid.NewGuid().ToString("N")[..12];
            var target = Path.Combine(store.MediaDir, id + "." + ext);
            try
            {
                await using (var fs = File.Create(target)) await c.Request.Body.CopyToAsync(fs);
                // A size mismatch means the client sent a different number of bytes than it
                // announced.
                if (new FileInfo(target).Length != len) throw new ArgumentException("Upload unvollständig");
                // Store.RegisterMedia runs on a thread-pool thread through Task.Run, and its
                // result is returned as JSON.
                return Json(await Task.Run(() => store.RegisterMedia(id, fname, ext, type)));
            }
            catch
            {
                // Deletes every file whose name starts with the id, including a partial upload,
                // and then rethrows so the middleware writes the error response.
                foreach (var p in Directory.GetFiles(store.MediaDir, id + "*")) File.Delete(p);   // keine Waisendatei
                throw;
            }
        });
        app.MapDelete("/api/media/{id}", (HttpContext c, string id) =>
        {
            if (!Auth(c)) return Err(401, "");
            bool ok = store.DeleteMedia(id);
            // Answers 404 when DeleteMedia reports that nothing was deleted.
            return Results.Json(new { ok }, statusCode: ok ? 200 : 404);
        });
        app.MapMethods("/api/settings", new[] { "PUT", "POST" }, async (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            return Json(store.SaveSettings((await ReadJsonBody(c)) as JsonObject ?? throw new ArgumentException("Einstellungen fehlen")));
        });
        app.MapMethods("/api/alert", new[] { "PUT", "POST" }, async (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            var n = await ReadJsonBody(c);
            // The text is trimmed and required, and it is stored cut to 500 characters.
            var text = n?["text"]?.ToString()?.Trim() ?? "";
            if (text.Length == 0) throw new ArgumentException("text fehlt");
            // Defaults to 30 minutes; the upper limit of 10080 minutes is one week.
            var minutes = n?["minutes"]?.GetValue<int>() ?? 30;
            if (minutes < 1 || minutes > 10080) throw new ArgumentException("minutes muss zwischen 1 und 10080 liegen");
            // until is an absolute time in milliseconds, so for 30 minutes it is NowMs +
            // 1,800,000. Colours, mode and size fall back to fixed defaults when they are absent.
            var a = new JsonObject { ["text"] = text.Length > 500 ? text[..500] : text,
                                     ["bg"] = n?["bg"]?.ToString() ?? "#B91C1C", ["fg"] = n?["fg"]?.ToString() ?? "#FFFFFF",
                                     ["mode"] = n?["mode"]?.ToString() ?? "full",
                                     ["size"] = n?["size"]?.GetValue<double>() ?? 0,
                                     ["until"] = Store.NowMs + minutes * 60_000L };
            store.SetAlert(a);
            return Json(a);
        });
        app.MapDelete("/api/alert", (HttpContext c) =>
        {
            if (!Auth(c)) return Err(401, "");
            // Passing null clears the alert.
            store.SetAlert(null);
            return Results.Json(new { ok = true });
        });
        // The new token is the current millisecond time, so it differs from the previous token
        // unless two reloads fall in the same millisecond.
        app.MapMethods("/api/reload", new[] { "POST", "PUT" }, (HttpContext c) => Auth(c)
            ? Results.Json(new { reload = store.ReloadToken = Store.NowMs }) : Err(401, ""));
        app.MapGet("/api/playlog", (HttpContext c) => Auth(c) ? Results.Text(store.Playlog(), "text/csv; charset=utf-8") : Err(401, ""));

        // Routes that match nothing get a JSON 404 instead of an empty response.
        app.MapFallback(() => Err(404, "nicht gefunden"));

        // --- Auto-Erkennung: UDP 8081 "DS_DISCOVER" -> { name, port } ---
        _ = Task.Run(async () =>
        {
            try
            {
                // Port 8081 is fixed and does not follow --port. If it cannot be bound, the outer
                // catch prints a notice and the HTTP server keeps running.
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 8081)) { EnableBroadcast = true };
                while (true)
                {
                    try
                    {
                        var rec = await udp.ReceiveAsync();
                        // Only this exact text, after trimming, is answered. The reply is JSON
                        // such as {"name":"Lobby","port":8080} and goes back to the sender's
                        // endpoint.
                        if (Encoding.UTF8.GetString(rec.Buffer).Trim() != "DS_DISCOVER") continue;
                        var resp = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { name = store.Name, port }));
                        await udp.SendAsync(resp, resp.Length, rec.RemoteEndPoint);
                    }
                    catch (SocketException) { }   // einzelner Empfangs-/Sendefehler (z. B. Verbindung zurückgesetzt): weiter suchen
                }
            }
            catch (Exception e) { Console.WriteLine($"  Hinweis: Netzwerksuche (UDP 8081) nicht verfügbar: {e.Message}"); }
        });

        // The console title is set only on Windows, and any failure to set it is ignored.
        try { if (OperatingSystem.IsWindows()) Console.Title = $"DS-Server – Port {port}"; } catch { }
        // A port that is already in use shows up as an IOException from StartAsync.
        try { await app.StartAsync(); }
        catch (IOException ioe)
        {
            Console.WriteLine($"\n  Port {port} ist bereits belegt ({ioe.Message}).\n  Läuft der DS-Server schon? Sonst mit --port einen anderen Port wählen.");
            // Waits for a key only when a console is attached, so a run with redirected input
            // exits immediately.
            if (!Console.IsInputRedirected) { Console.WriteLine("  Taste drücken zum Beenden …"); Console.ReadKey(true); }
            return;
        }
        var ip = GetLocalIP();
        Console.WriteLine($@"
  ===========================================================
   DS-Server (Web-Player) {version}  –  TALVITIX Digital Signage
  ===========================================================
   Anzeige (Browser):   http://{ip}:{port}/player?device=1
   Kopplungsschlüssel:  {store.Key}
   Name:                {store.Name}
   Daten:               {store.Root}
  -----------------------------------------------------------
   Im DS Controller: „Display hinzufügen“ › „Webserver“
   oder manuell mit IP {ip}, Port {port} und dem Schlüssel.
   Fenster offen lassen – Beenden mit Strg+C.
  ===========================================================
");
        // Blocks until Ctrl+C or another host shutdown signal arrives.
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Every error body has the shape {"error": msg}, and many callers pass an empty message.
    /// </summary>
    internal static IResult Err(int code, string msg) => Results.Json(new { error = msg }, statusCode: code);
    /// <summary>
    /// Writes the node's JSON text directly with an explicit UTF-8 JSON content type.
    /// </summary>
    internal static IResult Json(JsonNode n) => Results.Text(n.ToJsonString(), "application/json; charset=utf-8");
    internal static bool IsLocalDevice(HttpContext c)
    { var ip = c.Connection.RemoteIpAddress; return ip != null && (IPAddress.IsLoopback(ip) || IPAddress.IsLoopback(ip.MapToIPv4())); }
    internal static async Task<JsonNode?> ReadJsonBody(HttpContext c)
    {
        // Requires a declared Content-Length from 1 to 5,000,000 bytes, so bodies sent without a
        // length are rejected with 400.
        if (c.Request.ContentLength is not > 0 or > 5_000_000) throw new ArgumentException("Body fehlt oder zu groß");
        using var sr = new StreamReader(c.Request.Body, Encoding.UTF8);
        // A body that is the JSON literal null parses to null, and the callers treat that as
        // missing data.
        try { return JsonNode.Parse(await sr.ReadToEndAsync()); }     // JsonException -> ArgumentException -> 400 (Middleware)
        catch (JsonException je) { throw new ArgumentException("Ungültiges JSON: " + je.Message); }
    }
    internal static string DefaultDataDir()
    {
        // On Windows the data lives in a DsServer folder under the common application data folder
        // for all users.
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DsServer");
        // root: /var/lib; sonst Benutzerdaten
        return Environment.UserName == "root" ? "/var/lib/dsserver"
             : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dsserver");
    }
    internal static string GetLocalIP()
    {   // Interfaces mit IPv4-Gateway zuerst (LAN/Internet); Loopback und Tunnel ausgeschlossen
        try
        {
            var pick = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => new { n, props = n.GetIPProperties() })
                .OrderByDescending(x => x.props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .SelectMany(x => x.props.UnicastAddresses.Select(u => u.Address))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return (pick ?? IPAddress.Loopback).ToString();
        }
        catch { return "127.0.0.1"; }
    }
    /// <summary>
    /// The extension includes its leading dot, and matching ignores case because of
    /// ToLowerInvariant.
    /// </summary>
    internal static string MimeFor(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".bmp" => "image/bmp",
        ".mp4" or ".m4v" => "video/mp4", ".mov" => "video/quicktime", ".webm" => "video/webm", ".mkv" => "video/x-matroska",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };
}
