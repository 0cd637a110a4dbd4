using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Os DNS salvos pelo usuário (grupo "Meus DNS"), num JSON na pasta history.</summary>
public sealed class DnsCustomStore
{
    private readonly string _path;

    public DnsCustomStore(string? path = null) =>
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "dns-personalizados.json");

    /// <summary>Arquivo ausente ou corrompido vira lista vazia.</summary>
    public List<CustomDns> Load()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<CustomDns>>(File.ReadAllText(_path)) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>Salva (ou troca, pelo nome) um DNS. Devolve null se salvou, ou a mensagem do erro.</summary>
    public string? Add(string name, string primary, string secondary)
    {
        name = (name ?? "").Trim();
        primary = (primary ?? "").Trim();
        secondary = (secondary ?? "").Trim();
        if (name.Length == 0) return "Dê um nome ao DNS para salvar na lista.";
        if (DnsProviders.IsBuiltInName(name)) return "Esse nome já é de um DNS da lista. Escolha outro.";
        if (!IsIPv4(primary)) return "DNS primário inválido: " + primary;
        if (secondary.Length > 0 && !IsIPv4(secondary)) return "DNS secundário inválido: " + secondary;
        var list = Load();
        list.RemoveAll(x => x.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
        list.Add(new CustomDns { Name = name, Primary = primary, Secondary = secondary });
        return Save(list) ? null : "Não consegui salvar a lista.";
    }

    /// <summary>Tira da lista pelo nome; false se não achou ou não conseguiu gravar.</summary>
    public bool Remove(string name)
    {
        var list = Load();
        return list.RemoveAll(x => x.Name.Equals((name ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase)) > 0 && Save(list);
    }

    private bool Save(List<CustomDns> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch { return false; }
    }

    private static bool IsIPv4(string s) =>
        IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
}
