namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// O que a interface conta depois de uma tentativa de conta: sucesso, erro
/// (com mensagem) e, quando houver, a licença e as tentativas restantes.
/// </summary>
public sealed record AccountOutcome(bool Ok, string? Error, string? Message,
    LicenseResult? License = null, int? AttemptsLeft = null);
