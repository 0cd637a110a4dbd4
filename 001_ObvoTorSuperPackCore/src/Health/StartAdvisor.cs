using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Health;

/// <summary>O que o Início sabe do PC para sugerir a próxima ação. Null = ainda não lido.</summary>
public sealed class StartInput
{
    public bool PendingReboot { get; init; }
    public int? LicenseDaysLeft { get; init; }
    public double? DiskFreeGb { get; init; }
    public double? DiskFreePercent { get; init; }
    public bool GameModeOn { get; init; }
    public int PendingTweaks { get; init; }
    public long? JunkBytes { get; init; }
    public bool? HasRecentRestorePoint { get; init; }
    public bool BenchmarkBefore { get; init; }
    public bool BenchmarkAfter { get; init; }
    public bool UpdateAvailable { get; init; }
    public string? LatestVersion { get; init; }
    public int StartupItems { get; init; }
}

/// <summary>Uma sugestão do carrossel "Ações recomendadas". Target é a chave de navegação (ou "_reboot"/"_update").</summary>
public sealed class StartSuggestion
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Button { get; init; } = "";
    public string Target { get; init; } = "";
}

/// <summary>Monta as sugestões do Início, da mais urgente para a menos urgente.</summary>
public static class StartAdvisor
{
    public static List<StartSuggestion> Build(StartInput x)
    {
        var list = new List<StartSuggestion>();
        void Add(string title, string detail, string button, string target) =>
            list.Add(new StartSuggestion { Title = title, Detail = detail, Button = button, Target = target });

        if (x.PendingReboot)
            Add("Reinicie o PC", "O Windows espera um reinício para terminar o que começou. Salve o que estiver aberto antes.", "Reiniciar agora", "_reboot");
        if (x.UpdateAvailable)
            Add("Nova versão do SuperPack" + (string.IsNullOrEmpty(x.LatestVersion) ? "" : " (" + x.LatestVersion + ")"),
                "Baixe a atualização para ter as correções e os ajustes mais novos.", "Baixar", "_update");
        if (x.LicenseDaysLeft is { } days and <= 7)
            Add(days < 0 ? "Sua licença venceu" : days <= 1 ? "Sua licença vence hoje" : "Sua licença vence em " + days + " dias",
                "Renove para continuar com todas as ferramentas.", "Renovar", "assinatura");
        if (x.HasRecentRestorePoint == false)
            Add("Crie um ponto de restauração", "Antes de mexer no sistema, guarde um ponto para voltar atrás se algo não agradar.", "Criar ponto", "n-restauracao");
        if (!x.BenchmarkBefore)
            Add("Meça o PC antes de otimizar", "Um benchmark curto agora dá a prova do resultado depois, em FPS e porcentagem.", "Executar benchmark", "n-monitor.benchmark");
        if (x.PendingTweaks > 0)
            Add(x.PendingTweaks == 1 ? "1 otimização recomendada desligada" : x.PendingTweaks + " otimizações recomendadas desligadas",
                "Ligue o que recomendamos para este PC; cada ajuste pode ser desfeito.", "Otimizar", "n-otimizacoes");
        if (x.DiskFreePercent is < 10)
            Add("Pouco espaço no disco", "Restam " + Math.Round(x.DiskFreeGb ?? 0) + " GB livres. O Impulso apaga o que é só temporário.", "Liberar espaço", "n-impulso");
        else if (x.JunkBytes is >= 500L * 1024 * 1024)
            Add("Dá para liberar " + BoostFormat.Bytes(x.JunkBytes.Value), "Cache e arquivos temporários que o Windows não precisa mais.", "Limpar", "n-impulso");
        if (x.StartupItems > 8)
            Add(x.StartupItems + " programas abrem com o Windows", "Desligue os que você não usa logo ao ligar, e o PC fica pronto mais rápido.", "Ver lista", "n-otimizacoes.inicializacao");
        if (x.BenchmarkBefore && !x.BenchmarkAfter && x.PendingTweaks == 0)
            Add("Meça o DEPOIS", "As otimizações estão ligadas: rode o benchmark de novo e compare com o ANTES.", "Medir o depois", "n-monitor.benchmark");
        if (!x.GameModeOn)
            Add("Ligue o Modo de Jogo", "Fecha o que atrapalha enquanto você joga e registra cada partida.", "Abrir Modo de Jogo", "n-jogos.modo");
        if (list.Count == 0)
            Add("Tudo em dia", "Nada urgente agora. O SuperPack avisa aqui quando algo mudar.", "", "");
        return list;
    }

    /// <summary>"hoje", "ontem", "há 5 dias", "há 2 meses" (vazio sem data).</summary>
    public static string Age(DateTime? when, DateTime now)
    {
        if (when is not { } w) return "";
        var days = (int)(now.Date - w.Date).TotalDays;
        return days <= 0 ? "hoje" : days == 1 ? "ontem" : days < 60 ? "há " + days + " dias" : "há " + days / 30 + " meses";
    }
}
