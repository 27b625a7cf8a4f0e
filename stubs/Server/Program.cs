/*
 * Stand-in for the Jaltetra web, API and CDN servers, which can't be had here. It listens on
 * 127.0.0.1 at the ports the desktop client's local-server setting names (web 9010, API 9020, CDN
 * 7000) and keeps its data, issued tokens included, in the folder given as its argument. The web
 * host serves the desktop sign-in page (issuing a new user id and token per sign-in, printed), the
 * app page listing the stored documents' blobs, and a settings dialog page. The API answers only
 * issued bearer tokens: blobs, document upload (pushed to the user's WebSockets) and export, and
 * diagnostic reports. The CDN serves the files under <data>/cdn.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var data = Path.GetFullPath(args.Length > 0 ? args[0] : "server-data");
Directory.CreateDirectory(Path.Combine(data, "cdn"));
var tokensFile = Path.Combine(data, "tokens.txt");
var tokens = new ConcurrentDictionary<string, string>(File.Exists(tokensFile)
    ? File.ReadAllLines(tokensFile).Select(line => line.Split(' ')).ToDictionary(p => p[0], p => p[1])
    : new Dictionary<string, string>());
var sockets = new ConcurrentDictionary<WebSocket, string>();
// Users and documents share one counter, started past every id already stored in the folder.
var nextId = tokens.Values.Concat(Directory.Exists(Path.Combine(data, "documents"))
        ? Directory.GetDirectories(Path.Combine(data, "documents")).Select(Path.GetFileName) : new string[0])
    .Select(id => int.TryParse(new string(id.SkipWhile(char.IsLetter).ToArray()), out var n) ? n : 0)
    .DefaultIfEmpty(0).Max();

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:9010", "http://127.0.0.1:9020", "http://127.0.0.1:7000");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

IResult Page(string title, string body) => Results.Content(
    $"<html><head><title>{title}</title></head><body>{body}</body></html>", "text/html");

string UserOf(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var user) ? user : null;
}

string Safe(string name) => Path.GetFileName(name);

// Web host
app.MapGet("/account/desktop-login", () =>
{
    string Link(string text, bool employee)
    {
        var user = "user" + Interlocked.Increment(ref nextId);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tokens[token] = user;
        File.AppendAllText(tokensFile, $"{token} {user}\n");
        Console.WriteLine($"issued token {token} for {user}");
        var query = $"user_id={user}&oauth_token={token}&desktop_folder_id=folder-{user}" +
            "&websocket_url=ws://localhost:9020/websocket&notify_websocket_url=ws://localhost:9020/notify" +
            $"&employee={(employee ? "true" : "false")}&trusted_tester=false";
        return $"<p><a href=\"/account/desktop-login-complete?{WebUtility.HtmlEncode(query)}\">{text}</a></p>";
    }
    return Page("Sign in to Jaltetra", Link("Sign in", false) + Link("Sign in as employee", true) +
        "<p><a href=\"/account/desktop-login-illegal\">Cancel</a></p>");
}).RequireHost("*:9010");

app.MapGet("/native", () =>
{
    var body = new StringBuilder("<h1>Jaltetra</h1>");
    string image = null;
    foreach (var thread in Directory.Exists(Path.Combine(data, "blobs"))
        ? Directory.GetDirectories(Path.Combine(data, "blobs")) : new string[0])
    {
        var id = Path.GetFileName(thread);
        var title = Path.GetFileName(Directory.GetFiles(Path.Combine(data, "documents", id))[0]);
        var hash = Path.GetFileName(Directory.GetFiles(thread)[0]);
        body.Append($"<p><a href=\"/{id}/{Uri.EscapeDataString(title)}/blob/{id}/{hash}\">{WebUtility.HtmlEncode(title)}</a></p>");
        image = $"/2/blob/{id}/{hash}";
    }
    if (image != null)
    {
        body.Append($"<img src=\"{image}\">");
    }
    body.Append("<p><a href=\"/settings\" target=\"_blank\">Settings</a></p>");
    body.Append("<p><a href=\"https://example.org/\" target=\"_blank\">example.org</a></p>");
    return Page("Jaltetra", body.ToString());
}).RequireHost("*:9010");

app.MapGet("/settings", (string _api_session) => Page("Settings",
    $"<p>Session: {WebUtility.HtmlEncode(_api_session ?? "none")}</p><p><a href=\"jaltetra-web-dialog://done\">Done</a></p>"))
    .RequireHost("*:9010");

// API host: every call needs an issued token.
var api = app.MapGroup("").RequireHost("*:9020").AddEndpointFilter(async (context, next) =>
    UserOf(context.HttpContext) == null ? Results.Unauthorized() : await next(context));

api.MapGet("/2/blob/{thread}/{hash}", (string thread, string hash) =>
{
    var path = Path.Combine(data, "blobs", Safe(thread), Safe(hash));
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

api.MapPost("/2/upload-new-document", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    var file = form.Files[0];
    var id = "doc" + Interlocked.Increment(ref nextId);
    var title = Safe(file.FileName);
    var folder = Directory.CreateDirectory(Path.Combine(data, "documents", id)).FullName;
    byte[] bytes;
    using (var memory = new MemoryStream())
    {
        await file.CopyToAsync(memory);
        bytes = memory.ToArray();
    }
    await File.WriteAllBytesAsync(Path.Combine(folder, title), bytes);
    var hash = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
    var blobs = Directory.CreateDirectory(Path.Combine(data, "blobs", id)).FullName;
    await File.WriteAllBytesAsync(Path.Combine(blobs, hash), bytes);
    var user = UserOf(context);
    foreach (var socket in sockets.Where(s => s.Value == user).Select(s => s.Key))
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(id), WebSocketMessageType.Binary, true, CancellationToken.None);
    }
    return Results.Json(new { id, title, folder_id = context.Request.Query["folder_id"].ToString() });
});

api.MapPost("/2/win-diagnostic", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    var folder = Directory.CreateDirectory(Path.Combine(data, "diagnostics")).FullName;
    var path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Safe(form.Files[0].FileName));
    await using (var stream = File.Create(path))
    {
        await form.Files[0].CopyToAsync(stream);
    }
    return Results.Ok();
});

api.MapGet("/2/{type}/{id}", (string type, string id) =>
{
    var folder = Path.Combine(data, "documents", Safe(id));
    return Directory.Exists(folder)
        ? Results.File(Directory.GetFiles(folder)[0], "application/octet-stream", $"{id}.{type}")
        : Results.NotFound();
});

async Task Socket(HttpContext context)
{
    if (UserOf(context) == null || !context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = UserOf(context) == null ? 401 : 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = UserOf(context);
    var buffer = new byte[4096];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
    }
    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
    {
    }
    sockets.TryRemove(socket, out _);
}

api.Map("/websocket", Socket);
api.Map("/notify", Socket);

// CDN host
app.MapGet("/{**path}", (string path) =>
{
    var root = Path.Combine(data, "cdn") + Path.DirectorySeparatorChar;
    var file = Path.GetFullPath(Path.Combine(root, path ?? ""));
    return file.StartsWith(root) && File.Exists(file) ? Results.File(file) : Results.NotFound();
}).RequireHost("*:7000");

app.Run();
