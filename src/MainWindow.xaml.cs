using System.ComponentModel;
using System.Windows;
using EvmeDor.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace EvmeDor;

public partial class MainWindow : Window
{
    const string AppLink = "unboxed://app/";
    readonly Prefs _prefs = Storage.LoadPrefs();
    readonly Forms.NotifyIcon _tray = new() { Text = "EvmeDor" };
    string? _link; // the app a link asked for, until the list can show it
    bool _quitting;

    /// <summary>Set on a --background start: hide into the tray once shown.</summary>
    public bool StartInTray { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        Settings.DataContext = _prefs;
        Rail.Visibility = Shown(_prefs.SidebarVisible);
        Welcome.Visibility = Shown(!_prefs.WelcomeDone);
        _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.ContextMenuStrip = new();
        _tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowFromTray());
        _tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => { _quitting = true; Close(); });
    }

    static Visibility Shown(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

    void OnRendered(object? s, EventArgs e)
    {
        if (StartInTray) Hide();
    }

    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_quitting && _prefs.KeepInTray) { e.Cancel = true; Hide(); return; }
        _tray.Dispose();
        base.OnClosing(e);
    }

    /// <summary>unboxed://app/&lt;id&gt; opens that app's page.</summary>
    public void HandleLink(string link)
    {
        if (!link.StartsWith(AppLink, StringComparison.OrdinalIgnoreCase)) return;
        _link = Uri.UnescapeDataString(link[AppLink.Length..].TrimEnd('/'));
        OpenLink();
    }

    // Opens the kept link once the apps are listed.
    void OpenLink()
    {
        if (_link is null || Apps.ItemsSource is null) return;
        Apps.SelectedItem = Apps.Items.OfType<CatalogApp>().FirstOrDefault(a => a.Id == _link);
        Apps.ScrollIntoView(Apps.SelectedItem);
        _link = null;
    }

    /// <summary>Starts with Windows, in the tray, while KeepInTray is on.</summary>
    public static void RefreshStartWithWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (Storage.LoadPrefs().KeepInTray) key.SetValue("EvmeDor", "\"" + Environment.ProcessPath + "\" --background");
            else key.DeleteValue("EvmeDor", false);
        }catch{}
    }

    void SavePrefs(object s, RoutedEventArgs e)
    {
        Storage.SavePrefs(_prefs);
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
}
