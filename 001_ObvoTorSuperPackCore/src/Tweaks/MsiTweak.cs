/*
 * Finds PCI devices of chosen classes whose Interrupt Management key already holds an MSISupported
 * value, and sets that value to 1 wherever it is 0. PciDevice.WithMsi walks the PCI enum key two
 * levels deep, and it also supplies the Affinity Policy path that the interrupt affinity tweak
 * uses. MsiTweak saves each changed device in c.State under the "msi." prefix before writing, and
 * Revert reads those records back to restore the values.
 */
using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>PCI device enumerated under HKLM\SYSTEM\CurrentControlSet\Enum\PCI.</summary>
internal sealed record PciDevice(string Path, string Name, string Class)
{
    public const string EnumPath = @"SYSTEM\CurrentControlSet\Enum\PCI";

    /// <summary>
    /// Both Revert methods rebuild these suffixes by hand from the stored device path, so any
    /// change here must be made there too.
    /// </summary>
    public string MsiPath => Path + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
    public string AffinityPath => Path + @"\Device Parameters\Interrupt Management\Affinity Policy";

    /// <summary>Reads every PCI device from the Registry whose Class is in <paramref name="classes"/> and whose driver has an MSISupported value.</summary>
    public static List<PciDevice> WithMsi(CommandContext c, params string[] classes)
    {
        var list = new List<PciDevice>();
        foreach (var vendor in c.Reg.SubKeys(RegHive.LocalMachine, EnumPath))
        {
            foreach (var instance in c.Reg.SubKeys(RegHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Enum\PCI\{vendor}"))
            {
                var path = $@"SYSTEM\CurrentControlSet\Enum\PCI\{vendor}\{instance}";
                var cls = Convert.ToString(c.Reg.Get(RegHive.LocalMachine, path, "Class")) ?? "";
                if (!classes.Contains(cls, StringComparer.OrdinalIgnoreCase)) { continue; }
                var name = Convert.ToString(c.Reg.Get(RegHive.LocalMachine, path, "FriendlyName"))
                           ?? Convert.ToString(c.Reg.Get(RegHive.LocalMachine, path, "DeviceDesc"))
                           ?? vendor;
                var semi = name.LastIndexOf(';');            // DeviceDesc is "driver;Friendly name".
                // Only the text after the last semicolon is kept, so "a;b;c" becomes "c"; a name
                // without a semicolon is kept whole.
                if (semi >= 0) { name = name[(semi + 1)..]; }
                var dev = new PciDevice(path, name.Trim(), cls);
                // Only the presence of the value decides inclusion. A device whose MSISupported is
                // 0 is still listed, which is what lets MsiTweak find it and change it.
                if (c.Reg.Get(RegHive.LocalMachine, dev.MsiPath, "MSISupported") != null) { list.Add(dev); }
            }
        }
        return list;
    }
}

/// <summary>
/// Per device, the driver's own switch: <c>MSISupported</c>. Devices without one
/// (audio, USB) are left alone. A backup of the original value is registered
/// and restored when the switch is turned off.
/// </summary>
public sealed class MsiTweak : CommandTweak
{
    private const string Prefix = "msi.";
    private static readonly string[] Classes = ["Display", "Net", "SCSIAdapter", "HDC"];

    private static long Value(CommandContext c, PciDevice d)
    {
        // A missing value converts to 0 and reads as off. A value that cannot be converted becomes
        // -1, which Status counts as not off and Apply leaves alone.
        try { return Convert.ToInt64(c.Reg.Get(RegHive.LocalMachine, d.MsiPath, "MSISupported")); }
        catch { return -1; }
    }

    public override string? Unavailable(CommandContext c)
        => PciDevice.WithMsi(c, Classes).Count == 0
            ? "Nenhum dispositivo compatível (placa de vídeo, rede, NVMe ou SATA) foi encontrado."
            : null;

    public override TweakStatus Status(CommandContext c)
    {
        var devices = PciDevice.WithMsi(c, Classes);
        if (devices.Count == 0) { return TweakStatus.Off; }
        var off = devices.Count(d => Value(c, d) == 0);
        // Example: of three devices with one at 0, off is 1 and the result is Partial.
        return off == 0 ? TweakStatus.On : off == devices.Count ? TweakStatus.Off : TweakStatus.Partial;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var lines = new List<string>();
        foreach (var d in PciDevice.WithMsi(c, Classes))
        {
            var v = Value(c, d);
            lines.Add($"{d.Class}  ›  {d.Name}\n      MSISupported:  {(v == 1 ? "já está certo: 1" : $"agora: {v}   →   fica: 1")}");
        }
        if (lines.Count == 0) { lines.Add("Nenhum dispositivo compatível encontrado."); }
        lines.Add("Só entram os dispositivos cujo driver já guarda a opção (MSISupported). Os outros não são tocados. Placas de áudio e USB ficam de fora.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.WithPrefix(Prefix).Count > 0;

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        foreach (var d in PciDevice.WithMsi(c, Classes).Where(d => Value(c, d) == 0))
        {
            // The backup is always "0", because only devices at 0 reach this loop. It is written
            // before the registry so Revert can restore it.
            c.State.Remember(Prefix + d.Path, "0");
            c.Reg.Set(RegHive.LocalMachine, d.MsiPath, "MSISupported", RegKind.DWord, 1u);
        }
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var (path, value) in c.State.WithPrefix(Prefix))
        {
            var device = path[Prefix.Length..] + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
            // Each record is removed once its value is written back, so CanRevert, which counts
            // the records, turns false when none remain.
            c.Reg.Set(RegHive.LocalMachine, device, "MSISupported", RegKind.DWord, uint.Parse(value));
            c.State.Remove(path);
        }
    }
}
