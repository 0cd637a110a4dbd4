using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

public sealed class TweakEngine
{
    /// <summary>Disparado a cada ajuste que mudou algo sem erro: o ajuste e se foi ligado
    /// (true) ou desligado (false).</summary>
    public static event System.Action<SystemTweak, bool>? Changed;

    private static void Raise(SystemTweak t, bool on, TweakRunResult r)
    {
        if (r.Changed > 0 && r.Errors.Count == 0)
            try { Changed?.Invoke(t, on); } catch { /* o efeito reativo nunca derruba o SuperPack */ }
    }

    /// <summary>Prefixo das entradas de backup dos ajustes: cada uma guarda o estado ORIGINAL
    /// da chave (tipo e valor).</summary>
    private const string BackupPrefix = "aj:";

    public static System.Func<CommandContext> CommandFactory { get; set; }
        = () => CommandContext.Real();

    private readonly IRegistryAccess _reg;
    private readonly BackupStore _backup;
    private readonly Action? _afterMouseChange;
    private readonly CommandContext _cmd;
    private readonly string? _deniedFile;
    /// <summary>Chaves de registro que o Windows se recusou a mudar (proteção de app de
    /// segurança ou do sistema, mesmo sendo administrador), gravadas em disco para as sessões seguintes
    /// não tentarem de novo.</summary>
    private readonly System.Collections.Generic.HashSet<string> _denied
        = new(System.StringComparer.OrdinalIgnoreCase);

    /// <param name="afterMouseChange">o que mexeu no ponteiro do mouse faz isto depois
    /// (de fato repassar o mouse ao Windows, para ele valer sem entrar e sair da conta)</param>
    /// <param name="liveMouse">liga o repasse real do mouse (padrão); false nos testes, que ignoram o mouse inteiro</param>
    public TweakEngine(IRegistryAccess? reg = null, BackupStore? backup = null, Action? afterMouseChange = null,
                       bool liveMouse = true, CommandContext? commands = null, string? deniedFile = null)
    {
        // Sem registro injetado usa o arquivo real de chaves bloqueadas; com registro injetado (teste)
        // não há arquivo de bloqueios, a não ser que ele seja informado.
        _cmd = commands ?? CommandFactory();
        _deniedFile = deniedFile ?? (reg is null ? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "chaves-bloqueadas.json") : null);
        LoadDenied();
        _reg    = reg ?? new RealRegistry();
        _backup = backup ?? new BackupStore(System.IO.Path.Combine(SolritraInfo.WorkDir, "..", "backups", "ajustes.json"));
        var r0 = _reg;   // capturado para o repasse ao mouse (nunca muda depois)
        _afterMouseChange = afterMouseChange ?? (liveMouse ? () => GameTweakEngine.ApplyMouseNow(r0) : null);
    }

    // Uma entrada de backup por ajuste, com todas as linhas que ele mexe.
    private static string BackupId(SystemTweak t) => BackupPrefix + t.Id;

    /// Ligado quando todas as linhas estão no valor certo, desligado quando nenhuma está, parcial no meio.
    public TweakStatus GetStatus(SystemTweak t)
    {
        if (t.Command is not null)
        {
            try { return t.Command.Status(_cmd); } catch { return TweakStatus.Off; }
        }

        int ok = t.Settings.Count(s => s.Matches(_reg.Get(s.Hive, s.Path, s.Name)));
        if (ok == t.Settings.Count) return TweakStatus.On;
        return ok == 0 ? TweakStatus.Off : TweakStatus.Partial;
    }

    public IReadOnlyList<TweakChange> Preview(SystemTweak t) => t.Settings
        .Select(s => { var cur = _reg.Get(s.Hive, s.Path, s.Name); return new TweakChange { Setting = s, Current = cur, AlreadyOk = s.Matches(cur) }; })
        .ToList();

    private static string DenyKey(RegSetting s) => s.Hive + "|" + s.Path;

    private void LoadDenied()
    {
        try
        {
            if (_deniedFile is null || !System.IO.File.Exists(_deniedFile)) return;
            using var d = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(_deniedFile));
            if (d.RootElement.GetProperty("version").GetString() != SolritraInfo.Version) return; // outra versão: testa de novo
            foreach (var k in d.RootElement.GetProperty("keys").EnumerateArray())
                if (k.GetString() is { Length: > 0 } s) _denied.Add(s);
        }
        catch { /* sem histórico válido, testa do zero */ }
    }

    private void SaveDenied()
    {
        try
        {
            if (_deniedFile is null) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_deniedFile)!);
            System.IO.File.WriteAllText(_deniedFile, System.Text.Json.JsonSerializer.Serialize(new
            {
                version = SolritraInfo.Version,
                keys = _denied.OrderBy(k => k).ToArray(),
            }));
        }
        catch { /* falhar ao guardar só faz o Windows ser questionado de novo no início seguinte */ }
    }

    /// <summary>Por que este ajuste NÃO pode ser guardado neste PC (proteção de sistema ou de um app
    /// de segurança, negada até a um administrador), ou null. Com o que fazer à mão no lugar,
    /// quando há.</summary>
    public string? Unavailable(SystemTweak t)
    {
        if (t.Command is null)
            foreach (var s in t.Settings)
            {
                // com a chave JÁ correta não há o que mudar: nada bloqueia
                bool ok;
                try { ok = s.Matches(_reg.Get(s.Hive, s.Path, s.Name)); }
                catch { ok = false; }
                if (ok) continue;

                bool blocked = _denied.Contains(DenyKey(s));
                // sem permissão de escrita bloqueia, a não ser em HKLM quando a escrita como SYSTEM é possível
                if (!blocked)
                    try { blocked = !_reg.CanWrite(s.Hive, s.Path) && !(s.Hive == RegHive.LocalMachine && _reg.CanWriteAsSystem); }
                catch { blocked = false; }
                if (blocked)
                    return "O Windows deste PC não deixa o SuperPack mudar a chave \"" + s.Path + "\" "
                        + "(proteção do sistema ou de um programa de segurança, mesmo para administrador). "
                        + "Este ajuste fica de fora." + (t.ManualHint.Length > 0 ? " Faça à mão: " + t.ManualHint : "");
            }
        else
            try { return t.Command.Unavailable(_cmd); } catch { return null; }
        return null;
    }

    /// "NomeDoAjuste: ..." (texto do resumo ao final), com o que dá para fazer à mão.
    public static string BlockedText(SystemTweak t)
        => t.Title + ": o Windows deste PC bloqueia essa mudança (proteção do sistema, não é falha do SuperPack). "
         + "Este ajuste ficou de fora." + (t.ManualHint.Length > 0 ? " Faça à mão: " + t.ManualHint : "");

    /// Passo a passo que o técnico lê antes de ligar: a chave real, o valor como hoje está
    /// e no que fica.
    public IReadOnlyList<string> Describe(SystemTweak t)
    {
        if (t.Command is not null)
        {
            try { return t.Command.Describe(_cmd); }
            catch (Exception e) { return ["Não consegui ler o estado atual: " + e.Message]; }
        }

        return Preview(t).Select(c =>
        {
            var cur = TweakText.Value(c.Current, c.Setting.Kind);
            var goal = c.Setting.IsOk is not null && c.Setting.Kind == RegKind.DWord
                ? "no máximo " + TweakText.Value(c.Setting.Value, c.Setting.Kind)   // com IsOk, serve qualquer valor até este
                : TweakText.Value(c.Setting.Value, c.Setting.Kind);
            var key = (c.Setting.Hive == RegHive.CurrentUser ? "HKCU" : "HKLM") + "\\" + c.Setting.Path;
            return key + "\n      " + c.Setting.Name + ":  "
                 + (c.AlreadyOk ? "já está certo: " + cur : "agora: " + cur + "   →   fica: " + goal);
        }).ToList();
    }

    /// SafeCan: o ajuste some do "Desfazer" em vez de estourar o painel.
    private bool SafeCan(SystemTweak t)
    {
        try { return t.Command!.CanRevert(_cmd); } catch { return false; }
    }

    private TweakRunResult RunCommand(SystemTweak t, bool apply)
    {
        var r = new TweakRunResult();
        try { if (apply) t.Command!.Apply(_cmd, r); else t.Command!.Revert(_cmd, r); }
        catch (Exception e) { r.Errors.Add(e.Message); }
        // Nome do ajuste em cada motivo, para o resumo e o registro localizarem a linha certa.
        // Os ajustes de registro já nascem assim.
        for (int i = 0; i < r.Errors.Count; i++) r.Errors[i] = t.Title + ": " + r.Errors[i];
        if (r.Errors.Count == 0) r.Changed++;   // um comando é um ajuste só: sem erro, mudou
        return r;
    }

    public bool CanRevert(SystemTweak t)
    {
        if (t.Command is not null) return SafeCan(t);
        return t.Settings.Any(s => _backup.Recall(BackupId(t), s) is not null);
    }

    public TweakRunResult Apply(SystemTweak t)
    {
        if (t.Command is not null)
        {
            var dr = RunCommand(t, apply: true);
            Raise(t, true, dr);
            return dr;
        }

        var r = new TweakRunResult();
        bool blocked = false;
        foreach (var s in t.Settings)
        {
            try
            {
                var cur = _reg.Get(s.Hive, s.Path, s.Name);
                if (s.Matches(cur)) continue;            // já está como queremos: não mexe nem guarda
                _backup.Remember(BackupId(t), s, cur);
                _reg.Set(s.Hive, s.Path, s.Name, s.Kind, s.Value);
                r.Changed++;
            }
            catch (Exception e)
            {
                // O Windows se recusa a mudar até para administrador quando um app de
                // segurança ou a proteção do sistema cuida daquela chave ("Acesso negado"): não é
                // falha do SuperPack. Guarda a chave para este PC e as próximas sessões.
                if (e is UnauthorizedAccessException or System.Security.SecurityException)
                {
                    if (_denied.Add(DenyKey(s))) SaveDenied();
                    blocked = true;
                }
                else r.Errors.Add(t.Title + ": " + e.Message);
            }
        }
        if (blocked)
        {
            // Vira erro visível e também entra na lista à parte de bloqueios.
            var reason = BlockedText(t);
            r.Errors.Add(reason);
            r.Blocked.Add(reason);
        }
        if (t.TouchesMouse && r.Changed > 0) _afterMouseChange?.Invoke();
        Raise(t, true, r);
        return r;
    }

    public TweakRunResult Revert(SystemTweak t)
    {
        if (t.Command is not null)
        {
            var dr = RunCommand(t, apply: false);
            Raise(t, false, dr);
            return dr;
        }

        var r = new TweakRunResult();
        foreach (var s in t.Settings)
        {
            try
            {
                var b = _backup.Recall(BackupId(t), s);
                if (b is null) continue;                 // nada guardado: não há o que desfazer
                if (b.Existed)
                    _reg.Set(s.Hive, s.Path, s.Name, b.Kind == "DWord" ? RegKind.DWord : RegKind.String,
                             b.Kind == "DWord" ? (object)(uint)b.Number : b.Text ?? "");
                else
                    _reg.Delete(s.Hive, s.Path, s.Name); // se não existia, desfazer é apagar
                _backup.Forget(BackupId(t), s);
                r.Changed++;
            }
            catch (Exception e) { r.Errors.Add(t.Title + ": " + e.Message); }
        }
        if (t.TouchesMouse && r.Changed > 0) _afterMouseChange?.Invoke();
        Raise(t, false, r);
        return r;
    }

    public TweakRunResult ApplyMany(IEnumerable<SystemTweak> tweaks, Action<int, int, string>? progress = null)
    {
        var total = new TweakRunResult();
        var list = tweaks.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            try { progress?.Invoke(i, list.Count, t.Title); } catch { }
            var r = Apply(t);
            total.Changed += r.Changed;
            total.Errors.AddRange(r.Errors);
            total.Blocked.AddRange(r.Blocked);
        }
        return total;
    }
}
