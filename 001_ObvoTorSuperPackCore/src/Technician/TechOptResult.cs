namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>O que a aplicação da Otimização Técnica fez, para a tela mostrar.</summary>
public sealed class TechOptResult
{
    public int TweaksOn { get; set; }
    public int ServicesOff { get; set; }
    public bool TimerInstalled { get; set; }
    public bool DiskRenamed { get; set; }
    public bool WindowsOldRemoved { get; set; }
    /// <summary>Etapas do script dos grupos de programas que rodaram sem falha.</summary>
    public int ProgramSteps { get; set; }
    public List<string> Errors { get; } = new();
    /// <summary>Ajustes e serviços que a tela marcava mas que não aplicaram nesta máquina.</summary>
    public List<string> Blocked { get; } = new();
    /// <summary>True quando o Desfazer não conseguiu voltar tudo; o Ok passa a refletir isso.</summary>
    public bool RestoreFailed { get; set; }

    /// <summary>
    /// An Undo that did not restore everything is not Ok even with an empty Errors list.
    /// </summary>
    public bool Ok => Errors.Count == 0 && !RestoreFailed;
    /// <summary>
    /// Each flag adds 1. So 10 tweaks, 3 services, the timer and 2 program steps give 16.
    /// </summary>
    public int Total => TweaksOn + ServicesOff
        + (TimerInstalled ? 1 : 0) + (DiskRenamed ? 1 : 0) + (WindowsOldRemoved ? 1 : 0) + ProgramSteps;
}
