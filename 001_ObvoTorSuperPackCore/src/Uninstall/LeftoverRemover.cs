/*
 * Removes the leftovers found for one program, one item at a time, and records a result for each.
 * Folders and .lnk shortcuts go through IFileOps.Recycle after a guard check. Registry keys,
 * registry values, scheduled tasks and services are first exported into a timestamped backup
 * folder and only then deleted through the registry interface or reg.exe, schtasks.exe and sc.exe.
 * Every backup step numbers its file from one counter that Remove passes by reference. At the end
 * a text report is written into the same folder.
 */
using System.IO;
using System.Text;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Resultado da execução de um item.</summary>
public sealed class LeftoverResult
{
    public Leftover? Item { get; init; }
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>Relatório da execução de uma varredura.</summary>
public sealed class RemovalReport
{
    public List<LeftoverResult> Results { get; } = new();
    /// <summary>
    /// Counts every Ok result, so items reported as already absent also count as removed;
    /// FreedBytes likewise adds their Bytes.
    /// </summary>
    public int Removed => Results.Count(r => r.Ok);
    public int Failed => Results.Count(r => !r.Ok);
    public long FreedBytes => Results.Where(r => r.Ok).Sum(r => r.Item!.Bytes);
    public string BackupFolder { get; set; } = "";
}

/// <summary>Aplica a varredura: pasta e atalho vão para a Lixeira do Windows;
/// chave e valor do registro e serviço ganham backup em .reg, e tarefa em .xml,
/// antes de serem apagados. No fim fica um relatório na pasta do backup.</summary>
public sealed class LeftoverRemover
{
    private readonly IRegistryAccess _reg;
    private readonly ICommandRunner _cmd;
    private readonly IFileOps _files;
    private readonly LeftoverGuard _guard;
    private readonly ScanFolders _folders;
    private readonly IScanSystem _sys;
    private readonly string _backupRoot;
    /// <summary>
    /// The injectable clock is read twice per run: once for the folder name and once for the report
    /// header.
    /// </summary>
    private readonly Func<DateTime> _now;

    public LeftoverRemover(IRegistryAccess reg, ICommandRunner cmd, IFileOps files,
                           IScanSystem sys, string? backupRoot = null, Func<DateTime>? now = null)
    {
        _reg = reg; _cmd = cmd; _files = files; _sys = sys;
        _folders = sys.Folders;
        _guard = new LeftoverGuard(sys.Folders);
        // Backups default to a history\programas folder under SolritraInfo.ProgramDataDir unless
        // the caller passes another root.
        _backupRoot = backupRoot ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "programas");
        _now = now ?? (() => DateTime.Now);
    }

    public RemovalReport Remove(string programName, IEnumerable<Leftover> items)
    {
        var report = new RemovalReport();
        // Anything other than letters, digits, space and '-' becomes '_'. For example, "My App:
        // v2/Pro" becomes "My App_ v2_Pro". A null name becomes "programa".
        var safeName = new string((programName ?? "programa").Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' ? c : '_').ToArray()).Trim();
        if (safeName.Length > 40) safeName = safeName[..40];
        // The folder name is a timestamp to the second, a space, and the cleaned name. The folder
        // is only created when something is first written into it.
        var folder = Path.Combine(_backupRoot, _now().ToString("yyyyMMdd-HHmmss") + " " + safeName);
        report.BackupFolder = folder;
        // Shared across all backup kinds, so files come out as registro-01.reg, tarefa-02.xml,
        // registro-03.reg in item order. A number is consumed even when the export then fails.
        var seq = 0;

        // Any kind not listed below falls through to RemoveService.
        foreach (var it in items)
        {
            (bool ok, string msg) = it.Kind switch
            {
                LeftoverKind.Folder        => RecycleItem(it, dir: true),
                LeftoverKind.File          => RecycleItem(it, dir: false),
                LeftoverKind.RegistryKey   => RemoveKey(it, folder, ref seq),
                LeftoverKind.RegistryValue => RemoveValue(it, folder, ref seq),
                LeftoverKind.Task          => RemoveTask(it, folder, ref seq),
                _                          => RemoveService(it, folder, ref seq)
            };
            report.Results.Add(new LeftoverResult { Item = it, Ok = ok, Message = msg });
        }
        // The report is written even for an empty item list, so the backup folder then holds only
        // relatorio.txt.
        WriteReport(report, programName ?? "", folder);
        return report;
    }

    /// <summary>
    /// A target that is already gone counts as success. Only a guard refusal or a failed Recycle
    /// counts as a failure.
    /// </summary>
    private (bool, string) RecycleItem(Leftover it, bool dir)
    {
        // For the non-folder case, only .lnk shortcuts under the Start menu or Desktop roots pass;
        // any other file is refused.
        if (dir ? !_guard.FolderAllowed(it.Target) : !IsAllowedShortcut(it.Target))
            return (false, "Protegido: o SuperPack não apaga isto.");
        if (dir ? !_sys.DirExists(it.Target) : !_sys.FileExists(it.Target)) return (true, "Já não existia.");
        if (!_files.Recycle(it.Target, dir, out var error)) return (false, "Não removi: " + error);
        return (true, "Removida: foi para a Lixeira (ou apagada de vez, se o Windows avisou que não cabia e você confirmou).");
    }

    // Só atalho .lnk dentro do menu Iniciar ou da Área de Trabalho.
    private bool IsAllowedShortcut(string path)
    {
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        var roots = new[] { _folders.StartMenuUser, _folders.StartMenuCommon, _folders.DesktopUser, _folders.DesktopCommon };
        // Both sides are resolved with GetFullPath, so a "Desktop\..\x.lnk" path is judged by
        // where it really points. The appended '\' keeps a sibling such as "Desktop2" from
        // matching the root "Desktop".
        return roots.Any(r => !string.IsNullOrEmpty(r) && full.StartsWith(Path.GetFullPath(r).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any hive other than CurrentUser is exported as HKLM.
    /// </summary>
    private string HiveName(RegHive h) => h == RegHive.CurrentUser ? "HKCU" : "HKLM";

    /// <summary>
    /// Exports the whole key with reg.exe into registro-NN.reg, with a 30-second timeout. /y
    /// overwrites an existing file of that name. A quote in the path is refused because the path is
    /// placed inside a quoted argument.
    /// </summary>
    private bool BackupKey(RegHive hive, string path, string dir, ref int n, out string err)
    {
        err = "";
        if (path.Contains('"')) { err = "o nome da chave não é válido"; return false; }
        try { Directory.CreateDirectory(dir); } catch (Exception e) { err = e.Message; return false; }
        var file = Path.Combine(dir, "registro-" + (++n).ToString("00") + ".reg");
        var r = _cmd.Run("reg.exe", "export \"" + HiveName(hive) + "\\" + path + "\" \"" + file + "\" /y", 30000);
        if (r.ExitCode != 0) { err = "o backup do registro falhou (" + (r.Output ?? "").Trim() + ")"; return false; }
        return true;
    }

    private (bool, string) RemoveKey(Leftover it, string dir, ref int n)
    {
        if (!_guard.RegistryKeyAllowed(it.Hive, it.Target))
            return (false, "Protegido: o SuperPack não apaga esta chave.");
        var parent = ParentOf(it.Target);
        // Existence is tested by listing the parent's subkeys and comparing the last segment
        // case-insensitively. A top-level key is looked up under the parent "".
        if (_reg.SubKeys(it.Hive, parent).All(k => !k.Equals(LastOf(it.Target), StringComparison.OrdinalIgnoreCase)))
            return (true, "Já não existia.");
        // The backup must succeed before the delete is tried. If the delete then throws, the .reg
        // file stays behind.
        if (!BackupKey(it.Hive, it.Target, dir, ref n, out var err)) return (false, "Não apaguei: " + err);
        try { _reg.DeleteKeyTree(it.Hive, it.Target); return (true, "Apagada (backup salvo)."); }
        catch (Exception e) { return (false, "Não consegui: " + e.Message); }
    }

    private (bool, string) RemoveValue(Leftover it, string dir, ref int n)
    {
        if (!_guard.RegistryValueAllowed(it.Hive, it.Target, it.ValueName))
            return (false, "Protegido: o SuperPack não apaga este item.");
        // A null from Get is taken as the value being absent.
        if (_reg.Get(it.Hive, it.Target, it.ValueName) is null) return (true, "Já não existia.");
        // The backup exports the whole key that holds the value, not just the value itself.
        if (!BackupKey(it.Hive, it.Target, dir, ref n, out var err)) return (false, "Não apaguei: " + err);
        try { _reg.Delete(it.Hive, it.Target, it.ValueName); return (true, "Apagado (backup salvo)."); }
        catch (Exception e) { return (false, "Não consegui: " + e.Message); }
    }

    private (bool, string) RemoveTask(Leftover it, string dir, ref int n)
    {
        // Tarefa do Windows (\Microsoft\...) não entra; aspas no nome quebrariam o comando.
        if (string.IsNullOrWhiteSpace(it.Target) || it.Target.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) || it.Target.Contains('"'))
            return (false, "Protegido: tarefa do Windows.");
        // The task's XML definition from schtasks is its backup. A non-zero exit or empty output
        // stops here, before anything is deleted.
        var xml = _cmd.Run("schtasks.exe", "/Query /TN \"" + it.Target + "\" /XML", 30000);
        if (xml.ExitCode != 0 || string.IsNullOrWhiteSpace(xml.Output)) return (false, "Não apaguei: o backup da tarefa falhou.");
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "tarefa-" + (++n).ToString("00") + ".xml"), xml.Output,
                              new UTF8Encoding(false));
        }
        catch (Exception e) { return (false, "Não apaguei: o backup da tarefa falhou (" + e.Message + ")."); }
        // /F deletes without a confirmation prompt.
        var r = _cmd.Run("schtasks.exe", "/Delete /TN \"" + it.Target + "\" /F", 30000);
        return r.ExitCode == 0 ? (true, "Tarefa apagada.") : (false, "Não consegui: " + (r.Output ?? "").Trim());
    }

    private (bool, string) RemoveService(Leftover it, string dir, ref int n)
    {
        // Serviço do sistema não entra; o nome só passa para o sc.exe se tiver
        // apenas letras, números, '-', '.' e '_'.
        if (string.IsNullOrWhiteSpace(it.Target) || it.Target.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '.' && c != '_')
            || LeftoverGuard.IsBlockedName(it.Target) || _guard.IsSystemImage(it.ImagePath))
            return (false, "Protegido: serviço do sistema.");
        // The name passed the character check above, so it can be appended to the registry path
        // and to the sc.exe arguments without quotes.
        if (!BackupKey(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + it.Target, dir, ref n, out var err))
            return (false, "Não apaguei: " + err);
        // The stop result is ignored: a service that is already stopped, or that fails to stop,
        // still goes on to the delete.
        _cmd.Run("sc.exe", "stop " + it.Target, 20000);
        var r = _cmd.Run("sc.exe", "delete " + it.Target, 20000);
        return r.ExitCode == 0 ? (true, "Serviço apagado.") : (false, "Não consegui: " + (r.Output ?? "").Trim());
    }

    /// <summary>
    /// ParentOf and LastOf split at the last '\'. "Software\Foo\Bar" gives "Software\Foo" and
    /// "Bar"; "Foo" gives "" and "Foo".
    /// </summary>
    private static string ParentOf(string path) => path.Contains('\\') ? path[..path.LastIndexOf('\\')] : "";
    private static string LastOf(string path) => path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;

    /// <summary>
    /// Writes relatorio.txt with one "[ok]" or "[erro]" line per result. Any exception is
    /// swallowed, so a failed report never changes the returned results.
    /// </summary>
    private void WriteReport(RemovalReport report, string program, string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var txt = new StringBuilder();
            txt.AppendLine("SuperPack Ultimate - limpeza de resquícios de: " + program);
            txt.AppendLine(_now().ToString("dd/MM/yyyy HH:mm:ss"));
            txt.AppendLine("Pastas e arquivos foram para a Lixeira (dá para restaurar de lá). As chaves do registro estão salvas nos arquivos .reg desta pasta: dois cliques restauram.");
            txt.AppendLine();
            foreach (var r in report.Results)
                txt.AppendLine((r.Ok ? "[ok]   " : "[erro] ") + r.Item!.KindText + ": " + r.Item.Display + "  -  " + r.Message);
            File.WriteAllText(Path.Combine(dir, "relatorio.txt"), txt.ToString(), new UTF8Encoding(false));
        }
        catch { /* o relatório é cortesia: o que aconteceu já foi dito na tela */ }
    }
}
