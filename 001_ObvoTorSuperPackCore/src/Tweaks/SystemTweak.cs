using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// Um ajuste de sistema: nome, risco, categoria e as chaves de registro que ele mexe.
public sealed class SystemTweak
{
    /// O comando real deste ajuste, quando ele RODA algo e guarda o que desfaz, em vez de
    /// só mexer chaves de registro.
    public CommandTweak? Command { get; init; }

    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required TweakCategory Category { get; init; }
    public IReadOnlyList<RegSetting> Settings { get; init; } = Array.Empty<RegSetting>();

    /// Opção avançada: fica escondida até o técnico ligar o modo avançado.
    public bool Advanced { get; init; }

    /// <summary>Marcado como recomendado no catálogo.</summary>
    public bool Recommended { get; init; }

    /// <summary>Mexe no ponteiro do mouse: aplicar ou desfazer repassa o mouse ao Windows na hora.</summary>
    public bool TouchesMouse { get; init; }

    /// <summary>Para o que serve: as famílias de objetivo a que o ajuste pertence.</summary>
    public TweakGoal Goals { get; init; }

    /// <summary>O sistema fica VISUALMENTE diferente: transparência, animações, temas.</summary>
    public bool ChangesLook { get; init; }

    /// <summary>Grau de risco do ajuste (<see cref="TweakRisk"/>).</summary>
    public TweakRisk Risk { get; init; }

    /// Roda um comando ou mexe em HKLM: exige administrador.
    public bool NeedsAdmin => Command is not null || Settings.Any(s => s.Hive == RegHive.LocalMachine);

    public string Note { get; init; } = "";

    /// Texto explicativo longo: contexto e porquê.
    public string Detail { get; init; } = "";

    /// Aviso do que muda quando liga. vazio = sem aviso.
    public string Warning { get; init; } = "";

    /// "Faça à mão": passo a passo para quando o Windows bloqueia a mudança (ele protege a chave,
    /// até de administrador). vazio = nada a fazer à mão.
    public string ManualHint { get; init; } = "";

    public RebootNeed RebootNeed
    {
        get
        {
            if (Note.IndexOf("reiniciar", StringComparison.OrdinalIgnoreCase) < 0) return RebootNeed.None;
            // o que fala do Explorador vale ao reiniciar o Explorador, não o computador inteiro
            if (Note.Contains("Explorer", StringComparison.OrdinalIgnoreCase)
            ||  Note.Contains("Explorador", StringComparison.OrdinalIgnoreCase)) return RebootNeed.Explorer;
            return RebootNeed.Pc;
        }
    }
}

/// Uma mudança que um ajuste fará, com o valor atual da chave.
public sealed class TweakChange
{
    public RegSetting Setting { get; init; }
    public object? Current { get; init; }
    public bool AlreadyOk { get; init; }
}

public sealed class TweakRunResult
{
    public int Changed { get; set; }
    public List<string> Errors { get; } = new();

    /// Nenhum erro, bloqueios do Windows incluídos.
    public bool Ok => Errors.Count == 0;

    /// Erros que não são bloqueio do Windows.
    public IEnumerable<string> RealErrors => Errors.Where(e => !Blocked.Contains(e));

    /// O Windows se recusa a mudar até para administrador (proteção do sistema): o ajuste fica
    /// de fora. Estes motivos também estão em <see cref="Errors"/>.
    public List<string> Blocked { get; } = new();
}
