using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>O que o benchmark lê do PC: o hardware, os sensores, os números do sistema e os ajustes do Windows.</summary>
public interface IBenchProbe
{
    BenchHardware Hardware();
    /// <summary>Sensores para as amostras em repouso e no jogo; null quando não há.</summary>
    ISensorSource? Sensors();
    /// <summary>Métricas do sistema pelas chaves de <see cref="BenchMetrics"/> (processos, inicialização, RAM, rede).</summary>
    Dictionary<string, double> System();
    /// <summary>Ajustes do Windows que mudam o desempenho (nome → valor), para mostrar o que mudou.</summary>
    Dictionary<string, string> Config();
}

public sealed class WindowsBenchProbe : IBenchProbe
{
    /// <summary>Nome da placa sem marcas e sem o sufixo genérico (ex.: "NVIDIA GeForce RTX 3060").</summary>
    public static string CleanGpu(string gpu) =>
        Regex.Replace(Regex.Replace(gpu ?? "", @"\(R\)|\(TM\)|\bGraphics Adapter\b", " ", RegexOptions.IgnoreCase), @"\s+", " ").Trim();

    private static object? Reg(RegistryHive hive, string key, string name)
    {
        try
        {
            using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var k = b.OpenSubKey(key);
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    public BenchHardware Hardware()
    {
        var hw = new BenchHardware();
        var c = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
        try
        {
            c.Open();
            hw.Cpu = c.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu)?.Name ?? "";
            hw.Gpu = CleanGpu(c.Hardware.FirstOrDefault(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)?.Name ?? "");
        }
        catch { }
        finally { try { c.Close(); } catch { } }
        if (Reg(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz") is int mhz) hw.CpuBaseGhz = mhz / 1000.0;
        LhmSensorSource.ReadRam(out var used, out var avail);
        if (used + avail > 0) hw.Ram = Math.Round((used + avail) / 1024) + " GB";
        try
        {
            var sys = Environment.SystemDirectory;
            var d = new DriveInfo(Path.GetPathRoot(sys.Length > 0 ? sys : Path.GetTempPath())!);
            hw.Storage = d.Name + " " + Math.Round(d.TotalSize / 1e9) + " GB";
        }
        catch { }
        hw.Windows = Reg(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") as string
                     ?? Environment.OSVersion.VersionString;
        return hw;
    }

    public ISensorSource? Sensors()
    {
        try { return new LhmSensorSource(null); } catch { return null; }
    }

    public Dictionary<string, double> System()
    {
        var m = new Dictionary<string, double>();
        try { m[BenchMetrics.Processes] = Process.GetProcesses().Length; } catch { }
        LhmSensorSource.ReadRam(out var used, out var avail);
        if (used + avail > 0) { m[BenchMetrics.RamUsed] = Math.Round(used); m[BenchMetrics.RamTotal] = Math.Round(used + avail); }
        // Programas na inicialização: as entradas Run do usuário e da máquina.
        int startup = 0;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            try
            {
                using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var k = b.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                startup += k?.GetValueNames().Length ?? 0;
            }
            catch { }
        m[BenchMetrics.Startup] = startup;
        // Rede: dez pings ao roteador (mediana e variação entre pings seguidos).
        try
        {
            var gw = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw != null)
            {
                using var ping = new Ping();
                var rtt = Enumerable.Range(0, 10).Select(_ => ping.Send(gw, 1000)).Where(r => r.Status == IPStatus.Success)
                    .Select(r => (double)r.RoundtripTime).ToList();
                if (rtt.Count >= 2)
                {
                    m[BenchMetrics.Ping] = rtt.OrderBy(x => x).ElementAt(rtt.Count / 2);
                    m[BenchMetrics.NetJitter] = rtt.Zip(rtt.Skip(1), (a, b) => Math.Abs(a - b)).Average();
                }
            }
        }
        catch { }
        return m;
    }

    public Dictionary<string, string> Config()
    {
        var c = new Dictionary<string, string>();
        string OnOff(object? v, string unset = "padrão") => v is int i ? (i != 0 ? "Ligado" : "Desligado") : unset;
        c["Modo de jogo"] = OnOff(Reg(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
        c["Gravação em segundo plano (Game DVR)"] = OnOff(Reg(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled"));
        c["Agendamento de GPU por hardware"] = Reg(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") is int h
            ? (h == 2 ? "Ligado" : "Desligado") : "padrão";
        return c;
    }
}
