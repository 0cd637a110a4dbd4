using System.Diagnostics.Eventing.Reader;
using System.Runtime.CompilerServices;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Um registro do log de eventos do Windows, como veio (provedor, id, hora local, texto e propriedades).</summary>
public sealed class RawWinEvent
{
    public DateTime TimeLocal { get; init; }
    public string Provider { get; init; } = "";
    public int Id { get; init; }
    public string? Message { get; init; }
    public string[] Props { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Lê o log "System" do Windows entre duas horas locais, só os provedores que
/// <see cref="TechErrorAnalysis.Wanted"/> aceita. Falha de leitura fica em <see cref="LastError"/>.
/// </summary>
public sealed class WinEventSource : IWinEventSource
{
    public string? LastError { get; private set; }

    public IReadOnlyList<RawWinEvent> Read(DateTime fromLocal, DateTime toLocal)
    {
        LastError = null;
        var list = new List<RawWinEvent>();
        try { ReadSystemLog(fromLocal, toLocal, list); }
        catch (Exception ex) { LastError = ex.Message; }
        return list;
    }

    /// <summary>À parte, para a falta do leitor de eventos (fora do Windows) cair no catch de <see cref="Read"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReadSystemLog(DateTime fromLocal, DateTime toLocal, List<RawWinEvent> list)
    {
        var from = fromLocal.ToUniversalTime().ToString("o");
        var to = toLocal.ToUniversalTime().ToString("o");
        var query = new EventLogQuery("System", PathType.LogName,
            $"*[System[TimeCreated[@SystemTime>='{from}' and @SystemTime<='{to}']]]");
        using var reader = new EventLogReader(query);
        for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
            using (rec)
            {
                if (!TechErrorAnalysis.Wanted(rec.ProviderName, rec.Id)) continue;
                string? msg;
                try { msg = rec.FormatDescription(); } catch { msg = null; }
                list.Add(new RawWinEvent
                {
                    TimeLocal = rec.TimeCreated ?? fromLocal,
                    Provider = rec.ProviderName,
                    Id = rec.Id,
                    Message = msg,
                    Props = rec.Properties.Select(p => Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "").ToArray(),
                });
            }
    }
}
