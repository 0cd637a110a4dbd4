/*
 * Reads one bcdedit /enum block into a case-insensitive name-to-value map, checks each requested
 * element against it, and runs bcdedit /set or /deletevalue only for the elements that differ.
 * Before each change, Apply saves the previous value under a "bcd."+name state key, using "-" when
 * the field was absent. Revert replays those saved values and clears a key only after its bcdedit
 * call succeeds. Status, Describe and Apply each run bcdedit again, so they always reflect the
 * live store. The boot-manager variant changes both the block that is read and the identifier
 * passed to /set and /deletevalue.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>Um campo que algum ajuste dentro do SuperPack muda no BCD (configuração de inicialização do Windows).</summary>
public sealed record BcdElement(string Name, string? OnValue);

/// <summary>
/// Muda campos do BCD (configuração de inicialização do Windows) com o bcdedit. Cada campo tem
/// o valor que o ajuste quer, ou nenhum valor (o campo é apagado). Os valores anteriores ficam
/// guardados para desfazer.
/// </summary>
public sealed class BcdTweak : CommandTweak
{
    /// <summary>
    /// Spellings treated as one "true" value, compared case-insensitively; for example, a target of
    /// "yes" matches a stored "On".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Yes =
        new(System.StringComparer.OrdinalIgnoreCase) { "yes", "sim", "true", "on" };

    /// <summary>
    /// The elements this tweak manages; an element whose OnValue is null is deleted instead of set.
    /// </summary>
    private readonly BcdElement[] _elements;

    /// <summary>
    /// Free text that Describe appends after the per-element lines.
    /// </summary>
    private readonly string _lines;

    /// <summary>
    /// _bootManager stays false here, so the tweak targets the OS loader block.
    /// </summary>
    public BcdTweak(string lines, params BcdElement[] elements) { _lines = lines; _elements = elements; }

    private readonly bool _bootManager;

    /// <summary>
    /// Chains to the public constructor first, then sets the flag.
    /// </summary>
    private BcdTweak(bool bootManager, string lines, BcdElement[] elements) : this(lines, elements)
        => _bootManager = bootManager;

    /// <summary>
    /// O mesmo ajuste, mas nos campos do gerenciador de inicialização ({bootmgr}).
    /// </summary>
    public static BcdTweak ForBootManager(string lines, params BcdElement[] elements)
        => new(bootManager: true, lines, elements);

    /// <summary>
    /// The trailing space keeps "{bootmgr}" apart from the element name; for the OS loader the
    /// command has no identifier.
    /// </summary>
    private string Target => _bootManager ? "{bootmgr} " : "";

    /// <summary>
    /// Returns null when bcdedit fails. Otherwise a line made only of dashes starts a new block,
    /// and each "name value" line after it fills that block. Lines before the first dash line are
    /// dropped, and a repeated name keeps its last value.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string>? Read(CommandContext c)
    {
        var r = c.Runner.Run("bcdedit.exe", _bootManager ? "/enum BOOTMGR" : "/enum OSLOADER");
        if (r.ExitCode != 0) return null;
        var blocks = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
        System.Collections.Generic.Dictionary<string, string>? current = null;
        foreach (var raw in r.Output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.All(ch => ch == '-')) { current = new(System.StringComparer.OrdinalIgnoreCase); blocks.Add(current); continue; }
            // The first run of non-space characters is the name and the rest is the value, so
            // "identifier {current}" gives the name "identifier" and the value "{current}". A line
            // with only one token does not match and is skipped.
            var m = Regex.Match(line, @"^(\S+)\s+(.+)$");
            if (m.Success && current != null) current[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        }
        // O bloco do sistema em uso ({current}); se não houver, o primeiro.
        return _bootManager
            ? blocks.FirstOrDefault()
            : blocks.FirstOrDefault(b => b.TryGetValue("identifier", out var id) && id.Equals("{current}", System.StringComparison.OrdinalIgnoreCase))
              ?? blocks.FirstOrDefault();
    }

    private static bool Matches(BcdElement e, System.Collections.Generic.Dictionary<string, string> d)
    {
        var has = d.TryGetValue(e.Name, out var v);
        if (e.OnValue is null) return !has; // campo que o Windows só usa quando está escrito
        if (!has) return false;
        // "true" e "yes" são a mesma coisa no BCD; o bcdedit devolve a forma que está escrita.
        return Yes.Contains(e.OnValue) ? Yes.Contains(v!) : string.Equals(v, e.OnValue, System.StringComparison.OrdinalIgnoreCase);
    }

    public override string? Unavailable(CommandContext c)
        => Read(c) != null ? null : "Não consegui ler a configuração de inicialização do Windows (bcdedit).";

    /// <summary>
    /// Unreadable counts as Off. An element that should be deleted counts toward On, but never
    /// keeps the tweak out of Off. For example, with one set-element matching and one
    /// delete-element still present, Status is Partial; with only delete-elements and any still
    /// present, it is Off.
    /// </summary>
    public override TweakStatus Status(CommandContext c)
    {
        var d = Read(c);
        if (d == null) return TweakStatus.Off;
        if (_elements.Count(e => Matches(e, d)) == _elements.Length) return TweakStatus.On;
        if (_elements.Count(e => e.OnValue != null && Matches(e, d)) == 0) return TweakStatus.Off;
        return TweakStatus.Partial;
    }

    public override System.Collections.Generic.IReadOnlyList<string> Describe(CommandContext c)
    {
        var d = Read(c);
        var list = new System.Collections.Generic.List<string>();
        foreach (var e in _elements)
        {
            // The text shows "não consegui ler" when bcdedit failed and "não definido" when the
            // field is absent.
            string cur = d == null ? "não consegui ler" : d.TryGetValue(e.Name, out var v) ? v! : "não definido";
            var target = e.OnValue ?? "não definido (padrão do Windows)";
            list.Add($"bcdedit  ›  {e.Name}\n      {(d != null && Matches(e, d) ? "já está certo: " + cur : "agora: " + cur + "   →   fica: " + target)}");
        }
        list.Add(_lines);
        return list;
    }

    /// <summary>
    /// One saved element is enough to offer a revert.
    /// </summary>
    public override bool CanRevert(CommandContext c) => _elements.Any(e => c.State.Has("bcd." + e.Name));

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var d = Read(c);
        if (d == null) { r.Errors.Add("Não consegui ler a configuração de inicialização."); return; }
        // Only elements that differ are touched, so applying again leaves fields that are already
        // correct unchanged.
        foreach (var e in _elements.Where(e => !Matches(e, d)))
        {
            c.State.Remember("bcd." + e.Name, d.TryGetValue(e.Name, out var v) ? v! : "-");
            var run = e.OnValue is null
                ? c.Runner.Run("bcdedit.exe", "/deletevalue " + Target + e.Name)
                : c.Runner.Run("bcdedit.exe", "/set " + Target + e.Name + " " + e.OnValue);
            // A failure is recorded and the loop goes on with the next element.
            if (run.ExitCode != 0) r.Errors.Add($"bcdedit {e.Name}: {run.Output.Trim()}");
        }
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var e in _elements)
        {
            var previous = c.State.Get("bcd." + e.Name);
            // Elements this tweak never changed have no saved value and are left alone.
            if (previous == null) continue;
            var run = previous == "-"
                ? c.Runner.Run("bcdedit.exe", "/deletevalue " + Target + e.Name)
                : c.Runner.Run("bcdedit.exe", "/set " + Target + e.Name + " " + previous);
            // On failure the saved value is kept, so a later Revert can try again.
            if (run.ExitCode != 0) r.Errors.Add($"bcdedit {e.Name}: {run.Output.Trim()}");
            else c.State.Remove("bcd." + e.Name);
        }
    }
}
