/*
 * Records a technician's remote support sessions. RemoteAttendanceService checks the customer's
 * RustDesk ID and password, starts the RustDesk program with --connect and --password arguments,
 * and keeps at most one open session in Active until EndActive closes it. Each start and each end
 * goes through AttendanceStore.Put. Put reloads the JSON list, replaces or prepends the record by
 * Id and rewrites the whole file, so the file always holds the latest state and nothing is cached
 * in memory. The password goes only to the launched process and is never placed in a record.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Support;

/// <summary>Um atendimento remoto no histórico do técnico. A senha nunca é guardada.</summary>
public sealed class AttendanceRecord
{
    /// <summary>
    /// A new 32-character hex Guid with no dashes ("N" format); Put, SetNotes and Delete find
    /// records by this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Customer { get; set; } = "";
    /// <summary>Só os dígitos do ID do RustDesk do cliente.</summary>
    public string RemoteId { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime StartedLocal { get; set; }
    public DateTime? EndedLocal { get; set; }

    /// <summary>Null enquanto o atendimento não terminou.</summary>
    [JsonIgnore] public TimeSpan? Duration => EndedLocal - StartedLocal;
}

/// <summary>Histórico dos atendimentos, só neste PC (history\atendimentos.json), do mais novo ao mais antigo.</summary>
public sealed class AttendanceStore
{
    private readonly string _path;

    public AttendanceStore(string? path = null) =>
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "atendimentos.json");

    public List<AttendanceRecord> Load()
    {
        // A missing file, a JSON body of null, or any read or parse error all give an empty list.
        // The next Edit then writes that empty list back, replacing the old file.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<AttendanceRecord>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { return new(); }
    }

    /// <summary>Grava o registro: troca o de mesmo Id ou entra no topo.</summary>
    public void Put(AttendanceRecord r) => Edit(list =>
    {
        var i = list.FindIndex(x => x.Id == r.Id);
        // A record that already exists keeps its position; a new one goes in at index 0, so the
        // list stays newest first.
        if (i >= 0) list[i] = r; else list.Insert(0, r);
    });

    public void SetNotes(string id, string notes) => Edit(list =>
    {
        // Every record with that Id gets the trimmed notes. An unknown Id changes nothing, but the
        // file is still rewritten.
        foreach (var r in list.Where(x => x.Id == id)) r.Notes = notes.Trim();
    });

    public void Delete(string id) => Edit(list => list.RemoveAll(x => x.Id == id));

    /// <summary>
    /// Each edit reads the file fresh, applies the change to that copy and writes the whole list
    /// back. Directory or write failures are swallowed, so callers never learn whether the save
    /// worked.
    /// </summary>
    private void Edit(Action<List<AttendanceRecord>> change)
    {
        var list = Load();
        change(list);
        try
        {
            // GetFullPath comes first so that a bare relative file name still yields a parent
            // directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(list));
        }
        catch { /* histórico é detalhe */ }
    }
}

public sealed class AttendanceResult
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public AttendanceRecord Record { get; init; } = null!;
}

/// <summary>
/// O lado do técnico no acesso remoto: conecta ao ID e à senha que o cliente passou, pelo RustDesk
/// (<c>--connect ID --password SENHA</c>), e guarda o atendimento no histórico.
/// </summary>
public sealed class RemoteAttendanceService
{
    private readonly Action<string, string> _launch;

    public RemoteSupportService Remote { get; }
    public AttendanceStore Store { get; }
    public AttendanceRecord? Active { get; private set; }

    public RemoteAttendanceService(RemoteSupportService? remote, AttendanceStore? store, Action<string, string>? launch)
    {
        Remote = remote ?? RemoteSupportService.Shared;
        Store = store ?? new AttendanceStore();
        // The default launcher starts the executable directly, without the shell, and disposes the
        // Process handle at once; RustDesk is neither awaited nor watched.
        _launch = launch ?? ((exe, args) => Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })?.Dispose());
    }

    public bool IsReady() => Remote.IsReady();

    public Task<RemoteResult> PrepareAsync(IProgress<double>? progress, CancellationToken ct) =>
        Remote.PrepareAsync(progress, ct);

    public AttendanceResult Connect(string customer, string id, string password)
    {
        // Only one active session is allowed; EndActive must run before another Connect succeeds.
        if (Active != null) return Fail("Encerre o atendimento atual antes de conectar a outro cliente.");
        // Keeps only the digits, so "123 456 789" becomes "123456789" (9 digits, accepted). A null
        // id counts as empty and fails the length check.
        var digits = new string((id ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length is < 6 or > 12) return Fail("Digite o ID do cliente (de 6 a 12 números).");
        if (string.IsNullOrWhiteSpace(password)) return Fail("Digite a senha que o cliente passou.");
        var exe = Remote.ProgramPath();
        if (exe.Length == 0) return Fail("O RustDesk ainda não está preparado neste PC. Clique em Baixar o RustDesk.");
        // Double quotes are removed from the trimmed password so it stays inside the quoted
        // argument; for example ab"c becomes --password "abc".
        try { _launch(exe, "--connect " + digits + " --password \"" + password.Trim().Replace("\"", "") + "\""); }
        catch (Exception ex) { return Fail("Não consegui abrir o RustDesk: " + ex.Message); }

        // The record is created only after the launch returns without throwing. A failed launch
        // leaves Active null and writes nothing to the history.
        Active = new AttendanceRecord { Customer = (customer ?? "").Trim(), RemoteId = digits, StartedLocal = DateTime.Now };
        Store.Put(Active);
        return new AttendanceResult { Ok = true, Record = Active };
    }

    public AttendanceResult EndActive(string notes)
    {
        // Binding Active to rec lets the steps below work on the same object after Active is
        // cleared.
        if (Active is not { } rec) return Fail("Nenhum atendimento em andamento.");
        rec.EndedLocal = DateTime.Now;
        rec.Notes = (notes ?? "").Trim();
        // The record has the same Id that Connect saved, so Put replaces the entry in place and
        // does not add a second one.
        Store.Put(rec);
        Active = null;
        return new AttendanceResult { Ok = true, Record = rec };
    }

    /// <summary>"em andamento", "menos de 1 min", "25 min" ou "1 h 05 min".</summary>
    public static string FormatDuration(TimeSpan? d)
    {
        if (d is not { } t) return "em andamento";
        if (t.TotalMinutes < 1) return "menos de 1 min";
        // For example, 65 minutes gives "1 h 05 min" (hours truncated, minutes padded to two
        // digits), 25.9 minutes gives "25 min" and 59 seconds gives "menos de 1 min".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min" : $"{(int)t.TotalMinutes} min";
    }

    private static AttendanceResult Fail(string error) => new() { Ok = false, Error = error };
}
