using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>
/// A parte que mexe no disco: encolhe o C:, cria a partição NAO-APAGAR-SOLRITRA-SETUP, copia o
/// instalador da ISO e o backup para ela e põe uma entrada de boot que abre o instalador no
/// próximo reinício. Em falha ou cancelamento desfaz o que fez, na ordem inversa.
/// </summary>
public sealed class FormatSetupService
{
    public const string Label = "NAO-APAGAR-SOLRITRA-SETUP";
    public const string MarkerFile = "SOLRITRA-SETUP.marker";
    private const string EntryName = "SOLRITRA - Instalador do Windows";

    private readonly ICommandRunner _runner;
    private readonly IIsoMounter _mounter;
    private readonly FormatStateStore _store;
    private readonly FormatDiagnostics _diag;

    /// <summary>Letra → raiz da partição do instalador.</summary>
    public Func<string, string> HelperRootFor { get; set; } = letter => letter + @":\";
    /// <summary>O boot.sdi do próprio Windows, usado quando a ISO não traz um.</summary>
    public Func<string> SystemBootSdi { get; set; } =
        () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Boot\DVD\PCAT\boot.sdi");

    public FormatSetupService(ICommandRunner runner, IIsoMounter mounter, FormatStateStore store, FormatDiagnostics diag)
    {
        _runner = runner; _mounter = mounter; _store = store; _diag = diag;
    }

    public FormatState? CurrentState => _store.Load();

    private JsonElement? Ps(string body, out string error, int ms = 300_000)
    {
        var r = FormatPs.Run(_runner, FormatPs.Guard(body), ms);
        error = FormatPs.Failed(r) ? FormatPs.ErrorText(r) : "";
        return error.Length > 0 ? null : FormatPs.Json(r.Output);
    }

    /// <summary>Acha a partição pelo rótulo; a marca é o arquivo que só o SuperPack grava nela.</summary>
    public HelperVolume DetectHelper()
    {
        var j = Ps("$v = Get-Volume | Where-Object { $_.FileSystemLabel -like '*SOLRITRA-SETUP' } | Select-Object -First 1\n" +
                   "if (-not $v) { '{\"found\":false}'; return }\n" +
                   "[pscustomobject]@{ found = $true; letter = \"$($v.DriveLetter)\"; size = [long]$v.Size; sys = (\"$($v.DriveLetter):\" -eq $env:SystemDrive) } | ConvertTo-Json -Compress",
                   out var error, 60_000);
        if (error.Length > 0) throw new InvalidOperationException(error);
        if (j is not { } v || !FormatPs.Bool(v, "found")) return new HelperVolume(false, "", 0, false, false);
        var letter = FormatPs.Str(v, "letter");
        var marker = letter.Length > 0 && File.Exists(Path.Combine(HelperRootFor(letter), MarkerFile));
        return new HelperVolume(true, letter, FormatPs.Long(v, "size"), marker, FormatPs.Bool(v, "sys"));
    }

    public List<DiskLine> DescribeDisks()
    {
        var j = Ps("$o = foreach ($d in Get-Disk) { [pscustomobject]@{ n = [int]$d.Number; name = \"$($d.FriendlyName)\"; size = [long]$d.Size; parts = @(Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue | ForEach-Object { [pscustomobject]@{ n = [int]$_.PartitionNumber; size = [long]$_.Size; type = \"$($_.Type)\"; label = \"$(($_ | Get-Volume -ErrorAction SilentlyContinue).FileSystemLabel)\"; letter = \"$($_.DriveLetter)\" } }) } }\n" +
                   "[pscustomobject]@{ disks = @($o) } | ConvertTo-Json -Compress -Depth 5", out var error, 60_000);
        if (error.Length > 0) throw new InvalidOperationException(error);
        var list = new List<DiskLine>();
        if (j is { } root && root.TryGetProperty("disks", out var disks) && disks.ValueKind == JsonValueKind.Array)
            foreach (var d in disks.EnumerateArray())
            {
                var parts = new List<DiskPartLine>();
                if (d.TryGetProperty("parts", out var ps) && ps.ValueKind == JsonValueKind.Array)
                    foreach (var p in ps.EnumerateArray())
                        parts.Add(new DiskPartLine(FormatPs.Int(p, "n"), FormatPs.Long(p, "size"), FormatPs.Str(p, "type"), FormatPs.Str(p, "label"), FormatPs.Str(p, "letter").Trim()));
                list.Add(new DiskLine(FormatPs.Int(d, "n"), FormatPs.Str(d, "name"), FormatPs.Long(d, "size"), parts));
            }
        return list;
    }

    /// <summary>O mapa dos discos como o instalador do Windows os mostra, com o que não pode ser tocado marcado.</summary>
    public static string DiskMapText(List<DiskLine> disks, FormatState st)
    {
        var sb = new StringBuilder("Mapa dos discos (como o instalador mostra):");
        foreach (var d in disks)
        {
            sb.Append("\nUnidade ").Append(d.Number).Append(": ").Append(d.Name).Append(" (").Append(FormatDiagnostics.Gb(d.Bytes)).Append(')');
            foreach (var p in d.Partitions)
            {
                sb.Append("\n    Partição ").Append(p.Number).Append(": ").Append(FormatDiagnostics.Gb(p.Bytes))
                  .Append(p.Label.Length > 0 ? " " + p.Label : " " + p.Type).Append(p.Letter.Length > 0 ? " (" + p.Letter + ":)" : "");
                if (d.Number == st.DiskNumber && p.Number == st.HelperPartition) sb.Append("  ← o instalador: NÃO MEXA");
                else if (p.Letter.Equals("C", StringComparison.OrdinalIgnoreCase)) sb.Append("  ← o Windows de agora");
            }
        }
        return sb.ToString();
    }

    public SetupResult Prepare(IsoInfo iso, string? backupDir, long backupBytes, Action<SetupProgress>? progress, CancellationToken ct)
    {
        const int total = 5;
        void Say(int step, string text, double f = 0) => progress?.Invoke(new SetupProgress(step, total, text, f));
        FormatState? st = null;
        try
        {
            Say(1, "Conferindo o PC…");
            var diag = _diag.Run(iso, backupBytes);
            if (!diag.CanContinue)
                return new SetupResult { Error = diag.Checks.First(c => c.Level == CheckLevel.Block).Detail };
            var need = FormatDiagnostics.RequiredBytes(iso, backupBytes);
            st = new FormatState
            {
                Stage = "preparing", DiskNumber = diag.DiskNumber, IsoPath = iso.Path, OriginalCBytes = diag.SystemBytes,
                Firmware = diag.Firmware, CreatedUtc = DateTime.UtcNow,
            };
            _store.Save(st);
            var c = diag.SystemLetter;

            ct.ThrowIfCancellationRequested();
            Say(2, "Reduzindo o " + c + ": em " + FormatDiagnostics.Gb(need) + "…");
            Ps("Resize-Partition -DriveLetter " + c + " -Size " + (diag.SystemBytes - need), out var error);
            if (error.Length > 0) return Fail(st, "Não consegui reduzir o " + c + ": " + error);
            st.CShrunk = true;
            _store.Save(st);

            ct.ThrowIfCancellationRequested();
            Say(3, "Criando a partição " + Label + "…");
            var j = Ps("$p = New-Partition -DiskNumber " + diag.DiskNumber + " -UseMaximumSize -AssignDriveLetter\n" +
                       "$p | Format-Volume -FileSystem NTFS -NewFileSystemLabel '" + Label + "' -Confirm:$false | Out-Null\n" +
                       "[pscustomobject]@{ part = [int]$p.PartitionNumber; letter = \"$($p.DriveLetter)\"; size = [long]$p.Size } | ConvertTo-Json -Compress", out error);
            if (error.Length > 0 || j is not { } np) return Fail(st, "Não consegui criar a partição: " + (error.Length > 0 ? error : "o Windows não respondeu."));
            st.HelperPartition = FormatPs.Int(np, "part");
            st.HelperLetter = FormatPs.Str(np, "letter");
            st.HelperBytes = FormatPs.Long(np, "size");
            _store.Save(st);
            var root = HelperRootFor(st.HelperLetter);

            Say(4, "Copiando o instalador da ISO…");
            var mount = _mounter.Mount(iso.Path, out error);
            if (mount is null) return Fail(st, error);
            try { TreeCopier.Copy(mount.Root, root, (done, all) => Say(4, "Copiando o instalador da ISO…", all > 0 ? done / (double)all : 1), ct); }
            finally { if (!mount.WasAlreadyMounted) _mounter.Dismount(iso.Path); }
            if (!string.IsNullOrEmpty(backupDir) && Directory.Exists(backupDir))
                TreeCopier.Copy(backupDir!, Path.Combine(root, "SOLRITRA-Backup"), null, ct);
            var sdi = Path.Combine(root, "boot", "boot.sdi");
            if (!File.Exists(sdi)) { Directory.CreateDirectory(Path.GetDirectoryName(sdi)!); File.Copy(SystemBootSdi(), sdi, true); }
            File.WriteAllText(Path.Combine(root, MarkerFile), "SuperPack " + st.CreatedUtc.ToString("o"));
            File.WriteAllText(Path.Combine(root, "Remover particao SOLRITRA-SETUP.cmd"),
                "@echo off\r\npowershell -NoProfile -ExecutionPolicy Bypass -Command \"Get-Volume -FileSystemLabel '" + Label +
                "' | Get-Partition | Remove-Partition -Confirm:$false; Resize-Partition -DriveLetter C -Size (Get-PartitionSupportedSize -DriveLetter C).SizeMax\"\r\npause\r\n");

            ct.ThrowIfCancellationRequested();
            Say(5, "Programando o próximo reinício…");
            var guid = AddBootEntry(st, out error);
            if (guid.Length == 0) return Fail(st, "Não consegui criar a entrada de boot: " + error);
            st.BcdGuid = guid;
            st.Stage = "ready";
            _store.Save(st);
            Say(5, "Pronto.", 1);
            return SetupResult.Success(st);
        }
        catch (OperationCanceledException)
        {
            var notes = st is null ? new List<string>() : Rollback(st, out _);
            return new SetupResult { Cancelled = true, Error = "Cancelado.", RollbackNotes = notes };
        }
        catch (Exception e)
        {
            return st is null ? new SetupResult { Error = e.Message } : Fail(st, e.Message);
        }
    }

    private SetupResult Fail(FormatState st, string error) => new() { Error = error, RollbackNotes = Rollback(st, out _) };

    private string AddBootEntry(FormatState st, out string error)
    {
        var dev = "[" + st.HelperLetter + ":]\\sources\\boot.wim,{ramdiskoptions}";
        error = "";
        Bcd("/create {ramdiskoptions} /d \"SOLRITRA Ramdisk\"");   // já pode existir
        foreach (var args in new[] { "/set {ramdiskoptions} ramdisksdidevice partition=" + st.HelperLetter + ":", "/set {ramdiskoptions} ramdisksdipath \\boot\\boot.sdi" })
            if (Bcd(args) is { ExitCode: not 0 } bad) { error = bad.Output.Trim(); return ""; }
        var created = Bcd("/create /d \"" + EntryName + "\" /application osloader");
        var guid = Regex.Match(created.Output, @"\{[0-9a-fA-F-]{36}\}").Value;
        if (created.ExitCode != 0 || guid.Length == 0) { error = created.Output.Trim(); return ""; }
        st.BcdGuid = guid;
        _store.Save(st);
        var loader = st.Firmware == "UEFI" ? "winload.efi" : "winload.exe";
        foreach (var args in new[] { "device ramdisk=" + dev, "osdevice ramdisk=" + dev, "path \\windows\\system32\\boot\\" + loader, "systemroot \\windows", "winpe yes", "detecthal yes" })
            if (Bcd("/set " + guid + " " + args) is { ExitCode: not 0 } bad) { error = bad.Output.Trim(); return ""; }
        if (Bcd("/displayorder " + guid + " /addlast") is { ExitCode: not 0 } b1) { error = b1.Output.Trim(); return ""; }
        if (Bcd("/bootsequence " + guid) is { ExitCode: not 0 } b2) { error = b2.Output.Trim(); return ""; }
        return guid;
    }

    private Boost.CommandResult Bcd(string args) => _runner.Run("bcdedit.exe", args, 30_000);

    /// <summary>Desfaz na ordem inversa: entrada de boot, partição, tamanho do C:. Limpa o estado só se tudo voltou.</summary>
    private List<string> Rollback(FormatState st, out bool ok)
    {
        var notes = new List<string>();
        ok = true;
        if (st.BcdGuid.Length > 0)
        {
            var r = Bcd("/delete " + st.BcdGuid + " /cleanup");
            notes.Add(r.ExitCode == 0 ? "Entrada de boot removida." : "Não consegui remover a entrada de boot " + st.BcdGuid + ".");
            ok &= r.ExitCode == 0;
        }
        if (st.HelperPartition > 0)
        {
            Ps("Remove-Partition -DiskNumber " + st.DiskNumber + " -PartitionNumber " + st.HelperPartition + " -Confirm:$false", out var e);
            notes.Add(e.Length == 0 ? "Partição " + Label + " removida." : "Não consegui remover a partição: " + e);
            ok &= e.Length == 0;
        }
        if (st.CShrunk)
        {
            Ps("Resize-Partition -DriveLetter C -Size (Get-PartitionSupportedSize -DriveLetter C).SizeMax", out var e);
            notes.Add(e.Length == 0 ? "O C: voltou ao tamanho original." : "Não consegui devolver o espaço ao C:: " + e);
            ok &= e.Length == 0;
        }
        if (ok) _store.Clear();
        return notes;
    }

    /// <summary>Desfaz a preparação inteira a partir do estado salvo.</summary>
    public SetupResult Cancel()
    {
        if (CurrentState is not { } st) return new SetupResult { Error = "Não há preparação para cancelar." };
        var notes = Rollback(st, out var ok);
        return ok ? new SetupResult { Ok = true, RollbackNotes = notes }
                  : new SetupResult { Error = "Parte da preparação não foi desfeita.", RollbackNotes = notes, State = st };
    }

    /// <summary>Remove a partição do instalador depois da instalação e devolve o espaço ao C:.</summary>
    public SetupResult Cleanup()
    {
        var h = DetectHelper();
        if (!h.Removable) return new SetupResult { Error = "A partição SOLRITRA-SETUP não está aqui ou não é do SuperPack." };
        Ps("Get-Partition -DriveLetter " + h.Letter + " | Remove-Partition -Confirm:$false\n" +
           "Resize-Partition -DriveLetter C -Size (Get-PartitionSupportedSize -DriveLetter C).SizeMax", out var error);
        return error.Length == 0 ? new SetupResult { Ok = true } : new SetupResult { Error = error };
    }

    public SetupResult Reboot(int seconds)
    {
        var r = _runner.Run("shutdown.exe", "/r /t " + seconds + " /c \"SuperPack: abrindo o instalador do Windows\"", 30_000);
        return r.ExitCode == 0 ? new SetupResult { Ok = true, State = CurrentState } : new SetupResult { Error = "O Windows não aceitou reiniciar: " + r.Output.Trim() };
    }

    public void AbortReboot() => _runner.Run("shutdown.exe", "/a", 30_000);
}
