using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>Um monitor como o Windows o vê: o id do adaptador é que identifica a placa
/// em notebook híbrido (Intel + NVIDIA), porque o nome de exibição volta igual nos dois.</summary>
public sealed record DisplayTarget(string DeviceName, string Monitor, string Adapter,
    string AdapterId, bool Primary)
{
    /// <summary>
    /// Strips the "\\.\" device prefix, e.g. "\\.\DISPLAY1" gives "Monitor (DISPLAY1)".
    /// </summary>
    public string Label => (Monitor.Length > 0 ? Monitor : "Tela") + " (" + DeviceName.Replace(@"\\.\", "") + ")";

    /// <summary>Fabricante do adaptador, pelo VEN do id e, na falta dele, pelo nome.</summary>
    public string Vendor
    {
        get
        {
            // Id and name are joined so a missing VEN still falls back to the name; order matters,
            // as NVIDIA is checked before AMD and Intel.
            var s = (AdapterId + " " + Adapter).ToUpperInvariant();
            if (s.Contains("VEN_10DE") || s.Contains("NVIDIA")) return "NVIDIA";
            if (s.Contains("VEN_1002") || s.Contains("AMD") || s.Contains("RADEON")) return "AMD";
            if (s.Contains("VEN_8086") || s.Contains("INTEL")) return "Intel";
            // Empty when no known vendor is recognised.
            return "";
        }
    }
}

/// <summary>Faixa REAL de saturação do driver: esta é a base de toda a régua.</summary>
public readonly record struct SaturationInfo(int Current, int Min, int Max);
