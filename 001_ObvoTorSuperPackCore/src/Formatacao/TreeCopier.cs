/*
 * Copies a directory tree file by file with one reusable 4 MB buffer, reporting (copied, total)
 * progress against a byte total measured up front. Directories are recreated first so empty ones
 * survive, and cancellation is checked before each file and after each read.
 */
namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>
/// Copia uma árvore de pastas (ISO montada → pen drive) reportando progresso.
/// </summary>
public static class TreeCopier
{
    public static long TotalBytes(string dir)
    {
        long t = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Unreadable files count as 0, so the total can differ from the bytes actually copied.
            try { t += new FileInfo(f).Length; } catch { }
        }
        return t;
    }

    /// <param name="progress">(copiado, total)</param>
    public static void Copy(string src, string dst, Action<long, long>? progress, CancellationToken ct)
    {
        src = src.TrimEnd('\\', '/');
        dst = dst.TrimEnd('\\', '/');
        var total = TotalBytes(src);
        long done = 0;

        Directory.CreateDirectory(dst);

        // Pastas vazias também (algumas ISOs têm).
        foreach (var d in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));

        const int buf = 4 << 20; // 4 MB
        var buffer = new byte[buf];
        long lastReport = 0;

        foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Existing target files are overwritten because of FileMode.Create.
            using (var input = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var outp = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                int r;
                while ((r = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    outp.Write(buffer, 0, r);
                    done += r;
                    // With 4 MB reads a report fires about every second chunk, and the counter
                    // runs across files rather than per file.
                    if (done - lastReport >= 8L * 1024 * 1024) // reporta a cada 8 MB
                    {
                        lastReport = done;
                        progress?.Invoke(done, total);
                    }
                }
            }
            // Atributo do install.wim às vezes vem read-only da ISO.
            try { File.SetAttributes(target, FileAttributes.Normal); } catch { }
        }

        // On completion a final (total, total) call brings progress to 100% even when the last
        // stretch was under 8 MB.
        progress?.Invoke(total, total);
    }
}
