/*
 * Runs the launcher's main window: it signs the user in, lists the store's apps, installs, updates
 * and removes them, and stays in the system tray. The Start handler checks for a launcher release,
 * then either shows the sign-in form or verifies the stored token. A sign-in then loads the
 * catalog, which opens any app a link asked for and runs the new-app and update notices. _prefs
 * and _installed are shared by every handler and are saved through Storage after each change.
 * _busy keeps installs to one at a time.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using EvmeDor.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace EvmeDor;

public partial class MainWindow : Window
{
    const string AppLink = "unboxed://app/";
    readonly Api _api = new();
    readonly Prefs _prefs = Storage.LoadPrefs();
    /// <summary>
    /// Installed apps keyed by catalog id. HasUpdate and ShowPage read it, and Install and
    /// Uninstall change it and write it back with Storage.SaveInstalled.
    /// </summary>
    readonly Dictionary<string, InstalledApp> _installed = Storage.LoadInstalled();
    readonly Forms.NotifyIcon _tray = new() { Text = "EvmeDor" };
    string? _link; // the app a link asked for, until the list can show it
    /// <summary>
    /// _quitting is set only by the tray's Quit item, so OnClosing lets that close go through even
    /// with KeepInTray on.
    /// </summary>
    bool _quitting, _busy; // _busy: an install runs
    User? _user;

    /// <summary>Set on a --background start: hide into the tray once shown.</summary>
    public bool StartInTray { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        // The settings controls bind to _prefs; the SavePrefs handler writes them out.
        Settings.DataContext = _prefs;
        Rail.Visibility = Shown(_prefs.SidebarVisible);
        Welcome.Visibility = Shown(!_prefs.WelcomeDone);
        // The tray icon is taken from the running executable's own file.
        _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.ContextMenuStrip = new();
        _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowFromTray());
        // Quit sets _quitting before Close so OnClosing does not turn the close into a hide.
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => { _quitting = true; Close(); });
    }

    static Visibility Shown(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

    void OnRendered(object? s, EventArgs e)
    {
        // On a background start the window renders once and is then hidden; ShowFromTray brings it
        // back.
        if (StartInTray) Hide();
    }

    public void ShowFromTray()
    {
        Show();
        // Restores a minimized window, which Show alone would leave minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With KeepInTray on, the close button only hides the window, and the process keeps
        // running behind the tray icon.
        if (!_quitting && _prefs.KeepInTray) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing the icon removes it from the notification area once the window is really
        // closed.
        _tray.Dispose();
        base.OnClosed(e);
    }

    /// <summary>unboxed://app/&lt;id&gt; opens that app's page.</summary>
    public void HandleLink(string link)
    {
        // Links of any other form are ignored without a message.
        if (!link.StartsWith(AppLink, StringComparison.OrdinalIgnoreCase)) return;
        _link = Uri.UnescapeDataString(link[AppLink.Length..].TrimEnd('/'));
        OpenLink();
    }

    // Opens the kept link once the apps are listed.
    void OpenLink()
    {
        // While no catalog is listed (before sign-in, or after ShowSignIn clears it), the link
        // stays kept and LoadStore calls this again.
        if (_link is null || Apps.ItemsSource is null) return;
        // An id not in the list selects nothing, which hides the page; the link is dropped either
        // way.
        Apps.SelectedItem = Apps.Items.OfType<CatalogApp>().FirstOrDefault(a => a.Id == _link);
        _link = null;
    }

    /// <summary>Starts with Windows, in the tray, while KeepInTray is on.</summary>
    public static void RefreshStartWithWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Reads the saved prefs rather than a window's _prefs, so it works as a static method;
            // SavePrefs saves before calling it. The quoted path plus --background starts the
            // launcher into the tray.
            if (Storage.LoadPrefs().KeepInTray) key.SetValue("EvmeDor", "\"" + Environment.ProcessPath + "\" --background");
            else key.DeleteValue("EvmeDor", false);
        }catch{}
    }

    void SavePrefs(object s, RoutedEventArgs e)
    {
        Storage.SavePrefs(_prefs);
        // The Run key is touched only when the KeepInTray control raised the save.
        if (s == KeepInTray) RefreshStartWithWindows();
    }

    void ToggleRail(object s, RoutedEventArgs e)
    {
        _prefs.SidebarVisible = !_prefs.SidebarVisible;
        Storage.SavePrefs(_prefs);
        Rail.Visibility = Shown(_prefs.SidebarVisible);
    }

    void WelcomeDone(object s, RoutedEventArgs e)
    {
        _prefs.WelcomeDone = true;
        Storage.SavePrefs(_prefs);
        Welcome.Visibility = Visibility.Collapsed;
    }

    // ── Account ───────────────────────────────────────────────────────

    async void Start(object s, RoutedEventArgs e)
    {
        // CheckLauncher is async void, so it runs alongside the sign-in check and is not awaited.
        CheckLauncher();
        // With no stored token the sign-in form shows without asking the server.
        if (Storage.Token is null) { ShowSignIn(); return; }
        // "signed_out" means the server no longer accepts the token, so it is cleared. Any other
        // failure keeps the token and only shows the message.
        try { await SignedIn(await _api.Verify()); }
        catch (ApiException ex) when (ex.Code == "signed_out") { Storage.Token = null; ShowSignIn(); }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    void ShowSignIn()
    {
        _user = null;
        // Hiding CodeRow means the next sign-in starts without a code.
        Account.Visibility = CodeRow.Visibility = Visibility.Collapsed;
        Apps.ItemsSource = null;
        Password.Clear();
        SignInForm.Visibility = Visibility.Visible;
    }

    async Task SignedIn(User user)
    {
        _user = user;
        Account.DataContext = user;
        Account.Visibility = Visibility.Visible;
        SignInForm.Visibility = Visibility.Collapsed;
        await LoadStore();
    }

    async void SignIn(object s, RoutedEventArgs e)
    {
        SignInError.Text = "";
        try
        {
            // A code is sent only while its row shows, that is after the server answered
            // "code_required".
            var r = await _api.SignIn(Email.Text.Trim(), Password.Password, CodeRow.Visibility == Visibility.Visible ? Code.Text.Trim() : null);
            Storage.Token = r.Token;
            await SignedIn(r.User);
        }
        catch (Exception ex)
        {
            // A first attempt that fails with "code_required" reveals the code row; the user
            // enters the code and signs in again.
            if (ex is ApiException { Code: "code_required" }) CodeRow.Visibility = Visibility.Visible;
            SignInError.Text = ex.Message;
        }
    }

    async void SignOut(object s, RoutedEventArgs e)
    {
        await _api.SignOut();
        Storage.Token = null;
        // The token and all licences go only after the server call returns.
        Storage.RemoveAllLicenses();
        ShowSignIn();
    }

    void OpenAccount(object s, RoutedEventArgs e) => Browse(Api.AccountUrl);
    void GetIt(object s, RoutedEventArgs e) => Browse(Api.StoreUrl);
    /// <summary>
    /// The button's Tag holds the URL.
    /// </summary>
    void OpenVideo(object s, RoutedEventArgs e) => Browse((string)((Button)s).Tag);
    /// <summary>
    /// UseShellExecute opens the URL in the default browser; failures reach Status through Try.
    /// </summary>
    void Browse(string url) => Try(() => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));

    void Try(Action job)
    {
        try { job(); } catch (Exception ex) { Status.Text = ex.Message; }
    }

    // ── Apps ──────────────────────────────────────────────────────────

    async Task LoadStore()
    {
        try
        {
            // Hidden apps are listed only for admins. OrderByDescending on a bool puts favourites
            // first, and because it is stable the catalog order holds within each group.
            var apps = (await _api.Catalog()).Where(a => !a.Hidden || _user?.IsAdmin == true)
                .OrderByDescending(a => _prefs.Favourites.Contains(a.Id)).ToList();
            Apps.ItemsSource = apps;
            // Now that the list exists, the app of a kept link gets selected.
            OpenLink();
            await AfterLoad(apps);
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    // Updates and new apps, told through the tray.
    async Task AfterLoad(List<CatalogApp> apps)
    {
        var news = apps.Where(a => !_prefs.KnownApps.Contains(a.Id)).Select(a => a.Name).ToList();
        // On the very first load KnownSeeded is false and every app would count as new, so nothing
        // is announced; all ids are still recorded.
        if (!_prefs.KnownSeeded) news.Clear();
        _prefs.KnownApps.UnionWith(apps.Select(a => a.Id));
        _prefs.KnownSeeded = true;
        Storage.SavePrefs(_prefs);

        var outdated = apps.Where(HasUpdate).ToList();
        var told = new List<string>();
        if (_prefs.AutoUpdate)
        {
            var updated = new List<string>();
            // Updates run one after another. Install returns false when it fails, so those apps
            // are left out of the notice.
            foreach (var a in outdated)
                if (await Install(a)) updated.Add(a.Name);
            if (updated.Count > 0) told.Add("Updated: " + string.Join(", ", updated));
        }
        else if (outdated.Count > 0) told.Add("Updates for: " + string.Join(", ", outdated.Select(a => a.Name)));
        if (news.Count > 0) told.Add("New: " + string.Join(", ", news));
        // For example "Updated: Notes" and "New: Sketch" on two lines, shown for 5000 ms.
        if (_prefs.UpdateNotifications && told.Count > 0)
            _tray.ShowBalloonTip(5000, "EvmeDor", string.Join("\n", told), Forms.ToolTipIcon.Info);
    }

    bool HasUpdate(CatalogApp app) =>
        _installed.TryGetValue(app.Id, out var i) && app.Windows is { } w && w.Version != i.Version;

    CatalogApp Current => (CatalogApp)Apps.SelectedItem;

    void Selected(object s, SelectionChangedEventArgs e) => ShowPage();

    // The page of the selected app, its buttons following its state.
    void ShowPage()
    {
        var app = Apps.SelectedItem as CatalogApp;
        AppPage.DataContext = app;
        AppPage.Visibility = Shown(app is not null);
        if (app is null) return;
        var inst = _installed.GetValueOrDefault(app.Id);
        // Install shows only for an app not yet installed that has a Windows build and is free or
        // already accessible; Get shows for a paid app without access.
        InstallButton.Visibility = Shown(inst is null && app.Windows is not null && (app.Free || app.HasAccess));
        GetButton.Visibility = Shown(!app.Free && !app.HasAccess);
        UpdateButton.Visibility = Shown(HasUpdate(app));
        OpenButton.Visibility = FolderButton.Visibility = UninstallButton.Visibility = Shown(inst is not null);
        Favourite.IsChecked = _prefs.Favourites.Contains(app.Id);
        // While an install runs, the action buttons are disabled on every app's page.
        Actions.IsEnabled = !_busy;
    }

    async void InstallOrUpdate(object s, RoutedEventArgs e) => await Install(Current);

    /// <summary>Licence, download and unpack, one app at a time.</summary>
    async Task<bool> Install(CatalogApp app)
    {
        // A second install while one runs is refused with false, not queued.
        if (_busy) return false;
        _busy = true;
        // Refreshes the page now so its actions turn disabled.
        ShowPage();
        try
        {
            // The licence is fetched and written before the download, so a refusal throws before
            // anything is fetched.
            Storage.WriteLicense(app.Id, await _api.License(app.Id));
            // Progress<double> posts each report to the context it was made on, so the bar is set
            // on the UI thread.
            var inst = await Installer.Install(app, _api, new Progress<double>(p => Progress.Value = p));
            // Overwrites the record on an update.
            _installed[app.Id] = inst;
            Storage.SaveInstalled(_installed);
            if (_prefs.OpenAfterInstall) Installer.Open(inst);
            return true;
        }
        catch (Exception ex) { Status.Text = ex.Message; return false; }
        finally { _busy = false; Progress.Value = 0; ShowPage(); }
    }

    /// <summary>
    /// The _installed indexer throws for a missing id, and Try shows the message.
    /// </summary>
    void Open(object s, RoutedEventArgs e) => Try(() => Installer.Open(_installed[Current.Id]));
    void ShowFolder(object s, RoutedEventArgs e) => Try(() => Installer.ShowInFolder(_installed[Current.Id]));

    void Uninstall(object s, RoutedEventArgs e) => Try(() =>
    {
        var app = Current;
        // If removing the files throws, Try reports it and the licence and record are kept.
        Installer.Uninstall(_installed[app.Id], app.Name);
        Storage.RemoveLicense(app.Id);
        _installed.Remove(app.Id);
        Storage.SaveInstalled(_installed);
        ShowPage();
    });

    void ToggleFavourite(object s, RoutedEventArgs e)
    {
        // The list is sorted only in LoadStore, so a new favourite moves up at the next load.
        if (Favourite.IsChecked == true) _prefs.Favourites.Add(Current.Id);
        else _prefs.Favourites.Remove(Current.Id);
        Storage.SavePrefs(_prefs);
    }

    // ── Launcher update ───────────────────────────────────────────────

    async void CheckLauncher()
    {
        try
        {
            var r = await _api.LauncherRelease();
            if (!SelfUpdater.IsNewer(r)) return;
            // The banner binds the release, and UpdateLauncher reads it back from DataContext.
            Banner.DataContext = r;
            Banner.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    async void UpdateLauncher(object s, RoutedEventArgs e)
    {
        try { await SelfUpdater.Install((LauncherRelease)Banner.DataContext); }
        catch (Exception ex) { BannerError.Text = ex.Message; }
    }
}
