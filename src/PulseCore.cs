using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using Mint.Client;

namespace Pulse.Core;

/// <summary>The licence, through the Mint licensing client.</summary>
public static class Licensing
{
    /// <summary>The one client that the program shares.</summary>
    public static readonly MintClient Client = NewClient();

    public static MintClient NewClient() => new();

    public static LicenceStatus Status => Client.Status;

    /// <summary>Whether the full features may run.</summary>
    public static bool Full => Status.CanRun;

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Active => "Licensed",
        LicenceState.Expired => "Licence expired",
        _ => "No licence",
    };

    public static event Action? Changed { add => Client.StatusChanged += value; remove => Client.StatusChanged -= value; }
}

public static class Log
{
    /// <summary>Writes one timestamped line to standard output and to pulse.log.</summary>
    public static void Write(string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}";
        Console.WriteLine(line);
        File.AppendAllText(Settings.In("pulse.log"), line + Environment.NewLine);
    }
}

/// <summary>The user's settings, kept in settings.json.</summary>
public sealed class Settings
{
    public bool Record { get; set; } = true;

    /// <summary>Where Pulse keeps its data.</summary>
    public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pulse");

    /// <summary>The path of a file in the data folder, which is created when missing.</summary>
    public static string In(string name) => Path.Combine(Directory.CreateDirectory(Folder).FullName, name);

    public static Settings Load()
    {
        var file = In("settings.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) ?? new() : new();
    }

    public void Save() => File.WriteAllText(In("settings.json"), JsonSerializer.Serialize(this));
}

/// <summary>The PC's figures at one moment.</summary>
public record Snapshot(DateTime Time, string Machine, string Mode, string Cpu, double CpuLoad, long MemoryTotal, long MemoryFree,
    List<(string Name, long Size, long Free)> Disks, List<string> Gpus, List<(string Name, long Received, long Sent)> Network,
    List<(string Name, long Memory)> Programs, List<(string Name, double Celsius)> Sensors)
{
    /// <summary>Memory in use, in per cent of the total; 0 while the total is unknown.</summary>
    public double MemoryUsed => MemoryTotal > 0 ? 100.0 * (MemoryTotal - MemoryFree) / MemoryTotal : 0;

    public static Snapshot Take(string mode)
    {
        var cpu = Wmi(@"root\cimv2", "SELECT Name, LoadPercentage FROM Win32_Processor");
        var os = Wmi(@"root\cimv2", "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").FirstOrDefault();
        return new(DateTime.Now, Environment.MachineName, mode,
            cpu.Select(p => p["Name"]?.ToString()).FirstOrDefault() ?? "",
            cpu.Count == 0 ? 0 : cpu.Average(p => Convert.ToDouble(p["LoadPercentage"])),
            Convert.ToInt64(os?["TotalVisibleMemorySize"]) * 1024, Convert.ToInt64(os?["FreePhysicalMemory"]) * 1024,
            DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => (d.Name, d.TotalSize, d.AvailableFreeSpace)).ToList(),
            Wmi(@"root\cimv2", "SELECT Name FROM Win32_VideoController").Select(v => v["Name"]?.ToString() ?? "").ToList(),
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => { var io = n.GetIPStatistics(); return (n.Name, io.BytesReceived, io.BytesSent); }).ToList(),
            Process.GetProcesses().Select(p => { using (p) return (p.ProcessName, p.WorkingSet64); }).OrderByDescending(p => p.WorkingSet64).Take(10).ToList(),
            // The thermal zones report tenths of a kelvin.
            Wmi(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature")
                .Select(t => (t["InstanceName"]?.ToString() ?? "", Convert.ToDouble(t["CurrentTemperature"]) / 10 - 273.15)).ToList());
    }

    /// <summary>The answers to a WMI query; none where WMI can't answer (another OS, no right).</summary>
    static List<ManagementBaseObject> Wmi(string scope, string query)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch { return new(); }
    }
}

/// <summary>What the recorder hands on each round; no snapshot while the licence is locked.</summary>
public record LiveData(Snapshot? Snap, bool Recording);

public static class Health
{
    /// <summary>The findings on a snapshot, each naming the page that it belongs to.</summary>
    public static List<(string Page, string Text, bool Ok)> Check(Snapshot s)
    {
        var found = new List<(string Page, string Text, bool Ok)> { ("Processor", $"Processor load {s.CpuLoad:0} %", s.CpuLoad < 90) };
        if (s.MemoryTotal > 0) found.Add(("Memory", $"Memory {s.MemoryUsed:0} % in use", s.MemoryUsed < 90));
        found.AddRange(s.Disks.Select(d => ("Disks", $"{d.Name}: {100.0 * d.Free / Math.Max(d.Size, 1):0} % free", d.Free * 10 >= d.Size)));
        found.AddRange(s.Sensors.Select(t => ("Sensors", $"{t.Name}: {t.Celsius:0} °C", t.Celsius < 85)));
        return found;
    }
}

/// <summary>The recorded history, one line a snapshot in history.csv.</summary>
public static class History
{
    public static void Add(Snapshot s) =>
        File.AppendAllText(Settings.In("history.csv"), string.Create(CultureInfo.InvariantCulture, $"{s.Time:s},{s.CpuLoad:0.#},{s.MemoryUsed:0.#}\n"));

    /// <summary>The newest entries first.</summary>
    public static List<(DateTime Time, double Cpu, double Memory)> Recent(int count)
    {
        var file = Settings.In("history.csv");
        return !File.Exists(file) ? new() : File.ReadLines(file).Reverse().Take(count)
            .Select(l => l.Split(','))
            .Select(f => (DateTime.Parse(f[0], CultureInfo.InvariantCulture), double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture)))
            .ToList();
    }
}

/// <summary>Takes a snapshot each round and records it, while a full licence is active.</summary>
public sealed class Recorder(string mode)
{
    static readonly TimeSpan Round = TimeSpan.FromSeconds(3);

    public event Action<LiveData>? Data;

    public LiveData Next()
    {
        if (!Licensing.Full) return new(null, false);
        // While the service runs, it keeps the history and the window only shows.
        var service = mode == "app" && ServiceRuns();
        var snap = Snapshot.Take(service ? "service" : mode);
        var record = Settings.Load().Record;
        if (record && !service) History.Add(snap);
        return new(snap, record);
    }

    public void Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { Data?.Invoke(Next()); }
            catch (Exception e) { Log.Write("Recorder: " + e.Message); }
            token.WaitHandle.WaitOne(Round);
        }
    }

    static bool ServiceRuns()
    {
        try
        {
            using var service = new ServiceController("Pulse");
            return service.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }
}
