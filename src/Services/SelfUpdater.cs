using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace EvmeDor.Services;

/// <summary>
/// Updates the launcher itself, the way Steam does its own first: download the new build, verify
/// it, then hand off to a tiny script that waits for this process to exit, swaps the file and
/// reopens it. A process can't replace the file it's running from, so the swap has to come after
/// we're gone.
/// </summary>
public static class SelfUpdater
{
    public static async Task Install(LauncherRelease release)
    {
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Can't find this program's file.");

        using var http = new HttpClient();
        var bytes = await http.GetByteArrayAsync(release.Url);

        // If we can't confirm it's the file we published, don't run it.
        if (release.Sha256 is not { Length: 64 } ||
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != release.Sha256.ToLowerInvariant())
            throw new InvalidOperationException("The download didn't match its fingerprint.");

        // Staged beside the running file, so the script's move is a rename within the same folder.
        var staged = current + ".new";
        await File.WriteAllBytesAsync(staged, bytes);

        // The script runs after we've let go of the file.
        var script = Path.Combine(Path.GetTempPath(), $"unboxed-update-{Guid.NewGuid():N}.cmd");
        // The script polls once a second while tasklist still lists this PID, then moves the
        // staged file over the current one, restarts it and deletes itself (%~f0 is the script's
        // own path).
        await File.WriteAllTextAsync(script,
            $"@echo off\r\n" +
            $":wait\r\n" +
            $"tasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            $"move /y \"{staged}\" \"{current}\" >nul\r\n" +
            $"start \"\" \"{current}\"\r\n" +
            $"del \"%~f0\"\r\n");

        // Started before Shutdown, so the waiting loop is already running when this process exits.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false });
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Decide whether the server's version is newer than what's running here.</summary>
    public static bool IsNewer(LauncherRelease r)
    {
        // An unparseable server version is never treated as newer, so no update is offered.
        if (!Version.TryParse(r.Version, out var theirs)) return false;
        var mine = typeof(SelfUpdater).Assembly.GetName().Version;
        return mine is not null && theirs > new Version(mine.Major, mine.Minor, Math.Max(mine.Build, 0));
    }
}
