/*
 * Builds the window's pages as vertical panels of text rows. Each page derives from PageBase,
 * whose Rows method clears its children and rebuilds them from Row values; most pages call it on
 * every Update with the recorder's LiveData. A row with a page key becomes a hand-cursor link that
 * calls Open, which by default goes through the shared Kit.Navigate delegate. The data pages show
 * no rows when the snapshot is missing. The history and licence pages reload from file or licence
 * status on Shown and on every update, and the settings page writes settings.json when its box is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Pulse.Core;

namespace Pulse.Ui;

/// <summary>The colours and small parts that the window and the pages share.</summary>
public static class Kit
{
    /// <summary>
    /// Brushes are built once from hex colour strings and shared by every page.
    /// </summary>
    public static readonly Brush Bg = B("#15171C"), Side = B("#1B1E25"), Line = B("#2B2F38"), Text = B("#E6E8EC"),
        Dim = B("#9AA1AD"), Grey = B("#5E6470"), Accent = B("#4D9BFF"), Good = B("#3CCB7F"), Watch = B("#F5A524");

    /// <summary>Opens a page by its key; MainWindow sets it.</summary>
    public static Action<string> Navigate = _ => { };

    static Brush B(string colour) => (Brush)new BrushConverter().ConvertFromString(colour)!;

    /// <summary>
    /// A null brush falls back to the shared main text colour, and bold maps to SemiBold rather
    /// than Bold.
    /// </summary>
    public static TextBlock T(string text, double size, Brush? brush, bool bold = false, bool wrap = false) => new()
    {
        Text = text, FontSize = size, Foreground = brush ?? Kit.Text,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    public static Ellipse Dot(Brush fill, double size) => new() { Fill = fill, Width = size, Height = size };
}

/// <summary>A line of a page: its text, the page it opens and a dot before it, where it has them.</summary>
public record Row(string Text, string? Page = null, Brush? Dot = null)
{
    /// <summary>
    /// Lets a plain string stand for a row with no page and no dot, so pages can give string lists
    /// or cast with (Row).
    /// </summary>
    public static implicit operator Row(string text) => new(text);
}

/// <summary>
/// Base of every page in this file; the title passed in is exposed through Title.
/// </summary>
public abstract class PageBase(string title) : StackPanel
{
    public string Title => title;

    /// <summary>Opens a line's page.</summary>
    protected Action<string> Open = key => Kit.Navigate(key);

    /// <summary>Called each time the page is shown.</summary>
    public virtual void Shown() { }

    /// <summary>
    /// Receives each LiveData the recorder hands on; Snap is null while the licence is locked.
    /// </summary>
    public abstract void Update(LiveData d);

    /// <summary>Replaces the page's rows with these lines.</summary>
    protected void Rows(IEnumerable<Row> lines)
    {
        // Every call rebuilds from scratch, so the rows match the latest data and the old click
        // handlers go away with their panels.
        Children.Clear();
        foreach (var line in lines)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            if (line.Dot != null)
            {
                var dot = Kit.Dot(line.Dot, 9);
                dot.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(dot);
            }
            row.Children.Add(Kit.T(line.Text, 15, null));
            // The handler reads Open when the click happens, not when the row is built, so a page
            // that replaces Open in its constructor, as OverviewPage does, is honoured.
            if (line.Page is { } page) { row.Cursor = Cursors.Hand; row.MouseLeftButtonUp += (_, _) => Open(page); }
            Children.Add(row);
        }
    }

    /// <summary>
    /// At least 2^30 bytes are shown in GB with one decimal and smaller values in whole MB; for
    /// example, 1610612736 bytes gives 1.5 GB and 524288000 gives 500 MB.
    /// </summary>
    protected static string Bytes(long bytes) => bytes >= 1 << 30 ? $"{bytes / 1073741824.0:0.0} GB" : $"{bytes / 1048576.0:0} MB";
}

public sealed class OverviewPage : PageBase
{
    /// <summary>
    /// Swaps the default Open for the given delegate, so its links go there rather than through
    /// Kit.Navigate.
    /// </summary>
    public OverviewPage(Action<string> go) : base("Overview") => Open = go;

    /// <summary>
    /// Each row links to its details page. The health line counts the findings that are not Ok: 95
    /// % processor load plus one disk under 10 % free gives "Health: 2 to watch". Free disk space
    /// is the sum over every disk in the snapshot.
    /// </summary>
    public override void Update(LiveData d) => Rows(d.Snap is { } s ?
    [
        new(Health.Check(s).Count(f => !f.Ok) is var watch and > 0 ? $"Health: {watch} to watch" : "Health: all good", "Health"),
        new($"Processor load: {s.CpuLoad:0} %", "Processor"),
        new($"Memory in use: {s.MemoryUsed:0} %", "Memory"),
        new($"Free disk space: {Bytes(s.Disks.Sum(x => x.Free))}", "Disks"),
    ] : []);
}

public sealed class HealthPage() : PageBase("Health")
{
    /// <summary>
    /// Each finding links to its own page and gets a green dot when Ok and an amber dot otherwise.
    /// </summary>
    public override void Update(LiveData d) =>
        Rows(d.Snap is { } s ? Health.Check(s).Select(f => new Row(f.Text, f.Page, f.Ok ? Kit.Good : Kit.Watch)) : []);
}

public sealed class CpuPage() : PageBase("Processor")
{
    public override void Update(LiveData d) => Rows(d.Snap is { } s ? [s.Cpu, $"Load: {s.CpuLoad:0} %"] : []);
}

public sealed class MemoryPage() : PageBase("Memory")
{
    public override void Update(LiveData d) => Rows(d.Snap is { } s ?
        [$"Total: {Bytes(s.MemoryTotal)}", $"In use: {Bytes(s.MemoryTotal - s.MemoryFree)} ({s.MemoryUsed:0} %)", $"Free: {Bytes(s.MemoryFree)}"] : []);
}

public sealed class DisksPage() : PageBase("Disks")
{
    public override void Update(LiveData d) =>
        Rows(d.Snap is { } s ? s.Disks.Select(x => (Row)$"{x.Name}   {Bytes(x.Size)}, {Bytes(x.Free)} free") : []);
}

public sealed class GpuPage() : PageBase("Graphics")
{
    /// <summary>
    /// There are three cases: no snapshot gives no rows, an empty adapter list gives a notice, and
    /// otherwise there is one row per adapter name.
    /// </summary>
    public override void Update(LiveData d) =>
        Rows(d.Snap is not { } s ? [] : s.Gpus.Count == 0 ? ["No graphics adapter was reported."] : s.Gpus.Select(g => (Row)g));
}

public sealed class NetworkPage() : PageBase("Network")
{
    public override void Update(LiveData d) =>
        Rows(d.Snap is { } s ? s.Network.Select(n => (Row)$"{n.Name}   received {Bytes(n.Received)}, sent {Bytes(n.Sent)}") : []);
}

public sealed class ProgramsPage() : PageBase("Programs")
{
    public override void Update(LiveData d) => Rows(d.Snap is { } s ? s.Programs.Select(p => (Row)$"{p.Name}   {Bytes(p.Memory)}") : []);
}

public sealed class SensorsPage() : PageBase("Sensors")
{
    /// <summary>
    /// Same three cases as the graphics page, with one row per sensor and its temperature rounded
    /// to whole degrees.
    /// </summary>
    public override void Update(LiveData d) => Rows(d.Snap is not { } s ? []
        : s.Sensors.Count == 0 ? ["No sensors were reported."] : s.Sensors.Select(t => (Row)$"{t.Name}   {t.Celsius:0} °C"));
}

public sealed class HistoryPage() : PageBase("History")
{
    /// <summary>
    /// Reads the last 30 lines of history.csv, newest first, and parses the file again on each
    /// call.
    /// </summary>
    public override void Shown() => Rows(History.Recent(30) is { Count: > 0 } recent
        ? recent.Select(e => (Row)$"{e.Time:g}   CPU {e.Cpu:0} %   memory {e.Memory:0} %") : ["Nothing recorded yet"]);

    /// <summary>
    /// Ignores the snapshot and re-reads the file on each recorder round, so lines the recorder
    /// appends appear without reopening the page.
    /// </summary>
    public override void Update(LiveData d) => Shown();
}

public sealed class SettingsPage : PageBase
{
    public SettingsPage() : base("Settings")
    {
        // The box starts from the saved value. Each click writes settings.json at once, and the
        // recorder loads that file on every round, so the change applies from the next round.
        var record = new CheckBox { Content = Kit.T("Record history", 15, null), IsChecked = Settings.Load().Record };
        record.Click += (_, _) => new Settings { Record = record.IsChecked == true }.Save();
        Children.Add(record);
    }

    /// <summary>
    /// Nothing on this page depends on live data.
    /// </summary>
    public override void Update(LiveData d) { }
}

public sealed class LicencePage : PageBase
{
    /// <summary>
    /// Three text blocks hold the licence state, the client's message and the result of the last
    /// button press.
    /// </summary>
    readonly TextBlock _state = Kit.T("", 18, null, bold: true), _message = Kit.T("", 14, Kit.Dim, wrap: true), _result = Kit.T("", 14, Kit.Accent, wrap: true);
    readonly TextBox _key = new() { Width = 360, Margin = new Thickness(0, 18, 0, 10), HorizontalAlignment = HorizontalAlignment.Left };

    public LicencePage() : base("Licence")
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Act("Activate", async () =>
        {
            var key = _key.Text.Trim();
            // A key that is blank after trimming is refused without calling the client; otherwise
            // the client's message is shown, whether activation succeeded or not.
            _result.Text = key == "" ? "Enter a licence key." : (await Licensing.Client.ActivateAsync(key)).Message;
        }));
        buttons.Children.Add(Act("Deactivate", async () =>
            _result.Text = await Licensing.Client.DeactivateAsync() ? "Deactivated." : "The licence server could not be reached."));
        foreach (var part in new UIElement[] { _state, _message, _key, buttons, _result }) Children.Add(part);
    }

    /// <summary>
    /// The handler awaits the action, so the text the action sets is written back on the UI thread
    /// once the call completes.
    /// </summary>
    static Button Act(string text, Func<Task> click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 10, 14) };
        button.Click += async (_, _) => await click();
        return button;
    }

    /// <summary>
    /// Update calls this on every recorder round, so a change in licence status shows within one
    /// round.
    /// </summary>
    public override void Shown()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        _message.Text = s.Message;
    }

    public override void Update(LiveData d) => Shown();
}
