using System.Globalization;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>Ok e Info deixam seguir; Warn avisa; Block impede a preparação.</summary>
public enum CheckLevel { Ok, Info, Warn, Block }

public sealed record FormatCheck(string Id, CheckLevel Level, string Title, string Detail);

/// <summary>O que o diagnóstico achou, com os dados do disco do Windows que a preparação usa.</summary>
public sealed class FormatDiagnosis
{
    public List<FormatCheck> Checks { get; } = new();
    public int DiskNumber { get; set; }
    public int PartitionNumber { get; set; }
    public string SystemLetter { get; set; } = "C";
    public long SystemBytes { get; set; }
    public string Firmware { get; set; } = "";

    public bool CanContinue => Checks.All(c => c.Level != CheckLevel.Block);
    public int Warnings => Checks.Count(c => c.Level == CheckLevel.Warn);

    public string Summary
    {
        get
        {
            var blocks = Checks.Count(c => c.Level == CheckLevel.Block);
            if (blocks > 0) return blocks + (blocks == 1 ? " impedimento" : " impedimentos") + ": resolva antes de preparar.";
            return Warnings > 0 ? "Dá para seguir, com " + Warnings + (Warnings == 1 ? " aviso." : " avisos.") : "Tudo certo para preparar.";
        }
    }
}

/// <summary>Confere, sem mudar nada, se este PC aguenta a preparação: disco, espaço no C:, firmware, BitLocker, energia e a ISO.</summary>
public sealed class FormatDiagnostics
{
    private const long OneGb = 1024L * 1024 * 1024;
    private readonly ICommandRunner _runner;
    private readonly FormatStateStore _store;

    public FormatDiagnostics(ICommandRunner runner, FormatStateStore store)
    {
        _runner = runner;
        _store = store;
    }

    private const string FactsScript =
        "$l = $env:SystemDrive.Substring(0,1)\n" +
        "$c = Get-Partition -DriveLetter $l\n" +
        "$v = Get-Volume -DriveLetter $l\n" +
        "$d = Get-Disk -Number $c.DiskNumber\n" +
        "$s = Get-PartitionSupportedSize -DiskNumber $c.DiskNumber -PartitionNumber $c.PartitionNumber\n" +
        "$bat = Get-CimInstance Win32_Battery | Select-Object -First 1; $pw = 0; if ($bat) { $pw = [int]$bat.BatteryStatus }\n" +
        "$bl = ''; try { $bl = \"$((Get-BitLockerVolume -MountPoint $env:SystemDrive).ProtectionStatus)\" } catch { }\n" +
        "[pscustomobject]@{ letter = $l; disk = [int]$c.DiskNumber; part = [int]$c.PartitionNumber; size = [long]$c.Size; free = [long]$v.SizeRemaining; min = [long]$s.SizeMin; style = \"$($d.PartitionStyle)\"; parts = [int]$d.NumberOfPartitions; fw = \"$env:firmware_type\"; arch = \"$env:PROCESSOR_ARCHITECTURE\"; bitlocker = $bl; power = $pw } | ConvertTo-Json -Compress";

    /// <summary>"12,5 GB".</summary>
    public static string Gb(long bytes) => (bytes / (double)OneGb).ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " GB";

    /// <summary>O tamanho da partição do instalador: o conteúdo da ISO (6 GB sem ISO), o backup e 1 GB de folga, em GB inteiros.</summary>
    public static long RequiredBytes(IsoInfo? iso, long backupBytes)
    {
        var content = iso is { ContentBytes: > 0 } ? iso.ContentBytes : iso is { FileBytes: > 0 } ? iso.FileBytes : 6 * OneGb;
        var total = content + Math.Max(0, backupBytes) + OneGb;
        return (total + OneGb - 1) / OneGb * OneGb;
    }

    public FormatDiagnosis Run(IsoInfo? iso, long backupBytes)
    {
        var diag = new FormatDiagnosis();
        void Add(string id, CheckLevel level, string title, string detail) => diag.Checks.Add(new FormatCheck(id, level, title, detail));

        if (_store.Load() is not null)
            Add("state", CheckLevel.Block, "Já existe uma preparação", "Cancele a preparação atual antes de preparar de novo.");

        if (iso is null)
            Add("iso", CheckLevel.Info, "Nenhuma ISO escolhida", "O espaço foi calculado para uma ISO comum (6 GB). Escolha a ISO para o cálculo exato.");
        else if (!iso.IsWindowsSetup)
            Add("iso", CheckLevel.Block, "A ISO não serve", iso.Error.Length > 0 ? iso.Error : "Escolha uma ISO de instalação do Windows.");
        else
            Add("iso", CheckLevel.Ok, "ISO do " + iso.Family, iso.FileName + (iso.Arch.Length > 0 ? " (" + iso.Arch + ")" : ""));

        var r = FormatPs.Run(_runner, FormatPs.Guard(FactsScript), 120_000);
        if (FormatPs.Failed(r) || FormatPs.Json(r.Output) is not { } f)
        {
            Add("facts", CheckLevel.Block, "Não consegui ler os discos", FormatPs.Failed(r) ? FormatPs.ErrorText(r) : "O Windows respondeu num formato inesperado.");
            return diag;
        }

        diag.SystemLetter = FormatPs.Str(f, "letter") is { Length: > 0 } l ? l : "C";
        diag.DiskNumber = FormatPs.Int(f, "disk");
        diag.PartitionNumber = FormatPs.Int(f, "part");
        diag.SystemBytes = FormatPs.Long(f, "size");
        var free = FormatPs.Long(f, "free");
        var shrinkable = diag.SystemBytes - FormatPs.Long(f, "min");
        var need = RequiredBytes(iso, backupBytes);
        var c = diag.SystemLetter + ":";

        if (shrinkable < need)
            Add("space", CheckLevel.Block, "Falta espaço no " + c, "A partição do instalador precisa de " + Gb(need) + ", mas o " + c + " só pode ceder " + Gb(Math.Max(0, shrinkable)) + ". Libere espaço e verifique de novo.");
        else if (free - need < 20 * OneGb)
            Add("space", CheckLevel.Warn, "O " + c + " vai ficar apertado", "Depois de ceder " + Gb(need) + ", sobram " + Gb(Math.Max(0, free - need)) + " livres até a formatação.");
        else
            Add("space", CheckLevel.Ok, "Espaço no " + c, "Cede " + Gb(need) + " e continua com " + Gb(free - need) + " livres.");

        var style = FormatPs.Str(f, "style");
        var parts = FormatPs.Int(f, "parts");
        if (style.Equals("MBR", StringComparison.OrdinalIgnoreCase) && parts >= 4)
            Add("disk", CheckLevel.Block, "O disco não aceita outra partição", "O disco " + diag.DiskNumber + " usa MBR e já tem 4 partições.");
        else
            Add("disk", CheckLevel.Ok, "Disco " + diag.DiskNumber, (style.Length > 0 ? style : "Estilo desconhecido") + ", " + parts + (parts == 1 ? " partição." : " partições."));

        diag.Firmware = FormatPs.Str(f, "fw").Equals("UEFI", StringComparison.OrdinalIgnoreCase) ? "UEFI" : "CSM";
        Add("firmware", diag.Firmware == "UEFI" ? CheckLevel.Ok : CheckLevel.Info, "Firmware " + (diag.Firmware == "UEFI" ? "UEFI" : "BIOS (legado)"),
            "O instalador entra no menu de boot deste modo.");

        var arch = IsoInspector.NormalizeArch(FormatPs.Str(f, "arch"));
        if (iso is { IsWindowsSetup: true, Arch.Length: > 0 } && arch.Length > 0 && iso.Arch != arch)
            Add("arch", CheckLevel.Warn, "Arquitetura diferente", "A ISO é " + iso.Arch + " e este PC roda " + arch + ".");

        var bl = FormatPs.Str(f, "bitlocker");
        if (bl is "On" or "1")
            Add("bitlocker", CheckLevel.Warn, "BitLocker ligado", "Anote a chave de recuperação antes: o instalador pode pedir.");
        else
            Add("bitlocker", CheckLevel.Ok, "BitLocker", "Desligado no " + c);

        // BatteryStatus 1 = descarregando (na bateria); 0 = sem bateria (desktop).
        var power = FormatPs.Int(f, "power");
        if (power == 1)
            Add("power", CheckLevel.Warn, "Na bateria", "Ligue o carregador: a cópia e a instalação não podem parar no meio.");
        else
            Add("power", CheckLevel.Ok, "Energia", power == 0 ? "PC sem bateria, ligado na tomada." : "Ligado no carregador.");
        return diag;
    }
}
