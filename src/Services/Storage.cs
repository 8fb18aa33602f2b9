using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmeDor.Services;

// Everything the launcher keeps on disk, under %LOCALAPPDATA%\Unboxed. The token is wrapped with
// DPAPI, so it can only be read back by this user on this machine.
public static class Storage
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Unboxed");

    public static readonly string LicensesDir = Path.Combine(Dir, "Licenses");
    public static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EvmeDor");

    /// <summary>
    /// Runs before any member is used, so the folders exist for every read and write. InstallRoot
    /// is not created here.
    /// </summary>
    static Storage()
    {
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(LicensesDir);
    }

    // ── Session token ─────────────────────────────────────────────────

    private static string TokenFile => Path.Combine(Dir, "token");

    public static string? Token
    {
        get
        {
            if (!File.Exists(TokenFile)) return null;
            try
            {
                // CurrentUser scope means only this Windows account can unwrap it.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException)
            {
                return null; // tied to another machine or account – just ask them to sign in again
            }
        }
        set
        {
            // Setting null removes the stored token entirely.
            if (value is null) { if (File.Exists(TokenFile)) File.Delete(TokenFile); return; }
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenFile, bytes);
        }
    }

    // ── A stable id for this machine, so the server can count it once ──

    public static string DeviceId
    {
        get
        {
            var path = Path.Combine(Dir, "device-id");
            string? existing = null;
            if (File.Exists(path))
            {
                existing = File.ReadAllText(path).Trim();
                // Hardware-based ids are returned as stored without reading the registry again.
                if (existing.StartsWith("win-h-")) return existing; // already hardware-based
            }

            // Prefer a stable hardware-derived id so a manual install only counts once. It overwrites a
            // legacy random id.
            var hw = HardwareId();
            // If the registry can't be read, an id already on disk is kept rather than replaced. A
            // random "win-" id is written only when nothing is stored yet.
            if (hw is null && !string.IsNullOrEmpty(existing)) return existing;
            var id = hw ?? ("win-" + Guid.NewGuid().ToString("D"));
            File.WriteAllText(path, id);
            return id;
        }
    }

    /// <summary>Windows' MachineGuid, hashed. No admin rights needed to read it (it lives under
    /// HKLM\SOFTWARE). Returns null if it can't be read.</summary>
    public static string? HardwareId()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key as a 64-bit one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is not string guid) return null;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("unboxed-device|" + guid));
            // The SHA-256 hex is 64 characters. Only the first 32 are kept, so ids are "win-h-"
            // plus 32 hex. The prefix mixed into the hash keeps the result from being a plain hash
            // of MachineGuid.
            return "win-h-" + Convert.ToHexString(hash).ToLowerInvariant()[..32];
        }
        catch { return null; }
    }

    /// <summary>What the account page shows for this computer.</summary>
    public static string DeviceName => Environment.MachineName;

    // ── Licences: one file per app ────────────────────────────────────
    public static void WriteLicense(string appId, string license) =>
        File.WriteAllText(Path.Combine(LicensesDir, appId + ".license"), license);

    // ── Installed apps ────────────────────────────────────────────────

    public static Dictionary<string, InstalledApp> LoadInstalled() =>
        Load<Dictionary<string, InstalledApp>>("installed.json") ?? new();

    public static void SaveInstalled(Dictionary<string, InstalledApp> v) =>
        Save("installed.json", v);

    public static void RemoveLicense(string appId)
    {
        var path = Path.Combine(LicensesDir, appId + ".license");
        if (File.Exists(path)) File.Delete(path);
    }

    public static void RemoveAllLicenses()
    {
        // Every file in the folder is deleted, not only ".license" ones.
        foreach (var file in Directory.GetFiles(LicensesDir)) File.Delete(file);
    }

    // ── Settings ──────────────────────────────────────────────────────

    public static Prefs LoadPrefs() => Load<Prefs>("prefs.json") ?? new();
    public static void SavePrefs(Prefs p) => Save("prefs.json", p);

    private static T? Load<T>(string name)
    {
        var path = Path.Combine(Dir, name);
        if (!File.Exists(path)) return default;
        // Only malformed JSON is swallowed and yields default. Other I/O errors still throw.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Each save rewrites the whole file.
    /// </summary>
    private static void Save<T>(string name, T value) =>
        File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
}

public sealed class InstalledApp
{
    /// <summary>
    /// Fields absent from installed.json stay empty strings rather than null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Folder { get; set; } = "";
}

public sealed class Prefs
{
    public bool WelcomeDone { get; set; }
    public bool KnownSeeded { get; set; }
    /// <summary>
    /// Properties missing from prefs.json keep these initial values when loaded.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;
    public bool OpenAfterInstall { get; set; } = true;
    public bool UpdateNotifications { get; set; } = true;
    public bool KeepInTray { get; set; } = true;     // closing the window hides it instead of quitting
    public bool SidebarVisible { get; set; } = true; // the apps / account left rail
    public HashSet<string> Favourites { get; set; } = new();
    // Apps we've already seen, so a genuinely *new* release can be spotted rather than just noticed
    // once updates exist.
    public HashSet<string> KnownApps { get; set; } = new();
}
