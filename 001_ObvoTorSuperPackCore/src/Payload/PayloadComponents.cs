using System.Collections.Generic;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>
/// One installable component of the payload, with its file count and total size.
/// </summary>
public sealed class ComponentInfo
{
    public required string Name { get; init; }
    public int Files { get; set; }
    public long Bytes { get; set; }
}

/// <summary>
/// Buckets the payload tree into named components, by path.
///
/// A file is counted under the first component whose marker its path contains; files that match
/// none go to "Outros". Components without files are left out.
/// </summary>
public static class PayloadComponents
{
    /// <summary>Checked in order: the first matching component wins.</summary>
    private static readonly (string Name, string[] Markers)[] Rules =
    {
        ("Plano de energia e ajustes de Registro", new[] { "SOLRITRA.pow", ".reg", "FixarTaskbar.ps1", "FixMenuIniciar.cmd" }),
        ("Instaladores de programas", new[] { "7z2301-x64.msi", "K-Lite_", "VisualCppRedist_", "GoogleChromeStandaloneEnterprise64.msi" }),
        ("DirectX legado", new[] { "DirectX/", "DirectX\\" }),
        ("Perfil NVIDIA", new[] { "Nvidia Profile Inspector/", "Nvidia Profile Inspector\\" }),
        ("Utilitários", new[] { "DevManView.exe", "SetUserFTA.exe", "SOLRITRA Clean.exe", "HWiNFO64", "OCCT" }),
        ("Ferramentas de diagnóstico", new[] { "SOLRITRA Tools/", "SOLRITRA Tools\\" }),
    };

    public static IReadOnlyList<ComponentInfo> Summarize(IReadOnlyList<PayloadEntry> entries)
    {
        var rows = new List<ComponentInfo>();
        var lookup = new Dictionary<string, ComponentInfo>();
        foreach (var (name, _) in Rules)
        {
            var row = new ComponentInfo { Name = name };
            lookup[name] = row;
            rows.Add(row);
        }
        var other = new ComponentInfo { Name = "Outros" };

        // Matching is case-insensitive substring on the relative path, so a marker like ".reg"
        // also hits any path containing it.
        foreach (var entry in entries)
        {
            ComponentInfo target = other;
            foreach (var (name, markers) in Rules)
            {
                bool hit = markers.Any(m => entry.RelativePath.Contains(m, System.StringComparison.OrdinalIgnoreCase));
                if (hit) { target = lookup[name]; break; }
            }
            target.Files++;
            target.Bytes += entry.Size;
        }

        // "Outros" always comes last; rules with no files are then dropped, keeping the order of
        // Rules.
        if (other.Files > 0) rows.Add(other);
        rows.RemoveAll(c => c.Files == 0);
        return rows;
    }

    /// <summary>"12.3 MB" style size.</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int u = 0;
        // Stops at GB, so larger sizes show as big GB numbers; bytes print with no decimal, e.g.
        // 1536 gives "1.5 KB" (in the current culture's decimal style).
        while (size >= 1024 && u < units.Length - 1) { size /= 1024; u++; }
        return size.ToString(u == 0 ? "0" : "0.0") + " " + units[u];
    }
}
