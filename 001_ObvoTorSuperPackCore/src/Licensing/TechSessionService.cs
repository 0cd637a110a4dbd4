using System.Text;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Sessão de atendimento técnico: libera o modo Técnico por algumas horas, só neste PC, com o
/// código que o técnico gera a partir do ID do computador. O código é
/// <c>base64url(JSON {machineId, expiresUtc}) "." base64url(assinatura)</c>, assinado pela mesma chave
/// do entitlement; sem assinatura que confira, nada é liberado. O código fica guardado e é
/// conferido de novo a cada leitura, então editar o arquivo não libera nada.
/// </summary>
public sealed class TechSessionService
{
    public static TechSessionService Shared { get; set; } = new();

    public sealed record Session(DateTime ExpiresUtc);

    private readonly string _path;
    private readonly string? _machineId;
    private readonly Func<DateTime> _now;

    public TechSessionService(string? path = null, string? machineId = null, Func<DateTime>? now = null)
    {
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "atendimento.txt");
        _machineId = machineId;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>A sessão em vigor, ou null (sem código, código vencido ou que não confere).</summary>
    public Session? Current
    {
        get
        {
            try { return File.Exists(_path) && Check(File.ReadAllText(_path), out var s) == null ? s : null; }
            catch { return null; }
        }
    }

    public bool IsActive => Current != null;

    public (bool Ok, string Message) Unlock(string code)
    {
        code = new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (code.Length == 0) return (false, "Cole o código que o técnico passou.");
        var error = Check(code, out var session);
        if (error != null) return (false, error);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, code);
        }
        catch (Exception ex) { return (false, "Não consegui guardar a sessão: " + ex.Message); }
        return (true, $"Modo técnico liberado até {session!.ExpiresUtc.ToLocalTime():HH:mm} (neste PC).");
    }

    public void Conclude()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    /// <summary>Null quando o código vale; senão a frase do porquê.</summary>
    private string? Check(string code, out Session? session)
    {
        session = null;
        var parts = code.Trim().Split('.');
        string payload;
        try { payload = parts.Length == 2 ? Encoding.UTF8.GetString(B64(parts[0])) : ""; }
        catch { payload = ""; }
        if (payload.Length == 0 || !Entitlement.Verify(payload, parts[1]))
            return "Código inválido: confira se colou o código inteiro, sem cortar.";
        string? machine;
        DateTime expires;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            machine = doc.RootElement.GetProperty("machineId").GetString();
            expires = doc.RootElement.GetProperty("expiresUtc").GetDateTime().ToUniversalTime();
        }
        catch { return "Código inválido: confira se colou o código inteiro, sem cortar."; }
        if (!string.Equals(machine, _machineId ?? MachineId.Current, StringComparison.OrdinalIgnoreCase))
            return "Este código é de outro computador. Passe ao técnico o ID que aparece aqui.";
        if (expires <= _now()) return "Este código já venceu. Peça um novo ao técnico.";
        session = new Session(expires);
        return null;
    }

    private static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
