using System.Diagnostics;
using System.Globalization;
using System.IO;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>O PC de verdade: uso pelo contador do Windows, sensores pelo LibreHardwareMonitor e fatos do registro e do disco.</summary>
public sealed class WindowsHomeData : IHomeData
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly object _gate = new();
    private readonly WindowsUsageSampler _usage = new();
    private LhmSensorSource? _sensors;
    private Computer? _disks;

    public LiveUsage Sample(bool readSensors)
    {
        lock (_gate)
        {
            double? cpu = null, gpu = null;
            try { _usage.Sample(out cpu, out gpu); } catch { }
            SensorSample? s = null;
            if (readSensors)
            {
                try { s = (_sensors ??= new LhmSensorSource(null)).Read(); } catch { }
            }
            double used, avail;
            if (s is not null) { used = s.RamUsedMb; avail = s.RamAvailMb; }
            else LhmSensorSource.ReadRam(out used, out avail);
            return new LiveUsage
            {
                Cpu = cpu ?? s?.CpuLoad ?? 0,
                Gpu = gpu ?? s?.GpuLoad,
                Disk = readSensors ? DiskActivity() : null,
                RamUsedMb = used,
                RamTotalMb = used + avail,
                CpuTemp = s?.CpuTemp,
                GpuTemp = s?.GpuTemp,
                CpuClockMhz = s?.CpuClock,
                GpuClockMhz = s?.GpuClock,
            };
        }
    }

    /// <summary>Atividade (%) do disco mais ocupado, pelo sensor "Total Activity" dos discos; null sem leitura.</summary>
    private double? DiskActivity()
    {
        try
        {
            if (_disks is null) { var c = new Computer { IsStorageEnabled = true }; c.Open(); _disks = c; }
            return _disks.Hardware.SelectMany(h => { h.Update(); return h.Sensors; })
                .Where(x => x.SensorType == SensorType.Load && x.Name == "Total Activity").Max(x => (double?)x.Value);
        }
        catch { return null; }
    }

    public void ReleaseSensors()
    {
        lock (_gate)
        {
            _sensors?.Dispose(); _sensors = null;
            try { _disks?.Close(); } catch { }
            _disks = null;
        }
    }

    public Task<SystemFacts> ReadFactsAsync() => Task.Run(() =>
    {
        // O disco do Windows; sem pasta do sistema (fora do Windows), o disco onde o app está.
        var root = Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } sys ? sys : AppDomain.CurrentDomain.BaseDirectory)!;
        double total = 0, free = 0;
        try { var d = new DriveInfo(root); total = d.TotalSize / 1e9; free = d.AvailableFreeSpace / 1e9; } catch { }
        LhmSensorSource.ReadRam(out var used, out var avail);
        return new SystemFacts
        {
            Processes = Safe(() => Process.GetProcesses().Length),
            BootSeconds = null,
            PendingReboot = Safe(PendingReboot),
            DiskTotalGb = total,
            DiskFreeGb = free,
            StartupItems = Safe(() => new Startup.StartupService().List().Count(i => i.Enabled)),
            Hardware = new PcHardware(
                HardwareName(HardwareType.Cpu) ?? "—",
                HardwareName(HardwareType.GpuNvidia, HardwareType.GpuAmd, HardwareType.GpuIntel) ?? "—",
                used + avail > 0 ? Math.Round((used + avail) / 1024.0).ToString(Br) + " GB de RAM" : "—",
                total > 0 ? root.TrimEnd('\\') + " " + Math.Round(total).ToString(Br) + " GB (" + Math.Round(free).ToString(Br) + " GB livres)" : "—",
                WindowsName()),
        };
    });

    private static T Safe<T>(Func<T> f) { try { return f(); } catch { return default!; } }

    /// <summary>As três marcas que o Windows deixa quando um reinício está pendente.</summary>
    private static bool PendingReboot()
    {
        var lm = Registry.LocalMachine;
        bool Has(string key) { using var k = lm.OpenSubKey(key); return k is not null; }
        if (Has(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) return true;
        if (Has(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) return true;
        using var sm = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        return sm?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
    }

    private static string? HardwareName(params HardwareType[] types)
    {
        try
        {
            var c = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            c.Open();
            try { return c.Hardware.FirstOrDefault(h => types.Contains(h.HardwareType))?.Name; }
            finally { c.Close(); }
        }
        catch { return null; }
    }

    private static string WindowsName()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k?.GetValue("ProductName") is string name && name.Length > 0)
                return name + (k.GetValue("DisplayVersion") is string v ? " " + v : "");
        }
        catch { }
        return Environment.OSVersion.VersionString;
    }

    public void Dispose()
    {
        ReleaseSensors();
        try { _usage.Dispose(); } catch { }
    }
}
