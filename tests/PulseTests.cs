/*
 * Checks the core classes with xUnit. The constructor points Settings.Folder at a fresh temporary
 * folder for each test, so settings.json, history.csv and pulse.log start absent. Snap builds a
 * snapshot with 1000 bytes of memory, 600 free and one 1000-byte disk; its load, free disk space
 * and temperature can be changed.
 */
using System;
using System.IO;
using System.Linq;
using Mint.Client;
using Pulse.Core;
using Xunit;

namespace Pulse.Tests;

public class PulseTests
{
    public PulseTests() => Settings.Folder = Directory.CreateTempSubdirectory("pulse").FullName;

    /// <summary>
    /// With the defaults, memory use is (1000 − 600) / 1000 = 40 %, disk free is 50 %, and every
    /// health finding is Ok.
    /// </summary>
    static Snapshot Snap(double cpu = 20, long diskFree = 500, double celsius = 50) => new(DateTime.Now, "PC", "app", "CPU", cpu, 1000, 600,
        [("C:\\", 1000, diskFree)], [], [], [], [("Zone", celsius)]);

    [Fact]
    public void LicenceStaysLockedWithTheStandIn()
    {
        Assert.Equal(LicenceState.None, Licensing.Status.State);
        Assert.False(Licensing.Full);
        Assert.Equal("No licence", Licensing.ShortLabel(Licensing.Status));
        Assert.Equal("Licensed", Licensing.ShortLabel(new(LicenceState.Active, true, "")));
        Assert.Equal("Licence expired", Licensing.ShortLabel(new(LicenceState.Expired, false, "")));
    }

    [Fact]
    public void RecorderMeasuresAndWritesNothingBehindTheLock()
    {
        // Even in service mode, the locked licence yields no snapshot and writes no history line.
        Assert.Equal(new LiveData(null, false), new Recorder("service").Next());
        Assert.Empty(History.Recent(10));
    }

    [Fact]
    public void SnapshotReadsThisMachine()
    {
        var s = Snapshot.Take("app");
        Assert.Equal(Environment.MachineName, s.Machine);
        Assert.Equal("app", s.Mode);
        Assert.Contains(s.Disks, d => d.Size > 0);
        Assert.NotEmpty(s.Programs);
        Assert.Equal(s.Programs.OrderByDescending(p => p.Memory), s.Programs);
    }

    [Fact]
    public void HealthWatchesEachRuleOnItsPage()
    {
        Assert.All(Health.Check(Snap()), f => Assert.True(f.Ok));
        // Each value sits on its limit: 90 % load and 85 °C fail their strict less-than rules, and
        // 99 free of 1000 fails the disk rule because 990 < 1000.
        Assert.Equal(["Processor", "Disks", "Sensors"], Health.Check(Snap(cpu: 90, diskFree: 99, celsius: 85)).Where(f => !f.Ok).Select(f => f.Page));
        Assert.False(Health.Check(Snap() with { MemoryFree = 100 }).Single(f => f.Page == "Memory").Ok);
    }

    [Fact]
    public void HistoryGivesTheNewestFirst()
    {
        Assert.Empty(History.Recent(10));
        History.Add(Snap(cpu: 10));
        History.Add(Snap(cpu: 70.5));
        Assert.Equal([70.5, 10], History.Recent(10).Select(e => e.Cpu));
        Assert.Equal(40, History.Recent(1)[0].Memory);
    }

    [Fact]
    public void SettingsRecordUntilSavedOff()
    {
        Assert.True(Settings.Load().Record);
        new Settings { Record = false }.Save();
        Assert.False(Settings.Load().Record);
    }

    [Fact]
    public void LogAppendsItsLine()
    {
        Log.Write("first");
        Log.Write("second");
        var lines = File.ReadAllLines(Path.Combine(Settings.Folder, "pulse.log"));
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" second", lines[1]);
    }
}
