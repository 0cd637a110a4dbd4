/*
 * Steers the interrupts of display and network PCI devices that have MSI settings onto two fixed
 * logical processors, by writing each device's Affinity Policy registry values. Cores picks the
 * processors, and Matches checks one device against its target; Status, Describe and Apply all
 * reuse Matches, so they agree on which devices still need work. Apply saves each overwritten
 * value in c.State under the "affinity." prefix before writing, and Revert walks those entries to
 * restore or delete the values.
 */
using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Pins the GPU and the NIC interrupts to two free physical cores — the third
/// and fourth — leaving cores 0-1 to the Windows scheduler. Only where the
/// processor has at least four.
/// </summary>
public sealed class InterruptAffinityTweak : CommandTweak
{
    private const string Prefix = "affinity.";
    /// <summary>
    /// Target sends "Display" to the gpu core and every other class in this list to the nic core.
    /// </summary>
    private static readonly string[] Classes = ["Display", "Net"];

    /// <summary>Two free physical cores (third and fourth), or null when the CPU has fewer than four.</summary>
    private static (int gpu, int nic)? Cores(CommandContext c)
    {
        var cpu = c.Topology();
        // Takes the first entry of Cores[2] and Cores[3], so at least four groups are required;
        // with fewer, the result is null and every method treats the tweak as not applicable.
        return cpu.Cores.Count >= 4 ? (cpu.Cores[2][0], cpu.Cores[3][0]) : null;
    }

    /// <summary>
    /// The mask has one bit set at the processor's position, stored as the 8 bytes of a ulong. For
    /// logical 3 this is 0x8, which is 08 00 00 00 00 00 00 00 on a little-endian machine.
    /// </summary>
    private static byte[] Mask(int logical) => BitConverter.GetBytes((ulong)1 << logical);

    /// <summary>GPU interrupts on core 3, everything else (NIC) on core 4.</summary>
    private static int Target(PciDevice d, (int gpu, int nic) cores)
        => d.Class.Equals("Display", StringComparison.OrdinalIgnoreCase) ? cores.gpu : cores.nic;

    private static bool Matches(CommandContext c, PciDevice d, (int gpu, int nic) cores)
    {
        try
        {
            // A missing DevicePolicy converts to 0 and fails this test; a value that cannot be
            // converted throws, and the catch reports no match.
            if (Convert.ToInt64(c.Reg.Get(RegHive.LocalMachine, d.AffinityPath, "DevicePolicy")) != 4) { return false; }
            return c.Reg.Get(RegHive.LocalMachine, d.AffinityPath, "AssignmentSetOverride") is byte[] mask
                   && mask.SequenceEqual(Mask(Target(d, cores)));
        }
        catch { return false; }
    }

    public override string? Unavailable(CommandContext c)
    {
        if (Cores(c) == null) { return "Este processador tem menos de 4 núcleos físicos: não há núcleos de sobra para separar as interrupções."; }
        return PciDevice.WithMsi(c, Classes).Count == 0 ? "Nenhuma placa de vídeo ou de rede compatível foi encontrada." : null;
    }

    public override TweakStatus Status(CommandContext c)
    {
        var cores = Cores(c);
        var devices = PciDevice.WithMsi(c, Classes);
        if (cores == null || devices.Count == 0) { return TweakStatus.Off; }
        var ok = devices.Count(d => Matches(c, d, cores.Value));
        // Example: with two devices of which one matches, ok is 1 and the result is Partial.
        return ok == devices.Count ? TweakStatus.On : ok == 0 ? TweakStatus.Off : TweakStatus.Partial;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var cores = Cores(c);
        var lines = new List<string>();
        if (cores == null)
        {
            lines.Add("Este processador tem menos de 4 núcleos físicos: o ajuste não se aplica.");
            return lines;
        }
        foreach (var d in PciDevice.WithMsi(c, Classes))
        {
            var mark = Matches(c, d, cores.Value) ? "já está certo: " : "agora: o Windows escolhe   →   fica: ";
            lines.Add($"{d.Class}  ›  {d.Name}\n      {mark}processador lógico {Target(d, cores.Value)}");
        }
        lines.Add("Grava DevicePolicy = 4 e AssignmentSetOverride (a máscara do processador) em Affinity Policy de cada dispositivo. Os dois primeiros núcleos físicos ficam livres para o Windows.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.WithPrefix(Prefix).Count > 0;

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var cores = Cores(c);
        if (cores == null) { r.Errors.Add(Unavailable(c)!); return; }
        // Devices that already match are skipped, so no backup is saved for them and Revert leaves
        // them untouched.
        foreach (var d in PciDevice.WithMsi(c, Classes).Where(d => !Matches(c, d, cores.Value)))
        {
            var oldPolicy = c.Reg.Get(RegHive.LocalMachine, d.AffinityPath, "DevicePolicy");
            var oldSet = c.Reg.Get(RegHive.LocalMachine, d.AffinityPath, "AssignmentSetOverride");
            // Old values are saved before the writes. "-" marks an absent value, which Revert
            // turns into a delete instead of a write.
            c.State.Remember("affinity.pol." + d.Path, oldPolicy == null ? "-" : Convert.ToInt64(oldPolicy).ToString());
            c.State.Remember("affinity.set." + d.Path, oldSet is byte[] b ? Convert.ToBase64String(b) : "-");
            c.Reg.Set(RegHive.LocalMachine, d.AffinityPath, "DevicePolicy", RegKind.DWord, 4u);
            c.Reg.Set(RegHive.LocalMachine, d.AffinityPath, "AssignmentSetOverride", RegKind.Binary, Mask(Target(d, cores.Value)));
        }
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var (key, value) in c.State.WithPrefix(Prefix))
        {
            var isPolicy = key.StartsWith("affinity.pol.", StringComparison.Ordinal);
            // "affinity.pol." and "affinity.set." have the same length, so this one slice gives
            // the device path for both kinds of key. The rebuilt suffix must stay equal to
            // PciDevice.AffinityPath.
            var path = key["affinity.pol.".Length..] + @"\Device Parameters\Interrupt Management\Affinity Policy";
            var name = isPolicy ? "DevicePolicy" : "AssignmentSetOverride";
            if (value == "-") { c.Reg.Delete(RegHive.LocalMachine, path, name); }
            else if (isPolicy) { c.Reg.Set(RegHive.LocalMachine, path, name, RegKind.DWord, uint.Parse(value)); }
            else { c.Reg.Set(RegHive.LocalMachine, path, name, RegKind.Binary, Convert.FromBase64String(value)); }
            c.State.Remove(key);
        }
    }
}
