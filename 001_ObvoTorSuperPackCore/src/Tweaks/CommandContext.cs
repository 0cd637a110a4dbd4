using System.Text;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>O que um ajuste por comando usa: programas, registro, o estado para desfazer e o PowerShell.</summary>
public sealed class CommandContext
{
    public ICommandRunner Runner { get; }
    public IRegistryAccess Reg { get; }
    public CommandStateStore State { get; }

    public CommandContext(ICommandRunner runner, IRegistryAccess reg, CommandStateStore state)
    {
        Runner = runner;
        Reg = reg;
        State = state;
    }

    public static CommandContext Real() => new(new RealCommandRunner(), new RealRegistry(), new CommandStateStore());

    /// <summary>Pasta das cópias de segurança (o banco de perfis da NVIDIA, por exemplo).</summary>
    public string BackupDir => Path.Combine(SolritraInfo.ProgramDataDir, "backups");

    /// <summary>Pasta do banco de perfis do driver NVIDIA.</summary>
    public string DrsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NVIDIA Corporation", "Drs");

    /// <summary>Roda o script (sem interpolação: vai codificado) e devolve o código e o texto.</summary>
    public CommandResult PsRun(string script, int timeoutMs = 60000)
        => Runner.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                                         + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), timeoutMs);

    /// <summary>Só o texto que o script escreveu.</summary>
    public string Ps(string script, int timeoutMs = 60000) => PsRun(script, timeoutMs).Output ?? "";

    /// <summary>Um arquivo dos arquivos preparados do SuperPack, ou null.</summary>
    public string? PayloadFile(string relative) => ToolLocator.FindPayloadFile(relative);

    public CpuTopology Topology() => CpuTopologyReader.Read();

    /// <summary>Nome da placa de vídeo (a primeira da classe Display no registro), ou "".</summary>
    public string GpuName()
    {
        const string Display = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        foreach (var sub in Reg.SubKeys(RegHive.LocalMachine, Display))
            if (Convert.ToString(Reg.Get(RegHive.LocalMachine, Display + "\\" + sub, "DriverDesc")) is { Length: > 0 } name)
                return name;
        return "";
    }

    /// <summary>Entre aspas simples, do jeito que o PowerShell entende.</summary>
    public static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Desfaz o \uXXXX que os scripts usam para nomes fora do ASCII e para a barra invertida.</summary>
    public static string Unesc(string s)
        => Regex.Replace(s, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
}
