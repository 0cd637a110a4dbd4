using System.Drawing;

namespace ObvoTor.SuperPack.App.Ui;

public enum ReportFormat { Vertical, Horizontal, Full }

/// <summary>Superfície de cartão que informa o raio dos cantos.</summary>
public interface ICardSurface
{
    float CardRadius { get; }
}

/// <summary>Trilho com destaque que acompanha o item ativo.</summary>
public interface IHighlightRail
{
    /// <summary>
    /// The rectangle and opacity of the highlight drawn behind the active item.
    /// </summary>
    RectangleF Highlight { get; }
    float HighlightAlpha { get; }
    /// <summary>
    /// Called when a NavItem becomes active or inactive, so the highlight can follow it.
    /// </summary>
    void ItemActiveChanged(NavItem item, bool active);
}
