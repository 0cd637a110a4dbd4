using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Diagnostics;

public sealed class CpuZReportResult
{
    /// <summary>
    /// Exactly one of the two is filled: FilePath on success, Error on failure.
    /// </summary>
    public string FilePath = string.Empty;
    public string Error = string.Empty;
}

public static class CpuZReport
{
    public const string OfficialUrl = "https://www.cpuid.com/softwares/cpu-z.html";

    /// <summary>Pasta padrão dos relatórios, dentro dos Documentos do usuário (ou na Área de Trabalho).</summary>
    public static string ReportsFolder
    {
        get
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Falls back to the desktop when the Documents path is empty.
            if (string.IsNullOrEmpty(baseDir)) baseDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(baseDir, @"SOLRITRA\Relatorios CPU-Z");
        }
    }

    /// <summary>Gera o relatório do CPU-Z no modo texto, na pasta padrão com nome sugerido.</summary>
    public static CpuZReportResult Generate(string cpuZPath)
    {
        var outDir = ReportsFolder;
        Directory.CreateDirectory(outDir);
        var safeName = MakeSafeFileName(Environment.MachineName);
        var basePath = Path.Combine(outDir, "CPU-Z-" + safeName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        return GenerateAt(cpuZPath, basePath);
    }

    /// <summary>
    /// Implementação isolada: gera o TXT do CPU-Z em <paramref name="basePath"/>+".txt".
    /// Gera em um arquivo temporário e só então copia para o destino desejado.
    /// Nunca sobrescreve um arquivo existente.
    /// </summary>
    private static CpuZReportResult GenerateAt(string cpuZ, string basePath)
    {
        var result = new CpuZReportResult();
        try
        {
            var tempDir = Path.GetTempPath();
            Directory.CreateDirectory(tempDir);
            // A unique temp name keeps CPU-Z from clashing with another run; the result is copied
            // into place only once the file exists.
            var tempBase = Path.Combine(tempDir, "solritra-cpuz-" + Guid.NewGuid().ToString("N"));
            var tempTxt = tempBase + ".txt";
            var finalTxt = basePath + ".txt";

            var startInfo = new ProcessStartInfo
            {
                FileName = cpuZ,
                Arguments = "-txt=\"" + tempBase + "\"",
                WorkingDirectory = Path.GetDirectoryName(cpuZ)!,
                UseShellExecute = true
            };
            using (var process = Process.Start(startInfo))
            {
                if (process is null) { result.Error = "O CPU-Z não iniciou."; return result; }
                if (!process.WaitForExit(60000)) { result.Error = "O CPU-Z demorou mais de 60 segundos para gerar o relatório."; return result; }
            }

            // Aguarda o arquivo temporário até 5 s.
            for (var i = 0; i < 20 && !File.Exists(tempTxt); i++) Thread.Sleep(250);
            if (!File.Exists(tempTxt)) { result.Error = "O CPU-Z terminou, mas o arquivo TXT não foi encontrado."; return result; }

            // overwrite is false, so an existing report with the same name makes the copy throw
            // and the error is returned instead.
            File.Copy(tempTxt, finalTxt, false);
            try { File.Delete(tempTxt); } catch { }
            result.FilePath = finalTxt;
        }
        catch (Exception ex) { result.Error = ex.Message; }
        return result;
    }

    /// <summary>"2.2.8.0" (EXE do CPU-Z) → "2.28"; "2.2.8.1" → "2.28.1". Com menos de quatro números, só troca vírgulas por pontos.</summary>
    public static string FormatVersion(string? rawVersion)
    {
        if (string.IsNullOrWhiteSpace(rawVersion)) return string.Empty;
        var parts = Regex.Matches(rawVersion, @"\d+");
        if (parts.Count >= 4)
        {
            var normalized = parts[0].Value + "." + parts[1].Value + parts[2].Value;
            if (parts[3].Value != "0") normalized += "." + parts[3].Value;
            return normalized;
        }
        return rawVersion.Replace(", ", ".").Replace(',', '.');
    }

    private static string MakeSafeFileName(string value)
    {
        // An empty machine name would produce "CPU-Z--...", so a fixed word is used instead.
        if (string.IsNullOrWhiteSpace(value)) return "Computador";
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
        return value.Trim();
    }
}
