using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// O resumo que a tela de Otimização Técnica mostra: quanto cada grupo faria e quanto
/// já está pronto.
/// </summary>
public sealed class TechOptPlan
{
    public sealed class Item
    {
        public TechOptGroup Group { get; init; } = null!;
        public int Total { get; set; }
        public int AlreadyDone { get; set; }
        public int ToDo { get; set; }
        /// <summary>Ajustes que não valem nesta máquina e o Aplicar não aplica, com o motivo.</summary>
        public List<(string Name, string Motive)> Blocked { get; } = new();
        /// <summary>Linhas de atenção no corpo do grupo.</summary>
        public List<string> Warnings { get; } = new();
        /// <summary>Texto explicativo da linha do grupo quando o número sozinho não conta tudo.</summary>
        public string Note { get; set; } = "";
    }

    public List<Item> Items { get; } = new();

    /// <summary>Total entre os grupos (a quantidade do botão Aplicar).</summary>
    public int ToDoTotal => Items.Sum(i => i.ToDo);

    public Item? Of(string groupId) => Items.FirstOrDefault(i => i.Group.Id == groupId);
}
