/*
 * Runs the Pulse desktop window, or one of several command-line modes, depending on the switches
 * passed to Main. Main either hosts the recorder and an hourly install count as a Windows service,
 * or runs a one-shot licence action that logs its result and returns an exit code, or starts the
 * WPF app. In the window, Nav registers each page with a sidebar radio button, and checking a
 * button calls Show, which places that page in the scroll area and replays the most recent
 * LiveData. OnData stores each incoming LiveData, refreshes the sidebar status and forwards it to
 * the visible page. ShowLicence and Go keep navigation pinned to the Licence page while the
 * licence does not allow running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mint.Client;
using Pulse.Core;
using Pulse.Ui;
using WpfApplication = System.Windows.Application;
using WpfSize = System.Windows.Size;

namespace Pulse;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Pages and their sidebar buttons share the same keys, and Nav fills both, so every page key
    /// also has a button in _nav.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// A single scroll host holds whichever page is current; horizontal scrolling is off so pages
    /// lay out to the available width.
    /// </summary>
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };
    readonly TextBlock _title = Kit.T("", 22, null, bold: true);
    readonly TextBlock _machine = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// _licence has no initializer because the constructor assigns it.
    /// </summary>
    readonly TextBlock _status = Kit.T("Starting…", 12, Kit.Dim, wrap: true), _licence;
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    PageBase? _current;
    /// <summary>
    /// The latest data received, replayed into a page when it is shown or when the licence display
    /// is refreshed.
    /// </summary>
    LiveData? _last;
    /// <summary>
    /// When set, the Closing handler lets the window really close instead of hiding it.
    /// </summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Pulse";
        Width = 1180; Height = 800; MinWidth = 940; MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // The Overview page receives Go so it can link to other pages through the same licence
        // check.
        Nav("Overview", "\uE80F", new OverviewPage(Go));
        Nav("Health", "\uEB51", new HealthPage());
        Nav("Processor", "\uE950", new CpuPage());
        Nav("Memory", "\uE9D9", new MemoryPage());
        Nav("Disks", "\uEDA2", new DisksPage());
        Nav("Graphics", "\uE7F4", new GpuPage());
        Nav("Network", "\uE774", new NetworkPage());
        Nav("Programs", "\uE71D", new ProgramsPage());
        Nav("History", "\uE81C", new HistoryPage());
        Nav("Sensors", "\uE957", new SensorsPage());
        Nav("Settings", "\uE713", new SettingsPage());
        Nav("Licence", "\uE8D7", new LicencePage());
        // Navigation requested elsewhere through Kit goes through Go and so is redirected to
        // Licence when unlicensed.
        Kit.Navigate = Go;

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        brand.Children.Add(Logo());
        var title = Kit.T("Pulse", 19, null, bold: true);
        title.Margin = new Thickness(11, 0, 0, 0); title.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(title);

        var nav = new StackPanel();
        foreach (var r in _nav.Values) nav.Children.Add(r);

        var status = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top; _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        status.Children.Add(_statusDot);
        status.Children.Add(_status);

        // Where the licence stands, always visible.
        _licence = Kit.T("", 12, Kit.Dim, bold: true);
        _licence.Margin = new Thickness(22, 0, 14, 0); _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        DockPanel.SetDock(_licence, Dock.Bottom);
        // This must come after the Nav calls, because ShowLicence indexes _nav["Licence"] and
        // iterates every button.
        Licensing.Changed += ShowLicence;
        ShowLicence();

        var side = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(brand, Dock.Top); DockPanel.SetDock(status, Dock.Bottom);
        // DockPanel fills its last child, so nav takes the space between brand at the top and
        // status, with _licence docked just above it, at the bottom.
        side.Children.Add(brand); side.Children.Add(status); side.Children.Add(_licence); side.Children.Add(nav);

        var machine = new DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        _machine.VerticalAlignment = VerticalAlignment.Bottom; _machine.Margin = new Thickness(0, 0, 0, 4);
        DockPanel.SetDock(_machine, Dock.Right);
        machine.Children.Add(_machine); machine.Children.Add(_title);

        var main = new DockPanel();
        DockPanel.SetDock(machine, Dock.Top);
        main.Children.Add(machine); main.Children.Add(_scroll);

        var grid = new Grid { Background = Kit.Bg };
        // The sidebar column is fixed at 212 and the 1-wide border, right-aligned in that column,
        // draws the divider.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(side);
        var line = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        grid.Children.Add(line);
        Grid.SetColumn(main, 1);
        grid.Children.Add(main);
        Content = grid;

        // Checking the Overview button raises Checked, which runs Show and sets the title and
        // content; when unlicensed, Go sends this to Licence instead.
        Go("Overview");
        // The window handle that DarkTitleBar needs exists only once SourceInitialized has fired.
        SourceInitialized += (_, _) => DarkTitleBar();
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;     // closing just hides the window
            Hide();
        };
        try
        {
            // Uses the running executable's own icon; any failure is ignored and the window keeps
            // its default icon.
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico != null) Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    /// <summary>The app logo.</summary>
    static UIElement Logo()
    {
        var img = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 30, Height = 30,
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        // A hairline border so the logo reads against the sidebar.
        return new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = img };
    }

    /// <summary>The current licence situation, summarised in the sidebar.</summary>
    void ShowLicence()
    {
        var s = Licensing.Status;
        // The trailing arrow marks a licence that cannot run, hinting that the label is clickable.
        _licence.Text = Licensing.ShortLabel(s) + (s.CanRun ? "" : "  ›");
        // No licence shows dim, a runnable licence shows the accent colour, and any other state
        // shows the watch colour.
        _licence.Foreground = s.State == LicenceState.None ? Kit.Dim : s.CanRun ? Kit.Accent : Kit.Watch;

        // No licence -> no testing: everything behind it is locked until one is active.
        foreach (var (key, radio) in _nav)
        {
            // The Licence button itself is never locked, so there is always a page to go to.
            var locked = !s.CanRun && key != "Licence";
            radio.IsEnabled = !locked;
            radio.Opacity = locked ? 0.35 : 1;
        }

        // Checking the Licence button raises Checked, and Show already replays _last, so returning
        // avoids a second update.
        if (!s.CanRun && _nav["Licence"].IsChecked != true) { _nav["Licence"].IsChecked = true; return; }
        if (_last != null && IsVisible) _current?.Update(_last);
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    public void Go(string key)
    {
        // Any key other than Licence is replaced when the full licence is not active.
        if (!Licensing.Full) key = "Licence";   // no licence -> no testing; the rest is locked
        // Unknown keys do nothing, and re-checking the button that is already checked raises no
        // Checked event, so the page is not reloaded.
        if (_nav.TryGetValue(key, out var r)) r.IsChecked = true;
    }

    void Nav(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // The shared GroupName makes the buttons mutually exclusive; FindResource throws if the
        // application has no "Nav" style loaded.
        var r = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)WpfApplication.Current.FindResource("Nav"), GroupName = "Nav" };
        r.Checked += (_, _) => Show(key);
        _nav[key] = r;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        var card = new Border { Padding = new Thickness(0, 0, 12, 26) };
        // An element can have only one parent, so the page is detached from the card it was last
        // shown in before it is wrapped again.
        if (_current.Parent is Border oldBorder) oldBorder.Child = null;
        card.Child = _current;
        _scroll.Content = card;
        _scroll.ScrollToTop();
        _current.Shown();
        // The page gets the last known data straight away instead of waiting for the next OnData.
        if (_last != null) _current.Update(_last);
    }

    public void OnData(LiveData d)
    {
        _last = d;
        var snap = d.Snap;
        // Shows the machine name plus the current day, date and time, or nothing when no snapshot
        // has arrived.
        _machine.Text = snap == null ? "" : $"{snap.Machine}  ·  {DateTime.Now:ddd d MMM, HH:mm}";
        _statusDot.Fill = Licensing.Full && d.Recording ? Kit.Good : Kit.Watch;
        // Unlicensed takes precedence, then not recording, then the recording mode reported in the
        // snapshot.
        _status.Text = !Licensing.Full ? "Paused until a licence is active"
            : !d.Recording ? "Not recording"
            : snap.Mode == "service" ? "Recording in the background" : "Recording while Pulse is open";
        // The licence line may have changed since it was last shown - refresh it.
        var label = Licensing.ShortLabel(Licensing.Status);
        // A label that no longer prefixes the displayed text means the licence state changed;
        // ShowLicence then updates the page itself, hence the return.
        if (!_licence.Text.StartsWith(label)) { ShowLicence(); return; }
        if (IsVisible) _current?.Update(d);
    }

    void DarkTitleBar()
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            int on = 1;
            // Tries attribute 20 first and falls back to 19 when the call returns a non-zero
            // result, each time with a 4-byte int set to 1; exceptions are swallowed.
            if (DwmSetWindowAttribute(handle, 20, ref on, 4) != 0)
                DwmSetWindowAttribute(handle, 19, ref on, 4);
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Service mode: the host runs until the service is stopped, then Main returns 0.
        if (args.Contains("--service"))
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = "Pulse");
            builder.Services.AddHostedService<RecorderWorker>();
            builder.Services.AddHostedService<InstallCounter>();
            builder.Build().Run();
            return 0;
        }

        // Reports that this installation was removed.
        if (args.Contains("--mint-uninstall-ping"))
        {
            try
            {
                using var mint = Licensing.NewClient();
                var ping = mint.PingRemovedAsync();
                // Waits at most 15 seconds; a timeout or a false result logs "not sent", and
                // either way Main returns 0.
                Log.Write("Uninstall count: " + (ping.Wait(TimeSpan.FromSeconds(15)) && ping.Result ? "sent" : "not sent"));
            }
            catch (Exception e) { Log.Write("Uninstall count: " + e.Message); }
            return 0;
        }

        var activateAt = Array.IndexOf(args, "--activate");
        // The licence key must follow --activate; without one, execution falls through to the
        // later checks and may start the UI.
        if (activateAt >= 0 && activateAt + 1 < args.Length)
        {
            // Blocks on the activation call; the exit code is 0 on success and 1 otherwise.
            var result = Licensing.Client.ActivateAsync(args[activateAt + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (result.Success ? "ok" : result.Error) + " - " + result.Message);
            return result.Success ? 0 : 1;
        }

        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | full features: {s.CanRun} | {s.Message}");
            // Exit code 0 when the licence can run and 2 when it cannot.
            return s.CanRun ? 0 : 2;
        }

        if (args.Contains("--deactivate"))
        {
            var ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        // With no recognised switch, the normal window app starts; InitializeComponent loads the
        // app's resources, including the "Nav" style the window's buttons use.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}

sealed class RecorderWorker : BackgroundService
{
    /// <summary>
    /// Recorder.Run gets its own long-running thread, so it does not tie up a thread-pool thread
    /// for the life of the service.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Factory.StartNew(() => new Recorder("service").Run(stoppingToken), stoppingToken,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
}

/// <summary>The service's hourly install count check.</summary>
sealed class InstallCounter : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Checks once an hour; a new client is created and disposed on each pass.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var mint = Licensing.NewClient();
                // Errors other than cancellation are logged and the loop carries on to the next
                // hourly wait.
                if (await mint.PingIfDueAsync(stoppingToken)) Log.Write("Install count sent.");
            }
            catch (Exception e) when (e is not OperationCanceledException) { Log.Write("Install count: " + e.Message); }

            // Stopping the service cancels the delay, which ends the loop.
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
