namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Um evento do Windows já explicado em português (saída de TechErrorAnalysis.Classify).</summary>
public sealed class TechErrorEvent
{
    public DateTime TimeLocal { get; init; }
    public string Source { get; init; } = "";
    public int Id { get; init; }
    public TechErrorKind Kind { get; init; }
    public TechErrorSeverity Severity { get; init; }
    /// <summary>Chave de agrupamento: eventos com a mesma chave viram uma linha só.</summary>
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// <summary>Eventos repetidos juntados numa linha do relatório.</summary>
public sealed class TechErrorGroup
{
    public string Title { get; init; } = "";
    public string Explanation { get; init; } = "";
    public TechErrorKind Kind { get; init; }
    public TechErrorSeverity Severity { get; init; }
    public int Count { get; init; }
    public DateTime First { get; init; }
    public DateTime Last { get; init; }
    public string Detail { get; init; } = "";
}

/// <summary>O relatório de erros do Windows: o que caiu dentro da janela (teste) e o que veio antes.</summary>
public sealed class TechErrorReport
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    /// <summary>Texto da falha de leitura do registro de eventos; null quando leu.</summary>
    public string? ReadError { get; set; }
    public List<TechErrorEvent> InWindow { get; set; } = new();
    public List<TechErrorEvent> Before { get; set; } = new();
    public TechVerdict Verdict { get; set; }
    public string Headline { get; set; } = "";
    /// <summary>Resumo curto para o veredito do teste ("" quando não há o que dizer).</summary>
    public string Short { get; set; } = "";
    public List<string> Advice { get; } = new();

    public List<TechErrorGroup> GroupsIn() => TechErrorAnalysis.Group(InWindow);

    public List<TechErrorGroup> GroupsBefore() => TechErrorAnalysis.Group(Before);
}
