/*
 * Decides whether a chosen .iso file is a Windows installer and gathers what can be known about it
 * before it is written out. Inspect runs cheap file checks first, then mounts the image through
 * IIsoMounter. InspectRoot then looks for the setup files and asks DISM for the editions,
 * architecture and version, and Inspect dismounts the image only if it did the mounting itself.
 * Failures are reported through IsoInfo.Error rather than thrown, and IsWindowsSetup becomes true
 * only when InspectRoot reaches its end. ComputeSha256 hashes the file on its own, in streamed
 * chunks.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>Uma edição (índice dentro do install.wim/esd da ISO).</summary>
public sealed class IsoEdition
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public long SizeBytes { get; init; }
}

/// <summary>O que dá pra saber sobre uma ISO antes de ela entrar no pen drive.</summary>
public sealed class IsoInfo
{
    public string Path { get; set; } = "";
    public string Error { get; set; } = "";
    public long FileBytes { get; set; }
    public bool IsWindowsSetup { get; set; }
    public string ImageFile { get; set; } = "";        // install.wim | install.esd
    public List<IsoEdition> Editions { get; set; } = new();
    public string Arch { get; set; } = "";             // x64 | x86 | arm64
    public string Version { get; set; } = "";          // 10.0.19045
    public int Build { get; set; }                     // 19045
    public long ContentBytes { get; set; }             // tudo que tem na ISO
    public bool HasBootSdi { get; set; }
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Builds at or above 22000 count as Windows 11, so 22631 gives true and 19045 gives false; a
    /// Build of 0 (version unknown) also gives false.
    /// </summary>
    public bool IsWindows11 => Build >= 22000;
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>"Windows 10" | "Windows 11" — a família, porque o número da versão engana.</summary>
    public string Family => Build == 0 ? "Windows" : (IsWindows11 ? "Windows 11" : "Windows 10");
}

/// <summary>Monta, lê e desmonta uma ISO. Abstraído para o teste não precisar de ISO real.</summary>
public interface IIsoMounter
{
    /// <summary>Monta e devolve a letra da unidade. <c>null</c> se não deu.</summary>
    IsoMount? Mount(string isoPath, out string error);
    void Dismount(string isoPath);
}

/// <summary>
/// WasAlreadyMounted records whether the image was attached before Mount ran, so Inspect knows to
/// leave it attached afterwards.
/// </summary>
public sealed record IsoMount(string Root, bool WasAlreadyMounted);

public sealed class RealIsoMounter : IIsoMounter
{
    private readonly ICommandRunner _runner;
    public RealIsoMounter(ICommandRunner runner) => _runner = runner;

    public IsoMount? Mount(string isoPath, out string error)
    {
        // The attached state is read with Get-DiskImage before Mount-DiskImage runs, so "was"
        // reflects how the image stood beforehand. The script prints one compressed JSON object
        // with the letter and that flag, which FormatPs.Json picks out of any other output.
        var script = FormatPs.Guard(
            "$p = " + FormatPs.Quote(isoPath) + "; " +
            "$d = Get-DiskImage -ImagePath $p; $was = [bool]($d -and $d.Attached); " +
            "$i = Mount-DiskImage -ImagePath $p -StorageType ISO -PassThru; " +
            "$l = ($i | Get-Volume).DriveLetter; " +
            "@{ letter = \"$l\"; was = $was } | ConvertTo-Json -Compress");
        var r = FormatPs.Run(_runner, script);
        error = "";
        if (FormatPs.Failed(r)) { error = "Não consegui abrir a ISO: " + FormatPs.ErrorText(r); return null; }

        var j = FormatPs.Json(r.Output);
        var letter = j.HasValue ? FormatPs.Str(j.Value, "letter") : "";
        if (letter.Length == 0) { error = "A ISO abriu, mas o Windows não deu uma letra de unidade para ela."; return null; }

        var was = j.HasValue && j.Value.TryGetProperty("was", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.True;
        return new IsoMount(letter + ":\\", was);
    }

    /// <summary>
    /// The command result is not checked, and the call gets a 60 second limit instead of the
    /// default two minutes.
    /// </summary>
    public void Dismount(string isoPath)
        => FormatPs.Run(_runner, FormatPs.Guard("Dismount-DiskImage -ImagePath " + FormatPs.Quote(isoPath) + " | Out-Null"), timeoutMs: 60_000);
}

/// <summary>
/// Abre uma ISO e descobre se é um instalador do Windows: tem que ter
/// <c>sources\boot.wim</c>, <c>setup.exe</c> e <c>sources\install.wim|esd</c>.
/// Sem isso recusa de cara — senão a gente copia meio Gigabyte pro pen e só descobre na hora do boot.
/// </summary>
public sealed class IsoInspector
{
    private readonly ICommandRunner _runner;
    private readonly IIsoMounter _mounter;

    public IsoInspector(ICommandRunner runner, IIsoMounter mounter)
    {
        _runner = runner;
        _mounter = mounter;
    }

    /// <summary>
    /// Checks run from cheapest to costliest: existence, reading the size, extension, minimum size,
    /// and only then mounting. An exception during the file checks becomes an error message instead
    /// of propagating.
    /// </summary>
    public IsoInfo Inspect(string path)
    {
        var info = new IsoInfo { Path = path };

        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                info.Error = "Não achei esse arquivo.";
                return info;
            }
            info.FileBytes = new FileInfo(path).Length;

            if (!string.Equals(System.IO.Path.GetExtension(path), ".iso", StringComparison.OrdinalIgnoreCase))
            {
                info.Error = "Escolha um arquivo .iso.";
                return info;
            }
            if (info.FileBytes < MinIsoBytes)
            {
                info.Error = "Esse arquivo é pequeno demais para ser uma ISO do Windows.";
                return info;
            }
        }
        catch (Exception ex)
        {
            info.Error = "Não consegui ler o arquivo: " + ex.Message;
            return info;
        }

        // A null mount means the mounter already wrote its message into mountError, which is
        // passed on unchanged.
        var mount = _mounter.Mount(path, out var mountError);
        if (mount is null)
        {
            info.Error = mountError;
            return info;
        }
        try
        {
            InspectRoot(mount.Root, info);
        }
        catch (Exception ex)
        {
            // Any exception from InspectRoot clears IsWindowsSetup even if other fields were
            // already filled, so the IsoInfo counts as rejected.
            info.IsWindowsSetup = false;
            info.Error = "Erro ao ler a ISO: " + ex.Message;
        }
        finally
        {
            // Se já estava montada (o usuário pôs com duplo clique), não mexe nela.
            if (!mount.WasAlreadyMounted) _mounter.Dismount(path);
        }

        return info;
    }

    private void InspectRoot(string root, IsoInfo info)
    {
        // F joins the mount root with any number of path pieces, e.g. F("sources", "boot.wim") on
        // root E:\ gives E:\sources\boot.wim.
        string F(params string[] parts) => System.IO.Path.Combine(new[] { root }.Concat(parts).ToArray());

        var bootWim = F("sources", "boot.wim");
        var setup = F("setup.exe");
        var wim = F("sources", "install.wim");
        var esd = F("sources", "install.esd");
        var swm = F("sources", "install.swm");

        var missing = new List<string>();
        if (!File.Exists(setup)) missing.Add("setup.exe");
        // boot.wim vira o menu de instalação do pen drive: sem ele não tem o que bootar.
        if (!File.Exists(bootWim)) missing.Add(@"sources\boot.wim");

        // install.wim wins when both images exist. A split install.swm is rejected with its own
        // message before the missing-file list is built, so the user learns why instead of seeing
        // install.wim listed as missing.
        var image = File.Exists(wim) ? wim : File.Exists(esd) ? esd : "";
        if (image == "")
        {
            if (File.Exists(swm))
            {
                info.Error = "Essa ISO tem a imagem do Windows dividida em vários arquivos (install.swm), que o SuperPack ainda não aceita.";
                return;
            }
            missing.Add(@"sources\install.wim");
        }

        if (missing.Count > 0)
        {
            info.Error = "Isso não parece um instalador do Windows (faltam: " + string.Join(", ", missing) + ").";
            return;
        }

        info.ImageFile = System.IO.Path.GetFileName(image);
        info.HasBootSdi = File.Exists(F("boot", "boot.sdi"));

        try
        {
            // Sums every file under the mounted root, and a file whose length cannot be read
            // counts as 0. If enumeration fails or the sum is not positive, the ISO file size is
            // used instead.
            info.ContentBytes = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } });
        }
        catch { info.ContentBytes = info.FileBytes; }
        if (info.ContentBytes <= 0) info.ContentBytes = info.FileBytes;

        // Edições + versão/arquitetura, tudo em inglês pra o parse não depender do idioma do Windows.
        var listing = _runner.Run("dism.exe", "/English /Get-WimInfo /WimFile:\"" + image + "\"", timeoutMs: 120_000);
        // A failing or timed-out listing ends the inspection with IsWindowsSetup still false.
        if (listing.ExitCode != 0 || listing.TimedOut)
        {
            info.Error = "Não consegui ler as edições dentro da ISO (DISM falhou).";
            return;
        }
        var (editions, _, _) = ParseWimInfo(listing.Output);
        if (editions.Count == 0)
        {
            info.Error = "A ISO não tem nenhuma edição do Windows para instalar.";
            return;
        }
        info.Editions = editions;

        // arquitetura/versão de uma edição específica (a cabeça da imagem nem sempre traz)
        var one = _runner.Run("dism.exe", "/English /Get-WimInfo /WimFile:\"" + image + "\" /Index:" + editions[0].Index, timeoutMs: 120_000);
        // A failure of this second query is not an error: Arch and Version stay empty, Build stays
        // 0, and Family then reads just "Windows".
        if (one.ExitCode == 0)
        {
            var (_, arch, version) = ParseWimInfo(one.Output);
            info.Arch = arch;
            info.Version = version;
            info.Build = BuildOf(version);
        }

        info.IsWindowsSetup = true;
    }

    /// <summary>"10.0.26100" → 26100.</summary>
    public static int BuildOf(string version)
    {
        // Takes the third dotted part, and fewer than three parts or a non-numeric part yields 0,
        // e.g. "10.0" → 0; null is treated as empty.
        var parts = (version ?? "").Split('.');
        return parts.Length >= 3 && int.TryParse(parts[2], out var b) ? b : 0;
    }

    /// <summary>Lê a saída do <c>dism /Get-WimInfo</c> (em inglês).</summary>
    public static (List<IsoEdition> Editions, string Arch, string Version) ParseWimInfo(string text)
    {
        // Works as a line-by-line state machine. An Index line starts a new edition, and the Name
        // and Size lines that follow fill it until the next Index or the end of the text, where
        // Flush adds it. Name and Size lines before any Index are ignored. Architecture and
        // Version are not tied to an edition, and the last match wins, which is why Inspect reads
        // them from a single-index listing.
        var list = new List<IsoEdition>();
        string arch = "", version = "";
        int index = -1;
        string name = "";
        long size = 0;
        void Flush()
        {
            if (index >= 0)
                list.Add(new IsoEdition { Index = index, Name = name, SizeBytes = size });
            index = -1; name = ""; size = 0;
        }

        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            Match m;
            if ((m = Regex.Match(line, @"^Index\s*:\s*(\d+)\s*$")).Success)
            {
                Flush();
                index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            else if ((m = Regex.Match(line, @"^Name\s*:\s*(.+)$")).Success && index >= 0)
            {
                name = m.Groups[1].Value.Trim();
            }
            else if ((m = Regex.Match(line, @"^Size\s*:\s*([\d.,\s]+)\s*bytes", RegexOptions.IgnoreCase)).Success && index >= 0)
            {
                // Every non-digit character is dropped, so "Size : 15,234,567,890 bytes" gives
                // 15234567890; if parsing fails, TryParse leaves size at 0.
                long.TryParse(Regex.Replace(m.Groups[1].Value, "[^\\d]", ""), out size);
            }
            else if ((m = Regex.Match(line, @"^Architecture\s*:\s*(\S+)", RegexOptions.IgnoreCase)).Success)
            {
                arch = NormalizeArch(m.Groups[1].Value);
            }
            else if ((m = Regex.Match(line, @"^Version\s*:\s*([\d.]+)")).Success)
            {
                version = m.Groups[1].Value;
            }
        }
        Flush();
        return (list, arch, version);
    }

    /// <summary>
    /// Case and surrounding spaces are ignored and AMD64 maps to x64; any other value comes back
    /// trimmed and lowercased.
    /// </summary>
    public static string NormalizeArch(string a) => a.Trim().ToLowerInvariant() switch
    {
        "x64" or "amd64" => "x64",
        "x86" => "x86",
        "arm64" => "arm64",
        var other => other
    };

    // ------------------------------------------------------------------ hash

    public static long MinIsoBytes = 100L * 1024 * 1024; // ISO de Windows não é agulha

    /// <summary>
    /// SHA256 da ISO, em streaming (a ISO tem ~5 GB).
    /// Chama <paramref name="progress"/> com 0..1.
    /// </summary>
    public static string ComputeSha256(string path, Action<double>? progress = null, CancellationToken ct = default)
    {
        // Hashes 4 MB chunks incrementally through a sequential-scan stream, so memory stays fixed
        // whatever the file size.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        using var sha = System.Security.Cryptography.SHA256.Create();
        const int chunk = 4 << 20;
        var buf = new byte[chunk];
        // len is at least 1 so the percentage never divides by zero. An empty file skips the loop,
        // reports no progress and returns the hash of empty input.
        long total = 0; var len = Math.Max(1, fs.Length);
        int read, lastPct = -1;
        while ((read = fs.Read(buf, 0, chunk)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buf, 0, read, null, 0);
            total += read;
            // progress fires only when the whole percentage changes, so a 5 GB file read in about
            // 1280 chunks triggers roughly 100 callbacks. Cancellation is checked after each read,
            // before hashing.
            var pct = (int)(total * 100 / len);
            if (pct != lastPct) { lastPct = pct; progress?.Invoke(total / (double)len); }
        }
        // The final block is empty because every byte already went through TransformBlock; the
        // hash comes back as lowercase hex.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }
}
