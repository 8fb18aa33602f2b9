// Stands in for the storefront's server (api.storefront.example), which can't be had here. It answers
// the calls the launcher's Api makes, from the accounts, apps and launcher release in data.json.
// The store answers unpaid: no app comes with access, and every licence is refused.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var files = new Dictionary<string, (string Name, byte[] Bytes)>(); // served under files/<key>
var tokens = new ConcurrentDictionary<string, JsonNode>();         // token -> user

// Each Windows build is a zip made here from its file list.
foreach (var a in data["apps"]!.AsArray())
{
    if (a!["versions"]?["windows"] is not JsonObject win) continue;
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        foreach (var (path, text) in win["files"]!.AsObject())
            using (var w = new StreamWriter(zip.CreateEntry(path).Open())) w.Write((string?)text);
    win.Remove("files");
    Serve(win, (string)a["id"]!, $"{a["id"]}-{win["version"]}.zip", ms.ToArray(), "download_url");
}
var launcher = data["launcher"]!.AsObject();
Serve(launcher, "launcher", (string)launcher["file"]!, Encoding.UTF8.GetBytes((string)launcher["content"]!), "url");
launcher.Remove("file");
launcher.Remove("content");

void Serve(JsonObject o, string key, string name, byte[] bytes, string urlField)
{
    files[key] = (name, bytes);
    o["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    o["size"] = bytes.Length;
    o[urlField] = "{base}files/" + key; // this server's own address, filled in per request
}

string Token(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
IResult Json(HttpRequest r, string json) => Results.Text(json.Replace("{base}", $"{r.Scheme}://{r.Host}/"), "application/json");
IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

var app = WebApplication.Create(args);

app.MapPost("/login.php", (JsonObject body) =>
{
    var acc = data["accounts"]!.AsArray().FirstOrDefault(x =>
        (string?)x!["email"] == (string?)body["email"] && (string?)x!["password"] == (string?)body["password"]);
    if (acc is null) return Error(401, "invalid_credentials");
    var code = (string?)acc["code"];
    if (code is not null && body["code"] is null) return Error(401, "code_required");
    if (code is not null && (string?)body["code"] != code) return Error(401, "invalid_code");
    var user = acc.DeepClone().AsObject();
    user.Remove("password");
    user.Remove("code");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = user;
    return Results.Json(new { token, user });
});

app.MapGet("/verify.php", (HttpRequest r) =>
    tokens.TryGetValue(Token(r), out var user) ? Results.Json(new { user }) : Error(401, "signed_out"));

app.MapGet("/catalog.php", (HttpRequest r) => Json(r, $"{{\"apps\":{data["apps"]!.ToJsonString()}}}"));

app.MapPost("/license.php", () => Error(403, "no_access"));

app.MapGet("/launcher.php", (HttpRequest r) => Json(r, launcher.ToJsonString()));

app.MapPost("/logout.php", (HttpRequest r) => { tokens.TryRemove(Token(r), out _); return Results.Ok(); });

app.MapGet("/files/{key}", (string key) =>
    files.TryGetValue(key, out var f) ? Results.File(f.Bytes, "application/octet-stream", f.Name) : Results.NotFound());

app.Run();
