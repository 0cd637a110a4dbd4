/*
 * Sets global receive segment coalescing to Disabled, and sets the InternetCustom TCP profile to
 * ECN Disabled, Timestamps Disabled and local auto-tuning Normal, all through PowerShell. Read
 * runs one script that prints the four current values on a single line and parses it with Parse.
 * Good checks the values against those targets. Apply saves the old values as "rsc|ecn|ts|auto"
 * and then sets the new ones. Revert sets them back from that string and then removes it.
 */
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga coisa que o Windows moderno liga e que ajuda pouco (ou nada).
///
/// <para>
/// RSC é a mesma ideia do LSO: o Windows junta pacotes recebidos no lugar
/// da placa. Melhora o download de fluxo, não joga. O ECN e os Timestamps
/// são negociação silenciosa: o Windows descobre sozinho se o outro lado
/// também sabe.
/// </para>
/// <para>
/// Este mexe no perfil InternetCustom do TCP e deixa o ajuste automático
/// da janela de recepção em Normal.
/// </para>
/// </summary>
public sealed class TcpLowLatencyTweak : CommandTweak
{
    /// <summary>
    /// Holds four values separated by "|", in the order rsc, ecn, ts, auto.
    /// </summary>
    private const string Key = "tcp.prior";

    /// <summary>
    /// Each value must be one or more word characters, as in
    /// "rsc=Enabled;ecn=Disabled;ts=Disabled;auto=Normal". An empty value makes the match fail, and
    /// Read then returns null.
    /// </summary>
    private static readonly Regex Parse = new(
        @"rsc=(\w+);ecn=(\w+);ts=(\w+);auto=(\w+)", RegexOptions.Compiled);

    private static (string Rsc, string Ecn, string Ts, string Auto)? Read(CommandContext c)
    {
        var r = c.Ps("$r = (Get-NetOffloadGlobalSetting).ReceiveSegmentCoalescing; " +
                     "$t = Get-NetTCPSetting -SettingName InternetCustom; " +
                     "'rsc=' + $r + ';ecn=' + $t.EcnCapability + ';ts=' + $t.Timestamps + ';auto=' + $t.AutoTuningLevelLocal");
        var m = Parse.Match(r);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value) : null;
    }

    /// <summary>
    /// All four values must match, ignoring case.
    /// </summary>
    private static bool Good((string Rsc, string Ecn, string Ts, string Auto) s) =>
        s.Rsc.Equals("Disabled", StringComparison.OrdinalIgnoreCase) &&
        s.Ecn.Equals("Disabled", StringComparison.OrdinalIgnoreCase) &&
        s.Ts .Equals("Disabled", StringComparison.OrdinalIgnoreCase) &&
        s.Auto.Equals("Normal", StringComparison.OrdinalIgnoreCase);

    public override string? Unavailable(CommandContext c) =>
        Read(c) != null ? null : "Não consegui ler as configurações de TCP do Windows.";

    public override TweakStatus Status(CommandContext c)
    {
        var s = Read(c);
        // There is no Partial state. One value off target, or unreadable settings, both give Off.
        return s != null && Good(s.Value) ? TweakStatus.On : TweakStatus.Off;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var s = Read(c);
        // For example, now "Enabled" and want "Disabled" shows the current and target values. When
        // s is null every line says the settings could not be read.
        string Line(string name, string now, string want) =>
            $"{name}\n      {(s == null ? "não consegui ler"
                : now.Equals(want, StringComparison.OrdinalIgnoreCase) ? $"já está certo: {want}" : $"agora: {now}   →   fica: {want}")}";
        return
        [
            Line("Receive Segment Coalescing (RSC, global)", s?.Rsc ?? "", "Disabled"),
            Line("ECN (notificação explícita de congestionamento)", s?.Ecn ?? "", "Disabled"),
            Line("Timestamps do TCP", s?.Ts ?? "", "Disabled"),
            Line("Ajuste automático da janela de recepção", s?.Auto ?? "", "Normal"),
            "Mexe no perfil InternetCustom do TCP e na descarga global. Ao desligar o ajuste, o SuperPack devolve os valores de antes."
        ];
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var s = Read(c);
        if (s == null) { r.Errors.Add(Unavailable(c)!); return; }
        // If the settings are already on target, nothing is saved and nothing runs.
        if (Good(s.Value)) return;
        // The old values are saved before the change, in the same order that Revert splits them.
        c.State.Remember(Key, $"{s.Value.Rsc}|{s.Value.Ecn}|{s.Value.Ts}|{s.Value.Auto}");
        var x = c.PsRun(
            "Set-NetOffloadGlobalSetting -ReceiveSegmentCoalescing Disabled -ErrorAction Stop; " +
            "Set-NetTCPSetting -SettingName InternetCustom -AutoTuningLevelLocal Normal " +
            "-EcnCapability Disabled -Timestamps Disabled -ErrorAction Stop");
        if (x.ExitCode != 0) r.Errors.Add("O Windows não deixou mudar o TCP: " + x.Output.Trim());
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var saved = c.State.Get(Key)?.Split('|');
        // Any saved value that does not split into exactly four parts skips the commands, but the
        // key is still removed below.
        if (saved is { Length: 4 })
        {
            var x = c.PsRun(
                $"Set-NetOffloadGlobalSetting -ReceiveSegmentCoalescing {CommandContext.Q(saved[0])} -ErrorAction Stop; " +
                $"Set-NetTCPSetting -SettingName InternetCustom -AutoTuningLevelLocal {CommandContext.Q(saved[3])} " +
                $"-EcnCapability {CommandContext.Q(saved[1])} -Timestamps {CommandContext.Q(saved[2])} -ErrorAction Stop");
            // On failure the key is kept, so the old values are not lost.
            if (x.ExitCode != 0) { r.Errors.Add("O Windows não deixou devolver o TCP: " + x.Output.Trim()); return; }
        }
        c.State.Remove(Key);
    }
}
