namespace ObvoTor.SuperPack.Core.Boost;

/// <summary>
/// Uma tarefa do Impulso: ou limpa pastas (Targets: nome, pasta e máscara), ou roda comandos do
/// Windows (Commands). Só roda quando a pessoa manda.
/// </summary>
public sealed class BoostTask
{
    private readonly IBoostSystem _sys;

    public BoostTask(IBoostSystem sys) => _sys = sys;

    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public string Icon { get; init; } = "broom";
    public BoostSection Section { get; init; }
    public bool IsNew { get; init; }
    public IReadOnlyList<(string Label, string Dir, string Pattern)> Targets { get; init; } = [];
    public IReadOnlyList<(string Label, string Exe, string Args)> Commands { get; init; } = [];

    /// <summary>Com texto, a tela pede confirmação antes de rodar.</summary>
    public string ConfirmText { get; init; } = "";
    public string ConfirmButton { get; init; } = "Executar";
    public bool NeedsConfirm => ConfirmText.Length > 0;

    public bool MeasuresSpace => Targets.Count > 0;

    // Nenhuma tarefa do catálogo guarda o que apagou: não há desfazer.
    public bool CanUndo => false;
    public string UndoLabel => "Desfazer";
    public BoostResult Undo() => new() { Ok = false, Summary = "Esta tarefa não tem como desfazer." };

    public string StateNote() => "";

    public long Measure() => Targets.Sum(t => _sys.Size(t.Dir, t.Pattern));

    public IReadOnlyList<BoostItem> Preview()
        => Targets.Select(t => new BoostItem(t.Label, t.Dir, _sys.Size(t.Dir, t.Pattern)))
            .Concat(Commands.Select(c => new BoostItem(c.Label, c.Exe + " " + c.Args, 0))).ToList();

    public BoostResult Run(Action<string>? progress)
    {
        var r = new BoostResult();
        foreach (var t in Targets)
        {
            progress?.Invoke("Limpando " + t.Label + "…");
            var (bytes, files, skipped) = _sys.Delete(t.Dir, t.Pattern);
            r.Bytes += bytes; r.Files += files; r.Skipped += skipped;
            if (files > 0) r.Notes.Add(t.Label + ": " + BoostFormat.Bytes(bytes));
        }
        foreach (var c in Commands)
        {
            progress?.Invoke(c.Label + "…");
            var x = _sys.Run(c.Exe, c.Args, 2 * 60 * 60 * 1000);
            if (x.TimedOut || x.ExitCode != 0)
                r.Errors.Add(c.Label + ": " + (x.TimedOut ? "demorou demais" : "o Windows devolveu o código " + x.ExitCode + ". " + x.Output.Trim()));
            else r.Notes.Add(c.Label + ": concluído.");
        }
        r.Ok = r.Errors.Count == 0;
        r.Summary = MeasuresSpace
            ? "Liberou " + BoostFormat.Bytes(r.Bytes) + " em " + r.Files + (r.Files == 1 ? " arquivo" : " arquivos")
              + (r.Skipped > 0 ? " (" + r.Skipped + " em uso ficaram)" : "")
            : r.Ok ? "Concluído" : "Terminou com problemas";
        return r;
    }
}

/// <summary>As tarefas do Impulso. As pastas saem das raízes do Windows (ou das passadas, para outro lugar).</summary>
public static class BoostCatalog
{
    public static IReadOnlyList<BoostTask> Create(IBoostSystem sys, string? temp = null, string? profile = null, string? windows = null)
    {
        temp ??= Path.GetTempPath();
        profile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        windows ??= Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string local = P(profile, @"AppData\Local"), roaming = P(profile, @"AppData\Roaming");
        var sys32 = P(windows, "System32");
        var drive = windows.Length == 0 ? "" : Path.GetPathRoot(windows) ?? "";

        return new List<BoostTask>
        {
            new(sys) { Id = "junk", Title = "Arquivos temporários", Icon = "broom", Section = BoostSection.System,
                Description = "Apaga os temporários do Windows e dos programas e os restos de atualizações já instaladas.",
                Targets = [("Temporários do usuário", temp, "*"), ("Temporários do Windows", P(windows, "Temp"), "*"),
                           ("Downloads do Windows Update", P(windows, @"SoftwareDistribution\Download"), "*")] },
            new(sys) { Id = "thumbs", Title = "Cache de miniaturas", Icon = "image", Section = BoostSection.System,
                Description = "Apaga as miniaturas e ícones guardados pelo Explorador; ele refaz quando precisar.",
                Targets = [("Miniaturas", P(local, @"Microsoft\Windows\Explorer"), "thumbcache_*.db"),
                           ("Ícones", P(local, @"Microsoft\Windows\Explorer"), "iconcache_*.db")] },
            new(sys) { Id = "logs", Title = "Logs e relatórios de erro", Icon = "alert", Section = BoostSection.System,
                Description = "Apaga registros antigos do Windows, despejos de travamento e relatórios de erro já enviados.",
                Targets = [("Logs do Windows", P(windows, "Logs"), "*.log"), ("Despejos de travamento", P(local, "CrashDumps"), "*"),
                           ("Relatórios de erro", P(programData, @"Microsoft\Windows\WER"), "*")] },
            new(sys) { Id = "recent", Title = "Itens recentes", Icon = "clock", Section = BoostSection.System,
                Description = "Limpa a lista de arquivos abertos recentemente e as listas de atalhos da barra de tarefas.",
                Targets = [("Recentes", P(roaming, @"Microsoft\Windows\Recent"), "*.lnk"),
                           ("Listas de atalhos", P(roaming, @"Microsoft\Windows\Recent\AutomaticDestinations"), "*"),
                           ("Listas fixas", P(roaming, @"Microsoft\Windows\Recent\CustomDestinations"), "*")] },
            new(sys) { Id = "fonts", Title = "Cache de fontes", Icon = "font", Section = BoostSection.System,
                Description = "Apaga o cache de fontes do Windows, que corrompido deixa textos com letras erradas; ele é refeito.",
                Targets = [("Cache de fontes", P(windows, @"ServiceProfiles\LocalService\AppData\Local\FontCache"), "*.dat")] },
            new(sys) { Id = "defender", Title = "Verificação rápida do Defender", Icon = "shield", Section = BoostSection.System,
                Description = "Roda a verificação rápida do Microsoft Defender nos lugares onde vírus costumam ficar.",
                Commands = [("Verificação rápida", P(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe"), "-Scan -ScanType 1")] },
            new(sys) { Id = "repair", Title = "Reparar arquivos do Windows", Icon = "wrench", Section = BoostSection.System,
                Description = "Confere e conserta os arquivos do sistema com o DISM e o SFC.",
                ConfirmText = "O DISM baixa da Microsoft o que estiver estragado e o SFC troca os arquivos do sistema. Leva de 10 a 30 minutos; deixe o PC ligado até terminar.",
                ConfirmButton = "Reparar agora",
                Commands = [("DISM (imagem do Windows)", "dism.exe", "/Online /Cleanup-Image /RestoreHealth"), ("SFC (arquivos do sistema)", "sfc.exe", "/scannow")] },
            new(sys) { Id = "discord", Title = "Cache do Discord", Icon = "chat", Section = BoostSection.Games,
                Description = "Apaga o cache de imagens e vídeos do Discord. Feche o Discord antes para liberar tudo.",
                Targets = [("Cache", P(roaming, @"discord\Cache"), "*"), ("Cache de código", P(roaming, @"discord\Code Cache"), "*"),
                           ("Cache da GPU", P(roaming, @"discord\GPUCache"), "*")] },
            new(sys) { Id = "shaders", Title = "Cache de shaders", Icon = "gamepad", Section = BoostSection.Games,
                Description = "Apaga os shaders guardados do DirectX e dos drivers. Resolve gráficos estranhos; o primeiro jogo depois refaz o cache.",
                Targets = [("DirectX", P(local, "D3DSCache"), "*"), ("NVIDIA DirectX", P(local, @"NVIDIA\DXCache"), "*"),
                           ("NVIDIA OpenGL", P(local, @"NVIDIA\GLCache"), "*"), ("AMD DirectX", P(local, @"AMD\DxCache"), "*")] },
            new(sys) { Id = "stores", Title = "Caches das lojas de jogos", Icon = "gamepad-2", Section = BoostSection.Games,
                Description = "Apaga o cache das páginas da Steam e da Epic Games. Os jogos instalados não são tocados.",
                Targets = [("Steam", P(local, @"Steam\htmlcache"), "*"), ("Epic Games", P(local, @"EpicGamesLauncher\Saved\webcache"), "*")] },
            new(sys) { Id = "nvidia", Title = "Instaladores antigos da NVIDIA", Icon = "gpu", Section = BoostSection.Hardware,
                Description = "Apaga os instaladores de drivers da NVIDIA que ficam no disco depois de atualizar a placa de vídeo.",
                Targets = [("Pasta C:\\NVIDIA", P(drive, "NVIDIA"), "*"),
                           ("Downloads do driver", P(programData, @"NVIDIA Corporation\Downloader"), "*")] },
            new(sys) { Id = "trim", Title = "Otimizar SSDs (TRIM)", Icon = "disk", Section = BoostSection.Hardware,
                Description = "Avisa os SSDs de todo o espaço livre, para eles manterem a velocidade de escrita.",
                Commands = [("TRIM em todos os discos", P(sys32, "defrag.exe"), "/C /L /U")] },
            new(sys) { Id = "chkdsk", Title = "Verificar o disco", Icon = "disk", Section = BoostSection.Hardware,
                Description = "Procura erros no sistema de arquivos do disco do Windows sem precisar reiniciar.",
                Commands = [("Verificação do disco do Windows", P(sys32, "chkdsk.exe"), drive.TrimEnd('\\') + " /scan")] },
        };
    }

    // Caminho dentro de uma raiz; sem raiz (fora do Windows) fica vazio, e a tarefa não acha nada ali.
    private static string P(string root, string rel)
        => root.Length == 0 ? "" : Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));
}
