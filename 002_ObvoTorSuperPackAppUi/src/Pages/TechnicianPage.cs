/*
 * Shows a fixed tab strip across the top of the page and, below it, a panel holding one view per
 * tab. Each view is built on first selection, cached by tab name and reused afterwards. A click or
 * SelectTab changes the strip's index, and the SelectedChanged handler maps that index back to a
 * name and calls ShowTab. Cached views are disposed together with the page.
 */
using ObvoTor.SuperPack.App.Ui;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Página do Técnico: as ABAS TOP ficam numa barra fixa no topo da página.
/// A aba ativa é um user‑control completo que preenche o espaço restante.
/// Cada view é criada uma única vez e reaproveitada.
/// </summary>
public sealed class TechnicianPage : UserControl
{
    public const string TabOptimize = "Otimização";
    public const string TabUtil = "SOLRITRA UTIL";
    public const string TabGames = "Jogos";
    public const string TabTools = "Ferramentas";
    public const string TabStability = "Estabilidade";
    public const string TabRemote = "Atendimento remoto";

    /// <summary>
    /// The order here defines the index mapping: strip position i always stands for Names[i].
    /// </summary>
    private static readonly string[] Names =
        { TabOptimize, TabUtil, TabGames, TabTools, TabStability, TabRemote };

    private readonly TabStrip _tabs;
    private readonly Panel _content;
    private readonly Dictionary<string, Control> _views = new();

    public TechnicianPage()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        var headerBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 66,
            BackColor = Theme.Background,
            Padding = new Padding(32, 24, 32, 0),
        };

        _tabs = new TabStrip { Dock = DockStyle.Bottom, Tabs = Names };
        headerBar.Controls.Add(_tabs);

        _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };

        // The fill panel is added before the header, so the header is docked first and the content
        // only takes the remaining space.
        Controls.Add(_content);
        Controls.Add(headerBar);

        _tabs.SelectedChanged += (_, _) => ShowTab(Names[_tabs.SelectedIndex]);
        // Builds and shows the first view directly at construction.
        ShowTab(TabOptimize);
    }

    /// <summary>
    /// Returns a copy so callers cannot reorder the internal array.
    /// </summary>
    public string[] TabNames => (string[])Names.Clone();
    public string CurrentTab => Names[_tabs.SelectedIndex];

    public void SelectTab(string name)
    {
        var index = Array.IndexOf(Names, name);
        // Unknown names are ignored; for example, "Jogos" gives index 2, and the strip's event
        // then shows that view.
        if (index >= 0) _tabs.SelectedIndex = index;
    }

    /// <summary>Mostra a aba pedida, criando a view uma única vez.</summary>
    private void ShowTab(string name)
    {
        if (!_views.TryGetValue(name, out var view))
        {
            view = Create(name);
            view.Dock = DockStyle.Fill;
            _views[name] = view;
            _content.Controls.Add(view);
        }

        _content.SuspendLayout();
        // Hidden views stay in the panel and keep their state, so returning to a tab shows it as
        // it was left.
        foreach (Control ctrl in _content.Controls) ctrl.Visible = ctrl == view;
        view.BringToFront();
        _content.ResumeLayout(performLayout: true);
    }

    private static Control Create(string name) => name switch
    {
        TabOptimize => new TechOptimizeView(),
        TabUtil => new TechUtilView(),
        TabGames => new TechGamesView(),
        TabTools => new TechToolsView(),
        TabStability => new TechStabilityView(null, null),
        TabRemote => new TechRemoteView(),
        // Placeholder neutro para abas ainda sem conteúdo.
        _ => new Label
        {
            Text = $"{name}: em construção.",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
        },
    };

    /// <summary>View já criada de uma aba, ou null.</summary>
    public T? ViewOf<T>(string tab) where T : Control
        => _views.TryGetValue(tab, out var v) ? v as T : null;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Exceptions from one view are swallowed so the remaining views and the base disposal
            // still run.
            foreach (var view in _views.Values)
                try
                {
                    view.Dispose();
                }
                catch
                {
                }
        }

        base.Dispose(disposing);
    }
}
