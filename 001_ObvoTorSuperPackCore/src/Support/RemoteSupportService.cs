/*
 * Finds or downloads the remote-access program and launches it. An existing install under Program
 * Files wins. Otherwise it uses a copy in the service's own folder, accepted only if its length
 * and SHA-256 hash match the expected values. `DownloadAsync` streams into a ".part" file, checks
 * size and hash, and only then renames it into place. Because of that, a partial or wrong file is
 * never at the final path. `PrepareAsync` resolves or downloads without launching, and
 * `PrepareAndOpenAsync` adds the launch through the static `Launcher`. `ReadId` asks a found
 * executable for its numeric ID through the command runner, and `FormatId` groups it for display.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Support;

/// <summary>
/// Outcome of prepare and open: `Ok` false carries a user-facing `Error`. On success, `Path` is the
/// executable, and the flags tell whether it was an existing install or just downloaded.
/// </summary>
public sealed class RemoteResult
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public string Path { get; init; } = "";
    public bool UsedInstalled { get; init; }
    public bool Downloaded { get; init; }
}

/// Acesso remoto com o RustDesk 1.5.3: usa o instalado na máquina ou baixa o
/// executável oficial e o abre como app portátil, sem instalar.
public sealed class RemoteSupportService
{
    public const string Version = "1.5.3";
    public const string DownloadUrl =
        "https://github.com/rustdesk/rustdesk/releases/download/1.5.3/rustdesk-1.5.3-x86_64.exe";
    public const string Sha256 =
        "523ba0efbf62a21739961b62c7daaffb44d3da86139c546b364fd4e1333ed249";
    public const long ExpectedBytes = 26_233_712;
    public const string SourceUrl = "https://github.com/rustdesk/rustdesk";
    public const string FileName = "rustdesk-1.5.3-x86_64.exe";
    public const string LicenseNote =
        "O acesso remoto usa o RustDesk, programa livre com licença AGPL-3.0. " +
        "Código-fonte: https://github.com/rustdesk/rustdesk";

    /// Lançador real: sempre por ShellExecute, pasta de trabalho = a do executável.
    public static Action<string> Launcher = exe =>
        Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            WorkingDirectory = System.IO.Path.GetDirectoryName(exe) ?? ""
        });

    public static RemoteSupportService Shared { get; set; } = new();

    private readonly string _dir;
    private readonly string _url;
    private readonly string _sha;
    private readonly long _bytes;
    private readonly Func<HttpClient> _http;
    private readonly Func<string?> _installed;
    private readonly ICommandRunner _runner;

    // Injetáveis (testabilidade).
    public RemoteSupportService(string? dir = null, Func<HttpClient>? http = null,
        Func<string?>? findInstalled = null, ICommandRunner? runner = null,
        string? url = null, string? sha256 = null, long? expectedBytes = null)
    {
        _dir = dir ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "remoto");
        _http = http ?? (() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });
        _installed = findInstalled ?? FindInstalledDefault;
        _runner = runner ?? new RealCommandRunner();
        _url = url ?? DownloadUrl;
        // Lowercased here, although comparisons also ignore case because `Convert.ToHexString`
        // produces uppercase hex.
        _sha = (sha256 ?? Sha256).ToLowerInvariant();
        _bytes = expectedBytes ?? ExpectedBytes;
    }

    public string DownloadedPath => System.IO.Path.Combine(_dir, FileName);

    /// RustDesk já instalado na máquina (se houver) tem prioridade sobre a cópia baixada.
    public string InstalledPath()
    {
        // Any exception from the finder counts as "not installed", and callers test for "" rather
        // than null.
        try { return _installed() ?? ""; } catch { return ""; }
    }

    static string? FindInstalledDefault()
    {
        // Program Files is searched before the x86 folder, and the first existing executable wins.
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles,
                                     Environment.SpecialFolder.ProgramFilesX86 })
        {
            var p = System.IO.Path.Combine(Environment.GetFolderPath(root), "RustDesk", "rustdesk.exe");
            if (System.IO.File.Exists(p)) return p;
        }
        return null;
    }

    /// true se já existe a cópia baixada e ela bate com tamanho E hash oficiais.
    public bool DownloadedIsValid()
    {
        try
        {
            var fi = new FileInfo(DownloadedPath);
            // The cheap length check runs first, so a file of the wrong size is never hashed; any
            // I/O error also means invalid.
            if (!fi.Exists || fi.Length != _bytes) return false;
            using var fs = System.IO.File.OpenRead(fi.FullName);
            var hex = Convert.ToHexString(SHA256.HashData(fs));
            return string.Equals(hex, _sha, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public bool IsReady() => InstalledPath().Length > 0 || DownloadedIsValid();

    /// Garante o RustDesk (instalado ou baixado) e abre o aplicativo nativo.
    public async Task<RemoteResult> PrepareAndOpenAsync(IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var r = await PrepareAsync(progress, ct).ConfigureAwait(false);
        // When preparation fails, its result is returned as is and nothing is launched.
        return r.Ok ? Open(r.Path, r.UsedInstalled, r.Downloaded) : r;
    }

    /// Resolve qual executável usar e baixa se precisar — NUNCA abre nada.
    public async Task<RemoteResult> PrepareAsync(IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var installed = InstalledPath();
        if (installed.Length > 0)
            return new RemoteResult { Ok = true, Path = installed, UsedInstalled = true };
        if (DownloadedIsValid())
            return new RemoteResult { Ok = true, Path = DownloadedPath };
        return await DownloadAsync(progress, ct).ConfigureAwait(false);
    }

    /// Executável do RustDesk a usar: o instalado na máquina tem
    /// prioridade; senão, o de LocalAppData; senão, o baixado e validado;
    /// senão, "" (precisa baixar).
    public string ProgramPath()
    {
        var inst = InstalledPath();
        if (inst.Length > 0) return inst;
        var standalone = System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "rustdesk", "rustdesk.exe");
        if (System.IO.File.Exists(standalone)) return standalone;
        // Unlike `PrepareAsync`, this also accepts an existing copy under LocalAppData, checked
        // after the install and before the downloaded copy.
        return DownloadedIsValid() ? DownloadedPath : "";
    }

    RemoteResult Open(string exe, bool usedInstalled, bool downloaded)
    {
        try
        {
            Launcher(exe);
            return new RemoteResult { Ok = true, Path = exe,
                UsedInstalled = usedInstalled, Downloaded = downloaded };
        }
        catch (Exception ex)
        {
            // A launch failure keeps `Path`, so the caller can still show which executable was
            // tried.
            return new RemoteResult { Error = "Não consegui abrir o acesso remoto: " + ex.Message, Path = exe };
        }
    }

    async Task<RemoteResult> DownloadAsync(IProgress<double>? progress, CancellationToken ct)
    {
        var part = DownloadedPath + ".part";
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            // A leftover ".part" from an interrupted run is removed first, because FileMode.Create
            // would overwrite it anyway.
            try { if (System.IO.File.Exists(part)) System.IO.File.Delete(part); } catch { }

            using var http = _http();
            // ResponseHeadersRead lets the body be streamed to disk in 64 KiB chunks instead of
            // being buffered whole in memory.
            using var res = await http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return Fail("Não consegui baixar o acesso remoto agora (o site respondeu " +
                            (int)res.StatusCode + "). Tente de novo mais tarde.");

            // Without a Content-Length the expected size is used as the progress total; a reported
            // length of 0 disables progress reports.
            var total = res.Content.Headers.ContentLength ?? _bytes;
            using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var dst = new System.IO.FileStream(part, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, true))
            {
                var buf = new byte[65536];
                long got = 0, last = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    got += n;
                    // Aborts as soon as more than 1 MiB beyond the expected size has arrived,
                    // instead of writing an unbounded body. The stream is closed first so the
                    // partial file can be deleted.
                    if (got > _bytes + 1_048_576)
                    {
                        dst.Close();
                        Cleanup(part);
                        return Fail("O arquivo baixado é maior do que o esperado. Nada foi aberto.");
                    }
                    // Progress is throttled to about one report per 100 ms and capped at 0.97. The
                    // final 1.0 is sent only after hash check and rename. For example, 13 of 26 MB
                    // reports 0.485.
                    if (total > 0 && Environment.TickCount64 - last >= 100)
                    {
                        last = Environment.TickCount64;
                        progress?.Report(Math.Min(0.97, 0.97 * got / total));
                    }
                }
            }

            var fi = new FileInfo(part);
            // Any length other than the exact expected size, including a short read, is rejected
            // before hashing.
            if (fi.Length != _bytes)
            {
                Cleanup(part);
                return Fail("O download parou no meio (a internet caiu?). Tente de novo.");
            }

            string hex;
            using (var fs = new System.IO.FileStream(part, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read, 65536, true))
                hex = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));

            if (!string.Equals(hex, _sha, StringComparison.OrdinalIgnoreCase))
            {
                Cleanup(part);
                return Fail("O arquivo baixado não é o oficial (o código de conferência não bate). " +
                            "Nada foi aberto.");
            }

            // The old copy is deleted first because File.Move without overwrite throws if the
            // destination exists.
            try { if (System.IO.File.Exists(DownloadedPath)) System.IO.File.Delete(DownloadedPath); } catch { }
            System.IO.File.Move(part, DownloadedPath);
            progress?.Report(1.0);
            return new RemoteResult { Ok = true, Path = DownloadedPath, Downloaded = true };
        }
        catch (OperationCanceledException)
        {
            Cleanup(part);
            return Fail("Download cancelado.");
        }
        catch (Exception ex)
        {
            Cleanup(part);
            return Fail("Não consegui baixar o acesso remoto: " +
                        (ex.Message.Length > 140 ? ex.Message[..140] : ex.Message));
        }
    }

    /// ID do RustDesk via `rustdesk --get-id`.
    public string ReadId()
    {
        try
        {
            // Only two candidates are queried: the installed executable and the LocalAppData copy.
            // Empty or missing paths are skipped.
            foreach (var exe in new[] { InstalledPath(), System.IO.Path.Combine(Environment.GetFolderPath(
                         Environment.SpecialFolder.LocalApplicationData), "rustdesk", "rustdesk.exe") })
            {
                if (exe.Length == 0 || !System.IO.File.Exists(exe)) continue;
                CommandResult? res = null;
                try { res = _runner.Run(exe, "--get-id", 15000); } catch { }
                // A throw, timeout or non-zero exit moves on to the next candidate instead of
                // failing.
                if (res is null || res.TimedOut || res.ExitCode != 0) continue;
                var id = res.Output.Trim();
                // Only 6 to 12 digits count as an ID. Other output is ignored, and "" means no ID
                // was read.
                if (Regex.IsMatch(id, @"^\d{6,12}$")) return id;
            }
        }
        catch { }
        return "";
    }

    public static string FormatId(string id)
    {
        if (id.Length == 0) return "";
        var sb = new StringBuilder();
        for (int i = 0; i < id.Length; i++)
        {
            // Inserts a space wherever the remaining count is a multiple of 3, grouping from the
            // right: "123456789" gives "123 456 789" and "1234567890" gives "1 234 567 890".
            if (i > 0 && (id.Length - i) % 3 == 0) sb.Append(' ');
            sb.Append(id[i]);
        }
        return sb.ToString();
    }

    static void Cleanup(string f)
    {
        // Errors while deleting are swallowed, so cleanup never masks the failure being reported.
        try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
    }

    static RemoteResult Fail(string msg) => new() { Ok = false, Error = msg };
}
