using ObvoTor.SuperPack.Core.Games;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// O sufixo " - Atalho" que o Explorer acrescenta ao nome dos atalhos criados.
///
/// É "\Software\Microsoft\Windows\CurrentVersion\Explorer\link"
/// (REG_BINARY de 4 bytes), zerado para tirar o sufixo. Os atalhos que já
/// existem ficam do jeito que estão; no desligado o SuperPack devolve o
/// valor que estava lá antes.
/// </summary>
public sealed class ShortcutSuffixTweak : CommandTweak
{
    private const string Path = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
    private const string Name = "link";
    private const string Prior = "shortcutsuffix.prior";

    private static readonly byte[] Zeros = new byte[4];

    private static bool IsOn(CommandContext c)
    {
        var v = c.Reg.Get(RegHive.CurrentUser, Path, Name) as byte[];
        // Only a present, non-empty value made entirely of zero bytes counts as on; a missing
        // value or any nonzero byte is off.
        return v is { Length: > 0 } && v.All(x => x == 0);
    }

    public override TweakStatus Status(CommandContext c)
        => IsOn(c) ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var v = c.Reg.Get(RegHive.CurrentUser, Path, Name) as byte[];
        var now = v == null ? "não existe" : string.Join(" ", v.Select(x => x.ToString("X2")));
        return new[]
        {
            $"HKCU\\{Path}\n      {Name} (binário):  {(IsOn(c) ? "já está certo: 00 00 00 00" : $"agora: {now}   →   fica: 00 00 00 00")}",
            "Com o valor zerado, o Windows não acrescenta \" - Atalho\" ao nome dos atalhos que você criar. Os atalhos que já existem não mudam.",
            "Ao desligar, o SuperPack devolve o valor de antes (ou apaga, se não existia).",
        };
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Prior);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        if (IsOn(c)) return;

        var v = c.Reg.Get(RegHive.CurrentUser, Path, Name);
        // "-" records that the value did not exist, so Revert deletes it instead of writing bytes
        // back; Remember is called before the write so the prior value is saved even if the write
        // fails.
        c.State.Remember(Prior, v is byte[] b ? Convert.ToBase64String(b) : "-");
        c.Reg.Set(RegHive.CurrentUser, Path, Name, RegKind.Binary, Zeros);

        // Reads the value back, because Set may not report a refusal itself.
        if (!IsOn(c)) r.Errors.Add("O Windows não aceitou o valor.");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var prior = c.State.Get(Prior);
        if (prior == null) return;

        if (prior == "-")
            c.Reg.Delete(RegHive.CurrentUser, Path, Name);
        else
            c.Reg.Set(RegHive.CurrentUser, Path, Name, RegKind.Binary, Convert.FromBase64String(prior));
        c.State.Remove(Prior);
    }
}

/// <summary>
/// "Tomar posse" no menu do botão direito.
///
/// Na sua conta, em HKCU\Software\Classes\*\shell\runas (arquivos) e em
/// HKCU\Software\Classes\Directory\shell\runas (pastas): o Predefinido com
/// o rótulo "Tomar posse", o NoWorkingDirectory em branco e um \command cujo
/// Predefinido roda takeown + icacls como administrador.
/// </summary>
public sealed class TakeOwnershipTweak : CommandTweak
{
    public const string Label = "Tomar posse";
    public const string Flag = "takeown";
    public const string FilePath = @"Software\Classes\*\shell\runas";
    public const string FolderPath = @"Software\Classes\Directory\shell\runas";
    public const string FileCommand = "cmd.exe /c takeown /f \"%1\" && icacls \"%1\" /grant *S-1-5-32-544:F";
    public const string FolderCommand = "cmd.exe /c takeown /f \"%1\" /r /d y && icacls \"%1\" /grant *S-1-5-32-544:F /t";

    private static bool Has(CommandContext c, string path, string command)
        => c.Reg.Get(RegHive.CurrentUser, path, "") is string label && label == Label
           && c.Reg.Get(RegHive.CurrentUser, path + @"\command", "") is string cmd && cmd == command;

    private static bool Foreign(CommandContext c, string path)
        => c.Reg.Get(RegHive.CurrentUser, path, "") is string label && label != Label;

    public override string? Unavailable(CommandContext c)
        => Foreign(c, FilePath) || Foreign(c, FolderPath)
            ? "Já existe outro item \"runas\" no menu do botão direito do seu usuário; o SuperPack não mexe nele."
            : null;

    public override TweakStatus Status(CommandContext c)
    {
        var n = (Has(c, FilePath, FileCommand) ? 1 : 0) + (Has(c, FolderPath, FolderCommand) ? 1 : 0);
        return n == 2 ? TweakStatus.On : n == 1 ? TweakStatus.Partial : TweakStatus.Off;
    }

    public override IReadOnlyList<string> Describe(CommandContext c) => new[]
    {
        $"HKCU\\{FilePath}\n      (Predefinido):  {(Has(c, FilePath, FileCommand) ? $"já está certo: {Label}" : $"agora: não existe   →   fica: {Label}")}",
        $"HKCU\\{FolderPath}\n      (Predefinido):  {(Has(c, FolderPath, FolderCommand) ? $"já está certo: {Label}" : $"agora: não existe   →   fica: {Label}")}",
        "Cada item roda takeown e icacls como administrador (o Windows pede a permissão na hora) e dá a você o controle total. Só existe para o seu usuário.",
        "Ao desligar, o SuperPack apaga os dois itens do menu.",
    };

    public override bool CanRevert(CommandContext c) => c.State.Has(Flag);

    private static void Write(CommandContext c, string path, string command)
    {
        c.Reg.Set(RegHive.CurrentUser, path, "", RegKind.String, Label);
        c.Reg.Set(RegHive.CurrentUser, path, "NoWorkingDirectory", RegKind.String, "");
        c.Reg.Set(RegHive.CurrentUser, path + @"\command", "", RegKind.String, command);
    }

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var why = Unavailable(c);
        if (why is not null) { r.Errors.Add(why); return; }

        // The flag is set before writing so a partial write still leaves Revert able to clean up.
        c.State.Set(Flag, "1");
        Write(c, FilePath, FileCommand);
        Write(c, FolderPath, FolderCommand);
        if (Status(c) != TweakStatus.On)
            r.Errors.Add("Não consegui criar os itens do menu.");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var path in new[] { FilePath, FolderPath })
        {
            // A path without a default value is skipped, so a half-removed key from an earlier run
            // is not retried.
            if (c.Reg.Get(RegHive.CurrentUser, path, "") == null) continue;
            c.Reg.Delete(RegHive.CurrentUser, path + @"\command", "");
            c.Reg.Delete(RegHive.CurrentUser, path, "NoWorkingDirectory");
            c.Reg.Delete(RegHive.CurrentUser, path, "");

            // reg.exe deletes the whole key tree, including the command subkey and anything left
            // in it, which the single-value deletes above don't cover.
            var r2 = c.Runner.Run("reg.exe", "delete \"HKCU\\" + path + "\" /f", 60000);
            // A nonzero exit is an error only if the key still has its default; the flag stays set
            // so Revert can run again.
            if (r2.ExitCode != 0 && c.Reg.Get(RegHive.CurrentUser, path, "") != null)
            { r.Errors.Add($"Não consegui apagar o item do menu: {r2.Output.Trim()}"); return; }
        }
        c.State.Remove(Flag);
    }
}

/// <summary>
/// O fax e o "Imprimir para PDF"/XPS.
///
/// Recursos de Windows que quase ninguém usa, desligados com
/// Disable-WindowsOptionalFeature; no desligado a lista que este ajuste
/// desligou é a que liga de novo.
/// </summary>
public sealed class PrintFaxTweak : CommandTweak
{
    private const string Key = "printfax.names";

    public static readonly (string Name, string Label)[] Features =
    {
        ("FaxServicesClientPackage", "Fax e Digitalização do Windows"),
        ("Printing-PrintToPDFServices-Features", "Microsoft Imprimir para PDF"),
        ("Printing-XPSServices-Features", "Serviços de XPS"),
        ("Printing-Foundation-InternetPrinting-Client", "Cliente de impressão pela Internet"),
        ("Printing-Foundation-Features", "Serviços de Impressão e Documentos"),
    };

    private static Dictionary<string, bool>? Read(CommandContext c)
    {
        var names = string.Join(",", Features.Select(f => $"'{f.Name}'"));
        var r = c.PsRun($"Get-WindowsOptionalFeature -Online | Where-Object {{ $_.FeatureName -in {names} }} | ForEach-Object {{ $_.FeatureName + '|' + $_.State }}", 180000);
        if (r.ExitCode != 0) return null;

        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in r.Output.Split('\n'))
        {
            var line = raw.Trim();
            var parts = line.Split('|');
            // Lines that don't split into exactly name|state, or name a feature outside the list,
            // are ignored, so extra output and blank lines do no harm.
            if (parts.Length != 2 || !Features.Any(f => f.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase))) continue;
            // Any state other than "Enabled" counts as off, including pending states.
            map[parts[0]] = parts[1].Equals("Enabled", StringComparison.OrdinalIgnoreCase);
        }
        return map;
    }

    private static string Label(string name)
        => Features.First(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Label;

    public override string? Unavailable(CommandContext c)
    {
        var map = Read(c);
        if (map == null) return "Não consegui ler os recursos opcionais do Windows.";
        return map.Count == 0 ? "Este Windows não tem os recursos de fax e de impressão extra." : null;
    }

    public override TweakStatus Status(CommandContext c)
    {
        var map = Read(c);
        if (map == null || map.Count == 0) return TweakStatus.Off;
        // On means every feature this Windows reports is disabled, whether or not this tweak did
        // it.
        if (map.Values.All(enabled => !enabled)) return TweakStatus.On;

        var done = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Partial: some are still on but at least one this tweak disabled is now off.
        return done.Any(n => map.TryGetValue(n, out var on) && !on) ? TweakStatus.Partial : TweakStatus.Off;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var now = Read(c);
        var lines = new List<string>();
        foreach (var (name, label) in Features)
        {
            if (now == null) { lines.Add($"{label}\n      não consegui ler"); continue; }
            if (!now.TryGetValue(name, out var on)) continue;
            lines.Add($"{label}  ({name})\n      {(on ? "agora: ligado   →   fica: desligado" : "já está desligado")}");
        }
        lines.Add("Desliga com Disable-WindowsOptionalFeature. Ao desligar o ajuste, o SuperPack liga de novo só os que estavam ligados.");
        lines.Add("Vale depois de reiniciar o PC.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var map = Read(c);
        if (map == null) { r.Errors.Add("Não consegui ler os recursos opcionais do Windows."); return; }

        var on = map.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
        if (on.Count == 0) return;

        var done = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The union with earlier names keeps features disabled by a previous run, so Revert
        // re-enables all of them and none twice.
        c.State.Set(Key, string.Join("\n", done.Union(on)));

        // With -ErrorAction Stop, the script halts at the first failure; names recorded above may
        // then include features that stayed on.
        var script = string.Join("; ", on.Select(n =>
            $"Disable-WindowsOptionalFeature -Online -FeatureName '{n}' -NoRestart -ErrorAction Stop | Out-Null"));
        var run = c.PsRun(script, 600000);
        if (run.ExitCode != 0) r.Errors.Add($"O Windows não deixou desligar: {run.Output.Trim()}");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var names = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (names.Count > 0)
        {
            var script = string.Join("; ", names.Select(n =>
                $"Enable-WindowsOptionalFeature -Online -FeatureName '{n}' -NoRestart -ErrorAction Stop | Out-Null"));
            var run = c.PsRun(script, 600000);
            // On failure the list is kept so a later Revert can retry.
            if (run.ExitCode != 0) { r.Errors.Add($"O Windows não deixou ligar de novo: {run.Output.Trim()}"); return; }
        }
        c.State.Remove(Key);
    }
}

/// <summary>
/// O driver UCPD.
///
/// O driver fica em HKLM\SYSTEM\CurrentControlSet\Services\UCPD, e pode
/// haver uma tarefa agendada "UCPD velocity" em
/// \Microsoft\Windows\AppxDeploymentClient. Este ajuste grava Start = 4
/// (Desabilitado) e, se a tarefa existir, desliga a tarefa também, para o
/// driver não ser religado por ela.
///
/// "ucpd.start" guarda o Start antigo e "ucpd.task" só vale quando
/// este ajuste foi quem desligou a tarefa.
/// </summary>
public sealed class UcpdTweak : CommandTweak
{
    public const string ServicePath = @"SYSTEM\CurrentControlSet\Services\UCPD";
    public const string Prior = "ucpd.start";
    public const string TaskFlag = "ucpd.task";

    private const string TaskScript =
        "$t = Get-ScheduledTask -TaskPath '\\Microsoft\\Windows\\AppxDeploymentClient\\' -TaskName 'UCPD velocity' -ErrorAction SilentlyContinue; ";

    private static int? Start(CommandContext c)
        => c.Reg.Get(RegHive.LocalMachine, ServicePath, "Start") is { } v ? Convert.ToInt32(v) : null;

    public override string? Unavailable(CommandContext c)
        => Start(c) == null ? "Este Windows não tem o driver UCPD." : null;

    public override TweakStatus Status(CommandContext c)
        => Start(c) == 4 ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var start = Start(c);
        var now = start switch { 2 => "automático (2)", 3 => "manual (3)", 4 => "desabilitado (4)", var x => x?.ToString() ?? "não existe" };
        return new[]
        {
            $"HKLM\\SYSTEM\\CurrentControlSet\\Services\\UCPD\n      Start:  {(start == 4 ? "já está certo: desabilitado (4)" : $"agora: {now}   →   fica: desabilitado (4)")}",
            "Se o Windows tiver a tarefa agendada \"UCPD velocity\", ela também é desligada, para não religar o driver.",
            "Ao desligar o ajuste, o SuperPack devolve o tipo de inicialização de antes e liga a tarefa de novo, se foi ele que a desligou.",
            "Vale depois de reiniciar o PC.",
        };
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Prior);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var start = Start(c);
        if (start == null) { r.Errors.Add(Unavailable(c)!); return; }
        if (start == 4) return;

        // Stored before the task and registry change, so Revert can restore it even if a later
        // step fails.
        c.State.Remember(Prior, start.Value.ToString());

        var task = c.PsRun(TaskScript + "if ($t -and $t.State -ne 'Disabled') { Disable-ScheduledTask -InputObject $t | Out-Null; 'tarefa-desligada' }", 60000);
        // TaskFlag is set only when the script prints its marker, meaning this run disabled a task
        // that was enabled; a task already disabled is left for Revert to ignore.
        if (task.ExitCode == 0 && task.Output.Contains("tarefa-desligada")) c.State.Set(TaskFlag, "1");

        c.Reg.Set(RegHive.LocalMachine, ServicePath, "Start", RegKind.DWord, 4u);
        if (Start(c) != 4) r.Errors.Add("O Windows não deixou mudar o serviço UCPD (o próprio driver pode proteger a chave).");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var prior = c.State.Get(Prior);
        if (prior != null)
        {
            c.Reg.Set(RegHive.LocalMachine, ServicePath, "Start", RegKind.DWord, uint.Parse(prior));
            // When the registry refuses the old value the method stops, leaving both Prior and
            // TaskFlag so a later Revert can retry the whole thing.
            if (Start(c) != int.Parse(prior)) { r.Errors.Add("O Windows não deixou voltar o serviço UCPD."); return; }
            c.State.Remove(Prior);
        }

        if (c.State.Has(TaskFlag))
        {
            // Enable runs only if the task still exists; a missing task ends with exit 0 and the
            // flag is cleared.
            var task = c.PsRun(TaskScript + "if ($t) { Enable-ScheduledTask -InputObject $t | Out-Null }", 60000);
            if (task.ExitCode != 0) { r.Errors.Add($"Não consegui ligar de novo a tarefa do UCPD: {task.Output.Trim()}"); return; }
            c.State.Remove(TaskFlag);
        }
    }
}

/// <summary>
/// O prazo de troca de senha: net accounts /maxpwage:unlimited.
///
/// A leitura e a escrita vão pelo próprio net accounts: a terceira linha
/// com ":" da saída traz o prazo em dias (ou um texto quando não há
/// prazo), que fica guardado para voltar com /maxpwage:dias.
/// </summary>
public sealed class PasswordAgeTweak : CommandTweak
{
    private const string Key = "pwage.previous";

    /// <summary>
    /// O prazo atual: (IsValue, Days), com Days nulo para "sem prazo".
    /// IsValue falso quando não deu para ler.
    /// </summary>
    internal static (bool IsValue, int? Days) Read(CommandContext c)
    {
        // net accounts sem máquina: a conta do próprio PC.
        var r = c.Runner.Run("net.exe", "accounts", 60000);
        if (r.ExitCode != 0) return (false, null);

        // Only lines containing ':' are counted, and the third of them is taken as the maximum
        // age; a different output layout makes this read another field.
        var lines = r.Output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains(':')).ToArray();
        if (lines.Length < 3) return (false, null);
        var tail = lines[2][(lines[2].LastIndexOf(':') + 1)..].Trim();
        // A tail that isn't a number, such as the text shown for no limit, is read as no limit, so
        // any unparsable value makes Status report On.
        return int.TryParse(tail, out var d) ? (true, d) : (true, null);
    }

    public override string? Unavailable(CommandContext c)
        => Read(c).IsValue
            ? null
            : "Não consegui ler a política de senhas deste PC (o serviço de estação de trabalho pode estar parado).";

    public override TweakStatus Status(CommandContext c)
    {
        var (isValue, days) = Read(c);
        return isValue && days == null ? TweakStatus.On : TweakStatus.Off;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var (isValue, days) = Read(c);
        return new[]
        {
            $"Prazo da senha agora: {(isValue ? (days is { } d ? d + " dias" : "sem prazo") : "não consegui ler")}",
            "Tira o prazo com net accounts /maxpwage:unlimited. Ao desligar o ajuste, o SuperPack volta o prazo que havia.",
        };
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var (isValue, days) = Read(c);
        if (!isValue) { r.Errors.Add("Não consegui ler a política de senhas deste PC."); return; }
        // Already without a limit: nothing is stored, so CanRevert stays false and Revert won't
        // invent a limit.
        if (days == null) return;

        var run = c.Runner.Run("net.exe", "accounts /maxpwage:unlimited", 60000);
        if (run.ExitCode != 0) { r.Errors.Add($"O Windows não deixou tirar o prazo da senha: {run.Output.Trim()}"); return; }
        // The old age is stored only after net accounts succeeds.
        c.State.Remember(Key, days.Value.ToString());
        r.Changed++;
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        // A missing, non-numeric or below-1 stored value falls back to 42 days, e.g. "0" restores
        // /maxpwage:42.
        if (!int.TryParse(c.State.Get(Key) ?? "42", out var days) || days < 1) days = 42;

        // Revert runs even with no stored value, since it doesn't check State.Has(Key); the 42-day
        // fallback then applies.
        var run = c.Runner.Run("net.exe", $"accounts /maxpwage:{days}", 60000);
        if (run.ExitCode != 0) { r.Errors.Add($"O Windows não deixou voltar o prazo da senha: {run.Output.Trim()}"); return; }

        c.State.Remove(Key);
        r.Changed++;
    }
}

/// <summary>
/// Um ajuste aplicado que ainda espera um reinício (do PC ou do Explorer)
/// para valer, com Id e Title iguais aos do ajuste.
/// </summary>
public sealed class PendingItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public RebootNeed Need { get; set; }
}

/// <summary>
/// A lista de reinício pendente do SuperPack. Guarda um
/// reinicio-pendente.json na pasta "history" dos dados do programa e a
/// leva entre execuções: a ferramenta pode fechar e reabrir à vontade, e a
/// lista só some depois que o PC liga de novo.
///
/// O ponto de referência é o horário de boot (<see cref="BootTime"/>):
/// se o registro for de antes do último boot, é artefato velho e a
/// instância nova limpa sozinha em vez de mostrar o aviso.
///
/// Note(t) só conta o que pediu reinício de verdade (RebootNeed.Pc ou
/// .Explorer) e atualiza o mesmo Id a cada vez (nunca duplica o item).
/// </summary>
public sealed class PendingRebootTracker
{
    public static Func<string>? DefaultPathProvider;

    // Horário do último boot do Windows, para saber se o arquivo do estado é
    // de antes do boot atual.
    public static Func<DateTime> BootTime = () => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class Data
    {
        public DateTime Since { get; set; }
        public List<PendingItem> Items { get; set; } = [];
    }

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Func<DateTime> _clock;
    private Data _data;

    public PendingRebootTracker(string? path = null, Func<DateTime>? clock = null)
    {
        // The path comes from an explicit argument first, then DefaultPathProvider, and only then
        // the fixed file under ProgramDataDir; a provider that returns null falls through to that
        // default.
        _path = path ?? DefaultPathProvider?.Invoke() ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "reinicio-pendente.json");
        _clock = clock ?? (() => DateTime.Now);
        _data = Load();
    }

    private Data Load()
    {
        try
        {
            if (!File.Exists(_path)) return new Data();
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(_path), Json);
            // A file whose Since is earlier than the current boot was written before the last
            // restart, so its items are already in effect; it is overwritten with an empty list
            // rather than shown.
            if (data == null || data.Since < BootTime())
            {
                Save(new Data());
                return new Data();
            }
            return data;
        }
        catch { return new Data(); }
    }

    private void Save(Data d)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(d, Json));
        }
        catch { }
    }

    /// <summary>A lista atual (cópia).</summary>
    public IReadOnlyList<PendingItem> Items { get { lock (_gate) return _data.Items.ToList(); } }

    /// <summary>Tem pelo menos um ajuste pendente, de qualquer tipo de reinício?</summary>
    public bool Any { get { lock (_gate) return _data.Items.Count > 0; } }

    /// <summary>
    /// O nível mais grave entre os ajustes da lista: algum pede o PC
    /// inteiro (<see cref="RebootNeed.Pc"/>), ou só reiniciar o Explorer
    /// (<see cref="RebootNeed.Explorer"/>).
    /// </summary>
    public RebootNeed Need
    {
        get
        {
            lock (_gate)
            {
                if (_data.Items.Count == 0) return RebootNeed.None;
                // With items present and none asking for Pc, they can only be Explorer, since Note
                // never stores None.
                return _data.Items.Any(i => i.Need == RebootNeed.Pc) ? RebootNeed.Pc : RebootNeed.Explorer;
            }
        }
    }

    /// <summary>Nota um ajuste recém-aplicado: se o RebootNeed dele for
    /// Pc ou Explorer, acrescenta (ou só atualiza) na lista e grava o
    /// reinicio-pendente.json na hora, porque a ferramenta pode fechar já.
    /// Ajuste com RebootNeed None não aparece na lista.</summary>
    public void Note(SystemTweak t)
    {
        if (t.RebootNeed == RebootNeed.None) return;
        lock (_gate)
        {
            // Matching by Id keeps one entry per tweak; a repeated Note only updates Need and
            // keeps the first Title.
            var existing = _data.Items.FirstOrDefault(i => i.Id == t.Id);
            if (existing != null) existing.Need = t.RebootNeed;
            else _data.Items.Add(new PendingItem { Id = t.Id, Title = t.Title, Need = t.RebootNeed });
            // Since is set only on the first item after an empty list, so it marks when the
            // pending period began; later Note calls keep the older time, which stays after the
            // boot.
            if (_data.Since == default) _data.Since = _clock();
            // Saved inside the lock, so two concurrent Note calls can't interleave writes of
            // different snapshots.
            Save(_data);
        }
        // Changed is raised outside the lock so a handler that reads Items or Need does not run
        // while the gate is held.
        RaiseChanged();
    }

    /// <summary>O Explorer reiniciou: os itens que só pediam reiniciar o
    /// Explorer saem da lista. A lista inteira recomeça se ficou vazia.</summary>
    public void ExplorerRestarted()
    {
        lock (_gate)
        {
            // RemoveAll returns how many were removed; with none removed, nothing changed and no
            // save or event happens.
            var before = _data.Items.RemoveAll(i => i.Need == RebootNeed.Explorer);
            if (before == 0) return;
            // When the list empties, Since goes back to default too, so the next Note starts a
            // fresh period instead of keeping the old timestamp.
            if (_data.Items.Count == 0) _data = new Data();
            Save(_data);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Esvazia a lista de reinício pendente e grava o estado vazio, como se
    /// nenhum ajuste tivesse pedido reinício.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (_data.Items.Count == 0) return;
            _data = new Data();
            Save(_data);
        }
        RaiseChanged();
    }

    /// <summary>
    /// A throwing handler is swallowed so a listener failure never undoes or interrupts a change
    /// already saved.
    /// </summary>
    private void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    public event Action? Changed;

    /// <summary>
    /// Texto do aviso pronto para mostrar (vazio quando não há nada
    /// pendente): um item só cita o nome; vários, a quantidade.
    /// </summary>
    public string Message()
    {
        var items = Items;
        if (items.Count == 0) return "";

        // When any item needs a PC restart the message counts only those; Explorer-only items are
        // covered by that restart and are not named.
        if (Need == RebootNeed.Pc)
        {
            var pc = items.Where(i => i.Need == RebootNeed.Pc).ToList();
            return pc.Count == 1
                ? $"Para aplicar \"{pc[0].Title}\" você precisa reiniciar o computador."
                : $"Para aplicar {pc.Count} otimizações você precisa reiniciar o computador.";
        }
        return items.Count == 1
            ? $"Para ver \"{items[0].Title}\" é preciso reiniciar o Explorer (ou o computador)."
            : $"Para ver {items.Count} otimizações é preciso reiniciar o Explorer (ou o computador).";
    }
}
