using System.Globalization;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Diagnostics;

namespace ObvoTor.SuperPack.Core.Benchmark
{
    /// <summary>Sessão do Teste de FPS por cena: a rodada "antes" e a rodada "depois", guardadas juntas para serem mostradas
    /// lado a lado no painel.</summary>
    public sealed class SceneSession
    {
        public SceneResult? Before { get; set; }
        public SceneResult? After { get; set; }
    }

    public sealed class SceneStore
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
        public string Path { get; }
        public SceneStore(string? path = null) => Path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "cena-benchmark.json");

        public SceneSession Load()
        {
            try
            {
                // A missing, unreadable or corrupt file, or a literal JSON null, all give an empty
                // session, so Before and After are null rather than causing an exception.
                if (!File.Exists(Path)) return new SceneSession();
                return JsonSerializer.Deserialize<SceneSession>(File.ReadAllText(Path), Json) ?? new SceneSession();
            }
            catch { return new SceneSession(); }
        }

        public void Save(SceneSession s)
        {
            try
            {
                // GetFullPath lets a bare relative file name still have a parent directory, so
                // GetDirectoryName does not return null. Save failures are swallowed, and the
                // session then just isn't persisted.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
                File.WriteAllText(Path, JsonSerializer.Serialize(s, Json));
            }
            catch { }
        }
    }

    /// <summary>Comparação lado a lado entre duas rodadas: variação do FPS médio e do 1% baixo, artefatos, engasgos e
    /// temperaturas máximas (quando conhecidas).</summary>
    public sealed class SceneComparison
    {
        public double FpsPercent { get; init; }        // média
        public double LowPercent { get; init; }        // pior 1%
        public double ScorePercent { get; init; }      // pontuação (FPS médio)
        public int ArtifactsBefore { get; init; }
        public int ArtifactsAfter { get; init; }
        public int StuttersBefore { get; init; }
        public int StuttersAfter { get; init; }
        public double? CpuTempBefore { get; init; }
        public double? CpuTempAfter { get; init; }
        public double? GpuTempBefore { get; init; }
        public double? GpuTempAfter { get; init; }

        /// <summary>
        /// The 2% threshold treats smaller moves as noise. Because it checks with OR, one run can
        /// be both Improved and Worsened, for example average +3% with the 1% low at −3%.
        /// </summary>
        public bool Improved => FpsPercent > 2 || LowPercent > 2;
        public bool Worsened => FpsPercent < -2 || LowPercent < -2;   // medição ruidosa — só aponta piora clara, não oscilação normal

        public static SceneComparison Of(SceneResult before, SceneResult after)
        {
            // When the before value is zero or below, 0 is returned to avoid dividing by zero. For
            // example, before 100 and after 110 gives +10.
            static double Pct(double b, double a) => b > 0 ? (a - b) / b * 100 : 0;
            return new SceneComparison
            {
                FpsPercent = Pct(before.AvgFps, after.AvgFps),
                LowPercent = Pct(before.Low1Fps, after.Low1Fps),
                ScorePercent = Pct(before.Score, after.Score),
                ArtifactsBefore = before.Artifacts, ArtifactsAfter = after.Artifacts,
                StuttersBefore = before.Stutters, StuttersAfter = after.Stutters,
                CpuTempBefore = before.MaxCpuTemp, CpuTempAfter = after.MaxCpuTemp,
                GpuTempBefore = before.MaxGpuTemp, GpuTempAfter = after.MaxGpuTemp,
            };
        }

        /// <summary>Variação em porcentagem com sinal e uma casa decimal (formato pt-BR); abaixo de 0,05% mostra "0%".</summary>
        public static string PercentText(double v) =>
            Math.Abs(v) < 0.05 ? "0%" : (v > 0 ? "+" : "−") + Math.Abs(v).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + "%";
    }
}
