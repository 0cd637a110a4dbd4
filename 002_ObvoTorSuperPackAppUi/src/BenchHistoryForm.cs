/*
 * A WinForms window that lists the benchmark measurements kept in a BenchHistoryStore, one row per
 * entry, with each row holding its entry in Tag. Every action works on the single selected row.
 * Use hands the entry to the owner and closes the window. Rename and Delete write to the store,
 * tell the owner through callbacks, and rebuild the list. The cloud buttons ask a factory for a
 * cloud client, which may be null, and report success or failure in the status label instead of
 * throwing.
 */
using System.Globalization;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Histórico das medições: trazer uma medição de volta para o ANTES ou o DEPOIS, renomear, excluir e guardar
/// uma cópia na nuvem (presa à licença).</summary>
public sealed class BenchHistoryForm : Form
{
    /// <summary>
    /// Used for all dates and numbers, so a score of 12345 with "N0" shows as "12.345".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly BenchHistoryStore _store;
    /// <summary>
    /// Called again on every cloud action. A null result means there is no cloud, and the action
    /// only sets a status message.
    /// </summary>
    private readonly Func<IBenchCloud?> _cloud;
    /// <summary>
    /// Receives the chosen entry plus true for the ANTES side and false for the DEPOIS side.
    /// </summary>
    private readonly Action<BenchHistoryEntry, bool> _use;
    /// <summary>
    /// Receives the entry id and the trimmed new name after the store accepts the rename.
    /// </summary>
    private readonly Action<string, string> _renamed;
    /// <summary>
    /// Signals the owner that stored entries were removed or added.
    /// </summary>
    private readonly Action _changed;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft };

    public BenchHistoryForm(BenchHistoryStore store, Func<IBenchCloud?> cloud, Action<BenchHistoryEntry, bool> use,
        Action<string, string> renamed, Action changed)
    {
        _store = store; _cloud = cloud; _use = use; _renamed = renamed; _changed = changed;
        Text = "SuperPack · Histórico do benchmark";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 480);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font(Theme.Family, 9.5f);
        _list.BackColor = Theme.Surface;
        _list.ForeColor = Theme.Text;
        foreach (var (name, w) in new[] { ("Quando", 130), ("Identificação", 230), ("Lado", 70), ("Pontuação", 90), ("FPS médio", 90), ("Hardware", 190) })
            _list.Columns.Add(name, w);
        _status.ForeColor = Theme.TextMuted;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), BackColor = Theme.Background };
        bar.Controls.Add(Btn("Usar como ANTES", () => Use(true)));
        bar.Controls.Add(Btn("Usar como DEPOIS", () => Use(false)));
        bar.Controls.Add(Btn("Renomear", Rename));
        bar.Controls.Add(Btn("Excluir", Delete));
        // The task is discarded. Both async handlers catch their own exceptions and show them in
        // the status label.
        bar.Controls.Add(Btn("Enviar para a nuvem", () => _ = UploadAsync()));
        bar.Controls.Add(Btn("Trazer da nuvem", () => _ = DownloadAsync()));
        Controls.Add(_list);
        Controls.Add(bar);
        Controls.Add(_status);
        Reload();
    }

    /// <summary>As linhas mostradas (para conferência nos testes).</summary>
    public IReadOnlyList<string> RowTexts => _list.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
    public string StatusText => _status.Text;

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Theme.Text, BackColor = Theme.Surface };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Rebuilds every row from the store. An empty label shows "(sem nome)", and a missing score or
    /// FPS shows "—". An average of 143.6 FPS is formatted with "0" and shows as "144".
    /// </summary>
    private void Reload()
    {
        _list.Items.Clear();
        foreach (var e in _store.Load())
        {
            var s = e.Snapshot;
            var item = new ListViewItem(new[]
            {
                s.When.ToString("dd/MM/yyyy HH:mm", Br), s.Label.Length > 0 ? s.Label : "(sem nome)", e.Slot,
                s.Metrics.TryGetValue(BenchMetrics.ScoreTotal, out var score) ? score.ToString("N0", Br) : "—",
                s.Fps is { } f ? f.AvgFps.ToString("0", Br) : "—", s.Hardware.Cpu,
            }) { Tag = e };
            _list.Items.Add(item);
        }
        _status.Text = _list.Items.Count == 0 ? "Nenhuma medição guardada ainda." : _list.Items.Count + " medições guardadas.";
    }

    /// <summary>
    /// Null when nothing is selected, since MultiSelect is off and only the first selected item
    /// counts.
    /// </summary>
    private BenchHistoryEntry? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as BenchHistoryEntry : null;

    private void Use(bool before)
    {
        // Only Use and UploadAsync explain an empty selection; Rename and Delete just return.
        if (Selected is not { } e) { _status.Text = "Escolha uma medição na lista."; return; }
        _use(e, before);
        Close();
    }

    private void Rename()
    {
        if (Selected is not { } e) return;
        var name = PromptDialog.Ask(this, "Identificação", "Nome para reconhecer esta medição (ex.: PC do João, antes):", e.Snapshot.Label);
        // Stops if the dialog is cancelled (null) or the store rejects the rename, so the owner
        // hears only about renames that took effect.
        if (name is null || !_store.Rename(e.Id, name)) return;
        _renamed(e.Id, name.Trim());
        Reload();
    }

    private void Delete()
    {
        if (Selected is not { } e) return;
        // The default button is the second one, so pressing Enter does not delete.
        if (AppDialog.Show(this, "Excluir esta medição do histórico?", "Excluir", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _store.Delete(e.Id);
        _changed();
        Reload();
    }

    private async Task UploadAsync()
    {
        if (Selected is not { } e) { _status.Text = "Escolha uma medição para enviar."; return; }
        if (_cloud() is not { } cloud) { _status.Text = "A nuvem não está disponível nesta versão."; return; }
        try { await cloud.UploadAsync(e); _status.Text = "Medição guardada na nuvem."; }
        catch (Exception ex) { _status.Text = "Não consegui enviar: " + ex.Message; }
    }

    private async Task DownloadAsync()
    {
        if (_cloud() is not { } cloud) { _status.Text = "A nuvem não está disponível nesta versão."; return; }
        try
        {
            var list = await cloud.ListAsync();
            // Each cloud entry is upserted with its own slot, so entries already stored are
            // updated rather than duplicated as far as Upsert matches them.
            foreach (var e in list) _store.Upsert(e.Snapshot, e.Slot);
            _changed();
            Reload();
            // Set after Reload, because Reload overwrites the status with the stored count.
            _status.Text = list.Count + " medições trazidas da nuvem.";
        }
        catch (Exception ex) { _status.Text = "Não consegui ler a nuvem: " + ex.Message; }
    }
}
