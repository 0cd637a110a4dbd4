using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Disables the Windows memory compression, with
/// <c>Disable-MMAgent -MemoryCompression</c> — the documented counterpart of
/// <c>Enable-MMAgent</c>. It takes effect after a restart.
/// </summary>
public sealed class MemoryCompressionTweak : CommandTweak
{
    private const string Key = "memcomp.off";

    private static bool? Compressing(CommandContext c)
    {
        // The last output line holds the boolean; any text other than True or False makes the
        // state unknown (null).
        var o = c.Ps("(Get-MMAgent).MemoryCompression", 60000).Trim();
        return o.EndsWith("True", StringComparison.OrdinalIgnoreCase) ? true
             : o.EndsWith("False", StringComparison.OrdinalIgnoreCase) ? false : null;
    }

    public override string? Unavailable(CommandContext c) => Compressing(c) == null
        ? "Não consegui ler o estado da compressão de memória do Windows." : null;

    /// <summary>
    /// On means compression is off; an unreadable state reports Off.
    /// </summary>
    public override TweakStatus Status(CommandContext c) => Compressing(c) == false ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c) => new[]
    {
        "Compressão de memória agora: " + (Compressing(c) is { } on ? on ? "ligada" : "desligada" : "não consegui ler"),
        "Desliga com Disable-MMAgent -MemoryCompression. Ao desligar o ajuste, o SuperPack liga de novo (Enable-MMAgent).",
        "Vale depois de reiniciar o PC."
    };

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        // If compression is already off, no flag is saved, so CanRevert stays false and Revert
        // won't turn on what this switch never turned off.
        if (Compressing(c) == false) { return; }
        var run = c.PsRun("Disable-MMAgent -MemoryCompression -ErrorAction Stop");
        if (run.ExitCode != 0) { r.Errors.Add("O Windows não deixou desligar: " + run.Output.Trim()); return; }
        // The flag is set only after the cmdlet succeeds.
        c.State.Set(Key, "1");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var run = c.PsRun("Enable-MMAgent -MemoryCompression -ErrorAction Stop");
        if (run.ExitCode != 0) { r.Errors.Add("O Windows não deixou ligar: " + run.Output.Trim()); return; }
        c.State.Remove(Key);
    }
}

/// <summary>
/// The empty <c>InprocServer32</c> of the CLSID below brings back the complete
/// right-click menu on Windows 11, without the "Show more options" step. Only
/// this key is written — nothing of the interface is patched, and
/// turning the switch off deletes the key.
/// </summary>
public sealed class ClassicContextTweak : CommandTweak
{
    public const string KeyPath = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
    private const string Flag = "classicmenu";

    public override TweakStatus Status(CommandContext c)
        => c.Reg.Get(RegHive.CurrentUser, KeyPath, "") != null ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c) => new[]
    {
        $"HKCU\\{KeyPath}\n      (Predefinido):  " + (Status(c) == TweakStatus.On ? "já está certo: vazio" : "agora: não existe   →   fica: vazio"),
        "Com essa chave criada, o Windows 11 abre o menu completo do botão direito, sem o \"Mostrar mais opções\". Ao desligar, o SuperPack apaga a chave.",
        "Vale depois de reiniciar o Explorador (ou o PC)."
    };

    public override bool CanRevert(CommandContext c) => c.State.Has(Flag);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        // An existing default value means there is nothing to back up; the flag is not set, so
        // Revert leaves a key that was there before.
        if (Status(c) == TweakStatus.On) { return; }
        c.State.Set(Flag, "1");
        c.Reg.Set(RegHive.CurrentUser, KeyPath, "", RegKind.String, "");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        // Delete {86ca1aa0-34aa-4e8b-a509-50c905bae2a2} and everything under it,
        // so the keys created by Apply are gone too, with reg.exe.
        c.Reg.Delete(RegHive.CurrentUser, KeyPath, "");
        // The parent CLSID key is removed with its whole subtree; a non-zero exit counts as
        // failure only if the value still exists.
        var run = c.Runner.Run("reg.exe", @"delete ""HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}"" /f");
        if (run.ExitCode != 0 && c.Reg.Get(RegHive.CurrentUser, KeyPath, "") != null)
        { r.Errors.Add("Não consegui apagar a chave: " + run.Output.Trim()); return; }
        c.State.Remove(Flag);
    }
}
