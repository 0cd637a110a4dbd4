/*
 * Lists every PCI device instance under the Enum\PCI registry key with its MSISupported and
 * DevicePriority values, and saves or restores those two values through JSON backups. Scan reads
 * through IRegistryAccess, so a fake registry can stand in for the real one. The MsiDeviceInfo
 * list it returns feeds MsiBackupStore.Create. Read validates a backup file before Restore writes
 * its values back, and only for instances still listed as subkeys.
 */
using System.Text.Json;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>Um dispositivo PCI e o modo de interrupção dele, como está no Registro.</summary>
public sealed class MsiDeviceInfo
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    /// <summary>"PCI\VEN_…\instância", como o Gerenciador de Dispositivos mostra.</summary>
    public string PnpId => Path.Length > MsiDeviceScanner.EnumRoot.Length - 3 ? Path[(MsiDeviceScanner.EnumRoot.Length - 3)..] : Path;
    public bool Present { get; init; }
    public bool MsiExists { get; init; }
    public long MsiValue { get; init; }
    public bool PriorityExists { get; init; }
    public long PriorityValue { get; init; } = -1;

    /// <summary>
    /// Any MSISupported value other than 0 or 1 is shown as "Valor" plus the number, including a
    /// negative DWORD that Num turned into a large positive one.
    /// </summary>
    public string MsiDisplay => !MsiExists ? "Padrão" : MsiValue == 1 ? "Ativado" : MsiValue == 0 ? "Desativado" : "Valor " + MsiValue;
    public string PriorityDisplay => !PriorityExists ? "Padrão" : PriorityValue switch { 0 => "Indefinida", 1 => "Baixa", 2 => "Normal", 3 => "Alta", var v => "Valor " + v };
    public string Status => Present ? "Conectado" : "Ausente";
}

/// <summary>Lê os dispositivos de HKLM\SYSTEM\CurrentControlSet\Enum\PCI e o MSISupported / DevicePriority de cada um. Só lê.</summary>
public static class MsiDeviceScanner
{
    /// <summary>
    /// PnpId cuts Path at EnumRoot.Length - 3, which is where "PCI" starts in this constant, so a
    /// full key path becomes "PCI\VEN_…\instance".
    /// </summary>
    public const string EnumRoot = @"SYSTEM\CurrentControlSet\Enum\PCI";
    public const string MsiKey = @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
    public const string PriorityKey = @"\Device Parameters\Interrupt Management\Affinity Policy";

    public static List<MsiDeviceInfo> Scan() => Scan(new RealRegistry());

    /// <summary>
    /// Two levels: each subkey of EnumRoot is a hardware id and each of its subkeys is one
    /// instance; every instance becomes one entry, whether present or not.
    /// </summary>
    public static List<MsiDeviceInfo> Scan(IRegistryAccess reg)
    {
        var list = new List<MsiDeviceInfo>();
        foreach (var dev in reg.SubKeys(RegHive.LocalMachine, EnumRoot))
            foreach (var inst in reg.SubKeys(RegHive.LocalMachine, EnumRoot + @"\" + dev))
            {
                var path = EnumRoot + @"\" + dev + @"\" + inst;
                var msi = reg.Get(RegHive.LocalMachine, path + MsiKey, "MSISupported");
                var prio = reg.Get(RegHive.LocalMachine, path + PriorityKey, "DevicePriority");
                // The name falls back from FriendlyName to DeviceDesc to the hardware-id subkey
                // name, each passed through Text to drop any "@file.inf,%key%;" prefix.
                list.Add(new MsiDeviceInfo
                {
                    Path = path,
                    Name = Text(reg.Get(RegHive.LocalMachine, path, "FriendlyName")) is { Length: > 0 } f ? f : Text(reg.Get(RegHive.LocalMachine, path, "DeviceDesc")) is { Length: > 0 } d ? d : dev,
                    ClassName = Text(reg.Get(RegHive.LocalMachine, path, "Class")),
                    Manufacturer = Text(reg.Get(RegHive.LocalMachine, path, "Mfg")),
                    // A subchave Control só existe enquanto o dispositivo está ligado ao PC.
                    Present = reg.SubKeys(RegHive.LocalMachine, path).Contains("Control", StringComparer.OrdinalIgnoreCase),
                    MsiExists = msi is not null, MsiValue = Num(msi),
                    PriorityExists = prio is not null, PriorityValue = prio is null ? -1 : Num(prio),
                });
            }
        return list.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>"@oem12.inf,%desc%;Nome" vira "Nome".</summary>
    private static string Text(object? v) => Convert.ToString(v) is { } s ? s[(s.LastIndexOf(';') + 1)..].Trim() : "";
    /// <summary>
    /// A DWORD arrives as int and is read as unsigned, so -1 becomes 4294967295; strings are
    /// parsed, and anything unparsable gives -1.
    /// </summary>
    private static long Num(object? v) => v switch { int i => (uint)i, long l => l, uint u => u, _ => long.TryParse(Convert.ToString(v), out var n) ? n : -1 };
}

/// <summary>O que um dispositivo tinha quando o backup foi feito.</summary>
public sealed class MsiBackupRecord
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool MsiExists { get; set; }
    public long MsiValue { get; set; }
    public bool PriorityExists { get; set; }
    public long PriorityValue { get; set; }
}

/// <summary>Backups do MSI Mode em arquivos .rmsbackup (JSON) na pasta do SOLRITRA.</summary>
public static class MsiBackupStore
{
    public static string BackupFolder => System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "backups", "msi");

    /// <summary>
    /// Snapshots the devices as they were scanned, not as the registry is now, into a new file
    /// named msi-yyyyMMdd-HHmmss.rmsbackup from local time.
    /// </summary>
    public static string Create(IEnumerable<MsiDeviceInfo> devices)
    {
        var records = devices.Select(d => new MsiBackupRecord
        {
            Path = d.Path, Name = d.Name, MsiExists = d.MsiExists, MsiValue = d.MsiValue,
            PriorityExists = d.PriorityExists, PriorityValue = d.PriorityValue,
        }).ToList();
        Directory.CreateDirectory(BackupFolder);
        var file = System.IO.Path.Combine(BackupFolder, "msi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rmsbackup");
        File.WriteAllText(file, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        return file;
    }

    public static List<MsiBackupRecord> Read(string file)
    {
        var list = JsonSerializer.Deserialize<List<MsiBackupRecord>>(File.ReadAllText(file));
        // Rejects the whole file when any record points outside EnumRoot, so Restore can only
        // touch PCI device keys; a JSON body of null is rejected the same way.
        if (list is null || list.Any(r => !r.Path.StartsWith(MsiDeviceScanner.EnumRoot + @"\", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("O arquivo não tem dispositivos PCI.");
        return list;
    }

    public static (int Restored, int Skipped) Restore(IEnumerable<MsiBackupRecord> records) => Restore(records, new RealRegistry());

    /// <summary>Devolve cada valor ao que era (e apaga o que não existia). Dispositivo que sumiu do PC é pulado.</summary>
    public static (int Restored, int Skipped) Restore(IEnumerable<MsiBackupRecord> records, IRegistryAccess reg)
    {
        int restored = 0, skipped = 0;
        foreach (var r in records)
        {
            // Splits at the last backslash into the hardware-id key and the instance name, e.g.
            // "…\PCI\VEN_X\INST" gives parent "…\PCI\VEN_X" and instance "INST".
            var parent = r.Path[..r.Path.LastIndexOf('\\')];
            if (!reg.SubKeys(RegHive.LocalMachine, parent).Contains(r.Path[(r.Path.LastIndexOf('\\') + 1)..], StringComparer.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }
            try
            {
                Put(reg, r.Path + MsiDeviceScanner.MsiKey, "MSISupported", r.MsiExists, r.MsiValue);
                Put(reg, r.Path + MsiDeviceScanner.PriorityKey, "DevicePriority", r.PriorityExists, r.PriorityValue);
                // A record counts as restored only when both writes return; an exception from
                // either counts it as skipped.
                restored++;
            }
            catch { skipped++; }
        }
        return (restored, skipped);
    }

    private static void Put(IRegistryAccess reg, string key, string name, bool exists, long value)
    {
        // A value that existed is written back as a DWORD, cast through uint so 4294967295 returns
        // to the same bits; one that did not exist is deleted, which puts the device back to its
        // default.
        if (exists) reg.Set(RegHive.LocalMachine, key, name, RegKind.DWord, (uint)value);
        else reg.Delete(RegHive.LocalMachine, key, name);
    }
}
