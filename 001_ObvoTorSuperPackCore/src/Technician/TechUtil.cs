/*
 * Defines the technician's Optimization box as a fixed list of items, each grouping one or more
 * catalog tweak ids under a title, a section and a default state. The three section constants tag
 * each item and, through Sections, give the order the sections appear in. DescriptionOf fills in
 * an item's text from its first catalog tweak when the item has none, falling back to the title.
 * AsGroups then turns every item into a TechOptGroup, so the counter and the apply/restore code
 * handle this box in the same shape as the other boxes.
 */
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Um ajuste ou preferência na caixinha de Otimização do técnico: nome bom, seção e os ajustes que aplica.</summary>
public sealed class TechUtilItem
{
    /// <summary>
    /// Key that Item searches for; every shown id in Items is distinct, so a lookup matches at most
    /// one item.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Every shown item uses one of the three section constants below, which is what places it
    /// under a heading from Sections.
    /// </summary>
    public string Section { get; init; } = "";
    /// <summary>
    /// Left unset, this is the enum's default value; only the services item and timer05 set it, to
    /// Services and TimerHelper.
    /// </summary>
    public TechOptKind Kind { get; init; }
    /// <summary>
    /// For most items these are catalog tweak ids; the services item takes the list from
    /// TweakPresets.BuiltInServices instead. Order matters because DescriptionOf reads only the
    /// first entry.
    /// </summary>
    public IReadOnlyList<string> Ids { get; init; } = Array.Empty<string>();
    public string Title { get; init; } = "";
    /// <summary>
    /// Defaults to on; hibernate and widgets are the only items that start off, and AsGroups
    /// carries this value into the group unchanged.
    /// </summary>
    public bool DefaultOn { get; init; } = true;
    /// <summary>
    /// Empty means the catalog text is used; location, services, telemetry and timer05 are the
    /// items that bring their own.
    /// </summary>
    public string Description { get; init; } = "";
}

/// <summary>
/// A tela de Otimização do técnico: os ajustes e as preferências, cada um com a bolinha.
/// </summary>
public static class TechUtil
{
    /// <summary>
    /// These strings are both stored in each item's Section and listed in Sections, so changing one
    /// here changes the heading and the tag together.
    /// </summary>
    public const string SectionEssential = "Ajustes essenciais";
    public const string SectionPreferences = "Preferências";
    public const string SectionExtras = "Extras da SOLRITRA";

    /// <summary>As seções na ordem em que aparecem.</summary>
    public static readonly string[] Sections = { SectionEssential, SectionPreferences, SectionExtras };

    // Sem descrição própria, a barra usa a do ajuste do catálogo.
    public static readonly IReadOnlyList<TechUtilItem> Items = new List<TechUtilItem>
    {
        new() { Id = "activity", Section = SectionEssential, Title = "Histórico de atividades: desligar",
            Ids = new[] { "activity-history" } },
        new() { Id = "consumer", Section = SectionEssential, Title = "Dicas e apps que voltam sozinhos (ConsumerFeatures): desligar",
            Ids = new[] { "consumer-features" } },
        new() { Id = "delivery", Section = SectionEssential, Title = "Otimização de entrega: desligar",
            Ids = new[] { "delivery-opt" } },
        new() { Id = "endtask", Section = SectionEssential, Title = "Finalizar tarefa no botão direito da barra: ligar",
            Ids = new[] { "end-task" } },
        new() { Id = "folderdisc", Section = SectionEssential, Title = "Descoberta automática de pastas do Explorador: desligar",
            Ids = new[] { "folder-type" } },
        new() { Id = "hibernate", Section = SectionEssential, Title = "Hibernação: desligar",
            Ids = new[] { "hibernate-off" }, DefaultOn = false },
        new() { Id = "location", Section = SectionEssential, Title = "Localização: desligar",
            Ids = new[] { "location-off", "maps-update" },
            Description = "O Windows e os programas deixam de saber onde o PC está e os mapas deixam de atualizar sozinhos. O serviço de geolocalização é desligado pelo item de serviços." },
        new() { Id = "services", Section = SectionEssential, Title = "Serviços do Windows: desligar os que só gastam recursos",
            Kind = TechOptKind.Services, Ids = TweakPresets.BuiltInServices,
            Description = "Desliga serviços que só gastam processador, memória e rede em segundo plano (telemetria, SysMain, fax e outros). Cada um pode ser religado depois." },
        new() { Id = "telemetry", Section = SectionEssential, Title = "Telemetria: desligar",
            Ids = new[] { "telemetry", "telemetry-tasks" },
            Description = "O Windows envia menos dados de uso para a Microsoft e as tarefas agendadas de telemetria são desligadas." },
        new() { Id = "widgets", Section = SectionEssential, Title = "Widgets e Notícias: remover",
            Ids = new[] { "widgets-off" }, DefaultOn = false },
        new() { Id = "wpbt", Section = SectionEssential, Title = "WPBT (programas do fabricante no boot): desligar",
            Ids = new[] { "wpbt-off" } },

        new() { Id = "dark", Section = SectionPreferences, Title = "Tema escuro do Windows", Ids = new[] { "dark-mode" } },
        new() { Id = "longpaths", Section = SectionPreferences, Title = "Caminhos de arquivo longos", Ids = new[] { "long-paths" } },
        new() { Id = "ext", Section = SectionPreferences, Title = "Extensões dos arquivos visíveis", Ids = new[] { "file-ext" } },
        new() { Id = "hidden", Section = SectionPreferences, Title = "Arquivos e pastas ocultos visíveis", Ids = new[] { "show-hidden" } },
        new() { Id = "gamemode", Section = SectionPreferences, Title = "Modo de Jogo", Ids = new[] { "gamemode" } },
        new() { Id = "verbose", Section = SectionPreferences, Title = "Mensagens detalhadas ao ligar e desligar", Ids = new[] { "verbose-status" } },
        new() { Id = "mouseacc", Section = SectionPreferences, Title = "Aceleração do mouse: desligar", Ids = new[] { "mouse" } },
        new() { Id = "bing", Section = SectionPreferences, Title = "Pesquisa do Iniciar sem Bing", Ids = new[] { "web-search" } },
        new() { Id = "taskleft", Section = SectionPreferences, Title = "Ícones da barra de tarefas à esquerda", Ids = new[] { "taskbar-left" } },
        new() { Id = "taskclean", Section = SectionPreferences, Title = "Barra de tarefas sem pesquisa e visão de tarefas", Ids = new[] { "taskbar-clean" } },
        new() { Id = "mpo", Section = SectionPreferences, Title = "Sobreposição de planos (MPO): desligar", Ids = new[] { "mpo-off" } },
        new() { Id = "powerplan", Section = SectionPreferences, Title = "Plano de energia SOLRITRA Ultra Low Latency (não usar em notebook)", Ids = new[] { "power-plan" } },

        new() { Id = "langkey", Section = SectionExtras, Title = "Sem atalho para trocar o idioma do teclado", Ids = new[] { "lang-hotkey-off" } },
        new() { Id = "pwage", Section = SectionExtras, Title = "Senha do Windows que nunca vence", Ids = new[] { "pw-never-expires" } },
        new() { Id = "timer05", Section = SectionExtras,
            Title = "Relógio de 0,5 ms sem o SuperPack aberto (como o ISLC)",
            Kind = TechOptKind.TimerHelper, Ids = new[] { "timer-resolution" },
            Description = "O relógio do Windows bate a cada 0,5 ms em vez de 15,6 ms. Instala um programa pequeno e sem tela que abre sozinho a cada login, então vale com o SuperPack fechado." },
    };

    /// <summary>
    /// Compares with ==, so the match is exact and case-sensitive; an unknown id returns null
    /// rather than throwing.
    /// </summary>
    public static TechUtilItem? Item(string id) => Items.FirstOrDefault(i => i.Id == id);

    /// <summary>A descrição da barra: a própria do ajuste no catálogo quando a barra não traz uma.</summary>
    public static string DescriptionOf(TechUtilItem i)
    {
        // An item's own text always wins: for location this returns its Description and never
        // consults the catalog.
        if (i.Description.Length > 0) return i.Description;
        // Only the first id is used, so for telemetry (ids "telemetry" and "telemetry-tasks") just
        // "telemetry" would be looked up if the item had no text of its own.
        var first = i.Ids.Count > 0 ? i.Ids[0] : "";
        // Example: endtask has no Description and first id "end-task", so the catalog entry with
        // that Id supplies the text; if no entry matches, or its Description is null, the item's
        // Title is returned instead.
        return TweakCatalog.All.FirstOrDefault(x => x.Id == first)?.Description ?? i.Title;
    }

    /// <summary>Como o contador e o aplicar/restaurar enxergam: mesma forma das outras caixinhas.</summary>
    public static IReadOnlyList<TechOptGroup> AsGroups() => Items
        .Select(i => new TechOptGroup
        {
            Id = i.Id, Kind = i.Kind, Ids = i.Ids, DefaultOn = i.DefaultOn,
            Title = i.Title, Description = DescriptionOf(i),
        })
        .ToList();
}
