namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Caixa de escolha escura (lista fechada): desenha os itens nas cores do tema.</summary>
public sealed class DarkSelect : ComboBox
{
    public DarkSelect()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        ItemHeight = 24;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = new Font(Theme.Family, 9.5f);
        Width = 220;
    }

    /// <summary>Troca a lista inteira e seleciona <paramref name="selected"/> (limitado ao que existe).</summary>
    public void SetItems(IEnumerable<object> items, int selected = 0)
    {
        BeginUpdate();
        try
        {
            Items.Clear();
            Items.AddRange(items.ToArray());
        }
        finally { EndUpdate(); }
        if (Items.Count > 0) SelectedIndex = Math.Max(0, Math.Min(selected, Items.Count - 1));
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var hot = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var back = new SolidBrush(hot ? Theme.SurfaceHover : Theme.Surface))
            e.Graphics.FillRectangle(back, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font,
            new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
            Enabled ? Theme.Text : Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
