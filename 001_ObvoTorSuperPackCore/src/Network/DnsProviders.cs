namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// Secondary may be "", which Apply treats as primary only.
/// </summary>
public sealed record DnsProvider(string Name, string Primary, string Secondary, string Note, string Group = "Rápidos");

/// <summary>Nomes dos grupos do DNS (valor fixo, sabendo o grupo fica fácil de filtrar).</summary>
public static class DnsGroups
{
    public const string Mine     = "Meus DNS";
    public const string Fast     = "Rápidos";
    public const string Privacy  = "Privacidade";
    public const string Security = "Segurança";
    public const string Ads      = "Sem anúncios";
    public const string Family   = "Família";

    /// <summary>Ordem dos grupos na tela.</summary>
    public static readonly string[] All = { Fast, Privacy, Security, Ads, Family, Mine };

    /// <summary>Descrição curta do grupo, pra mostrar na tela.</summary>
    public static string Explain(string group) => group switch
    {
        Fast     => "Respondem rápido e quase nunca caem. Não filtram nada.",
        Privacy  => "Prometem não guardar o histórico do que você acessa e não filtram nada.",
        Security => "Bloqueiam sites de golpe, vírus e phishing.",
        Ads      => "Bloqueiam anúncios e rastreadores no nível do DNS (alguns sites podem não carregar tudo).",
        Family   => "Bloqueiam sites adultos e de conteúdo impróprio.",
        Mine     => "Os DNS que você salvou.",
        _        => ""
    };
}

/// <summary>
/// DNS públicos e confiáveis (todos IPv4). Nomes e IPs ficam aqui e o
/// benchmark real decide qual é o mais rápido na tua rede.
/// </summary>
public static class DnsProviders
{
    /// <summary>Diz se o nome pertence a um dos DNS de fábrica (não pode ser removido nem trocado).</summary>
    public static bool IsBuiltInName(string name) =>
        All.Any(p => p.Name.Equals((name ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Built-in names are matched trimmed and case-insensitively in IsBuiltInName, so they must
    /// stay unique in this list.
    /// </summary>
    public static readonly DnsProvider[] All =
    {
        // --- Rápidos: respondem rápido e quase nunca caem. Não filtram nada. ---
        new("Cloudflare",          "1.1.1.1",          "1.0.0.1",          "Rápido, foco em privacidade", Group: DnsGroups.Fast),
        new("Google",              "8.8.8.8",          "8.8.4.4",          "Muito estável", Group: DnsGroups.Fast),
        new("OpenDNS",             "208.67.222.222",   "208.67.220.220",   "Cisco, filtra phishing", Group: DnsGroups.Fast),
        new("Level3 (Lumen)",      "4.2.2.1",          "4.2.2.2",          "Rede de grande operadora", Group: DnsGroups.Fast),
        new("Verisign",            "64.6.64.6",        "64.6.65.6",        "Estável, promete não vender dados", Group: DnsGroups.Fast),
        new("Neustar UltraDNS",    "156.154.70.1",     "156.154.71.1",     "Rede corporativa estável", Group: DnsGroups.Fast),
        new("Comodo Secure",       "8.26.56.26",       "8.20.247.20",      "Estável, bloqueia sites maliciosos", Group: DnsGroups.Fast),

        // --- Privacidade: sem registro do que você acessa, sem filtro. ---
        new("Quad9 sem filtro",    "9.9.9.10",         "149.112.112.10",   "Sem bloqueios, sem registro de IP", Group: DnsGroups.Privacy),
        new("DNS.SB",              "185.222.222.222",  "45.11.45.11",      "Alemanha, sem registro, sem filtro", Group: DnsGroups.Privacy),
        new("NextDNS",             "45.90.28.0",       "45.90.30.0",       "Rápido, sem filtro na configuração padrão", Group: DnsGroups.Privacy),
        new("ControlD sem filtro", "76.76.2.0",        "76.76.10.0",       "Rápido, sem bloqueios", Group: DnsGroups.Privacy),
        new("CIRA Privado",        "149.112.121.10",   "149.112.122.10",   "Canadá, sem filtro", Group: DnsGroups.Privacy),
        new("AdGuard sem filtro",  "94.140.14.140",    "94.140.14.141",    "Sem bloqueios, sem registro", Group: DnsGroups.Privacy),
        new("Hurricane Electric",  "74.82.42.42",      "",                 "Rede de backbone grande", Group: DnsGroups.Privacy),

        // --- Segurança: bloqueiam sites de golpe, vírus e phishing. ---
        new("Quad9",               "9.9.9.9",          "149.112.112.112",  "Bloqueia domínios maliciosos", Group: DnsGroups.Security),
        new("Cloudflare Malware",  "1.1.1.2",          "1.0.0.2",          "1.1.1.1 + bloqueia malware", Group: DnsGroups.Security),
        new("CleanBrowsing Segurança", "185.228.168.9", "185.228.169.9",   "Bloqueia phishing e malware", Group: DnsGroups.Security),
        new("CIRA Protegido",      "149.112.121.20",   "149.112.122.20",   "Bloqueia malware e phishing", Group: DnsGroups.Security),
        new("ControlD Malware",    "76.76.2.1",        "76.76.10.1",       "Bloqueia malware e golpes", Group: DnsGroups.Security),
        new("SafeDNS",             "195.46.39.39",     "195.46.39.40",     "Bloqueia sites perigosos", Group: DnsGroups.Security),

        // --- Sem anúncios: bloqueiam anúncios e rastreadores no nível do DNS. ---
        new("AdGuard",             "94.140.14.14",     "94.140.15.15",     "Bloqueia anúncios e rastreadores", Group: DnsGroups.Ads),
        new("ControlD Anúncios",   "76.76.2.2",        "76.76.10.2",       "Bloqueia anúncios e rastreadores", Group: DnsGroups.Ads),

        // --- Família: bloqueiam sites adultos e de conteúdo impróprio. ---
        new("Cloudflare Família",  "1.1.1.3",          "1.0.0.3",          "Bloqueia malware e conteúdo adulto", Group: DnsGroups.Family),
        new("OpenDNS FamilyShield","208.67.222.123",   "208.67.220.123",   "Bloqueia conteúdo adulto", Group: DnsGroups.Family),
        new("AdGuard Família",     "94.140.14.15",     "94.140.15.16",     "Anúncios e conteúdo adulto", Group: DnsGroups.Family),
        new("CleanBrowsing Família","185.228.168.168", "185.228.169.168",  "Adulto, proxies e VPNs", Group: DnsGroups.Family),
        new("CleanBrowsing Adulto","185.228.168.10",   "185.228.169.11",   "Só conteúdo adulto", Group: DnsGroups.Family),
        new("CIRA Família",        "149.112.121.30",   "149.112.122.30",   "Bloqueia conteúdo adulto", Group: DnsGroups.Family),
    };
}
