/*
 * Tests Api, Installer and SelfUpdater against the local storefront server that the "store"
 * collection fixture starts. That fixture sets UNBOXED_API and points Storage at a temporary
 * folder. Every test in the class shares that one server, its accounts and its apps.
 */
using System.Text.Json;
using EvmeDor.Services;
using Xunit;

namespace EvmeDor.Tests;

/// <summary>
/// Tests in one xUnit collection share the Storefront fixture and run one at a time, so they don't
/// overlap on the server or the install folders.
/// </summary>
[Collection("store")]
public class ServiceTests
{
    readonly Api _api = new();

    /// <summary>
    /// Single fails the test if the id is missing or listed twice.
    /// </summary>
    async Task<CatalogApp> App(string id) => (await _api.Catalog()).Single(a => a.Id == id);
    /// <summary>
    /// Gives the ApiException's code, and fails the test if the call throws nothing or throws
    /// something else.
    /// </summary>
    static async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Code;

    [Fact]
    public void LauncherUpdatesOnlyToANewerVersion()
    {
        // 1.0.1 counts as newer and 1.0.0 does not, which pins this build's version between them.
        // A version that won't parse never counts.
        Assert.True(SelfUpdater.IsNewer(new LauncherRelease("1.0.1", "", "", null)));
        Assert.False(SelfUpdater.IsNewer(new LauncherRelease("1.0.0", "", "", null)));
        Assert.False(SelfUpdater.IsNewer(new LauncherRelease("soon", "", "", null)));
    }

    [Fact]
    public async Task SignInGivesTheUserOrSaysWhatIsWrong()
    {
        Assert.Equal("Ada Lovelace", (await _api.SignIn("ada@example.com", "engine", null)).User.Name);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => _api.SignIn("ada@example.com", "motor", null));
        Assert.Equal(("invalid_credentials", "That email and password don't match."), (wrong.Code, wrong.Message));
        // This account needs a code. Without one the answer is "code_required", a wrong one gives
        // "invalid_code", and the right one signs in an admin.
        Assert.Equal("code_required", await Code(() => _api.SignIn("grace@example.com", "compiler", null)));
        Assert.Equal("invalid_code", await Code(() => _api.SignIn("grace@example.com", "compiler", "000000")));
        Assert.True((await _api.SignIn("grace@example.com", "compiler", "314159")).User.IsAdmin);
    }

    [Fact]
    public async Task CatalogReadsAsTheAppPageUsesIt()
    {
        var notes = await App("notes");
        Assert.Equal("1.2.0", notes.Windows!.Version);
        // The server fills in the hash as 64 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{64}$", notes.Windows.Sha256);
        // The download URL points at the server that answered.
        Assert.StartsWith(Environment.GetEnvironmentVariable("UNBOXED_API")!, notes.Windows.DownloadUrl);
        Assert.Equal("1.1.0", notes.AllBuilds["mac"].Version);
        Assert.Equal("Windows 10", notes.Details!.Requirements["os"]);
        Assert.True((await App("labs")).Hidden);
    }

    [Fact]
    public async Task InstallUnpacksTheAppAndUninstallRemovesIt()
    {
        var notes = await App("notes");
        var app = await Installer.Install(notes, _api, new Progress<double>());
        Assert.Equal(Path.Combine(Storage.InstallRoot, "notes"), app.Folder);
        Assert.Equal(Path.Combine(app.Folder, "QuillNotes.exe"), app.Exe);
        Assert.True(File.Exists(Path.Combine(app.Folder, "unins000.exe")));
        Installer.Uninstall(app, notes.Name);
        Assert.False(Directory.Exists(app.Folder));
    }

    [Fact]
    public async Task InstallRefusesADamagedDownloadAndAnAppNotForWindows()
    {
        var notes = await App("notes");
        // Swapping the listed hash for another makes the downloaded bytes fail the check.
        notes.VersionsRaw = JsonDocument.Parse(notes.VersionsRaw.GetRawText().Replace(notes.Windows!.Sha256, new string('0', 64))).RootElement;
        Assert.Equal("checksum", await Code(() => Installer.Install(notes, _api, new Progress<double>())));
        // An app with no Windows build is refused with "not_windows".
        Assert.Equal("not_windows", await Code(async () => await Installer.Install(await App("sketch"), _api, new Progress<double>())));
    }

    [Fact]
    public async Task LicenceIsRefusedAndVerifyWithNoTokenSignsOut()
    {
        // The server refuses every licence with "no_access".
        Assert.Equal("no_access", await Code(() => _api.License("notes")));
        // The fresh temporary storage holds no token.
        Assert.Equal("signed_out", await Code(() => _api.Verify()));
    }

    [Fact]
    public async Task LauncherReleaseIsNewerThanThisBuild()
    {
        // The server's release is 2.0.0, newer than this build.
        var release = await _api.LauncherRelease();
        Assert.Equal("2.0.0", release.Version);
        Assert.True(SelfUpdater.IsNewer(release));
    }
}
