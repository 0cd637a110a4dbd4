using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>
/// Aplicando o pacote de dados: extrai <c>SuperPack-Payload.rmspack</c> (um zip com
/// manifesto) sobre a pasta do programa, verificando o hash de cada arquivo. Idempotente — o
/// manifesto instalado na pasta de destino diz o que já está em dia, então só grava o que mudou.
/// </summary>
public sealed class PayloadInstaller
{
    /// <summary>Pacote compactado da instalação de teste (um zip com <c>payload.manifest</c> na raiz).</summary>
    public const string PackFileName = "SuperPack-Payload.rmspack";

    /// <summary>Pasta de destino onde o pacote é extraído.</summary>
    public string TargetDir { get; }

    /// <summary>Manifesto escrito na pasta de destino (o "gabarito" do que já está instalado).</summary>
    public string ManifestFile { get; }

    public PayloadInstaller(string? targetDir = null, string? manifestFile = null)
    {
        // Falls back to SolritraInfo.WorkDir when no target is given, so every instance made without
        // arguments reads and writes the same folder.
        TargetDir = targetDir ?? SolritraInfo.WorkDir;
        ManifestFile = manifestFile ?? PayloadManifest.FileName;
    }

    /// <summary>
    /// Procura o pacote de dados: ao lado do executável e (em caso de teste) na pasta atual.
    /// </summary>
    /// <returns>Caminho do <c>.rmspack</c>, ou null se não estiver presente.</returns>
    public static string? LocatePack()
    {
        foreach (var dir in CandidateDirs())
        {
            var candidate = Path.Combine(dir, PackFileName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Normaliza o caminho do zip (que usa '/') para um caminho de arquivo relativo.</summary>
    private static string NormalizeRel(string entryName) =>
        entryName.Replace('\\', '/');

    private static IEnumerable<string> CandidateDirs()
    {
        // Directories are yielded in priority order and LocatePack returns the first hit, so a
        // pack beside the assembly wins over one in the current directory.
        yield return AppContext.BaseDirectory;
        var exe = Path.GetDirectoryName(Environment.ProcessPath ?? "");
        // ProcessPath can be null, and then the directory comes out empty; that candidate is
        // skipped.
        if (!string.IsNullOrEmpty(exe)) yield return exe;
        yield return Directory.GetCurrentDirectory();
    }

    /// <summary>Lê o manifesto de dentro do pacote compactado, sem precisar extrair.</summary>
    public static PayloadManifest ReadPackManifest(string packPath)
    {
        using var zip = ZipFile.OpenRead(packPath);
        var entry = zip.GetEntry(PayloadManifest.FileName)
                    ?? throw new InvalidDataException("O pacote não tem payload.manifest.");
        using var reader = new StreamReader(entry.Open());
        return PayloadManifest.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Lê o manifesto que está instalado na pasta de destino, se houver.
    /// </summary>
    public PayloadManifest? TryLoadInstalledManifest()
    {
        var path = Path.Combine(TargetDir, ManifestFile);
        // A manifest that exists but cannot be read counts as "nothing installed", which makes
        // MatchesPack return false and forces a full install.
        try { return File.Exists(path) ? PayloadManifest.Load(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// O pacote em disco é o MESMO que está instalado? Compara o manifesto dos dois. Se o
    /// pacote não puder ser lido, fica com o que já está instalado.
    /// </summary>
    public bool MatchesPack(string packPath)
    {
        var installed = TryLoadInstalledManifest();
        if (installed == null) return false;

        PayloadManifest pack;
        // An unreadable pack returns true (treated as a match), so a damaged pack never replaces a
        // working install.
        try { pack = ReadPackManifest(packPath); }
        catch { return true; }   // pacote que não abre → mantém o instalado

        // A count mismatch settles it early; with equal counts the path-and-hash lookup below
        // finds any renamed or changed file.
        if (installed.Entries.Count != pack.Entries.Count) return false;
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both sides are normalised to '/' and compared case-insensitively, because installed
        // entries are parsed with the OS separator.
        foreach (var e in installed.Entries) byPath[NormalizeRel(e.RelativePath)] = e.Sha256;
        foreach (var e in pack.Entries)
            if (!byPath.TryGetValue(NormalizeRel(e.RelativePath), out var sha)
                || !string.Equals(sha, e.Sha256, StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>
    /// Estado do payload na pasta de destino: pronto, faltando ou defasado. Usa o manifesto
    /// local (sem precisar do pacote) e checa tamanho de cada arquivo — não rehasheia tudo
    /// (caro). Defasado = algum arquivo do manifesto sumiu ou mudou de tamanho.
    /// </summary>
    public PayloadState CheckState()
    {
        var localManifest = Path.Combine(TargetDir, ManifestFile);
        if (!File.Exists(localManifest)) return PayloadState.NotPrepared;

        PayloadManifest manifest;
        try { manifest = PayloadManifest.Load(localManifest); }
        catch { return PayloadState.Stale; }

        foreach (var e in manifest.Entries)
        {
            var path = Path.Combine(TargetDir, e.RelativePath);
            if (!File.Exists(path)) return PayloadState.Stale;
            // Only sizes are compared here; a same-size edit still reports Prepared. InstallAsync
            // is the method that checks hashes.
            if (new FileInfo(path).Length != e.Size) return PayloadState.Stale;
        }
        return PayloadState.Prepared;
    }

    /// <summary>Caminho de destino, garantindo que fica dentro da pasta de destino (zip slip).</summary>
    private string SafeDestination(string rel)
    {
        // The trailing separator stops a sibling such as "Target2" from passing the prefix test
        // for "Target".
        var rootFull = Path.GetFullPath(TargetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        var destFull = Path.GetFullPath(Path.Combine(TargetDir, rel));
        // Any path that resolves outside the root through ".." or an absolute path throws and
        // stops the whole install. It is never skipped quietly.
        if (!destFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("O pacote tem um arquivo fora da pasta de destino: " + rel);
        return destFull;
    }

    /// <summary>Já existe neste destino com o mesmo tamanho E o mesmo hash do manifesto? Então não precisa regravar.</summary>
    private static bool IsAlreadyCurrent(string dest, long length, string rel,
                                         Dictionary<string, PayloadEntry> expected)
    {
        try
        {
            // The hash is computed only when the size already matches, so the expensive step is
            // skipped for files that obviously differ.
            return File.Exists(dest)
                   && new FileInfo(dest).Length == length
                   && expected.TryGetValue(rel, out var e)
                   && string.Equals(PayloadManifest.HashFile(dest), e.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Extrai um arquivo do zip, tentando de novo se o destino estiver bloqueado (em uso).</summary>
    private static void ExtractWithRetry(ZipArchiveEntry entry, string dest, string rel)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                entry.ExtractToFile(dest, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Three attempts 400 ms apart, about 0.8 s of waiting in all, before giving up
                // with a message that names the locked file.
                if (attempt >= 3)
                    throw new IOException($"Não foi possível gravar \"{rel}\" (provavelmente em uso). " +
                                          $"Feche o programa que está aberto (ex.: ISLC) ou o antivírus e tente de novo. {ex.Message}", ex);
                Thread.Sleep(400);
            }
        }
    }

    /// <summary>
    /// Apaga arquivos que eram do pacote anterior e sumiram no novo (pacote defasado → atualizado),
    /// para não acumular lixo da versão velha. Sempre só dentro da pasta de destino, e só o que
    /// estava no manifesto antes — nunca toca em arquivo que não é do SuperPack.
    /// </summary>
    private void RemoveStale(PayloadManifest before, PayloadManifest now)
    {
        var rootFull = Path.GetFullPath(TargetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        // Paths that stay in the new manifest are never deleted, even if their content changed.
        var keep = new HashSet<string>(now.Entries.Select(e => NormalizeRel(e.RelativePath)),
                                       StringComparer.OrdinalIgnoreCase);
        foreach (var e in before.Entries)
        {
            var rel = NormalizeRel(e.RelativePath);
            if (keep.Contains(rel)) continue;                  // continua existindo no pacote novo
            try
            {
                var path = Path.GetFullPath(Path.Combine(TargetDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                // Like SafeDestination, but an entry outside the root is skipped here rather than
                // thrown on, so one bad old entry cannot break cleanup.
                if (!path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;  // zip slip guard
                if (!File.Exists(path)) continue;
                File.Delete(path);
                // Limpa pastas que ficaram vazias (não estoura se tiver algo dentro).
                for (var dir = Path.GetDirectoryName(path);
                     dir != null && dir.Length > rootFull.Length &&
                     dir.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
                     dir = Path.GetDirectoryName(dir))
                {
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    Directory.Delete(dir);
                }
            }
            catch { /* pasta pode estar em uso — segue, a instalação não falha por isso */ }
        }
    }

    /// <summary>
    /// Extrai o pacote na pasta de destino, confere cada arquivo pelo hash do manifesto, grava o
    /// manifesto instalado e apaga o que sumiu em relação ao pacote anterior.
    /// </summary>
    public async Task InstallAsync(string packPath, IProgress<PayloadProgress>? progress = null,
                                   CancellationToken ct = default)
    {
        if (!File.Exists(packPath)) throw new FileNotFoundException("Pacote de dados não encontrado.", packPath);
        Directory.CreateDirectory(TargetDir);

        // The previous manifest is read before extraction, because the save below overwrites it
        // and RemoveStale needs the old list.
        var before = TryLoadInstalledManifest();
        await Task.Run(() =>
        {
            // The manifest is read from this zip, not through ReadPackManifest, so the file list
            // and the extracted data come from the same opened archive.
            using var zip = ZipFile.OpenRead(packPath);   // o zip manda na decisão do que extrair

            PayloadManifest manifestNow;
            var manifestEntry = zip.GetEntry(PayloadManifest.FileName)
                                ?? throw new InvalidDataException("O pacote não tem payload.manifest.");
            using (var reader = new StreamReader(manifestEntry.Open()))
                manifestNow = PayloadManifest.Parse(reader.ReadToEnd());

            // Entradas válidas (não diretórios).
            var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)
                                                 && !string.Equals(NormalizeRel(e.FullName),
                                                                   PayloadManifest.FileName, StringComparison.OrdinalIgnoreCase))
                                     .ToList();
            // Keys keep the OS separator from Parse, which is why the lookups below try both
            // separator forms.
            var expected = manifestNow.Entries.ToDictionary(e => e.RelativePath, StringComparer.OrdinalIgnoreCase);

            int done = 0;
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                var rel = NormalizeRel(entry.FullName).Replace('/', Path.DirectorySeparatorChar);
                // Ignora qualquer coisa fora do manifesto (defesa extra).
                if (!expected.ContainsKey(rel.Replace(Path.DirectorySeparatorChar, '/')) && !expected.ContainsKey(rel))
                {
                    // Skipped entries still count toward done, so progress reaches entries.Count.
                    done++;
                    continue;
                }
                var dest = SafeDestination(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Já está certo? Pula (reinstalação rápida e idempotente).
                if (!IsAlreadyCurrent(dest, entry.Length, rel, expected))
                    ExtractWithRetry(entry, dest, rel);
                done++;
                progress?.Report(new PayloadProgress
                {
                    Phase = PayloadPhase.Extracting,
                    Current = done,
                    Total = entries.Count,
                    CurrentFile = rel,
                });
            }

            // Verificação final de cada arquivo contra o manifesto (hash).
            int v = 0;
            // Verification goes by the manifest, not the zip, so a listed file missing from the
            // zip fails here as "Faltou extrair".
            foreach (var e in manifestNow.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var path = SafeDestination(e.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) throw new InvalidDataException($"Faltou extrair: {e.RelativePath}");
                if (!string.Equals(PayloadManifest.HashFile(path), e.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Hash não confere: {e.RelativePath}");
                v++;
                progress?.Report(new PayloadProgress
                {
                    Phase = PayloadPhase.Verifying,
                    Current = v,
                    Total = manifestNow.Entries.Count,
                    CurrentFile = e.RelativePath,
                });
            }

            // The manifest is saved only after every hash passes, so an interrupted or failed
            // install leaves the old manifest and a later run retries.
            manifestNow.Save(Path.Combine(TargetDir, ManifestFile));

            // Cleanup runs after the save. Deletion errors are swallowed there, so a successful
            // install is never undone by them.
            if (before != null) RemoveStale(before, manifestNow);

            // Done is reported as 1 of 1, so a progress bar fills even when there were no entries.
            progress?.Report(new PayloadProgress { Phase = PayloadPhase.Done, Current = 1, Total = 1 });
        }, ct).ConfigureAwait(false);
    }
}
