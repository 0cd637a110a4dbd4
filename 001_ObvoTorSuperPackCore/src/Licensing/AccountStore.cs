using System.Security.Cryptography;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Conta logada, selada no Windows com DPAPI (escopo: esta máquina).
/// Último estado válido guarda também a assinatura = prova de vida pra rodar offline.
/// </summary>
public sealed class AccountStore
{
    private readonly string? _pathOverride;

    public AccountStore(string? path = null) => _pathOverride = path;

    /// <summary>
    /// Precedence: constructor path, then the provider, then a path resolved once and cached for
    /// the whole process.
    /// </summary>
    private string FilePath => _pathOverride ?? DefaultPathProvider?.Invoke() ?? (_defaultPath ??= ResolvePath());

    /// <summary>Pasta atual do app.</summary>
    public static Func<string>? DefaultPathProvider;

    private static string? _defaultPath;

    private static string ResolvePath()
    {
        // Prefere a pasta de dados do app; se não der pra gravar lá, usa o LocalAppData.
        try
        {
            Directory.CreateDirectory(SolritraInfo.ProgramDataDir);
            // Writing and deleting an empty probe file tests write access, since creating the
            // folder alone doesn't prove the app can write files there.
            var probe = Path.Combine(SolritraInfo.ProgramDataDir, ".w");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return Path.Combine(SolritraInfo.ProgramDataDir, "account.dat");
        }
        catch { /* cai no fallback abaixo */ }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLRITRA");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "account.dat");
    }

    public sealed class Data
    {
        public string Email { get; set; } = "";
        public string Token { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string EntitlementJson { get; set; } = "";
        public string EntitlementSig { get; set; } = "";
        public DateTime LastGoodUtc { get; set; }
    }

    public Data? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // LocalMachine scope means any user on this machine can unseal the file; the MachineId
            // check below ties it to this machine.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.LocalMachine);
            var data = JsonSerializer.Deserialize<Data>(plain);
            // Selo de outra máquina (cópia de rede/disco clonado) vira nada.
            return data is { MachineId: var mid, Token.Length: > 0 } && mid == MachineId.Current ? data : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(Data data)
    {
        try
        {
            // FilePath always includes a directory, so the null-forgiving operator holds here.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(data);
            File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine));
        }
        catch { /* sem permissão → só não guarda */ }
    }

    public void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
