global using ObvoTor.SuperPack.App.Ui.Style;

namespace ObvoTor.SuperPack.App.Ui.Style;

/// <summary>Altura rolável de um painel cujo conteúdo é posicionado à mão.</summary>
public static class ScrollExtent
{
    /// <summary>
    /// Rola até <paramref name="height"/>. A página foi desenhada na largura de antes da barra vertical
    /// aparecer: o que passa da área visível só pela largura da barra é aparado, para não virar rolagem
    /// para o lado (conteúdo de fato mais largo continua rolando).
    /// </summary>
    public static void Set(ScrollableControl scroll, int height)
    {
        if (scroll.AutoScrollMinSize.Height != height) scroll.AutoScrollMinSize = new Size(0, Math.Max(0, height));
        // Com a barra vertical (agora ou logo depois desta altura) a área visível perde a largura dela.
        var client = height > scroll.ClientSize.Height ? scroll.Width - SystemInformation.VerticalScrollBarWidth : scroll.ClientSize.Width;
        foreach (Control c in scroll.Controls)
        {
            var over = c.Right - scroll.AutoScrollPosition.X - client;
            if (over > 0 && over <= SystemInformation.VerticalScrollBarWidth) c.Width -= over;
        }
    }
}
