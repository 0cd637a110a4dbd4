using System;
using System.IO;
using System.Collections.Generic;

namespace ObvoTor.SuperPack.Core.Tools;

/// <summary>
/// v2.3.0 renomeou a ferramenta para "SOLRITRA Clean" (muda o .exe). Quem já tinha a
/// 2.2.0 ou anterior ficava com os atalhos quebrados (apontando para
/// "Limpeza SOLRITRA.exe", que deixa de existir). A central chama isto na inicialização:
/// reaponta os atalhos e apaga o .exe velho — sem intervenção de quem usa nas lojas.
/// </summary>
public static class CleanToolMigration
{
    public const string OldName = "Limpeza SOLRITRA";
    public const string NewName = "SOLRITRA Clean";

    /// <summary>Locais onde o Audit/jobs deixam atalho — área pública, a pessoa nem sabe que existem.</summary>
    public static List<string> DefaultShortcutFolders()
    {
        List<string> each = new List<string>();
        void Add(string p) { if (!string.IsNullOrWhiteSpace(p)) each.Add(p); }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        string sp = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        if (!string.IsNullOrEmpty(sp)) Add(Path.Combine(sp, "SOLRITRA"));
        string up = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        if (!string.IsNullOrEmpty(up)) Add(Path.Combine(up, "SOLRITRA"));
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(roaming))
            Add(Path.Combine(roaming, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"));
        return each;
    }

    /// <returns>quantos atalhos foram reapontados</returns>
    public static int RunDefault()
    {
        var lines = new List<string>();
        int fixedCount = 0;
        try
        {
            fixedCount = Run(SolritraInfo.WorkDir, DefaultShortcutFolders(),
                createShortcut: null, log: s => lines.Add(s));
        }
        catch (Exception ex) { lines.Add("ERRO: " + ex); }
        if (lines.Count > 0) WriteLog(lines);
        return fixedCount;
    }

    private static void WriteLog(List<string> lines)
    {
        try
        {
            string dir = Path.Combine(SolritraInfo.ProgramDataDir, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "solritra-clean-migracao.log"),
                DateTime.Now.ToString("s") + Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Lógica pura (o que está em disco): apaga o .exe antigo da pasta de trabalho e
    /// reaponta os atalhos. Testável sem Windows — por isso os atalhos são criados por
    /// um delegate (o padrão usa WScript.Shell).
    /// </summary>
    public static int Run(string workDir, IEnumerable<string> shortcutFolders,
        Action<string, string>? createShortcut = null, Action<string>? log = null)
    {
        string newExe = Path.Combine(workDir, NewName + ".exe");
        if (!File.Exists(newExe)) return 0; // sem o novo, não mexe em nada

        // O .exe antigo pode estar aberto agora — se não deixar apagar, fica para a próxima.
        try
        {
            string old = Path.Combine(workDir, OldName + ".exe");
            if (File.Exists(old))
            {
                File.Delete(old);
                log?.Invoke("apagado: " + old);
            }
        }
        catch (Exception ex) { log?.Invoke("não apagou o programa antigo (aberto agora?): " + ex.Message); }

        int count = 0;
        foreach (string dir in shortcutFolders)
        {
            try
            {
                string oldLnk = Path.Combine(dir, OldName + ".lnk");
                if (!File.Exists(oldLnk)) continue;
                string newLnk = Path.Combine(dir, NewName + ".lnk");
                (createShortcut ?? CreateWithShell)(newExe, newLnk);
                File.Delete(oldLnk);
                count++;
                log?.Invoke("atalho trocado em " + dir);
            }
            catch (Exception ex) { log?.Invoke("não trocou em " + dir + ": " + ex.Message); }
        }
        return count;
    }

    /// <summary>Cria o .lnk pelo WScript.Shell (COM tardio).</summary>
    private static void CreateWithShell(string targetExe, string lnk)
    {
        Type t = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell indisponível");
        dynamic shell = Activator.CreateInstance(t)!;
        try
        {
            dynamic sc = shell.CreateShortcut(lnk);
            try
            {
                sc.TargetPath = targetExe;
                sc.WorkingDirectory = Path.GetDirectoryName(targetExe) ?? "";
                sc.IconLocation = targetExe + ",0";
                sc.Description = NewName + ": temporários, Lixeira, cache DNS e memória";
                sc.Save();
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc); }
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
}
