using ObvoTor.SuperPack.Core.Technician.Tools;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// O ícone da tela do técnico para cada ferramenta: <code>WinBox.lnk</code> e similares. Fica
/// na área de trabalho e abre o programa sozinho. Ferramenta que ainda não foi preparada não
/// ganha ícone (nunca um atalho morto) e o clique explica isso em vez de ficar mudo.
/// O ícone é o próprio executável, pelo mesmo caminho dos atalhos dos jogos.
/// </summary>
public sealed class TechToolShortcuts
{
    /// <summary>Como o programa é aberto. Ligado no padrão; nos testes não abre nada.</summary>
    public static Action<string> Launcher = exe => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });

    /// <summary>
    /// The file name is the tool title as is, so two tools with the same title share one shortcut
    /// file.
    /// </summary>
    public static string LinkName(TechTool tool) => tool.Title + ".lnk";

    public string LinkPath(TechTool tool) =>
        Path.Combine(TechGameShortcut.DesktopDirProvider(), LinkName(tool));

    /// <summary>
    /// Any failure building or checking the path counts as no shortcut, so the screen never throws
    /// here.
    /// </summary>
    public bool Exists(TechTool tool)
    {
        try { return File.Exists(LinkPath(tool)); } catch { return false; }
    }

    /// <summary>
    /// O programa que o atalho aponta, achado pelas ferramentas. Não existindo, volta vazio:
    /// o atalho seria morto e por isso não é criado.
    /// </summary>
    public static string FindProgram(TechTool tool)
    {
        try
        {
            // Whatever the finder returns still has to exist on disk, so a stale or empty path
            // becomes "" and no dead shortcut is made.
            var found = TechTools.Finder(tool.Id);
            return File.Exists(found) ? found : "";
        }
        catch { return ""; }
    }

    public bool Create(TechTool tool, out string error)
    {
        error = "";
        try
        {
            var exe = FindProgram(tool);
            if (exe.Length == 0)
            {
                error = tool.Title + " ainda não foi preparado neste PC. Abra Otimização e use \"Preparar\".";
                return false;
            }
            // The desktop folder is created first because the writer expects the parent directory
            // to exist.
            Directory.CreateDirectory(TechGameShortcut.DesktopDirProvider());
            // O comentário é o "Descrição" do Propriedades: diz do que se trata.
            return TechGameShortcut.WriterFactory().Create(LinkPath(tool), exe, "", tool.Description, exe + ",0", out error);
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>Abre o programa: o caminho preparado, e mensagem em vez de um clique sem resposta.</summary>
    public bool Open(TechTool tool, out string error)
    {
        error = "";
        try
        {
            var exe = FindProgram(tool);
            if (exe.Length == 0)
            {
                error = tool.Title + " ainda não foi preparado neste PC. Abra Otimização e use \"Preparar\".";
                return false;
            }
            // O programa corre por si: aberto daqui fica como se fosse aberto da pasta dele.
            Launcher(exe);
            return true;
        }
        catch (Exception ex) { error = "Não consegui abrir " + tool.Title + ": " + ex.Message; return false; }
    }

    /// <summary>
    /// Removing a shortcut that is already gone still returns true; only a failed delete reports an
    /// error.
    /// </summary>
    public bool Remove(TechTool tool, out string error)
    {
        error = "";
        try
        {
            if (File.Exists(LinkPath(tool))) File.Delete(LinkPath(tool));
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
