namespace ObvoTor.SuperPack.Core.Search;

/// <summary>Algo que a busca global encontra: uma tela, um ajuste, uma limpeza do Impulso ou um jogo.</summary>
public sealed class SearchEntry
{
    public SearchKind Kind { get; init; }
    /// <summary>Id do ajuste/limpeza/jogo (vazio para telas).</summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    /// <summary>Palavras extras que também acham a entrada (sinônimos, categoria).</summary>
    public string Keywords { get; init; } = "";
    /// <summary>Ícone (chave de Icons); vazio usa o do tipo.</summary>
    public string Icon { get; init; } = "";
    /// <summary>Chave de navegação da página que abre.</summary>
    public string Target { get; init; } = "";
    public bool Advanced { get; init; }
}

/// <summary>Uma entrada com a pontuação que ela fez contra a busca.</summary>
public sealed class SearchHit
{
    public SearchEntry Entry { get; init; } = new();
    public int Score { get; init; }
}
