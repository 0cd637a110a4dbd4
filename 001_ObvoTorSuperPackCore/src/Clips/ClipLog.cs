namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>O diário dos clipes (clipes.log na pasta de logs): uma linha de texto por evento, com a data e a hora até o milissegundo.
/// Passando de 600 KB, o arquivo fica só com a metade mais nova das linhas. Write nunca lança nada.</summary>
public static class ClipLog
{
    private static readonly object Gate = new();
    private const long MaxBytes = 600 * 1024;

    /// <summary>O caminho do arquivo do diário; null desliga a escrita. Nos testes dá pra apontar outro.</summary>
    public static Func<string?> PathProvider = () => Path.Combine(SolritraInfo.ProgramDataDir, "logs", "clipes.log");

    /// <summary>Acrescenta uma linha ao diário; qualquer falha é ignorada.</summary>
    public static void Write(string message)
    {
        try
        {
            // The provider is called outside the lock, so swapping it in tests takes effect on the
            // next write.
            string? path = PathProvider();
            if (path is null) return;
            // The lock only covers writers in this process; another process writing the same file
            // is not coordinated.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var fi = new FileInfo(path);
                // Checked before appending, so the file can grow past 600 KB by one line; trimming
                // keeps the newer half, e.g. 10,000 lines become the last 5,000.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                    File.WriteAllLines(path, lines.Skip(lines.Length / 2), System.Text.Encoding.UTF8);
                }
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
        }
        catch { /* o diário nunca derruba quem chama */ }
    }
}
