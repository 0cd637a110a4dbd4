using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Acesso aos processos abertos. Abstrato => testável com fake.</summary>
public interface IProcessControl
{
    /// <summary>Nomes dos .exe abertos ("game.exe"), sem diferenciar maiúsculas.</summary>
    ISet<string> RunningExeNames();
    /// <summary>Fecha os processos com este nome de .exe (pede à janela, depois encerra). Quantos fechou.</summary>
    int Close(string exeName);
    /// <summary>Prioridade alta (ou de volta à normal) nos processos com este nome. Quantos mudou.</summary>
    int Prioritize(string exeName, bool high);
}

public sealed class RealProcessControl : IProcessControl
{
    public ISet<string> RunningExeNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try { set.Add(p.ProcessName + ".exe"); } catch { }   // processo que já saiu
            p.Dispose();
        }
        return set;
    }

    private static int Each(string exeName, Action<Process> act)
    {
        var n = 0;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            using (p)
                try { act(p); n++; } catch { }   // sem acesso ou já saiu
        return n;
    }

    public int Close(string exeName) => Each(exeName, p =>
    {
        // Quem tem janela recebe o pedido de fechar e tem 3 s para salvar.
        if (!(p.CloseMainWindow() && p.WaitForExit(3000))) p.Kill();
    });

    public int Prioritize(string exeName, bool high) =>
        Each(exeName, p => p.PriorityClass = high ? ProcessPriorityClass.High : ProcessPriorityClass.Normal);
}
