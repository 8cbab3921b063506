/*
 * Runs the real server program in-process through its assembly entry point, with a free port, a
 * fresh temp data folder and console output captured in memory, then drives it over HTTP and UDP.
 * xUnit creates the Server fixture once for the ServerTests class, so every fact shares one
 * running instance and its state (playlist, settings, device name, alert). Facts that change
 * shared values set them back afterwards. Each request carries the pairing key read from
 * config.json. Two facts build a Store directly on their own temp folder to check rules without
 * HTTP.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DsServer;
using Xunit;

namespace DsServer.Tests;

/// <summary>Startet das echte Programm einmal je Testlauf über seinen eigenen Einstiegspunkt.</summary>
public sealed class Server
{
    public readonly int Port = FreePort();
    public readonly string Data = Directory.CreateTempSubdirectory("dsserver").FullName;
    public readonly StringWriter Output = new();
    public readonly HttpClient Http;

    public Server()
    {
        // Output is redirected before Run, so the startup banner lands in Output. The synchronized
        // wrapper serializes writes from the server task and later Run calls.
        Console.SetOut(TextWriter.Synchronized(Output));
        // The returned task is not awaited, so the constructor carries on while the program
        // starts.
        _ = Run("--port", Port.ToString(), "--data", Data, "--name", "Foyer");
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        // Polls up to 300 × 100 ms = 30 s for the banner line with the pairing key. If it never
        // appears, the loop simply ends and the later tests fail.
        for (int i = 0; i < 300 && !Printed("Kopplungsschlüssel"); i++) Thread.Sleep(100);
    }

    /// <summary>
    /// Searches everything captured so far, including output from the extra Run calls in
    /// Start_BannerHelpAndPortTaken.
    /// </summary>
    public bool Printed(string s) => Output.ToString().Contains(s);
    /// <summary>
    /// Reads config.json again on every access, so it reflects whatever key the server has stored
    /// in the data folder.
    /// </summary>
    public string Key => JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "config.json")))!["key"]!.ToString();

    /// <summary>
    /// Passes args as the single string[] argument of the entry point of the assembly that contains
    /// Store. The call runs on a thread-pool task.
    /// </summary>
    public static Task Run(params string[] args) =>
        Task.Run(() => typeof(Store).Assembly.EntryPoint!.Invoke(null, new object[] { args }));

    static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The listener is stopped before the server binds
        // it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}

public class ServerTests : IClassFixture<Server>
{
    readonly Server _s;
    public ServerTests(Server s) => _s = s;

    /// <summary>
    /// If both bytes and body are given, body replaces the byte content. The key defaults to the
    /// fixture key, and passing "" sends an empty header value.
    /// </summary>
    Task<HttpResponseMessage> Send(string method, string path, string? body = null, string? key = null, byte[]? bytes = null)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), path);
        if (bytes != null) req.Content = new ByteArrayContent(bytes);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("X-Api-Key", key ?? _s.Key);
        return _s.Http.SendAsync(req);
    }

    /// <summary>
    /// Asserts the status before parsing, and parses every response as JSON. Error responses must
    /// therefore also have a JSON body, or the parse fails.
    /// </summary>
    async Task<JsonNode> Json(string method, string path, string? body = null, HttpStatusCode code = HttpStatusCode.OK, byte[]? bytes = null, string? key = null)
    {
        var r = await Send(method, path, body, key, bytes);
        Assert.Equal(code, r.StatusCode);
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }

    Task<JsonNode> Upload(string name, byte[] data) => Json("POST", "/api/media?name=" + name, bytes: data);

    // Zwei Seiten, von Hand gebaut: PDFium liest die Datei auch ohne Querverweistabelle.
    static readonly byte[] TwoPagePdf = Encoding.ASCII.GetBytes(
        "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n" +
        "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\n" +
        "trailer<</Root 1 0 R>>\n%%EOF\n");

    [Fact]
    public async Task Start_BannerHelpAndPortTaken()
    {
        // The banner must show the version, port, key, name and data folder.
        foreach (var s in new[] { "1.3", $"Port {_s.Port}", _s.Key, "Foyer", _s.Data }) Assert.True(_s.Printed(s), s);
        await Server.Run("--help");
        Assert.True(_s.Printed("DsServer [--port 8080] [--data <ordner>] [--name \"Anzeigename\"]"));
        // A second instance on the same port but a different folder must report the port as taken.
        // The call is awaited, so that run is expected to end on its own.
        await Server.Run("--port", _s.Port.ToString(), "--data", Directory.CreateTempSubdirectory("dsserver").FullName);
        Assert.True(_s.Printed($"Port {_s.Port} ist bereits belegt"));
    }

    [Fact]
    public async Task ReadApi()
    {
        var st = await Json("GET", "/api/status");
        Assert.Equal("1.3", st["version"]!.ToString());
        Assert.Equal("Foyer", st["name"]!.ToString());
        Assert.NotNull((await Json("GET", "/api/playlist"))["items"]);
        Assert.IsType<JsonArray>(await Json("GET", "/api/media"));
        Assert.IsType<JsonObject>(await Json("GET", "/api/settings"));
        Assert.NotNull((await Json("GET", "/api/display"))["reload"]);
    }

    [Fact]
    public async Task MediaDelivery_TypeRangeAndMissing()
    {
        var m = await Upload("bild.png", Encoding.ASCII.GetBytes("0123456789"));
        var req = new HttpRequestMessage(HttpMethod.Get, $"/media/{m["id"]}.png");
        // The inclusive range 2–4 over "0123456789" selects "234".
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(2, 4);
        var r = await _s.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, r.StatusCode);
        Assert.Equal("image/png", r.Content.Headers.ContentType!.MediaType);
        Assert.Equal("234", await r.Content.ReadAsStringAsync());
        Assert.NotNull((await Json("GET", "/media/fehlt.png", code: HttpStatusCode.NotFound))["error"]);
    }

    [Fact]
    public async Task DeviceInfo()
    {
        var i = await Json("GET", "/api/local/info");
        Assert.Equal(_s.Key, i["key"]!.ToString());
        Assert.Equal(_s.Port, i["port"]!.GetValue<int>());
    }

    [Fact]
    public async Task PlayReport()
    {
        await Json("POST", "/api/local/played", """{"id":"a1","type":"image","title":"Bild"}""");
        Assert.Equal("a1", (await Json("GET", "/api/status"))["current"]!["id"]!.ToString());
        Assert.Contains(";a1;image;Bild\n", await (await Send("GET", "/api/playlog")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Proxy()
    {
        // From a loopback sender, the proxy may fetch the server's own status.
        var r = await Send("GET", "/api/local/proxy?url=" + Uri.EscapeDataString($"http://127.0.0.1:{_s.Port}/api/status"));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("application/json", r.Content.Headers.ContentType!.MediaType);
        Assert.Contains("\"Foyer\"", await r.Content.ReadAsStringAsync());
        // A non-HTTP scheme is rejected with 400.
        await Json("GET", "/api/local/proxy?url=ftp://127.0.0.1/x", code: HttpStatusCode.BadRequest);

        // Ein anderes Gerät (Absender: Nicht-Loopback-Adresse dieses Rechners) erreicht über den Proxy keine Adresse dieses Rechners.
        var lan = IPAddress.Parse((await Json("GET", "/api/status"))["ip"]!.ToString());
        // Binds each outgoing socket to this machine's LAN address. The server then sees a
        // non-loopback sender even though the target is 127.0.0.1. The stream owns the socket and
        // closes it.
        using var other = new HttpClient(new SocketsHttpHandler { ConnectCallback = async (ctx, ct) =>
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Bind(new IPEndPoint(lan, 0));
            await s.ConnectAsync(IPAddress.Loopback, _s.Port, ct);
            return new NetworkStream(s, true);
        } });
        var leak = await other.GetAsync($"http://127.0.0.1:{_s.Port}/api/local/proxy?url=" + Uri.EscapeDataString($"http://127.0.0.1:{_s.Port}/api/local/info"));
        // The proxied request to /api/local/info must fail with 500, and the key must not appear
        // in the response.
        Assert.Equal(HttpStatusCode.InternalServerError, leak.StatusCode);
        Assert.DoesNotContain(_s.Key, await leak.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PlaylistSave_NewHigherVersion()
    {
        long v1 = (await Json("PUT", "/api/playlist", """{"items":[]}"""))["version"]!.GetValue<long>();
        // Separates the two saves in time. The test only requires v2 > v1 and that GET returns v2.
        Thread.Sleep(5);
        long v2 = (await Json("POST", "/api/playlist", """{"items":[{"type":"web","url":"http://127.0.0.1/"}]}"""))["version"]!.GetValue<long>();
        Assert.True(v2 > v1);
        Assert.Equal(v2, (await Json("GET", "/api/playlist"))["version"]!.GetValue<long>());
        // A wrong key is refused with 401.
        await Json("PUT", "/api/playlist", """{"items":[]}""", HttpStatusCode.Unauthorized, key: "falsch");
    }

    [Fact]
    public async Task Rename_CutTo60()
    {
        var name = new string('x', 70);
        // 70 characters go in and the first 60 come back, both in the reply and in the status.
        Assert.Equal(name[..60], (await Json("PUT", "/api/device", $$"""{"name":"{{name}}"}"""))["name"]!.ToString());
        Assert.Equal(name[..60], (await Json("GET", "/api/status"))["name"]!.ToString());
        // A name of only whitespace is rejected. The next line restores "Foyer", which ReadApi
        // expects.
        await Json("POST", "/api/device", """{"name":" "}""", HttpStatusCode.BadRequest);
        await Json("PUT", "/api/device", """{"name":"Foyer"}""");
    }

    [Fact]
    public async Task MediaUpload_PdfRenderedAndUnsupportedType()
    {
        var m = await Upload("plan.pdf", TwoPagePdf);
        // The hand-built PDF has two pages.
        Assert.Equal(2, m["pages"]!.GetValue<int>());
        // The image for page 1 is served under the media id with the suffix _p1.jpg.
        var r = await _s.Http.GetAsync($"/media/{m["id"]}_p1.jpg");
        Assert.Equal("image/jpeg", r.Content.Headers.ContentType!.MediaType);
        Assert.Contains((await Json("GET", "/api/media")).AsArray(), e => e!["id"]!.ToString() == m["id"]!.ToString());
        await Json("POST", "/api/media?name=notiz.txt", code: HttpStatusCode.BadRequest, bytes: new byte[] { 1 });
    }

    [Fact]
    public async Task MediaDelete_RemovesPageImages()
    {
        var id = (await Upload("plan.pdf", TwoPagePdf))["id"]!.ToString();
        int Files() => Directory.GetFiles(Path.Combine(_s.Data, "media"), id + "*").Length;
        // Three files share the id prefix: the PDF and its two page images.
        Assert.Equal(3, Files());
        Assert.True((await Json("DELETE", "/api/media/" + id))["ok"]!.GetValue<bool>());
        Assert.Equal(0, Files());
        // Deleting the same id a second time yields 404.
        await Json("DELETE", "/api/media/" + id, code: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Settings_Rotation()
    {
        // 45 is rejected and 90 is accepted. The last line resets the value to 0 for the other
        // tests.
        await Json("PUT", "/api/settings", """{"rotation":45}""", HttpStatusCode.BadRequest);
        Assert.Equal(90, (await Json("POST", "/api/settings", """{"rotation":90}"""))["rotation"]!.GetValue<int>());
        Assert.Equal(90, (await Json("GET", "/api/status"))["rotation"]!.GetValue<int>());
        await Json("PUT", "/api/settings", """{"rotation":0}""");
    }

    [Fact]
    public async Task Alert()
    {
        // Zero minutes is rejected.
        await Json("PUT", "/api/alert", """{"text":"Hallo","minutes":0}""", HttpStatusCode.BadRequest);
        await Json("POST", "/api/alert", """{"text":"Hallo","minutes":5,"mode":"band","size":4}""");
        Assert.Equal("band", (await Json("GET", "/api/display"))["alert"]!["mode"]!.ToString());
        await Json("DELETE", "/api/alert");
        Assert.Null((await Json("GET", "/api/display"))["alert"]);
    }

    [Fact]
    public void Rule_AlertPastUntilIsGone()
    {
        var store = new Store(Directory.CreateTempSubdirectory("dsserver").FullName, "");
        // An until value one millisecond before now means Alert() returns null.
        store.SetAlert(new JsonObject { ["text"] = "alt", ["until"] = Store.NowMs - 1 });
        Assert.Null(store.Alert());
    }

    [Fact]
    public async Task Reload()
    {
        // The token returned by POST must be the one the display endpoint reports.
        var token = (await Json("POST", "/api/reload"))["reload"]!.GetValue<long>();
        Assert.Equal(token, (await Json("GET", "/api/display"))["reload"]!.GetValue<long>());
    }

    [Fact]
    public async Task Playlog()
    {
        var r = await Send("GET", "/api/playlog");
        Assert.Equal("text/csv", r.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("Zeitpunkt;ID;Typ;Titel\n", await r.Content.ReadAsStringAsync());
        // An empty key yields 401 with a JSON body.
        await Json("GET", "/api/playlog", code: HttpStatusCode.Unauthorized, key: "");
    }

    [Fact]
    public void Rule_PlaylogCleansFieldsAndListsOlderFileFirst()
    {
        var dir = Directory.CreateTempSubdirectory("dsserver").FullName;
        var store = new Store(dir, "");
        // The existing files are "uralt" in the old file and "alt" plus a line of 2,000,000 '#' in
        // the current one. After Played, the assertions expect the header followed directly by
        // "alt", so "uralt" is not at the start.
        File.WriteAllText(Path.Combine(dir, "playlog.old.csv"), "uralt\n");
        File.WriteAllText(Path.Combine(dir, "playlog.csv"), "alt\n" + new string('#', 2_000_000) + "\n");
        // In the expected line, ';' in the id becomes ',' and CR and LF each become a space.
        // "Zeile\r\neins" therefore ends as "Zeile  eins" with two spaces.
        store.Played("a;b", "web", "Zeile\r\neins");
        var log = store.Playlog();
        Assert.StartsWith("Zeitpunkt;ID;Typ;Titel\nalt\n", log);
        Assert.EndsWith(";a,b;web;Zeile  eins\n", log);
    }

    [Fact]
    public async Task Discovery()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Discovery listens on UDP port 8081 whatever the HTTP port is. The reply is JSON with the
        // HTTP port and name, awaited for at most 5 s.
        await udp.SendAsync(Encoding.UTF8.GetBytes("DS_DISCOVER"), new IPEndPoint(IPAddress.Loopback, 8081));
        var rec = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var a = JsonNode.Parse(rec.Buffer)!;
        Assert.Equal(_s.Port, a["port"]!.GetValue<int>());
        Assert.NotNull(a["name"]);
    }

    [Fact]
    public async Task Errors()
    {
        // A wrong key gives 401, truncated JSON gives 400, and an unknown API path gives 404, each
        // with an error field.
        Assert.NotNull((await Json("PUT", "/api/playlist", """{"items":[]}""", HttpStatusCode.Unauthorized, key: "0"))["error"]);
        Assert.NotNull((await Json("PUT", "/api/playlist", """{"items":""", HttpStatusCode.BadRequest))["error"]);
        Assert.NotNull((await Json("GET", "/api/gibtsnicht", code: HttpStatusCode.NotFound))["error"]);
    }

    [Fact]
    public async Task Player_PageAndLinkedFiles()
    {
        // The player page must link the manifest. Each linked file must then be served with 200
        // and its content type.
        Assert.Contains("/manifest.webmanifest", await _s.Http.GetStringAsync("/player?device=1"));
        foreach (var (path, type) in new[] { ("/lib/qrcode.js", "application/javascript"), ("/lib/logo.png", "image/png"),
                     ("/manifest.webmanifest", "application/manifest+json"), ("/sw.js", "application/javascript"),
                     ("/icon-192.png", "image/png"), ("/icon-512.png", "image/png") })
        {
            var r = await _s.Http.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal(type, r.Content.Headers.ContentType!.MediaType);
        }
    }
}
