using System.Drawing.Drawing2D;
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Opções que a tela de apresentação aceita.</summary>
public sealed class PresentationOptions
{
    public string Title { get; set; } = "";
    /// <summary>
    /// Hardware shows unless turned off.
    /// </summary>
    public bool ShowHardware { get; set; } = true;
}
