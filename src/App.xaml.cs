/*
 * Starts the desktop app. It builds the main window and a tray icon whose Open and Quit items show
 * the window or end the program. It then runs a recorder loop on a long-running task, and one
 * cancellation source lets Quit stop that loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Pulse.Core;
using Forms = System.Windows.Forms;

namespace Pulse;

/// <summary>Opens the window, keeps its tray icon and feeds it the recorder's data.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        var stop = new CancellationTokenSource();
        var tray = new Forms.NotifyIcon
        {
            Text = "Pulse", Visible = true, ContextMenuStrip = new(),
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
        };
        void Open() { window.Show(); window.Activate(); }
        tray.DoubleClick += (_, _) => Open();
        tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => Open());
        tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) =>
        {
            window.Quitting = true;
            stop.Cancel();
            tray.Dispose();
            Shutdown();
        });

        var recorder = new Recorder("app");
        // Data is raised on the recorder's background thread, so the window's handler is queued
        // onto the UI thread through the dispatcher.
        recorder.Data += d => Dispatcher.InvokeAsync(() => window.OnData(d));
        Task.Factory.StartNew(() => recorder.Run(stop.Token), TaskCreationOptions.LongRunning);
        window.Show();
    }
}
