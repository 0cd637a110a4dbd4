/*
 * Collects sensor readings by id and keeps per-sensor statistics, with no locking of its own, so
 * every call must be serialized by the caller. Update filters out non-finite values, creates a
 * sensor the first time an id appears, and feeds each value into it. Snapshot returns the sensors
 * sorted for display. Summary picks the panel's headline CPU, GPU and RAM figures by matching
 * candidate names. ToCsv turns a sensor list into a semicolon-separated report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>
    /// Tabela de leituras: só ACUMULA as amostras vindas da fonte de sensores (ITechSensorSource).
    /// Guarda, por sensor, o valor atual + mín/máx/média ao longo da sessão.
    /// Não lê o Windows nem chuta valor.
    /// </summary>
    public sealed class TechSensorTable
    {
        /// <summary>
        /// Number of distinct ids seen so far, not the number of readings.
        /// </summary>
        public int Count => _order.Count;

        /// <summary>
        /// Both collections hold the same TechSensor instances: the dictionary for lookup by id,
        /// the list to keep first-seen order.
        /// </summary>
        private readonly Dictionary<string, TechSensor> _byId = new Dictionary<string, TechSensor>();
        private readonly List<TechSensor> _order = new List<TechSensor>();

        public void Update(IEnumerable<TechReading> readings)
        {
            foreach (var r in readings)
            {
                // NaN and infinity never reach the statistics; an id whose readings are all
                // non-finite never gets a row.
                if (double.IsNaN(r.Value) || double.IsInfinity(r.Value))
                {
                    continue;
                }
                // Part, Group, Category, Name and Unit are fixed by the first reading of an id.
                // Later readings with the same id but other labels only contribute their value.
                if (!_byId.TryGetValue(r.Id, out var s))
                {
                    s = new TechSensor
                    {
                        Id = r.Id,
                        Part = r.Part,
                        Group = r.Group,
                        Category = r.Category,
                        Name = r.Name,
                        Unit = r.Unit
                    };
                    _byId[r.Id] = s;
                    _order.Add(s);
                }
                s.Add(r.Value);
            }
        }

        /// <summary>
        /// Sensors stay in the table; only each one's statistics are reset.
        /// </summary>
        public void ResetStats()
        {
            foreach (var s in _order) s.ResetStats();
        }

        public List<TechSensor> Snapshot()
        {
            // Sort order is part rank, then group (culture-aware, ignoring case), then category
            // rank, then natural name order. LINQ OrderBy is stable, so full ties keep first-seen
            // order.
            return _order
                .Select(s => s.Clone())
                .OrderBy(s => GroupRank(s))                       // CPU, memória, GPU, placa-mãe, discos
                .ThenBy(s => s.Group, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(s => CategoryRank(s.Category))
                .ThenBy(s => s.Name, NaturalComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Parts not listed rank 5, after storage.
        /// </summary>
        private static int GroupRank(TechSensor s)
        {
            switch (s.Part)
            {
                case TechPart.Cpu: return 0;
                case TechPart.Memory: return 1;
                case TechPart.Gpu: return 2;
                case TechPart.Board: return 3;
                case TechPart.Storage: return 4;
                default: return 5;
            }
        }

        public static readonly string[] Categories =
        {
            "Temperaturas", "Tensões", "Corrente", "Potência", "Clocks", "Carga",
            "Ventoinhas", "Controle de ventoinhas", "Fatores", "Dados", "Nível", "Fluxo", "Outros"
        };

        /// <summary>
        /// Matching is exact and case-sensitive. An unknown category gets 13 (the array length),
        /// placing it after "Outros" at 12.
        /// </summary>
        public static int CategoryRank(string c)
        {
            int i = Array.IndexOf(Categories, c);
            return i < 0 ? Categories.Length : i;
        }

        // ---------------- Resumo do painel ----------------

        public TechSummary Summary()
        {
            // Any figure with no matching sensor stays null.
            var s = new TechSummary();

            var cpu = _order.FirstOrDefault(x => x.Part == TechPart.Cpu);
            // Uses the Group of the first CPU sensor seen, with the "CPU: " prefix removed.
            if (cpu != null) s.CpuName = cpu.Group.Replace("CPU: ", "");

            var gpu = _order.FirstOrDefault(x => x.Part == TechPart.Gpu);
            if (gpu != null) s.GpuName = gpu.Group.Replace("GPU: ", "");

            // When no candidate name matches a positive temperature, this falls back to the
            // highest positive CPU temperature.
            s.CpuTemp = Pick(TechPart.Cpu, "Temperaturas", "CPU Package", "Core (Tctl/Tdie)", "Tctl/Tdie", "Die (average)", "Core Max")?.Value ?? MaxOf(TechPart.Cpu, "Temperaturas");
            s.CpuPower = Pick(TechPart.Cpu, "Potência", "CPU Package", "Package")?.Value;
            s.CpuLoad = Pick(TechPart.Cpu, "Carga", "CPU Total")?.Value;
            // "Core (" is a substring catch-all. If no CPU voltage matches, the motherboard's
            // voltages are tried.
            s.CpuVolt = Pick(TechPart.Cpu, "Tensões", "VCore", "CPU Core", "Core (SVI2 TFN)", "Core #1 VID", "Core (")?.Value
                     ?? Pick(TechPart.Board, "Tensões", "Vcore", "CPU VCore", "CPU Core")?.Value;
            // Fallback averages the positive clocks named "Core #..."; for example, 3600 and 4000
            // give 3800.
            s.CpuClock = Pick(TechPart.Cpu, "Clocks", "Cores (Average)")?.Value
                      ?? (AvgOf(TechPart.Cpu, "Clocks", "Core #"));

            s.GpuTemp = Pick(TechPart.Gpu, "Temperaturas", "GPU Core", "GPU Hot Spot")?.Value ?? MaxOf(TechPart.Gpu, "Temperaturas");
            s.GpuPower = Pick(TechPart.Gpu, "Potência", "GPU Package", "GPU Power", "GPU Core")?.Value;
            s.GpuLoad = Pick(TechPart.Gpu, "Carga", "GPU Core")?.Value;
            s.GpuVolt = Pick(TechPart.Gpu, "Tensões", "GPU Core")?.Value;
            s.GpuClock = Pick(TechPart.Gpu, "Clocks", "GPU Core")?.Value;
            s.GpuMemoryMb = Pick(TechPart.Gpu, "Dados", "GPU Memory Used")?.Value;

            s.RamLoad = Pick(TechPart.Memory, "Carga", "Memory")?.Value; // LHM reporta em %
            var usedGb = Pick(TechPart.Memory, "Dados", "Memory Used")?.Value;
            // Converts GB to MB; for example, 7.5 becomes 7680.
            s.RamUsedMb = usedGb == null ? null : usedGb * 1024.0;
            s.RamTemp = MaxOf(TechPart.Memory, "Temperaturas");

            return s;
        }

        // Temperatura/clock às vezes volta 0 (placa que não expõe) — ignora e cai no fallback do chamador
        private TechSensor Pick(TechPart part, string category, params string[] names)
        {
            // The zero filter applies only to temperatures and clocks, so a load or power of 0 can
            // still be picked. Names are tried in order: an earlier name's substring hit wins over
            // a later name's exact hit.
            var cat = _order.Where(s => s.Part == part && s.Category == category && (s.Value > 0 || (category != "Temperaturas" && category != "Clocks"))).ToList();
            foreach (var n in names)
            {
                var hit = cat.FirstOrDefault(s => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase))
                       ?? cat.FirstOrDefault(s => s.Name.Contains(n, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            return null;
        }

        private double? MaxOf(TechPart part, string category)
        {
            // Returns null instead of 0 when no value is positive.
            var vals = _order.Where(s => s.Part == part && s.Category == category && s.Value > 0).Select(s => s.Value).ToArray();
            return vals.Length == 0 ? null : vals.Max();
        }

        private double? AvgOf(TechPart part, string category, string namePrefix)
        {
            var vals = _order.Where(s => s.Part == part && s.Category == category && s.Name.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase) && s.Value > 0).Select(s => s.Value).ToArray();
            return vals.Length == 0 ? null : vals.Average();
        }

        // ---------------- CSV (relatório da visão técnica) ----------------

        public static string ToCsv(IEnumerable<TechSensor> sensors)
        {
            // The pt-BR culture writes a decimal comma, so ";" is used as the separator. With
            // "0.###", 45.5 is written as "45,5" and 1.23456 as "1,235".
            var inv = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // Wraps every text field in quotes and doubles any quote inside it.
            static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
            var sb = new System.Text.StringBuilder("Grupo;Tipo;Sensor;Unidade;Atual;Mínimo;Máximo;Média\r\n");
            foreach (var s in sensors)
            {
                sb.Append(Q(s.Group)).Append(';').Append(Q(s.Category)).Append(';').Append(Q(s.Name)).Append(';').Append(Q(s.Unit)).Append(';')
                  .Append(s.Value.ToString("0.###", inv)).Append(';').Append(s.Min.ToString("0.###", inv)).Append(';').Append(s.Max.ToString("0.###", inv)).Append(';').Append(s.Avg.ToString("0.###", inv)).Append("\r\n");
            }
            return sb.ToString();
        }

        // ---------------- Ordenação natural (Máximo antes de Média, 2 antes de 10) ----------------

        private sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();

            public int Compare(string a, string b)
            {
                a ??= ""; b ??= "";
                int i = 0, j = 0;
                while (i < a.Length && j < b.Length)
                {
                    // Digit runs are compared as numbers, so "Core #2" comes before "Core #10".
                    // Runs with equal value ("02" and "2") continue to the next character. A run
                    // too long for long counts as 0.
                    if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                    {
                        int ai = i, bj = j;
                        while (i < a.Length && char.IsDigit(a[i])) i++;
                        while (j < b.Length && char.IsDigit(b[j])) j++;
                        long na = long.TryParse(a.AsSpan(ai, i - ai), out var va) ? va : 0;
                        long nb = long.TryParse(b.AsSpan(bj, j - bj), out var vb) ? vb : 0;
                        if (na != nb) return na.CompareTo(nb);
                        continue;
                    }
                    // Non-digit characters are compared one by one, ignoring case.
                    int d = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (d != 0) return d;
                    i++; j++;
                }
                // When one string is a prefix of the other, the shorter one sorts first: "Core"
                // before "Core #1".
                return (a.Length - i).CompareTo(b.Length - j);
            }
        }
    }
}
