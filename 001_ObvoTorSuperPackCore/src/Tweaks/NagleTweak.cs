using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga o Nagle em cada interface de rede que tem endereço IP.
///
/// <para>
/// O Nagle é uma caixinha em cada interface, com dois números, que decide
/// se o Windows vai juntar pacotes pequenos antes de mandar. Ligar as
/// duas (valor 1) deixa o pacote sair na hora.
/// </para>
/// <para>
/// Antes de mudar, guarda o que era em cada interface, para devolver
/// depois.
/// </para>
/// </summary>
public sealed class NagleTweak : CommandTweak
{
    private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string Prefix = "nagle.";
    private static readonly string[] Names = ["TcpAckFrequency", "TCPNoDelay"];

    private static bool HasIp(object? v) => v switch
    {
        string s => s.Length > 0 && s != "0.0.0.0",
        string[] a => a.Any(x => !string.IsNullOrWhiteSpace(x) && x != "0.0.0.0"),
        _ => false
    };

    private static List<string> Active(CommandContext c) =>
        c.Reg.SubKeys(RegHive.LocalMachine, Interfaces)
         .Where(k => HasIp(c.Reg.Get(RegHive.LocalMachine, $"{Interfaces}\\{k}", "DhcpIPAddress")) ||
                     HasIp(c.Reg.Get(RegHive.LocalMachine, $"{Interfaces}\\{k}", "IPAddress")))
         .ToList();

    /// <summary>
    /// -1 stands for a missing or unreadable value, so it never equals 1 and is never stored as a
    /// real number.
    /// </summary>
    private static long V(CommandContext c, string iface, string name)
    {
        try { return Convert.ToInt64(c.Reg.Get(RegHive.LocalMachine, $"{Interfaces}\\{iface}", name) ?? -1); }
        catch { return -1; }
    }

    public override string? Unavailable(CommandContext c) =>
        Active(c).Count == 0 ? "Nenhuma conexão de rede com endereço IP foi encontrada." : null;

    public override TweakStatus Status(CommandContext c)
    {
        var ifaces = Active(c);
        if (ifaces.Count == 0) return TweakStatus.Off;        // não há o que mexer
        // Off only when no interface has either value at 1; any mix, such as one of two names set,
        // is Partial.
        var done = ifaces.Count(i => Names.All(n => V(c, i, n) == 1));
        return done == ifaces.Count ? TweakStatus.On
            : done == 0 && ifaces.All(i => Names.All(n => V(c, i, n) != 1)) ? TweakStatus.Off
            : TweakStatus.Partial;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var sb = new List<string>();
        foreach (var i in Active(c))
            foreach (var n in Names)
            {
                var v = V(c, i, n);
                sb.Add($@"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{i}" +
                       $"\n      {n}:  {(v == 1 ? "já está certo: 1" : $"agora: {(v < 0 ? "não existe" : v.ToString())}   →   fica: 1")}");
            }
        if (sb.Count == 0) sb.Add("Nenhuma conexão de rede com endereço IP foi encontrada.");
        return sb;
    }

    public override bool CanRevert(CommandContext c) => c.State.WithPrefix(Prefix).Count > 0;

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        foreach (var i in Active(c))
            foreach (var n in Names.Where(n => V(c, i, n) != 1))
            {
                // "-" marks a value that did not exist; revert deletes it instead of writing a
                // number. Key is "nagle.<iface>|<name>".
                c.State.Remember($"{Prefix}{i}|{n}", V(c, i, n) < 0 ? "-" : V(c, i, n).ToString());
                // Remember runs before Set so a crash between them still leaves a way back.
                c.Reg.Set(RegHive.LocalMachine, $@"{Interfaces}\{i}", n, RegKind.DWord, 1u);
            }
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var (key, value) in c.State.WithPrefix(Prefix))
        {
            var parts = key[Prefix.Length..].Split('|');
            var path = $@"{Interfaces}\{parts[0]}";
            // Interface and value name come from splitting the key, so an interface name
            // containing '|' would split wrongly.
            if (value == "-") c.Reg.Delete(RegHive.LocalMachine, path, parts[1]);
            else c.Reg.Set(RegHive.LocalMachine, path, parts[1], RegKind.DWord, uint.Parse(value));
            c.State.Remove(key);
        }
    }
}
