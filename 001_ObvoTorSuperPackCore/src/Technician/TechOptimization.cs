using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Um grupo da tela de Otimização Técnica: o catálogo dos ajustes do PC, organizados
/// em grupos (registro do Windows, serviços, energia, inicialização, rede, timer de 0,5 ms,
/// o nome do disco C:, Windows.old e programas).
/// </summary>
public sealed class TechOptGroup
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public TechOptKind Kind { get; init; }

    /// <summary>Ids que ESTE grupo marca.</summary>
    public IReadOnlyList<string> Ids { get; init; } = Array.Empty<string>();

    /// <summary>Marcado por padrão ao abrir a tela?</summary>
    public bool DefaultOn { get; init; } = true;

    /// <summary>Só vale para PC recém-formatado.</summary>
    public bool FormattedOnly { get; init; }

    /// <summary>Confere se o grupo vale nesta máquina antes de aplicar.</summary>
    public bool CheckAvailability { get; init; }

    /// <summary>Sem Desfazer para este grupo: não guarda nada para voltar.</summary>
    public bool NoUndo { get; init; }

    /// <summary>Etapas do script que o grupo roda. Vazio = o grupo não precisa do script.</summary>
    public IReadOnlyList<int> ScriptSteps { get; init; } = Array.Empty<int>();

    /// <summary>O grupo fixa programas na barra de tarefas.</summary>
    public bool PinTaskbar { get; init; }
}

public static class TechOptimization
{
    /// <summary>O tweak do REGISTRO do timer é coberto pelo grupo do relógio de 0,5 ms, então não aparece nos grupos de registro.</summary>
    public const string TimerTweakId = "timer-resolution";

    /// <summary>Nome padrão do disco C: depois da otimização.</summary>
    public const string DiskTargetLabel = "Windows 11 [OTIMIZADO]";

    /// <summary>Formata bytes para a tela (MB / GB, vírgula do Brasil).</summary>
    public static string FormatSize(long bytes)
    {
        // Fixed pt-BR culture gives a comma decimal whatever the machine's language is.
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // 1073741824 bytes or more shows as GB with one decimal, so 1610612736 gives "1,5 GB".
        // Below that it shows whole MB, so 1048576 gives "1 MB".
        return bytes >= 1024L * 1024 * 1024
            ? (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", br) + " GB"
            : (bytes / (1024.0 * 1024)).ToString("0", br) + " MB";
    }

    /// <summary>Grupo pelo id (o Aplicar e o Desfazer usam o mesmo catálogo).</summary>
    public static TechOptGroup? Group(string id) => Groups.FirstOrDefault(g => g.Id == id);

    /// <summary>Tweaks fora do R.reg que vão junto do grupo de registro: desligam o atalho para trocar o idioma do teclado no jogo e fazem a senha do Windows não vencer nunca.</summary>
    public static readonly string[] ExtraRegistryIds = { "lang-hotkey-off", "pw-never-expires" };

    /// <summary>
    /// Os grupos da tela, na ordem em que aparecem. Apelidos de técnico: nada de SysMain,
    /// IPv6, LLDP ou NetBIOS na frente do cliente.
    /// </summary>
    public static readonly IReadOnlyList<TechOptGroup> Groups = new List<TechOptGroup>
    {
        new()
        {
            // Ids are the keys Group() searches on. Apply and Undo both read this catalog, so
            // renaming an id breaks undoing a saved record.
            Id = "registro",
            Kind = TechOptKind.Tweaks,
            Ids = TweakPresets.BuiltInIds.Concat(ExtraRegistryIds).ToList(), // os do R.reg + os do motor antigo
            Title = "Ajustes do Windows (o seu R.reg)",
            Description = "Privacidade, conforto, aparência, Explorador e desempenho: o que a " +
                          "sua otimização sempre aplicou no registro do Windows, mais dois do " +
                          "motor antigo (sem atalho para trocar o idioma do teclado no jogo e " +
                          "senha que não vence). Fica gravado no Windows.",
        },
        new()
        {
            Id = "servicos",
            Kind = TechOptKind.Services,
            Ids = TweakPresets.BuiltInServices,
            Title = "Serviços do Windows",
            Description = "Desliga serviços que só gastam processador, memória e rede em " +
                          "segundo plano (telemetria, SysMain, fax e outros). Cada um pode " +
                          "ser religado depois.",
        },
        new()
        {
            Id = "energia",
            Kind = TechOptKind.Tweaks,
            Ids = new[] { "power-plan", "device-power" },
            Title = "Energia",
            Description = "Plano de energia SOLRITRA Ultra Low Latency (o processador sobe de " +
                          "velocidade na hora) e sem economia de energia em USB e na placa de " +
                          "rede, para o mouse e a rede não \"dormirem\".",
        },
        new()
        {
            Id = "boot",
            Kind = TechOptKind.Tweaks,
            Ids = new[] { "timer", "boot-menu", "hypervisor-off" },
            Title = "Inicialização do Windows",
            Description = "Relógio do sistema sempre batendo, menu de inicialização clássico " +
                          "(F8) e o hypervisor desligado. Atenção: sem o hypervisor, máquinas " +
                          "virtuais e o WSL não funcionam. Vale depois de reiniciar.",
        },
        new()
        {
            Id = "rede",
            Kind = TechOptKind.Tweaks,
            Ids = new[] { "netbios", "ipv6-off" },
            Title = "Rede",
            Description = "Desliga o NetBIOS e o LMHOSTS (protocolos antigos de rede) e o IPv6 " +
                          "e o LLDP nas placas: menos conversa desnecessária na rede.",
        },
        new()
        {
            Id = "nvidia",
            Kind = TechOptKind.Tweaks,
            Ids = new[] { "nvidia-profile" },
            CheckAvailability = true,          // sem placa NVIDIA o grupo não se aplica
            Title = "Perfil da NVIDIA (SOLRITRA)",
            Description = "Importa o perfil SOLRITRA no driver da NVIDIA, para todos os jogos: " +
                          "pré-renderização de 1 quadro e cache de shaders (a energia máxima " +
                          "fica só por jogo, na página de cada jogo). Atenção: desliga o " +
                          "G-SYNC e o V-Sync. Só vale em PC com placa NVIDIA; o Desfazer volta " +
                          "o perfil de antes.",
        },
        new()
        {
            Id = "timer",
            Kind = TechOptKind.TimerHelper,
            Ids = new[] { TimerTweakId },
            Title = "Relógio do Windows em 0,5 ms (sem o SuperPack aberto)",
            Description = "Faz o mesmo que o ISLC: o relógio do Windows bate a cada 0,5 ms em " +
                          "vez de 15,6 ms, e os jogos e o mouse respondem de forma mais " +
                          "regular. Instala um programa pequeno e sem tela que abre sozinho a " +
                          "cada login, então vale com o SuperPack fechado.",
        },
        new()
        {
            Id = "disco",
            Kind = TechOptKind.DiskLabel,
            Title = "Nome do disco C:",
            Description = "Renomeia o disco C: para \"Windows 11 [OTIMIZADO]\". O Desfazer volta " +
                          "o nome de antes.",
        },
        new()
        {
            Id = "windowsold",
            Kind = TechOptKind.WindowsOld,
            DefaultOn = false,
            NoUndo = true,
            Title = "Limpar o Windows.old",
            Description = "Apaga a pasta C:\\Windows.old, a cópia do Windows anterior que " +
                          "sobra depois de atualizar ou reinstalar. Libera vários GB. NÃO tem " +
                          "como desfazer, por isso vem desmarcado.",
        },
        new()
        {
            Id = "programas",
            Kind = TechOptKind.Install,
            FormattedOnly = true,
            NoUndo = true,
            ScriptSteps = new[] { 2, 4, 5, 6, 7 },
            Title = "Instalar programas",
            Description = "Instala em silêncio o 7-Zip, o K-Lite Codec Pack, o Visual C++, " +
                          "o DirectX legado e o Google Chrome. Só para PC recém-formatado. Não tem como desfazer.",
        },
        new()
        {
            Id = "padrao",
            Kind = TechOptKind.Install,
            FormattedOnly = true,     // formatou o PC, o técnico roda isso depois de instalar os programas
            NoUndo = true,
            ScriptSteps = new[] { 13, 14 },
            Title = "Programas padrão, barra de tarefas e lista de programas limpa",
            Description = "Define o Chrome, o 7-Zip, o MPC-HC e o JPEGView como programas padrão, " +
                          "fixa o Explorador, o Chrome e o SOLRITRA Clean na barra de tarefas (arruma " +
                          "uma vez e libera: o cliente pode mudar depois; o Explorador reinicia) " +
                          "e esconde os runtimes (Visual C++, Edge Update e outros) da lista de " +
                          "programas instalados. Rode depois de instalar os programas.",
            PinTaskbar = true,
        },
    };
}
