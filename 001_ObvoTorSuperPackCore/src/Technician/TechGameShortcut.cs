using ObvoTor.SuperPack.Core.Technician.Tools;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// O atalho do preset de um jogo na área de trabalho de todos os usuários: abre o PresetHelper
/// (<c>ObvoTor.PresetHelper.exe &lt;jogo&gt; &lt;grupo,grupo…&gt;</c>), que aplica os grupos marcados no
/// arquivo do jogo sem o SuperPack aberto.
/// </summary>
public sealed class TechGameShortcut
{
    public const string HelperExe = "ObvoTor.PresetHelper.exe";

    /// <summary>Onde os atalhos ficam: a área de trabalho pública.</summary>
    public static Func<string> DesktopDirProvider = () =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>Quem grava o .lnk. Os testes trocam.</summary>
    public static Func<IShortcutWriter> WriterFactory = () => new ShellShortcutWriter();

    public static string LinkName(TechGame game) => game.Title + " - Preset SOLRITRA.lnk";

    public string LinkPath(TechGame game) => Path.Combine(DesktopDirProvider(), LinkName(game));

    public bool Exists(TechGame game)
    {
        try { return File.Exists(LinkPath(game)); } catch { return false; }
    }

    public bool Create(TechGame game, IReadOnlyList<string> groupIds, out string error)
    {
        error = "";
        try
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelperExe);
            if (!File.Exists(exe)) { error = "Não achei o " + HelperExe + " na pasta do SuperPack."; return false; }
            Directory.CreateDirectory(DesktopDirProvider());
            var args = game.Id + " " + string.Join(",", groupIds);
            return WriterFactory().Create(LinkPath(game), exe, args,
                "Aplica o preset SOLRITRA no " + game.Title, exe + ",0", out error);
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    public bool Remove(TechGame game, out string error)
    {
        error = "";
        try
        {
            if (File.Exists(LinkPath(game))) File.Delete(LinkPath(game));
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
