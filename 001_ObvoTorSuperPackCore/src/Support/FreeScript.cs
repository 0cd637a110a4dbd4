namespace ObvoTor.SuperPack.Core.Support;

/// <summary>Um script na área Scripts Grátis: o que mostra na página e onde baixa.</summary>
public sealed record FreeScript(
    string Id,
    string Name,
    string Category,
    string CategoryName,
    string Summary,
    string ZipName,
    string ZipUrl,
    long Size,
    string Sha256,
    string PageUrl,
    string VideoUrl,
    string Updated)
{
    /// <summary>O tamanho em leitura de gente: KB, nunca menos que 1.</summary>
    public string SizeText => Math.Max(1, (int)Math.Round(Size / 1024.0)) + " KB";
}
