using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// ID deste computador: hash do MachineGuid do Windows (ou do nome da máquina, sem ele). Vai para o
/// servidor de licença, sela o account.dat e é o que o cliente passa ao técnico.
/// </summary>
public static class MachineId
{
    private static string? _current;

    public static string Current => _current ??= Compute();

    private static string Compute()
    {
        string? seed = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            seed = key?.GetValue("MachineGuid") as string;
        }
        catch { /* sem acesso ao registro: cai no nome da máquina */ }
        if (string.IsNullOrWhiteSpace(seed)) seed = Environment.MachineName;

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("SOLRITRA|" + seed!.Trim().ToUpperInvariant()));
        var hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
        // 20 hex digits in groups of 4: "1A2B-3C4D-5E6F-7A8B-9C0D".
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
