using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Abre uma ferramenta achada pelo <see cref="ToolLocator"/>, ou diz onde conseguir quando não achou.</summary>
public static class ToolLauncher
{
    public static void Open(IWin32Window owner, string? path, string name)
    {
        if (string.IsNullOrEmpty(path))
        {
            AppDialog.Show(owner, name + " não encontrado. Abra Otimização e use \"Preparar\".", name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { SystemActions.OpenExternal(path!); }
        catch (Exception ex)
        {
            AppDialog.Show(owner, "Não foi possível abrir o " + name + ".\n" + ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
