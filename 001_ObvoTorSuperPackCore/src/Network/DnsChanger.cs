/*
 * Changes and restores the IPv4 DNS servers of a network adapter by running netsh through an
 * injectable runner, then confirming the result by reading the adapter's real state. Apply
 * validates its input and records the adapter's original DNS in a JSON backup keyed by adapter Id.
 * It then runs the netsh commands, polls until Windows reports the new primary, and flushes the
 * resolver cache. Restore uses that backup entry to return to the old static list, or to DHCP. It
 * drops the entry only after the change is confirmed. The runner, backup path, state reader and
 * polling settings are all constructor parameters, so tests can replace them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// Altera o DNS do adaptador via netsh e guarda backup do original pra poder
/// restaurar depois. Só usa executável fixo e nome de adaptador validado.
/// </summary>
public sealed class DnsChanger
{
    private readonly CommandRunner _run;
    private readonly string _backupPath;
    private readonly Func<string, (bool IsStatic, string[] DnsServers)> _readState;
    private readonly int _verifyAttempts;
    private readonly int _verifyDelayMs;

    public DnsChanger(
        CommandRunner? runner = null,
        string? backupPath = null,
        Func<string, (bool IsStatic, string[] DnsServers)>? readState = null,
        int verifyAttempts = 6,
        int verifyDelayMs = 500)
    {
        // The DefaultRunner method group converts to CommandRunner, so omitting a runner runs the
        // real netsh and ipconfig.
        _run = runner ?? DefaultRunner;
        // Resolves to a "backups" folder beside WorkDir, not inside it.
        _backupPath = backupPath ?? Path.Combine(SolritraInfo.WorkDir, "..", "backups", "dns-backup.json");
        _readState = readState ?? ReadRealState;
        // Clamped so that at least one state check always runs and the delay is never negative.
        _verifyAttempts = Math.Max(1, verifyAttempts);
        _verifyDelayMs = Math.Max(0, verifyDelayMs);
    }

    /// <summary>
    /// Returned when netsh exits with 0 but polling never sees the expected state.
    /// </summary>
    private const string NotAppliedMessage =
        "Os comandos foram aceitos, mas o Windows não mostra a mudança. Confirme que o SuperPack está rodando como administrador.";

    private static (bool IsStatic, string[] DnsServers) ReadRealState(string adapterId)
    {
        // An adapter that is no longer active reads as non-static with no servers. A DHCP restore
        // check passes in that case, but a static one fails.
        var adapter = NetworkAdapters.GetActive().FirstOrDefault(a => a.Id == adapterId);
        return adapter is null
            ? (false, Array.Empty<string>())
            : (adapter.DnsIsStatic, adapter.DnsServers);
    }

    /// <summary>Confere o estado real. O netsh pode voltar 0 sem o Windows mudar.</summary>
    private bool WaitForState(string adapterId, Func<(bool IsStatic, string[] DnsServers), bool> expected)
    {
        // With the defaults (6 attempts, 500 ms), this blocks the calling thread for at most 5
        // sleeps, about 2.5 s. There is no sleep after the final check.
        for (var attempt = 0; attempt < _verifyAttempts; attempt++)
        {
            if (expected(_readState(adapterId))) return true;
            if (attempt < _verifyAttempts - 1 && _verifyDelayMs > 0)
                Thread.Sleep(_verifyDelayMs);
        }

        return false;
    }

    /// <summary>Executa netsh/ipconfig real e devolve (exit, saída). Mockável nos testes.</summary>
    public static (int Exit, string Output) DefaultRunner(string file, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // The returned output is standard output followed by standard error in one string.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // A process still running after 20 s is killed and reported as exit -1, the same code
            // used when it cannot start.
            if (!p.WaitForExit(20_000)) { try { p.Kill(); } catch { } return (-1, "tempo esgotado"); }
            return (p.ExitCode, output.Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>
    /// Reads the backup file on every call, so it reflects changes made by other instances.
    /// </summary>
    public bool HasBackup(string adapterId) => LoadBackup().ContainsKey(adapterId);

    /// <summary>O DNS original (como estava ANTES da mudança), se houver backup.</summary>
    public (bool IsStatic, string[] DnsServers)? GetOriginal(string adapterId)
    {
        return LoadBackup().TryGetValue(adapterId, out var e)
            ? (e.WasStatic, e.Servers)
            : null;
    }

    /// <summary>Aplica os DNS informados no adaptador (com backup antes).</summary>
    public (bool Ok, string Message) Apply(AdapterInfo adapter, string primary, string? secondary)
    {
        if (!IsIPv4(primary)) return (false, "DNS primário inválido: " + primary);
        // A null or blank secondary is allowed and means only the primary is set.
        if (!string.IsNullOrWhiteSpace(secondary) && !IsIPv4(secondary!))
            return (false, "DNS secundário inválido: " + secondary);
        if (!IsSafeName(adapter.Name)) return (false, "Nome de adaptador não suportado.");

        var servers = string.IsNullOrWhiteSpace(secondary)
            ? new[] { primary }
            : new[] { primary, secondary! };

        // backup do original — só se ainda não tiver um com os MESMOS valores "aplicados"
        // (evita sobrescrever o backup real com algo que já é do SOLRITRA ou do DHCP)
        var backup = LoadBackup();
        if (!backup.TryGetValue(adapter.Id, out var existing) ||
            !SameSet(adapter.DnsServers, existing.Applied))
        {
            existing = new BackupEntry
            {
                Name = adapter.Name,
                WasStatic = adapter.DnsIsStatic,
                Servers = adapter.DnsServers,
                SavedAt = DateTime.Now
            };
        }
        existing.Applied = servers;
        backup[adapter.Id] = existing;
        // The backup is written before netsh runs, so the original survives even if the commands
        // fail partway.
        SaveBackup(backup);

        var (ok, err) = SetStatic(adapter.Name, servers);
        if (!ok) return (false, "Não foi possível aplicar o DNS: " + err);

        // Only the static flag and the first server are checked. The secondary is not verified.
        if (!WaitForState(adapter.Id, st => st.IsStatic && st.DnsServers.Length > 0 && st.DnsServers[0] == primary))
            return (false, NotAppliedMessage);

        // The flush result is ignored; the change is already confirmed.
        Flush();
        return (true, $"DNS aplicado em \"{adapter.Name}\": {string.Join(", ", servers)}");
    }

    /// <summary>Restaura o DNS original (do backup). Sem backup, volta pra DHCP.</summary>
    public (bool Ok, string Message) Restore(AdapterInfo adapter)
    {
        if (!IsSafeName(adapter.Name)) return (false, "Nome de adaptador não suportado.");

        var backup = LoadBackup();
        var hasBackup = backup.TryGetValue(adapter.Id, out var entry);

        bool ok;
        string err;
        // Goes to DHCP when there is no backup, when the original was not static, or when no
        // servers were recorded.
        if (!hasBackup || !entry!.WasStatic || entry.Servers.Length == 0)
            (ok, err) = SetDhcp(adapter.Name);
        else
            (ok, err) = SetStatic(adapter.Name, entry.Servers);

        if (!ok) return (false, "Não foi possível restaurar: " + err);

        var toStatic = hasBackup && entry!.WasStatic && entry.Servers.Length > 0;
        if (!WaitForState(adapter.Id,
            st => toStatic ? st.IsStatic && st.DnsServers.Length > 0 && st.DnsServers[0] == entry!.Servers[0]
                           : !st.IsStatic))
            return (false, NotAppliedMessage);

        // The entry stays when the restore fails or is not confirmed, so Restore can be retried
        // with the same original.
        if (hasBackup) { backup.Remove(adapter.Id); SaveBackup(backup); }

        Flush();
        var what = hasBackup && entry!.WasStatic && entry.Servers.Length > 0
            ? $"DNS fixo anterior ({string.Join(", ", entry.Servers)})"
            : "automático (DHCP)";
        return (true, $"DNS de \"{adapter.Name}\" restaurado: {what}.");
    }

    /// <summary>Sequência de argumentos netsh pra DNS estático. Exposta pra teste (sem executar).</summary>
    internal static IEnumerable<string> BuildStaticCommands(string adapterName, string[] servers)
    {
        // "set" replaces the whole list with the primary. Each extra server is then appended at
        // its 1-based position. Example: [a, b] gives "set … address=a", then "add … address=b
        // index=2".
        yield return $"interface ipv4 set dnsservers name=\"{adapterName}\" source=static address={servers[0]} validate=no";
        for (int i = 1; i < servers.Length; i++)
            yield return $"interface ipv4 add dnsservers name=\"{adapterName}\" address={servers[i]} index={i + 1} validate=no";
    }

    /// <summary>Argumento netsh pra voltar o DNS em DHCP. Exposta pra teste (sem executar).</summary>
    internal static string BuildDhcpCommand(string adapterName) =>
        $"interface ipv4 set dnsservers name=\"{adapterName}\" source=dhcp";

    private (bool Ok, string Err) SetStatic(string name, string[] servers)
    {
        // Stops at the first non-zero exit, and commands that already succeeded stay in effect.
        // Example: the primary is set even when adding the secondary fails.
        foreach (var args in BuildStaticCommands(name, servers))
        {
            var (exit, output) = _run("netsh", args);
            // If netsh printed nothing, the message falls back to the exit code.
            if (exit != 0) return (false, string.IsNullOrWhiteSpace(output) ? "netsh retornou " + exit : output);
        }
        return (true, "");
    }

    private (bool Ok, string Err) SetDhcp(string name)
    {
        var (exit, output) = _run("netsh", BuildDhcpCommand(name));
        return exit == 0 ? (true, "") : (false, string.IsNullOrWhiteSpace(output) ? "netsh retornou " + exit : output);
    }

    private void Flush() => _run("ipconfig", "/flushdns");

    private static bool IsIPv4(string s) =>
        IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// The name is placed inside double quotes in the netsh arguments, so quotes and control
    /// characters are refused.
    /// </summary>
    private static bool IsSafeName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Any(c => c == '"' || char.IsControl(c));

    private static bool SameSet(string[] a, string[] b) =>
        a.Length == b.Length && !a.Except(b).Any();

    // ----- backup em JSON -----

    private sealed class BackupEntry
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Whether the adapter had a fixed DNS before the first Apply. This decides between a
        /// static restore and DHCP.
        /// </summary>
        public bool WasStatic { get; set; }
        /// <summary>
        /// The adapter's DNS list as it was before the first Apply.
        /// </summary>
        public string[] Servers { get; set; } = Array.Empty<string>();
        /// <summary>
        /// The list written by the latest Apply. It is compared with the live state to tell whether
        /// Servers is still the true original.
        /// </summary>
        public string[] Applied { get; set; } = Array.Empty<string>();
        public DateTime SavedAt { get; set; }
    }

    private Dictionary<string, BackupEntry> LoadBackup()
    {
        try
        {
            if (!File.Exists(_backupPath)) return new Dictionary<string, BackupEntry>();
            // A missing file, JSON null or an unreadable file all yield an empty map, which
            // callers treat as having no backup.
            return JsonSerializer.Deserialize<Dictionary<string, BackupEntry>>(File.ReadAllText(_backupPath))
                   ?? new Dictionary<string, BackupEntry>();
        }
        catch { return new Dictionary<string, BackupEntry>(); }
    }

    private void SaveBackup(Dictionary<string, BackupEntry> data)
    {
        try
        {
            // GetFullPath resolves the ".." segment before the folder is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_backupPath))!);
            // Any write failure is swallowed, so Apply continues without a saved backup.
            File.WriteAllText(_backupPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
