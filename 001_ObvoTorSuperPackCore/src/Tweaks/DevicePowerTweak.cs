/*
 * Finds the USB controllers and physical network adapters that Windows may still power off, and
 * turns that permission off through the MSPower_DeviceEnable class. Status, Describe and Apply
 * each run the query again, so they show the devices as they are now. Apply adds the instance
 * names it changes to one state entry, and Revert re-enables exactly those names.
 */
namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Tira do Windows a permissão de desligar, para poupar energia, os controladores USB e as placas
/// de rede físicas (MSPower_DeviceEnable). Guarda quais dispositivos mexeu: só eles voltam ao desligar.
/// </summary>
public sealed class DevicePowerTweak : CommandTweak
{
    private const string Key = "devpower.names";

    // Nome de instância (o PnP id + "_0") de cada dispositivo que o Windows ainda pode desligar.
    private const string Query =
        "function E($s){[regex]::Replace([string]$s,'[^\\x20-\\x7E]|\\\\',{param($m)'\\u{0:x4}' -f [int][char]$m.Value})}; " +
        "$ids = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | ForEach-Object { $_.PnPDeviceID }) + " +
        "@(Get-PnpDevice -Class USB -PresentOnly -ErrorAction SilentlyContinue | ForEach-Object { $_.InstanceId }); " +
        "foreach ($p in Get-CimInstance -Namespace root\\wmi -ClassName MSPower_DeviceEnable -ErrorAction SilentlyContinue) { " +
        "if ($p.Enable -and ($ids | Where-Object { $_ -and $p.InstanceName -like ($_ + '_*') })) { E $p.InstanceName } }";

    private static List<string> On(CommandContext c) =>
        CommandContext.Unesc(c.Ps(Query))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Builds one script that sets Enable on each instance whose name is in the quoted list.
    /// ErrorAction Stop makes a failure stop the script instead of being skipped.
    /// </summary>
    private static string Set(IEnumerable<string> names, bool enable) =>
        "Get-CimInstance -Namespace root\\wmi -ClassName MSPower_DeviceEnable -ErrorAction Stop | " +
        "Where-Object { $_.InstanceName -in @(" + string.Join(",", names.Select(CommandContext.Q)) + ") } | " +
        "Set-CimInstance -Property @{ Enable = $" + (enable ? "true" : "false") + " } -ErrorAction Stop";

    /// <summary>
    /// On means no device is left that Windows may power off, whether or not this tweak changed it.
    /// </summary>
    public override TweakStatus Status(CommandContext c) => On(c).Count == 0 ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var on = On(c);
        var lines = new List<string>();
        if (on.Count == 0) lines.Add("já está certo: nenhum controlador USB ou placa de rede pode ser desligado para poupar energia.");
        else
        {
            lines.Add("O Windows deixa de poder desligar:");
            lines.AddRange(on.Select(x => "      " + x));
        }
        lines.Add("Ao desligar o ajuste, o SuperPack devolve a permissão só aos dispositivos que ele mudou.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var names = On(c);
        if (names.Count == 0) return;
        var done = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Merges the stored names with the new ones before running the script, so a second Apply
        // keeps the devices from the first. For example, stored "A" and found "A","B" gives
        // "A\nB".
        c.State.Set(Key, string.Join("\n", done.Union(names)));
        var x = c.PsRun(Set(names, enable: false));
        if (x.ExitCode != 0) r.Errors.Add("O Windows não deixou mudar a energia dos dispositivos: " + x.Output.Trim());
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var names = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (names.Length > 0)
        {
            var x = c.PsRun(Set(names, enable: true));
            if (x.ExitCode != 0) { r.Errors.Add("O Windows não deixou devolver a energia dos dispositivos: " + x.Output.Trim()); return; }
        }
        // Reached only after success or when the list is empty. After a failure the entry stays,
        // so CanRevert still holds.
        c.State.Remove(Key);
    }
}
