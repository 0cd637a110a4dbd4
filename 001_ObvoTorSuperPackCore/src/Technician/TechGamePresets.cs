using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>O resumo do que o Aplicar / Desfazer fez, na tela.</summary>
public sealed class TechGameReport
{
    /// <summary>
    /// Each set found counts once per Apply or Undo run, even if nothing in it changed.
    /// </summary>
    public int Sets { get; set; }
    public int Changed { get; set; }
    public int AlreadyOk { get; set; }
    public int Skipped { get; set; }
    public int FilesWritten { get; set; }
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Ok depends only on Errors, so a run where everything was skipped still counts as Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}

/// <summary>
/// O que o Aplicar faria agora, sem escrever nada, para a tela do técnico: quantos ajustes
/// ele mudaria, quantos já estão certos e quais não se aplicam nesta máquina, por grupo de
/// ajustes.
/// </summary>
public sealed class TechGamePlan
{
    /// <summary>Achou pelo menos uma configuração do jogo.</summary>
    public bool Found { get; init; }

    /// <summary>Quantas configurações (perfis do jogo) achou.</summary>
    public int Sets { get; init; }

    /// <summary>O que mostrar quando não achou.</summary>
    public string MissingHint { get; init; } = "";

    /// <summary>Tem backup para desfazer em algum perfil achado.</summary>
    public bool CanUndo { get; init; }

    /// <summary>Id do grupo -> ajustes que o Aplicar mudaria.</summary>
    public Dictionary<string, int> ToDo { get; init; } = new();

    /// <summary>Id do grupo -> ajustes que já estão como o perfil pede.</summary>
    public Dictionary<string, int> AlreadyOk { get; init; } = new();

    /// <summary>Id do grupo -> ajustes que não estão nesta máquina e o Aplicar não cria.</summary>
    public Dictionary<string, int> Skipped { get; init; } = new();
}

/// <summary>
/// Aplica os grupos de ajustes de jogo na pasta do jogo e desfaz, para a tela de Ajustes
/// de Jogo do técnico. Em cima do <see cref="IGamePresetService"/>: os grupos daqui são
/// os do serviço, nunca outra ideia de ajuste.
/// </summary>
public sealed class TechGamePresets
{
    private readonly IGamePresetService _svc;

    public TechGamePresets(IGamePresetService service) => _svc = service;

    /// <summary>Os grupos de ajustes, em ordem, já com o nome e o que cada um faz.</summary>
    public IReadOnlyList<ConfigGroup> Groups => _svc.Groups;

    /// <summary>Nome do jogo, para o título da tela.</summary>
    public string GameTitle => _svc.GameTitle;

    /// <summary>
    /// Order comes from the service's group list, not from ids; unknown or duplicate ids are
    /// dropped silently.
    /// </summary>
    private List<ConfigGroup> Pick(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        return _svc.Groups.Where(g => set.Contains(g.Id)).ToList();
    }

    /// <summary>
    /// O que aplicar agora nesta pasta de jogo: quantos de cada são mudar, já estão certos e
    /// não se aplicam (sem gravar nada).
    /// </summary>
    public TechGamePlan Plan()
    {
        var sets = _svc.Discover();
        var toDo = new Dictionary<string, int>();
        var ok = new Dictionary<string, int>();
        var skip = new Dictionary<string, int>();
        foreach (var g in _svc.Groups)
        {
            int t = 0, o = 0, s = 0;
            // Counts are summed over every game profile found, so one setting in two profiles
            // counts twice.
            foreach (var set in sets)
                foreach (var c in _svc.Plan(set, new[] { g }))
                {
                    // Any status other than WillChange or AlreadyOk counts as skipped.
                    if (c.Status == PlanStatus.WillChange) t++;
                    else if (c.Status == PlanStatus.AlreadyOk) o++;
                    else s++;
                }
            // Every service group gets an entry, zero included, so the screen can index by id
            // without checking.
            toDo[g.Id] = t;
            ok[g.Id] = o;
            skip[g.Id] = s;
        }

        // CanUndo is true if any single profile has a backup, not all of them.
        var canUndo = sets.Any(_svc.CanUndo);
        return new TechGamePlan
        {
            Found = sets.Count > 0,
            Sets = sets.Count,
            MissingHint = _svc.MissingHint,
            CanUndo = canUndo,
            ToDo = toDo,
            AlreadyOk = ok,
            Skipped = skip,
        };
    }

    /// <summary>Aplica os grupos marcados em cada configuração do jogo achada.</summary>
    public TechGameReport Apply(IEnumerable<string> groupIds)
    {
        var r = new TechGameReport();
        var groups = Pick(groupIds);
        // Checked before Discover, so an empty selection never touches the game folder.
        if (groups.Count == 0) { r.Errors.Add("Marque pelo menos um grupo de ajustes."); return r; }

        var sets = _svc.Discover();
        if (sets.Count == 0) { r.Errors.Add(_svc.MissingHint); return r; }

        foreach (var set in sets)
        {
            var res = _svc.Apply(set, groups);
            r.Sets++;
            r.Changed += res.Changed;
            r.AlreadyOk += res.AlreadyOk;
            r.Skipped += res.Skipped;
            r.FilesWritten += res.FilesWritten;
            // The same error from several profiles is listed once; a failing profile does not stop
            // the others.
            if (!res.Ok && !r.Errors.Contains(res.Error)) r.Errors.Add(res.Error);
        }

        return r;
    }

    /// <summary>Desfaz o que o Aplicar mudou, em cada configuração do jogo achada.</summary>
    public TechGameReport Undo()
    {
        var r = new TechGameReport();
        var sets = _svc.Discover();
        if (sets.Count == 0) { r.Errors.Add(_svc.MissingHint); return r; }

        // Profiles with no backup are skipped instead of reported, so Sets counts only profiles
        // that were undone.
        foreach (var set in sets.Where(_svc.CanUndo))
        {
            var res = _svc.Undo(set);
            r.Sets++;
            r.FilesWritten += res.FilesWritten;
            if (!res.Ok && !r.Errors.Contains(res.Error)) r.Errors.Add(res.Error);
        }

        // Profiles were found but none had a backup; this is reported as an error so Ok is false.
        if (r.Sets == 0) r.Errors.Add("Não há backup para desfazer.");
        return r;
    }
}
