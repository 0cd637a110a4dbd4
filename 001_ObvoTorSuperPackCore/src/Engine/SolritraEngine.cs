using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Engine;

/// <summary>
/// Estado de uma etapa. Os nomes curtos (Run, Warn) são os mesmos estados com o nome que a instalação
/// do técnico usa.
/// </summary>
public enum SolritraStepState { Running, Done, Skip, Error, Run = Running, Warn = Error }

public sealed class SolritraStepEventArgs : EventArgs
{
    public int Index { get; init; }
    public int Total { get; init; }
    public SolritraStepState State { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>
/// O script de otimização SOLRITRA: cada etapa usa os arquivos preparados na pasta dada (instaladores,
/// plano de energia, .reg) ou mexe no Windows direto. Etapa cujo arquivo não está lá é pulada.
/// Os números são fixos: a instalação do técnico escolhe etapas por eles.
/// </summary>
public sealed class SolritraEngine
{
    public event EventHandler<SolritraStepEventArgs>? StepChanged;
    public event EventHandler<string>? OutputReceived;

    private readonly ICommandRunner _runner;
    private readonly IRegistryAccess _reg;

    public SolritraEngine(ICommandRunner? runner = null, IRegistryAccess? reg = null)
    {
        _runner = runner ?? new RealCommandRunner();
        _reg = reg ?? new RealRegistry();
    }

    private sealed record Step(int Id, string Text, Func<SolritraEngine, string, (SolritraStepState, string)> Do);

    // Programa padrão de cada tipo de arquivo (SetUserFTA): Chrome, 7-Zip e o MPC-HC do K-Lite.
    private static readonly (string Ext, string ProgId)[] Defaults =
    [
        ("http", "ChromeHTML"), ("https", "ChromeHTML"), (".htm", "ChromeHTML"), (".html", "ChromeHTML"), (".pdf", "ChromeHTML"),
        (".7z", "7-Zip.7z"), (".zip", "7-Zip.zip"), (".rar", "7-Zip.rar"),
        (".mp4", "mplayerc64.mp4"), (".mkv", "mplayerc64.mkv"), (".avi", "mplayerc64.avi"), (".mp3", "mplayerc64.mp3"),
    ];

    // Runtimes que só poluem a lista de programas instalados (SystemComponent = 1 esconde a linha).
    private static readonly string[] Runtimes =
        ["Microsoft Visual C++", "Microsoft Edge Update", "Microsoft Edge WebView2", "Microsoft .NET", "Microsoft Windows Desktop Runtime", "DirectX"];

    private static readonly Step[] All =
    [
        // O plano já importado antes (mesmo GUID) não é importado de novo, só ativado.
        new(1, "Plano de energia SOLRITRA Ultra Low Latency", (e, root) => e.File(root, "SOLRITRA.pow", f =>
            e._runner.Run("powercfg.exe", "/list", 60000).Output.IndexOf(PowerPlanTweak.PlanGuid, StringComparison.OrdinalIgnoreCase) >= 0
            || e.Exec("powercfg.exe", $"/import \"{f}\" {PowerPlanTweak.PlanGuid}") == 0 ? e.Exec("powercfg.exe", "/setactive " + PowerPlanTweak.PlanGuid) : 1)),
        new(2, "7-Zip", (e, root) => e.File(root, "7z2301-x64.msi", f => e.Exec("msiexec.exe", $"/i \"{f}\" /qn /norestart"))),
        new(3, "Ajustes de Registro", (e, root) =>
        {
            var files = Directory.Exists(root) ? Directory.GetFiles(root, "*.reg") : [];
            if (files.Length == 0) return (SolritraStepState.Skip, "nenhum .reg nos arquivos preparados");
            var failed = files.Count(f => e.Exec("reg.exe", $"import \"{f}\"") != 0);
            return failed == 0 ? (SolritraStepState.Done, files.Length + " arquivo(s)") : (SolritraStepState.Error, failed + " de " + files.Length + " não entraram");
        }),
        new(4, "K-Lite Codec Pack", (e, root) => e.File(root, "K-Lite_Codec_Pack_1955_Standard.exe", f => e.Exec(f, "/verysilent /norestart"))),
        new(5, "Visual C++ (todas as versões)", (e, root) => e.File(root, "VisualCppRedist_AIO_x86_x64.exe", f => e.Exec(f, "/ai"))),
        new(6, "DirectX legado", (e, root) => e.File(root, @"DirectX\DXSETUP.exe", f => e.Exec(f, "/silent"))),
        new(7, "Google Chrome", (e, root) => e.File(root, "GoogleChromeStandaloneEnterprise64.msi", f => e.Exec("msiexec.exe", $"/i \"{f}\" /qn /norestart"))),
        new(8, "Menu Iniciar", (e, root) => e.File(root, "FixMenuIniciar.cmd", f => e.Exec("cmd.exe", $"/c \"{f}\""))),
        new(9, "Reiniciar o Explorer", (e, root) => { SystemActions.RestartExplorer(); return (SolritraStepState.Done, ""); }),
        new(10, "Remover C:\\Windows.old", (e, root) =>
        {
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var old = Path.Combine(sys.Length > 0 ? Path.GetPathRoot(sys)! : "C:\\", "Windows.old");
            if (!Directory.Exists(old)) return (SolritraStepState.Skip, "não existe");
            return e.Exec("cmd.exe", $"/c takeown /f \"{old}\" /r /d y >nul & icacls \"{old}\" /grant *S-1-5-32-544:F /t /c /q >nul & rd /s /q \"{old}\"") == 0 && !Directory.Exists(old)
                ? (SolritraStepState.Done, "") : (SolritraStepState.Error, "a pasta ficou");
        }),
        new(13, "Programas padrão", (e, root) => e.File(root, "SetUserFTA.exe", f => Defaults.Count(d => e.Exec(f, d.Ext + " " + d.ProgId) != 0))),
        new(14, "Esconder runtimes da lista de programas", (e, root) =>
        {
            int n = 0;
            foreach (var key in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                foreach (var sub in e._reg.SubKeys(RegHive.LocalMachine, key))
                    if (Convert.ToString(e._reg.Get(RegHive.LocalMachine, key + "\\" + sub, "DisplayName")) is { } name
                        && Runtimes.Any(r => name.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                    {
                        e._reg.Set(RegHive.LocalMachine, key + "\\" + sub, "SystemComponent", RegKind.DWord, 1u);
                        n++;
                    }
            return (SolritraStepState.Done, n + " escondido(s)");
        }),
    ];

    /// <param name="root">Pasta dos arquivos preparados.</param>
    /// <param name="music">Pedido de música durante o script; nenhuma vem nos arquivos, então nada toca.</param>
    /// <param name="steps">Números das etapas; null roda todas.</param>
    /// <returns>0 sem erro; senão o número de etapas que falharam.</returns>
    public async Task<int> RunAsync(string root, bool music, CancellationToken ct, IReadOnlyList<int>? steps)
    {
        var list = All.Where(s => steps == null || steps.Contains(s.Id)).ToList();
        int errors = 0;
        for (int i = 0; i < list.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var s = list[i];
            Raise(i, list.Count, SolritraStepState.Running, s.Text);
            (SolritraStepState state, string note) r;
            try { r = await Task.Run(() => s.Do(this, root), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { r = (SolritraStepState.Error, ex.Message); }
            if (r.state == SolritraStepState.Error) errors++;
            Raise(i + 1, list.Count, r.state, s.Text + (r.note.Length > 0 ? " — " + r.note : ""));
        }
        return errors;
    }

    private void Raise(int index, int total, SolritraStepState state, string text)
        => StepChanged?.Invoke(this, new SolritraStepEventArgs { Index = index, Total = total, State = state, Text = text });

    /// <summary>Roda a ação com o arquivo preparado; sem o arquivo, a etapa é pulada. Código 0 (ou 3010, pede reinício) é sucesso.</summary>
    private (SolritraStepState, string) File(string root, string relative, Func<string, int> act)
    {
        var f = Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar));
        if (!System.IO.File.Exists(f)) return (SolritraStepState.Skip, "não está nos arquivos preparados");
        var code = act(f);
        return code is 0 or 3010 ? (SolritraStepState.Done, "") : (SolritraStepState.Error, "código " + code);
    }

    private int Exec(string exe, string args)
    {
        var r = _runner.Run(exe, args, 30 * 60 * 1000);
        foreach (var line in r.Output.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0))
            OutputReceived?.Invoke(this, line);
        return r.TimedOut ? -1 : r.ExitCode;
    }
}
