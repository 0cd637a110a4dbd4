using System.Text;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Formatacao;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>A ficha do PC: processador, placa-mãe, vídeo, memória, discos e Windows, lida do WMI (CIM) pelo PowerShell.</summary>
public sealed class HardwareSnapshot
{
    public string Processor { get; set; } = "Não identificado";
    public string ProcessorDetails { get; set; } = "";
    public string Motherboard { get; set; } = "Não identificada";
    public string MotherboardDetails { get; set; } = "";
    public string Graphics { get; set; } = "Não identificada";
    public string GraphicsDetails { get; set; } = "";
    public string Memory { get; set; } = "Não identificada";
    public string MemoryDetails { get; set; } = "";
    public string Storage { get; set; } = "Não identificado";
    public string StorageDetails { get; set; } = "";
    public string System { get; set; } = "Não identificado";
    public string SystemDetails { get; set; } = "";

    private const string Script =
        "$cpu = Get-CimInstance Win32_Processor | Select-Object -First 1\n" +
        "$bb = Get-CimInstance Win32_BaseBoard | Select-Object -First 1\n" +
        "$bios = Get-CimInstance Win32_BIOS | Select-Object -First 1\n" +
        "$mem = @(Get-CimInstance Win32_PhysicalMemory)\n" +
        "$os = Get-CimInstance Win32_OperatingSystem\n" +
        "$bd = ''; if ($bios.ReleaseDate) { $bd = ([datetime]$bios.ReleaseDate).ToString('dd/MM/yyyy') }\n" +
        "[pscustomobject]@{ cpu = \"$($cpu.Name)\"; cores = [int]$cpu.NumberOfCores; threads = [int]$cpu.NumberOfLogicalProcessors; mhz = [int]$cpu.MaxClockSpeed;\n" +
        "  board = \"$($bb.Manufacturer) $($bb.Product)\"; bios = \"$($bios.Manufacturer) $($bios.SMBIOSBIOSVersion)\"; biosdate = $bd;\n" +
        "  gpus = @(Get-CimInstance Win32_VideoController | ForEach-Object { [pscustomobject]@{ name = \"$($_.Name)\"; ram = [long]$_.AdapterRAM; driver = \"$($_.DriverVersion)\" } });\n" +
        "  ram = [long]($mem | Measure-Object Capacity -Sum).Sum; sticks = $mem.Count; speed = [int]($mem | Select-Object -First 1).Speed;\n" +
        "  disks = @(Get-CimInstance Win32_DiskDrive | ForEach-Object { [pscustomobject]@{ name = \"$($_.Model)\"; size = [long]$_.Size } });\n" +
        "  os = \"$($os.Caption)\"; ver = \"$($os.Version)\"; arch = \"$($os.OSArchitecture)\"; fw = \"$env:firmware_type\" } | ConvertTo-Json -Compress -Depth 4";

    public static HardwareSnapshot Collect()
    {
        var r = FormatPs.Run(new RealCommandRunner(), FormatPs.Guard(Script), 120_000);
        if (FormatPs.Failed(r)) throw new InvalidOperationException(FormatPs.ErrorText(r));
        if (FormatPs.Json(r.Output) is not { } j) throw new InvalidOperationException("O Windows não devolveu os dados do hardware.");

        var s = new HardwareSnapshot();
        string T(JsonElement e, string n) => FormatPs.Str(e, n).Trim();
        List<JsonElement> All(string n) => j.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToList() : new();
        string Or(string v, string dflt) => string.IsNullOrWhiteSpace(v) ? dflt : v;

        s.Processor = Or(T(j, "cpu"), s.Processor);
        s.ProcessorDetails = FormatPs.Int(j, "cores") + " núcleos · " + FormatPs.Int(j, "threads") + " threads"
                             + (FormatPs.Int(j, "mhz") > 0 ? " · " + FormatPs.Int(j, "mhz") + " MHz" : "");
        s.Motherboard = Or(T(j, "board"), s.Motherboard);
        s.MotherboardDetails = T(j, "bios") is { Length: > 0 } bios ? "BIOS " + bios + (T(j, "biosdate") is { Length: > 0 } bd ? " de " + bd : "") : "";

        var gpus = All("gpus").Where(g => T(g, "name").Length > 0).ToList();
        if (gpus.Count > 0) s.Graphics = T(gpus[0], "name");
        s.GraphicsDetails = string.Join(" · ", gpus.Select((g, i) => (i > 0 ? T(g, "name") + " " : "")
                             + (FormatPs.Long(g, "ram") > 0 ? FormatDiagnostics.Gb(FormatPs.Long(g, "ram")) + " " : "")
                             + (T(g, "driver").Length > 0 ? "driver " + T(g, "driver") : "")).Where(t => t.Length > 0));

        var ram = FormatPs.Long(j, "ram");
        if (ram > 0) s.Memory = FormatDiagnostics.Gb(ram);
        var sticks = FormatPs.Int(j, "sticks");
        s.MemoryDetails = sticks > 0 ? sticks + (sticks == 1 ? " pente" : " pentes") + (FormatPs.Int(j, "speed") > 0 ? " · " + FormatPs.Int(j, "speed") + " MHz" : "") : "";

        var disks = All("disks");
        if (disks.Count > 0)
            s.Storage = disks.Count + (disks.Count == 1 ? " disco · " : " discos · ") + FormatDiagnostics.Gb(disks.Sum(d => FormatPs.Long(d, "size")));
        s.StorageDetails = string.Join(" · ", disks.Select(d => Or(T(d, "name"), "Disco") + " " + FormatDiagnostics.Gb(FormatPs.Long(d, "size"))));

        s.System = Or(T(j, "os"), s.System);
        s.SystemDetails = string.Join(" · ", new[] { T(j, "ver").Length > 0 ? "versão " + T(j, "ver") : "", T(j, "arch"),
                              T(j, "fw").Length > 0 ? (T(j, "fw").Equals("UEFI", StringComparison.OrdinalIgnoreCase) ? "UEFI" : "BIOS legado") : "" }.Where(t => t.Length > 0));
        return s;
    }

    public string ToText()
    {
        var sb = new StringBuilder();
        foreach (var (caption, value, details) in new[]
        {
            ("Processador", Processor, ProcessorDetails), ("Placa-mãe e BIOS", Motherboard, MotherboardDetails),
            ("Placa de vídeo", Graphics, GraphicsDetails), ("Memória RAM", Memory, MemoryDetails),
            ("Armazenamento", Storage, StorageDetails), ("Windows e firmware", System, SystemDetails),
        })
            sb.AppendLine(caption + ": " + value + (details.Length > 0 ? " (" + details + ")" : ""));
        return sb.ToString().TrimEnd();
    }
}
