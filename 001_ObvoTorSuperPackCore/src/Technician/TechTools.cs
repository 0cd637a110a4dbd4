/*
 * Lists the free technician programs the app knows about and finds where each one is installed on
 * this PC. All holds the catalog entries, Tool looks up an entry by id, and Finder maps the same
 * id to a ToolLocator search. Finder turns a null result into an empty string. Because Finder is a
 * public settable field, the lookup can be replaced.
 */
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Programa livre que pode levar no USB para o PC do cliente.</summary>
public sealed class TechTool
{
    /// <summary>
    /// This is the key that both Tool and Finder match on; an id missing from Finder's switch
    /// always resolves to an empty string.
    /// </summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// In the catalog, only the clean entry sets this to true.
    /// </summary>
    public bool DefaultOn { get; init; }
}

/// <summary>Catálogo e localização dos programas livres de técnico já instalados no PC. Sem download, sem NirSoft.</summary>
public static class TechTools
{
    /// <summary>Programas do catálogo.</summary>
    public static readonly IReadOnlyList<TechTool> All = new[]
    {
        new TechTool { Id = "clean", Title = "SOLRITRA Clean", DefaultOn = true,
            Description = "Limpa arquivos temporários, a Lixeira, o cache de DNS e a memória. É o programa que o técnico deixa para o cliente usar depois." },
        new TechTool { Id = "crystaldiskmark", Title = "CrystalDiskMark",
            Description = "Mede a velocidade de leitura e de escrita do SSD ou do HD." },
        new TechTool { Id = "cpuz", Title = "CPU-Z",
            Description = "Mostra o processador, a placa-mãe, a memória (frequência e tempos) e a placa de vídeo em detalhe." },
        new TechTool { Id = "hwinfo", Title = "HWiNFO",
            Description = "Mostra tudo do PC e os sensores ao vivo: temperaturas, voltagens, clocks e consumo do processador, da placa de vídeo e dos discos." },
        new TechTool { Id = "autoruns", Title = "Autoruns",
            Description = "Mostra tudo o que abre junto com o Windows (programas, serviços e tarefas) e deixa desligar o que sobra." },
        new TechTool { Id = "occt", Title = "OCCT",
            Description = "Teste de estresse e de estabilidade do processador, da memória e da placa de vídeo." },
        new TechTool { Id = "nvcleanstall", Title = "NVCleanstall",
            Description = "Instala o driver da NVIDIA de forma limpa e personalizada: escolhe a versão e tira o que não precisa. Só para placas NVIDIA." },
    };

    /// <summary>Caminho do programa ou texto vazio se não está instalado.</summary>
    public static Func<string, string?> Finder = id => id switch
    {
        "clean"          => ToolLocator.FindCleaningSolritra(),
        "crystaldiskmark"=> ToolLocator.FindCrystalDiskMark(),
        "cpuz"           => ToolLocator.FindCpuZ(),
        "hwinfo"         => ToolLocator.FindHwInfo(),
        "autoruns"       => ToolLocator.FindAutoruns(),
        "occt"           => ToolLocator.FindOcct(),
        "nvcleanstall"   => ToolLocator.FindNvCleanstall(),
        _ => null,
    } ?? "";

    /// <summary>
    /// Uses an exact, case-sensitive match and returns null for an unknown id; if two entries share
    /// an id, the first one wins.
    /// </summary>
    public static TechTool? Tool(string id) => All.FirstOrDefault(t => t.Id == id);
}
