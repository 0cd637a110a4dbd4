using System.Management;

namespace ObvoTor.SuperPack.Core.Health;

/// <summary>
/// Idade do driver de vídeo, lida pelo WMI (Win32_VideoController). Driver
/// antigo é fonte comum de quedas, travadas e telas azuis.
/// </summary>
public static class GpuDriverAge
{
    /// <summary>Dias desde a data do driver da GPU dedicada; null se não deu pra ler.</summary>
    public static int? Days(DateTime? nowOverride = null)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, DriverDate FROM Win32_VideoController");
            using var gpus = searcher.Get();

            DateTime? mais = null;
            var preferida = false;
            // Entries with no DriverDate or with Basic, Remote or Virtual in the name are skipped,
            // so a machine with only those returns null.
            foreach (var gpu in gpus.Cast<ManagementBaseObject>())
            {
                var nome = Convert.ToString(gpu["Name"]) ?? "";
                var raw = Convert.ToString(gpu["DriverDate"]) ?? "";
                if (raw.Length == 0) continue;
                if (nome.Contains("Basic", StringComparison.OrdinalIgnoreCase) ||
                    nome.Contains("Remote", StringComparison.OrdinalIgnoreCase) ||
                    nome.Contains("Virtual", StringComparison.OrdinalIgnoreCase)) continue;

                var data = ManagementDateTimeConverter.ToDateTime(raw);
                // Radeon names containing Graphics count as integrated. "Arc" is a plain substring
                // test, so any name containing it counts as dedicated.
                var dedicada = nome.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                               (nome.Contains("Radeon", StringComparison.OrdinalIgnoreCase) &&
                                !nome.Contains("Graphics", StringComparison.OrdinalIgnoreCase)) ||
                               nome.Contains("Arc", StringComparison.OrdinalIgnoreCase);
                // prefere a GPU dedicada sobre a integrada; entre iguais, fica a primeira encontrada
                if (mais is null || (dedicada && !preferida))
                {
                    mais = data;
                    preferida = dedicada;
                }
            }
            if (mais is null) return null;
            // Clamped at 0 so a driver dated after the clock never gives negative days; partial
            // days are truncated.
            return Math.Max(0, (int)((nowOverride ?? DateTime.Now) - mais.Value).TotalDays);
        }
        catch { return null; }
    }
}
