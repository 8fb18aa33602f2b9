/*
 * Downloads an app's Windows build through the given Api and checks its SHA-256 when one is
 * provided. It then either runs a native installer or unpacks a zip into a per-user folder and
 * adds a Start-menu shortcut. Install returns an InstalledApp that Open, ShowInFolder and
 * Uninstall use later. For native installers that record carries only Id and Version, so those
 * methods fall back to the Settings apps page. The downloaded file is deleted in the finally block
 * whether Install succeeds or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace EvmeDor.Services;

/// <summary>Installs an app: download, unpack, start-menu shortcut — no admin.</summary>
public static class Installer
{
    public static async Task<InstalledApp> Install(CatalogApp app, Api api, IProgress<double>? progress)
    {
        // Apps with no Windows build fail here, before anything is downloaded.
        var build = app.Windows ?? throw new ApiException("not_windows", $"{app.Name} isn't available for Windows yet.");
        var file = await api.Download(build.DownloadUrl, progress);
        try
        {
            if (!string.IsNullOrEmpty(build.Sha256))
            {
                await using var s = File.OpenRead(file);
                // Both hashes are lower-cased, so the catalog may list hex in either case; a null
                // or empty Sha256 skips verification entirely.
                if (Convert.ToHexString(await SHA256.HashDataAsync(s)).ToLowerInvariant() != build.Sha256.ToLowerInvariant())
                    throw new ApiException("checksum", "The download was damaged. Please try again.");
            }
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".exe" || ext == ".msi" || ext == ".msix")
            {
                // Native installer — let the OS run it (and elevate if needed).
                using var p = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })!;
                // The returned record has no Folder or Exe, which later sends Uninstall and
                // ShowInFolder to the Settings page.
                await p.WaitForExitAsync();
                return new InstalledApp { Id = app.Id, Version = build.Version };
            }
            // Portable .zip — unpack into the per-user install folder.
            var folder = Path.Combine(Storage.InstallRoot, Safe(app.Id));
            // Extracting into a sibling ".new" folder leaves any existing install untouched until
            // an exe is found; a leftover staging folder is cleared first because
            // ExtractToDirectory throws on existing files.
            var staging = folder + ".new";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(file, staging);
            // Some apps ship as a single top-level folder.
            var root = Directory.GetFiles(staging).Length == 0 && Directory.GetDirectories(staging).Length == 1
                ? Directory.GetDirectories(staging)[0] : staging;
            var exe = FindExe(root, app.Name) ?? throw new ApiException("no_exe", $"Couldn't find {app.Name}'s program in the download.");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // When root is a single inner folder, only that folder moves, leaving an empty staging
            // shell that the next line removes.
            Directory.Move(root, folder);
            if (root != staging && Directory.Exists(staging)) Directory.Delete(staging, true);
            // The exe was found under root before the move, so its path is rebased; for example,
            // staging\App\app.exe becomes folder\app.exe.
            var inst = new InstalledApp { Id = app.Id, Version = build.Version, Folder = folder, Exe = Path.Combine(folder, Path.GetRelativePath(root, exe)) };
            Shortcut(app.Name, inst.Exe);
            return inst;
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Looks only at the top level. It prefers an exe named exactly like the app (ignoring case),
    /// otherwise the largest exe whose name lacks "unins", and returns null if there is no exe at
    /// all.
    /// </summary>
    private static string? FindExe(string dir, string name)
    {
        var exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
        return exes.FirstOrDefault(e => Path.GetFileNameWithoutExtension(e).Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? exes.Where(e => !Path.GetFileName(e).Contains("unins", StringComparison.OrdinalIgnoreCase)).OrderByDescending(e => new FileInfo(e).Length).FirstOrDefault();
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' only, so "my.app/1" becomes "myapp1" and the id cannot
    /// add path separators or dots to the folder name.
    /// </summary>
    private static string Safe(string id) => new(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

    private static string StartMenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "EvmeDor");

    private static void Shortcut(string name, string exe)
    {
        // A .lnk via the WScript shell — no COM-interop code needed.
        try
        {
            Directory.CreateDirectory(StartMenuDir);
            // If the WScript.Shell ProgID isn't registered, no shortcut is made and Install still
            // succeeds.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(Path.Combine(StartMenuDir, name + ".lnk"));
            sc.TargetPath = exe;
            sc.WorkingDirectory = Path.GetDirectoryName(exe);
            sc.Save();
        }
        catch { /* a missing shortcut isn't fatal */ }
    }

    /// <summary>Starts an installed app.</summary>
    public static void Open(InstalledApp app)
    {
        // Native installs have an empty Exe, so this does nothing for them.
        if (app.Exe.Length > 0 && File.Exists(app.Exe))
            Process.Start(new ProcessStartInfo(app.Exe) { UseShellExecute = true, WorkingDirectory = app.Folder });
    }

    public static void ShowInFolder(InstalledApp app)
    {
        // Tries, in order: select the exe in Explorer, open the install folder, then the Settings
        // apps page.
        if (app.Exe.Length > 0 && File.Exists(app.Exe)) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{app.Exe}\"") { UseShellExecute = true });
        else if (app.Folder.Length > 0 && Directory.Exists(app.Folder)) Process.Start(new ProcessStartInfo(app.Folder) { UseShellExecute = true });
        else Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
    }

    /// <summary>Removes the app: its folder (per-user installs) or Windows' own uninstaller.</summary>
    public static void Uninstall(InstalledApp app, string name)
    {
        // The trailing separator stops a sibling like "<root>-other" from passing the prefix
        // check; only folders inside the install root are ever deleted.
        var root = Path.GetFullPath(Storage.InstallRoot) + Path.DirectorySeparatorChar;
        if (app.Folder.Length > 0 && Path.GetFullPath(app.Folder).StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(app.Folder))
            Directory.Delete(app.Folder, true);
        else if (app.Exe.Length == 0)
            Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
        // The shortcut is removed by name whichever branch ran, so name must match the one used at
        // install time.
        var lnk = Path.Combine(StartMenuDir, name + ".lnk");
        if (File.Exists(lnk)) File.Delete(lnk);
    }
}
