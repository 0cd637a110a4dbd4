using System.Drawing;
using System.Reflection;
using System.Text;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Carrega a logo e o ícone oficiais a partir dos recursos embedados na própria DLL.
/// Não depende de arquivo solto: o painel e o executável mostram a logo correta em
/// qualquer máquina de cliente, mesmo distribuindo só o .exe.
/// </summary>
public static class AppResources
{
    public const string LogoResource = "ObvoTor.Logo.png";
    public const string IconResource = "ObvoTor.AppIcon.ico";

    public static Image? LoadLogo() => LoadImage(LogoResource);

    /// <summary>
    /// Notas de cada versão, em markdown, embutidas na DLL. Devolve texto vazio se o
    /// recurso não existir ou não puder ser lido.
    /// </summary>
    public static string LoadChangelog()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ObvoTor.Changelog.md");
            // A missing resource and a read error both give an empty string, never null.
            if (stream is null) return "";
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return "";
        }
    }

    public static Image? LoadImage(string resourceName)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null) return null;
            // Image.FromStream mantém a referência do stream; um Bitmap a partir de uma
            // cópia garante que nada dependa dele depois do using.
            using var tmp = Image.FromStream(stream);
            // With a 48x48 logo, the copy is a 48x48 Bitmap that no longer needs the stream once
            // it is disposed.
            return new Bitmap(tmp);
        }
        catch
        {
            return null;
        }
    }

    public static Icon? LoadIcon()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource);
            if (stream is null) return null;
            using var icon = new Icon(stream);
            // The clone is returned so the caller gets an icon that does not depend on the
            // disposed original.
            return (Icon)icon.Clone();
        }
        catch
        {
            return null;
        }
    }
}
