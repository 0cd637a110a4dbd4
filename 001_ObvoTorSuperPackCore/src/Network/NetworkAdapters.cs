using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Um adaptador ligado com rota para a internet: nome, DNS em uso e se o DNS é fixo ou do DHCP.</summary>
public sealed class AdapterInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string[] DnsServers { get; init; } = [];
    public bool DnsIsStatic { get; init; }
    /// <summary>O roteador (gateway IPv4); null quando não há.</summary>
    public string? Gateway { get; init; }

    public string DnsText => DnsServers.Length == 0 ? "nenhum" : string.Join(", ", DnsServers);

    public override string ToString() => Name;
}

/// <summary>Lê os adaptadores do Windows que estão ligados e têm gateway IPv4; o DNS de cada um vem do netsh.</summary>
public static class NetworkAdapters
{
    public static IReadOnlyList<AdapterInfo> GetActive()
    {
        var list = new List<AdapterInfo>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var props = nic.GetIPProperties();
                var gw = props.GatewayAddresses.Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any));
                if (gw is null) continue;
                // "show dnsservers" diz se o DNS é do DHCP ("... DHCP:") ou fixo, e quais são, em qualquer idioma.
                var (exit, output) = DnsChanger.DefaultRunner("netsh", $"interface ipv4 show dnsservers name=\"{nic.Name}\"");
                var shown = exit == 0 ? Regex.Matches(output, @"\b\d{1,3}(\.\d{1,3}){3}\b").Cast<Match>().Select(m => m.Value).ToArray() : null;
                list.Add(new AdapterInfo
                {
                    Id = nic.Id,
                    Name = nic.Name,
                    Gateway = gw.ToString(),
                    DnsIsStatic = exit == 0 && !output.Contains("DHCP"),
                    DnsServers = shown ?? props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(),
                });
            }
        }
        catch { /* sem acesso às interfaces: lista vazia */ }
        return list;
    }
}
