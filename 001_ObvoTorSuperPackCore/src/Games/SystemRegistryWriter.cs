using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Escreve em chave do Windows que pertence ao SYSTEM (GraphicsDrivers, p. ex.)
/// mesmo o jogador rodando o SuperPack como Administrador comum. Cria uma tarefa
/// agendada rodando como SYSTEM que executa o `reg.exe`; o resultado é conferido
/// pelo check do chamador e a tarefa é sempre apagada no fim.
/// </summary>
public static class SystemRegistryWriter
{
    /// <summary>Chave mestra do SuperPack para tudo que toca HKLM/SYSTEM. Se false, nada é agendado.</summary>
    public static bool Enabled { get; set; } = true;
    /// <summary>PODE tentar: Enabled, Windows e processo rodando como Administrador.</summary>
    public static bool Available
    {
        // Only says the attempt is possible; the task can still fail.
        get
        {
            if (!Enabled) return false;
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var current = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    // So as chaves legitimas que o SuperPack precisa. Qualquer caracter fora disto recusa.
    private static readonly Regex SafeText = new(@"^[A-Za-z0-9_ .\-{}\\]+$", RegexOptions.Compiled);

    /// <summary>
    /// Monta o comando de escrita. Caminho, nome e texto passam pelo SafeText; fora dele volta null.
    /// </summary>
    public static string? BuildSetCommand(string path, string name, RegKind kind, object value)
    {
        if (!SafeText.IsMatch(path) || !SafeText.IsMatch(name)) return null;
        var core = $"reg.exe add \"HKLM\\{path}\" /v \"{name}\" ";
        return kind switch
        {
            RegKind.DWord => core + $"/t REG_DWORD /d {((uint)Convert.ToInt64(value)).ToString(System.Globalization.CultureInfo.InvariantCulture)} /f",
            RegKind.String => _StringArgOrNull(ToStr(value), "REG_SZ") is { } ok ? core + ok : null,
            _ => null, // so DWord/String
        };
    }

    // SafeText recusa aspas e caracteres de controle no texto.
    private static string? _StringArgOrNull(string s, string kind)
        => SafeText.IsMatch(s) ? $"/t {kind} /d \"{s}\" /f" : null;

    public static string? BuildDeleteCommand(string path, string name)
    {
        if (!SafeText.IsMatch(path) || !SafeText.IsMatch(name)) return null;
        return $"reg.exe delete \"HKLM\\{path}\" /v \"{name}\" /f";
    }

    private static string ToStr(object value) => Convert.ToString(value) ?? "";

    /// <summary>
    /// Escreve o valor na chave via tarefa agendada SYSTEM. Retorna true se a escrita FUNCIONOU
    /// (conferida pelo `check` do caller). exit==0 sozinho nao prova sucesso.
    /// </summary>
    public static bool TrySet(string path, string name, RegKind kind, object value, Func<bool> check)
    {
        var cmd = BuildSetCommand(path, name, kind, value);
        return cmd != null && Available && RunAsSystem(cmd, check);
    }

    public static bool TryDelete(string path, string name, Func<bool> check)
    {
        var cmd = BuildDeleteCommand(path, name);
        return cmd != null && Available && RunAsSystem(cmd, check);
    }

    /// <summary>
    /// Cria, roda, confere e SEMPRE apaga a tarefa (/F /TN único com GUID, nunca Delete por nome fixo).
    /// </summary>
    private static bool RunAsSystem(string regCommand, Func<bool> done)
    {
        // A unique name per call, so parallel writes never share or delete each other's task.
        var task = "SOLRITRA-Escrita-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The start time only satisfies /SC ONCE; the task is started right away by /Run.
            var onceAlready = new[] { "/Create", "/TN", task, "/SC", "ONCE", "/ST", "23:59", "/RU", "SYSTEM", "/RL", "HIGHEST", "/F", "/TR", "cmd /c " + regCommand };
            if (Schtasks(onceAlready) != 0) return false;
            if (Schtasks("/Run", "/TN", task) != 0) return false;
            // espera a conferência do caller antes de apagar a tarefa
            for (var i = 0; i < 40; i++)
            {
                Thread.Sleep(300);
                try { if (done()) return true; } catch { } // o check do caller pode jogar: nao deixa vazar Exception
            }
            return false;
        }
        catch { return false; }
        finally { try { Schtasks("/Delete", "/TN", task, "/F"); } catch { } } // tarefa NAO pode sobrar
    }

    private static int Schtasks(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // cada argumento vai separado pelo ArgumentList, sem passar por shell
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p == null) return -1;
        // Both streams are drained before waiting so a full pipe cannot block schtasks.
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        if (!p.WaitForExit(15_000)) { try { p.Kill(); } catch { } return -1; } // schtasks travado nao pode travar a app.
        return p.ExitCode;
    }
}
