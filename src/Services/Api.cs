/*
 * Wraps the storefront's PHP endpoints: each public call builds a request with Req, which adds the
 * user agent, the stored bearer token and an optional JSON body, then passes it to Send, which
 * returns the deserialized body or throws an ApiException. Callers can branch on the exception's
 * Code and show its Message. Download skips Send and streams a file to the temp folder while
 * reporting progress. The types at the end are the JSON shapes these calls read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace EvmeDor.Services;

/// <summary>
/// Code is the short error key from Send or Download, such as "signed_out"; the message is text
/// meant for the user.
/// </summary>
public sealed class ApiException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class Api
{
    /// <summary>
    /// The UNBOXED_API environment variable replaces the default base, and relative paths such as
    /// "login.php" resolve against it.
    /// </summary>
    public static readonly Uri Base = new(Environment.GetEnvironmentVariable("UNBOXED_API") ?? "https://api.storefront.example/");
    public const string AccountUrl = "https://account.storefront.example";
    public const string StoreUrl = "https://apps.storefront.example";
    /// <summary>
    /// One client is shared by every Api instance, and its 30-minute timeout also covers large
    /// downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = Base, Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Case-insensitive matching lets JSON keys like "token" fill properties like Token.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private HttpRequestMessage Req(HttpMethod m, string path, object? body = null)
    {
        var req = new HttpRequestMessage(m, path);
        req.Headers.UserAgent.ParseAdd($"Unboxed-Windows/{typeof(Api).Assembly.GetName().Version}");
        // Requests carry the token only when Storage.Token has a value.
        if (Storage.Token is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body);
        return req;
    }

    private async Task<T> Send<T>(HttpRequestMessage req)
    {
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (res.IsSuccessStatusCode) return JsonSerializer.Deserialize<T>(text, Json)!;

        var code = "server";
        // If the body is not JSON or has no "error" string, the code stays "server".
        try { code = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString() ?? "server"; } catch { }
        // A 401 becomes "signed_out" unless it is one of the sign-in codes, so a wrong password or
        // code keeps its own message.
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized
            && code is not ("code_required" or "invalid_code" or "invalid_credentials"))
            code = "signed_out";

        // Unknown codes show the status, e.g. a 500 gives "Something went wrong (500). Please try
        // again."
        throw new ApiException(code, code switch
        {
            "invalid_credentials" => "That email and password don't match.",
            "code_required" => "Enter the 6-digit code from your authenticator app.",
            "invalid_code" => "That code didn't work. Use the newest code from your authenticator app.",
            "locked" or "too_many" => "Too many attempts. Try again in a few minutes.",
            "signed_out" => "Please sign in again.",
            "device_limit" => "You've reached your device limit. Remove a device in your account to use this PC.",
            "no_access" => "Your account doesn't include this app.",
            _ => $"Something went wrong ({(int)res.StatusCode}). Please try again."
        });
    }

    /// <summary>
    /// The code field is left out entirely when code is null. The server may then answer
    /// "code_required", and the caller can retry with the code.
    /// </summary>
    public Task<LoginResponse> SignIn(string email, string password, string? code) =>
        Send<LoginResponse>(Req(HttpMethod.Post, "login.php",
            code is null ? new { email, password, device_name = Storage.DeviceName }
                         : new { email, password, device_name = Storage.DeviceName, code }));

    public async Task<User> Verify() => (await Send<VerifyResponse>(Req(HttpMethod.Get, "verify.php"))).User;

    public async Task<List<CatalogApp>> Catalog() => (await Send<CatalogResponse>(Req(HttpMethod.Get, "catalog.php"))).Apps;

    public async Task<string> License(string appId) =>
        (await Send<LicenseResponse>(Req(HttpMethod.Post, "license.php",
            new { app = appId, device_id = Storage.DeviceId, platform = "windows", device_name = Storage.DeviceName }))).License;

    public Task<LauncherRelease> LauncherRelease() => Send<LauncherRelease>(Req(HttpMethod.Get, "launcher.php?platform=windows"));

    public async Task SignOut()
    {
        // Sign-out is best effort: any failure is ignored, and the response is disposed unread.
        try { (await Http.SendAsync(Req(HttpMethod.Post, "logout.php"))).Dispose(); } catch { }
    }

    /// <summary>Streams a download to a temp file. Only downloads over https from our own hosts
    /// keep the bearer token.</summary>
    public async Task<string?> Download(string url, IProgress<double> progress)
    {
        using var req = Req(HttpMethod.Get, url);
        // The token is removed unless the URL is absolute https on one of the two listed hosts. A
        // relative URL fails the absolute parse, so it is also sent without the token.
        if (!(Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.Host is "api.storefront.example" or "apps.storefront.example"))
            req.Headers.Authorization = null;

        // ResponseHeadersRead returns once headers arrive, so the body is streamed, not buffered
        // in memory.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode)
            throw new ApiException(res.StatusCode == System.Net.HttpStatusCode.Forbidden ? "no_access" : "server",
                "The download didn't start. Please try again.");

        // The file name comes from the encoded Content-Disposition name, then the plain one, then
        // the last segment of the URL path.
        var name = res.Content.Headers.ContentDisposition?.FileNameStar
                   ?? res.Content.Headers.ContentDisposition?.FileName
                   ?? System.IO.Path.GetFileName(new Uri(url).AbsolutePath);
        // The GUID prefix keeps repeated downloads of the same name from overwriting each other.
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unboxed-" + Guid.NewGuid().ToString("N") + "-" + FileNamePart(name));
        // Without a Content-Length, total is 0 and no progress is reported.
        var total = res.Content.Headers.ContentLength ?? 0;

        await using var src = await res.Content.ReadAsStreamAsync();
        await using var dst = System.IO.File.Create(file);
        var buf = new byte[81920];
        long done = 0;
        int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            done += n;
            // Progress is a fraction: with total 1,000,000 after one full 81,920-byte read, it
            // reports 0.08192.
            if (total > 0) progress.Report((double)done / total);
        }
        return file;
    }

    private static string FileNamePart(string name)
    {
        // Quotes are trimmed and '/' becomes '\' so GetFileName drops any folder part, e.g.
        // "\"dir/setup.exe\"" gives "setup.exe". Invalid characters then become '_', and outer
        // dots and spaces are cut.
        var part = System.IO.Path.GetFileName(name.Trim('"').Replace('/', '\\'));
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) part = part.Replace(c, '_');
        return part.Trim('.', ' ');
    }
}

public sealed record LoginResponse(string Token, User User);
public sealed record VerifyResponse(User User);
public sealed record User(int Id, string Name, string Email, [property: JsonPropertyName("is_admin")] bool IsAdmin, [property: JsonPropertyName("avatar_url")] string? AvatarUrl = null);
public sealed record CatalogResponse(List<CatalogApp> Apps);

/// <summary>Catalog entry. `versions` maps platform -> Build.</summary>
public sealed class CatalogApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Tagline { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("icon_png_url")] public string? IconPngUrl { get; set; }
    public string? DisplayIcon => IconPngUrl ?? IconUrl;
    public List<string> Platforms { get; set; } = new();
    public List<AppVideo> Videos { get; set; } = new();
    public List<string> Screenshots { get; set; } = new();
    public List<Release> History { get; set; } = new();
    public bool Free { get; set; }
    public bool Hidden { get; set; }

    /// <summary>
    /// Builds stay as raw JSON and are parsed only when AllBuilds or Windows is read.
    /// </summary>
    [JsonPropertyName("versions")]
    public JsonElement VersionsRaw { get; set; }
    public Access? Access { get; set; }

    public AppDetails? Details { get; set; }
    public string? Developer { get; set; }
    /// <summary>
    /// Each read deserializes again into a new dictionary. A missing or non-object "versions"
    /// yields an empty one.
    /// </summary>
    public Dictionary<string, Build> AllBuilds => VersionsRaw.ValueKind == JsonValueKind.Object
        ? JsonSerializer.Deserialize<Dictionary<string, Build>>(VersionsRaw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
        : new();
    /// <summary>
    /// Only the exact key "windows" is looked up; it is null when absent.
    /// </summary>
    public Build? Windows => VersionsRaw.ValueKind == JsonValueKind.Object && VersionsRaw.TryGetProperty("windows", out var w)
        ? JsonSerializer.Deserialize<Build>(w, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        : null;
    /// <summary>
    /// Access is true whenever the catalog entry has an access object at all.
    /// </summary>
    public bool HasAccess => Access is not null;
}
public sealed class Build
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    public long Size { get; set; }
    [JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
}
public sealed record LicenseResponse(string License);
public sealed record LauncherRelease(string Version, string Url, string Sha256, string? Notes);
