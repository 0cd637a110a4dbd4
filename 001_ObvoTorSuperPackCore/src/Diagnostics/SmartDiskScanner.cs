/*
 * Runs smartctl with --scan -j to list devices, then with -a -j on each one to get its JSON
 * report, which Read turns into a graded DiskHealthInfo. Output with no JSON, or JSON that fails
 * to parse, is dropped. A device that cannot be read is left out rather than failing the scan.
 * Read is public and takes an already parsed element, so it works without running smartctl.
 */
using System.Text.Json;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>A saúde de um disco pelo SMART. Health é "SAUDÁVEL", "ATENÇÃO", "CRÍTICO" ou "DESCONHECIDO".</summary>
public sealed class DiskHealthInfo
{
    public string Device { get; init; } = "";
    public string Model { get; init; } = "";
    public string Health { get; init; } = "DESCONHECIDO";
    public string Temperature { get; init; } = "—";
    public string Life { get; init; } = "—";
    public string Hours { get; init; } = "Não informado";
    public string Details { get; init; } = "";
    public string AlertSummary { get; init; } = "";
}

/// <summary>Lê o SMART de cada disco com o smartctl (smartmontools), em JSON. Só lê: não inicia teste nenhum.</summary>
public static class SmartDiskScanner
{
    public static List<DiskHealthInfo> Scan(string smartctl)
    {
        var runner = new RealCommandRunner();
        var list = new List<DiskHealthInfo>();
        // The scan gets 30 seconds and each disk report 60; each JsonDocument is disposed at the
        // end of its scope.
        using var scan = Parse(runner.Run(smartctl, "--scan -j", 30_000).Output);
        if (scan is null || !scan.RootElement.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var dev in devices.EnumerateArray())
        {
            var name = Str(dev, "name");
            if (name.Length == 0) continue;
            var type = Str(dev, "type");
            // The type from the scan is passed back with -d when present, and the device name is
            // quoted, for example -a -j -d nvme "/dev/nvme0".
            using var doc = Parse(runner.Run(smartctl, "-a -j " + (type.Length > 0 ? "-d " + type + " " : "") + "\"" + name + "\"", 60_000).Output);
            if (doc is not null) list.Add(Read(name, doc.RootElement));
        }
        return list;
    }

    private static JsonDocument? Parse(string output)
    {
        // Skips any text before the first '{' so leading output does not break parsing; no brace
        // or invalid JSON gives null.
        try { return output.IndexOf('{') is var i and >= 0 ? JsonDocument.Parse(output[i..]) : null; }
        catch { return null; }
    }

    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Walks a property path such as ("temperature", "current") and returns null if a step is not
    /// an object, a property is missing, or the end is not a whole number that fits in a long.
    /// </summary>
    private static long? Num(JsonElement e, params string[] path)
    {
        foreach (var p in path)
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return null;
        return e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? n : null;
    }

    /// <summary>Um disco lido pelo smartctl -a -j.</summary>
    public static DiskHealthInfo Read(string device, JsonElement j)
    {
        var model = new[] { Str(j, "model_name"), Str(j, "scsi_model_name"), Str(j, "model_family") }.FirstOrDefault(s => s.Length > 0) ?? device;
        bool? passed = j.TryGetProperty("smart_status", out var ss) && ss.TryGetProperty("passed", out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? p.GetBoolean() : null;
        var temp = Num(j, "temperature", "current");
        var hours = Num(j, "power_on_time", "hours");

        // Atributos ATA por id: (valor normalizado, valor bruto).
        var attrs = new Dictionary<long, (long Value, long Raw)>();
        // A later row with the same id overwrites an earlier one.
        if (j.TryGetProperty("ata_smart_attributes", out var ata) && ata.TryGetProperty("table", out var table) && table.ValueKind == JsonValueKind.Array)
            foreach (var a in table.EnumerateArray())
                if (Num(a, "id") is { } id) attrs[id] = (Num(a, "value") ?? 0, Num(a, "raw", "value") ?? 0);
        long Raw(long id) => attrs.TryGetValue(id, out var a) ? a.Raw : 0;

        // Without an NVMe log this is a default element whose kind is Undefined, so every Num on
        // it returns null.
        var nvme = j.TryGetProperty("nvme_smart_health_information_log", out var log) ? log : default;
        // NVMe percentage_used wins: 7 used gives 93 and 120 gives 0. Otherwise life is the
        // normalized value of the first of ids 231, 202, 169 and 177 that is present, or null.
        long? life = Num(nvme, "percentage_used") is { } used ? Math.Max(0, 100 - used)
                   : new long[] { 231, 202, 169, 177 }.Where(attrs.ContainsKey).Select(id => (long?)attrs[id].Value).FirstOrDefault();

        var critical = new List<string>();
        var alerts = new List<string>();
        if (passed == false) critical.Add("o próprio disco avisa que vai falhar (SMART reprovado)");
        if (Num(nvme, "critical_warning") is > 0) critical.Add("aviso crítico do NVMe");
        if (Num(nvme, "available_spare") is { } spare && Num(nvme, "available_spare_threshold") is { } th && spare < th) critical.Add("área reserva esgotada");
        if (Raw(5) > 0) alerts.Add(Raw(5) + " setores realocados");
        if (Raw(197) > 0) alerts.Add(Raw(197) + " setores pendentes");
        if (Raw(198) > 0) alerts.Add(Raw(198) + " setores ilegíveis");
        if (Num(nvme, "media_errors") is > 0 and var media) alerts.Add(media + " erros de mídia");
        if (life is <= 10) alerts.Add("vida útil no fim (" + life + "%)");
        if (temp is >= 60) alerts.Add("temperatura alta (" + temp + " °C)");

        // Critical beats alerts, and a passed status matters only when nothing was found: passed
        // true with raw 8 for id 5 gives "ATENÇÃO" and "Alertas: 8 setores realocados.".
        var health = critical.Count > 0 ? "CRÍTICO" : alerts.Count > 0 ? "ATENÇÃO" : passed == true ? "SAUDÁVEL" : "DESCONHECIDO";
        var capacity = Num(j, "user_capacity", "bytes");
        var protocol = j.TryGetProperty("device", out var d) ? Str(d, "protocol") : "";
        return new DiskHealthInfo
        {
            Device = device,
            Model = model,
            Health = health,
            Temperature = temp is { } t ? t + " °C" : "—",
            Life = life is { } l ? l + "%" : "—",
            Hours = hours is { } h ? h.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " h" : "Não informado",
            Details = string.Join(" · ", new[] { device, protocol, Str(j, "serial_number").Length > 0 ? "série " + Str(j, "serial_number") : "",
                          capacity is > 0 ? Formatacao.FormatDiagnostics.Gb(capacity.Value) : "" }.Where(s => s.Length > 0)),
            AlertSummary = critical.Concat(alerts).Any() ? "Alertas: " + string.Join("; ", critical.Concat(alerts)) + "." : passed == null ? "O disco não informou o estado SMART." : "Nenhum alerta SMART.",
        };
    }
}
