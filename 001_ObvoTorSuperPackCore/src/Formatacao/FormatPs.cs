using System.Text;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>
/// Helpers compartilhados entre a formatação completa e o deploy (ambos falam
/// com o Windows via PowerShell/DISM e conversam em JSON).
/// </summary>
internal static class FormatPs
{
    /// <summary>Aspas simples, do jeito que o PowerShell entende.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Script que para no primeiro erro e devolve a mensagem.</summary>
    public static string Guard(string body) =>
        "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; try { " + body +
        " } catch { Write-Output ('ERRO: ' + $_.Exception.Message); exit 1 }";

    /// <summary>Roda um script no PowerShell SEM interpolação (encoded command).</summary>
    public static CommandResult Run(ICommandRunner runner, string script, int timeoutMs = 120_000)
    {
        // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, so Encoding.Unicode is
        // required; quotes and $ in the script then never pass through command-line parsing.
        var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        return runner.Run("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs);
    }

    /// <summary>
    /// Guard's catch prints "ERRO:" and exits 1, but the marker is also checked because an error
    /// written to the output can come with exit code 0.
    /// </summary>
    public static bool Failed(CommandResult r) => r.TimedOut || r.ExitCode != 0 || r.Output.Contains("ERRO:", StringComparison.Ordinal);

    public static string ErrorText(CommandResult r)
    {
        if (r.TimedOut) return "O Windows demorou demais para responder.";
        var i = r.Output.IndexOf("ERRO:", StringComparison.Ordinal);
        // Skips the five characters of "ERRO:" so only the exception message is returned.
        var msg = i >= 0 ? r.Output[(i + 5)..] : r.Output;
        return string.IsNullOrWhiteSpace(msg) ? "Erro desconhecido (código " + r.ExitCode + ")." : msg.Trim();
    }

    /// <summary>Extrai o JSON do fim da saída (ignora ruído antes dele).</summary>
    public static JsonElement? Json(string output)
    {
        // Takes the first '{' through the last '}', so text printed before or after the object is
        // ignored; two separate objects in one output would make the slice invalid and return
        // null.
        var i = output.IndexOf('{');
        var j = output.LastIndexOf('}');
        if (i < 0 || j <= i) return null;
        try
        {
            using var doc = JsonDocument.Parse(output[i..(j + 1)]);
            // Clone is needed because the document is disposed when the method returns, and a bare
            // RootElement would then be unusable.
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Missing or null gives ""; numbers and booleans come back as their raw JSON text.
    /// </summary>
    public static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString())
            : "";

    /// <summary>
    /// Non-numeric values or values beyond the Int64 range give 0, not an exception.
    /// </summary>
    public static long Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    public static int Int(JsonElement e, string name, int dflt = 0)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : dflt;

    /// <summary>
    /// Also accepts the string "true" in any casing, since PowerShell sometimes serializes a bool
    /// as text.
    /// </summary>
    public static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString()!.Equals("true", StringComparison.OrdinalIgnoreCase)));
}
