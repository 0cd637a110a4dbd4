namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Resultado de uma ferramenta de reparo: deu certo e o texto para mostrar.</summary>
public sealed record NetworkToolResult(bool Ok, string Message);

/// <summary>Reparos da rede do Windows: limpar o cache DNS, renovar o IP e reiniciar a pilha (Winsock e TCP/IP).</summary>
public sealed class NetworkTools
{
    private readonly CommandRunner _run;

    public NetworkTools(CommandRunner? runner = null) => _run = runner ?? DnsChanger.DefaultRunner;

    public NetworkToolResult FlushDns() =>
        Steps("Cache DNS limpo.", "Não foi possível limpar o cache DNS: ", ("ipconfig", "/flushdns"));

    public NetworkToolResult RenewIp() =>
        Steps("IP renovado.", "Não foi possível renovar o IP: ", ("ipconfig", "/release"), ("ipconfig", "/renew"));

    public NetworkToolResult ResetStack() =>
        Steps("Pilha de rede reiniciada. Reinicie o computador para concluir.", "Não foi possível reiniciar a pilha de rede: ",
            ("netsh", "winsock reset"), ("netsh", "int ip reset"));

    /// <summary>Roda os comandos em ordem e para no primeiro que falhar.</summary>
    private NetworkToolResult Steps(string ok, string fail, params (string File, string Args)[] steps)
    {
        foreach (var (file, args) in steps)
        {
            var (exit, output) = _run(file, args);
            if (exit != 0) return new(false, fail + (string.IsNullOrWhiteSpace(output) ? file + " retornou " + exit : output.Trim()));
        }
        return new(true, ok);
    }
}
