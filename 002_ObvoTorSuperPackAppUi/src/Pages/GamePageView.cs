/*
 * Shows one game's detail page inside the library screen. The left side has the cover, title, an
 * expandable description, store and genre chips, metadata and screenshots. The right side has
 * play, favorite and list-management actions. A tab strip switches between the overview, an
 * optional preset tab and an NVIDIA profile tab, and builds those two tab views only when they are
 * first opened. The constructor builds the parts in a fixed order so that WinForms docking stacks
 * them correctly. Game info then loads in the background, and ApplyInfo restacks the header and
 * rebuilds the chips and media when it arrives.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Página de detalhe de um jogo no padrão das lojas (GeForce NOW / Steam): capa em grande à
/// esquerda, título, descrição escalável, chips de gênero e um painel de ações à direita.
/// Embutida na própria tela (como as telas internas) — sem janela separada.
/// </summary>
public sealed class GamePageView : UserControl
{
    /// <summary>
    /// These strings are both the tab captions and the keys that the selection handler and
    /// SelectTab compare against, so renaming one changes both.
    /// </summary>
    public const string TabOverview = "Visão geral";
    public static readonly string TabPreset = "Preset SOLRITRA FPS";
    public const string TabNvidia = "Perfil NVIDIA";

    /// <summary>
    /// The page keeps no game logic of its own: playing, favoriting, cover changes, removal, undo,
    /// info lookup and screenshot loading are all delegated to this host.
    /// </summary>
    private readonly GameLibraryView _host;
    private readonly GameEntry _game;
    /// <summary>
    /// Used only to measure genre chip widths in ApplyInfo, and disposed in Dispose.
    /// </summary>
    private readonly Font _small = new(Theme.Family, 8.5f);
    private readonly Label _desc = new();
    private readonly Label _meta = new();
    private readonly Label _mediaTitle = new();
    private readonly Panel _right = new();
    private readonly Panel _mediaHost = new();
    private readonly FlowLayoutPanel _chips = new();
    private readonly ModernButton _play = new();
    private readonly ModernButton _showMore = new();
    private readonly ModernButton _fav = new();
    private readonly ModernButton _undo = new();
    private readonly ModernButton _cover = new();
    private readonly ModernButton _remove = new();
    // Conteúdo de cada aba (cada um usa o espaço todo da área; só um fica visível por vez).
    private readonly Panel _overview = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly Panel _presetHost = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };
    private readonly Panel _nvidiaHost = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };
    /// <summary>
    /// Null until BuildTabs runs; TabNames and SelectTab both guard against that.
    /// </summary>
    private TabStrip? _tabs;
    /// <summary>
    /// Created on the first selection of the NVIDIA tab and reused after that.
    /// </summary>
    private GameNvidiaView? _nvidia;
    /// <summary>
    /// For the preset tab, at most one of _presets and _presetLock is ever created, on the first
    /// visit to that tab.
    /// </summary>
    private GamePresetsView? _presets;
    private UpgradeView? _presetLock;
    /// <summary>
    /// Flipped by the "Ver mais" button; ApplyInfo reads it to choose between the truncated and the
    /// full description.
    /// </summary>
    private bool _descExpanded;
    /// <summary>
    /// Stays null while loading, and also when the lookup throws or returns nothing; ApplyInfo
    /// treats null as "no Steam data".
    /// </summary>
    private GameInfo? _info;

    /// <summary>
    /// The page fills its parent and replaces the library content in place, using the host for
    /// every action.
    /// </summary>
    public GamePageView(GameLibraryView host, GameEntry game)
    {
        _host = host;
        _game = game;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);

        // Build order matters: the overview parts are placed first, and the tabs and breadcrumb
        // are added later so that they dock above the content panels.
        BuildLeft();
        BuildRight();
        BuildTabs();
        BuildBreadcrumb();
        // Started without awaiting, so the placeholder description shows until ApplyInfo runs on
        // completion.
        LoadInfoAsync();
    }

    /// <summary>Jogo mostrado nesta página.</summary>
    public GameEntry Game => _game;

    /// <summary>Texto atual da descrição (para validação).</summary>
    public string DescriptionText => _desc.Text;

    /// <summary>Texto atual dos metadados (para validação).</summary>
    public string MetaText => _meta.Text;

    /// <summary>Título atual da seção de imagens (para validação).</summary>
    public string MediaTitle => _mediaTitle.Text;

    /// <summary>Textos dos chips (indicador de loja e gêneros; para validação).</summary>
    public System.Collections.Generic.IReadOnlyList<string> GenreChips => _chips.Controls.OfType<Label>().Select(l => l.Text).ToList();

    public ModernButton PlayButton => _play;

    public ModernButton UndoButton => _undo;

    public ModernButton RemoveButton => _remove;

    public ModernButton CoverButton => _cover;

    public ModernButton FavoriteButton => _fav;

    public Panel MediaPanel => _mediaHost;

    private void BuildTabs()
    {
        // The three content panels are added before the tab strip and breadcrumb so that those
        // later controls take the top edge; all three fill the same area.
        Controls.Add(_overview);
        Controls.Add(_presetHost);
        Controls.Add(_nvidiaHost);

        // A aba de Preset aparece só para jogos que têm tabela curada — e conforme o plano:
        // na gratuita ela fica visível com cadeado, no Ultimate/Profissional vira editor.
        var presetFactory = GamePresetsView.FactoryFor(_game);
        // For a game without a preset factory the list is [Visão geral, Perfil NVIDIA], so the
        // NVIDIA tab sits at index 1 instead of 2.
        var tabs = new System.Collections.Generic.List<string> { TabOverview };
        if (presetFactory is not null) tabs.Add(TabPreset);
        tabs.Add(TabNvidia);
        _tabs = new TabStrip { Dock = DockStyle.Top, Tabs = tabs.ToArray() };
        // Maps the selected index back to a tab name, builds that tab's view on first use, and
        // then shows exactly one host panel.
        _tabs.SelectedChanged += (_, _) =>
        {
            var name = _tabs.Tabs[_tabs.SelectedIndex];
            var isPreset = name == TabPreset;
            var isNvidia = name == TabNvidia;
            // The plan lock is checked only on this first visit; once either view exists it is
            // kept for the life of the page, even if the plan changes.
            if (isPreset && presetFactory is not null && _presets is null && _presetLock is null)
            {
                if (UpgradeGate.Locked("games.presets"))
                {
                    _presetLock = new UpgradeView("games.presets");
                    _presetHost.Controls.Add(_presetLock);
                }
                else
                {
                    _presets = new GamePresetsView(presetFactory) { Dock = DockStyle.Fill };
                    _presetHost.Controls.Add(_presets);
                }
            }

            if (isNvidia && _nvidia is null)
            {
                _nvidia = new GameNvidiaView(_game);
                _nvidiaHost.Controls.Add(_nvidia);
            }
            // Any tab name other than preset or NVIDIA falls back to showing the overview.
            _overview.Visible = !isPreset && !isNvidia;
            _presetHost.Visible = isPreset;
            _nvidiaHost.Visible = isNvidia;
        };
        // Added after the panels so it docks at the top of them; the breadcrumb, added next, sits
        // above it.
        Controls.Add(_tabs);
    }

    /// <summary>Nomes das abas visíveis deste jogo (para validação).</summary>
    public System.Collections.Generic.IReadOnlyList<string> TabNames => _tabs?.Tabs ?? new[] { TabOverview };

    /// <summary>Aba de Preset do jogo (existe só sob o plano Ultimate; para validação).</summary>
    public GamePresetsView? PresetsView => _presets;

    /// <summary>True enquanto a aba de Preset mostra o aviso de upgrade no lugar do editor.</summary>
    public bool PresetLocked => _presetLock is not null;

    /// <summary>Seleciona uma aba pelo nome.</summary>
    public void SelectTab(string name)
    {
        // An unknown name, such as TabPreset for a game with no curated table, gives -1 and the
        // call does nothing.
        var index = _tabs is null ? -1 : System.Array.IndexOf(_tabs.Tabs, name);
        if (_tabs is not null && index >= 0) _tabs.SelectedIndex = index;
    }

    /// <summary>Aba Perfil NVIDIA do jogo (para validação em modo de teste).</summary>
    public GameNvidiaView? NvidiaView => _nvidia;

    /// <summary>Linha de navegação "Biblioteca / Meus Jogos / <jogo>" na parte de cima.</summary>
    private void BuildBreadcrumb()
    {
        // Local factory for crumbs. Link crumbs get hover colouring and a click that closes the
        // detail page, so "Biblioteca" and "Meus Jogos" both go back the same way.
        Label Crumb(string text, bool link)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 6, 6, 0),
                ForeColor = link ? Theme.TextMuted : Theme.Text,
                Font = new Font(Theme.Family, 9f, link ? FontStyle.Regular : FontStyle.Bold),
                Cursor = link ? Cursors.Hand : Cursors.Default,
            };
            if (link)
            {
                l.MouseEnter += (_, _) => l.ForeColor = Theme.Text;
                l.MouseLeave += (_, _) => l.ForeColor = Theme.TextMuted;
                l.Click += (_, _) => _host.CloseDetail();
            }
            return l;
        }

        var breadcrumb = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Theme.Background,
        };
        breadcrumb.Controls.Add(Crumb("Biblioteca", true));
        breadcrumb.Controls.Add(Crumb("/", false));
        breadcrumb.Controls.Add(Crumb("Meus Jogos", true));
        breadcrumb.Controls.Add(Crumb("/", false));
        breadcrumb.Controls.Add(Crumb(_game.Name, false));
        Controls.Add(breadcrumb); // por último → fica na parte de cima
    }

    private void BuildLeft()
    {
        // Docked Fill and added to _overview before _right, so it takes whatever width remains
        // beside the 390-pixel action column.
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(0, 6, 16, 0) };
        // Cabeçalho do jogo (capa + título + descrição): fixo na parte de cima.
        var top = new Panel { Dock = DockStyle.Top, Height = 262, BackColor = Theme.Background };

        // Capa em grande, no estilo das lojas.
        var cover = new PosterCard(_game.Name)
        {
            Location = new Point(0, 4),
            Size = new Size(168, 230),
            ShowStar = false,
            Enabled = false,
        };
        // The host fills this disabled, star-less poster with the same cover image the library
        // card uses.
        _host.CopyCoverTo(_game, cover);
        top.Controls.Add(cover);

        // The info column starts 22 pixels to the right of the 168-pixel-wide cover.
        const int infoX = 190;
        var title = new Label
        {
            Text = _game.Name,
            Location = new Point(infoX, 0),
            Size = new Size(700, 44),
            Font = new Font(Theme.Family, 22f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoEllipsis = true,
        };

        _desc.Location = new Point(infoX, 52);
        _desc.Size = new Size(560, 66);
        _desc.ForeColor = Theme.TextMuted;
        _desc.Font = new Font(Theme.Family, 9.5f);
        _desc.Text = "Procurando as informações do jogo…";

        _showMore.Text = "Ver mais";
        _showMore.Visible = false;
        _showMore.Radius = 8;
        _showMore.Size = new Size(84, 26);
        _showMore.Location = new Point(infoX, 122);
        _showMore.Font = new Font(Theme.Family, 8.5f, FontStyle.Bold);
        _showMore.FillColor = Theme.Background;
        _showMore.HoverColor = Theme.SurfaceHover;
        _showMore.BorderColor = Theme.Border;
        _showMore.ForeColor = Theme.Accent;
        // Each click flips the expanded state and reruns all of ApplyInfo, which also rebuilds the
        // chips and the media.
        _showMore.Click += (_, _) => { _descExpanded = !_descExpanded; ApplyInfo(); };

        // These Top values hold only before info arrives; ApplyInfo restacks the chips and
        // metadata below the "Ver mais" button.
        _chips.Location = new Point(infoX, 154);
        _chips.Size = new Size(620, 32);
        _chips.FlowDirection = FlowDirection.LeftToRight;
        _chips.WrapContents = false;
        _chips.BackColor = Theme.Background;

        // Metadados (lançamento, produtora) logo abaixo dos chips de gênero.
        _meta.Location = new Point(infoX, 192);
        _meta.Size = new Size(620, 60);
        _meta.ForeColor = Theme.TextMuted;
        _meta.Font = new Font(Theme.Family, 9f);

        top.Controls.AddRange([title, _desc, _showMore, _chips, _meta]);
        // Added before any genre chips, so the store badge is always the first Label in _chips;
        // ApplyInfo relies on this when it skips one label while clearing.
        BuildStoreBadge();

        // Mídia: imagens do jogo (Steam). Ocupa o resto (rola em vertical); aparece
        // conforme as informações carregam.
        _mediaTitle.Dock = DockStyle.Top;
        _mediaTitle.Height = 30;
        _mediaTitle.ForeColor = Theme.Text;
        _mediaTitle.Font = new Font(Theme.Family, 10.5f, FontStyle.Bold);
        _mediaTitle.Text = "Imagens do jogo";
        _mediaTitle.TextAlign = ContentAlignment.MiddleLeft;
        _mediaHost.Dock = DockStyle.Fill;
        _mediaHost.BackColor = Theme.Background;

        // Added in reverse: the media panel fills, the title docks above it, and the header, added
        // last, takes the top.
        left.Controls.Add(_mediaHost);
        left.Controls.Add(_mediaTitle);
        left.Controls.Add(top); // por último → fica na parte de cima
        _overview.Controls.Add(left);
        // At this point _info is null, so the first call shows the "no images" label until the
        // info loads.
        ShowMedia();
    }

    /// <summary>Indicador de loja ao lado da aba de tags, igual ao badge do topo do card.</summary>
    private void BuildStoreBadge()
    {
        // Any source outside this list gets the generic "PC" letter and colour.
        var known = _game.Source is "Steam" or "Epic" or "Xbox" or "Riot" or "GOG" or "EA" or "Manual";
        var store = known ? _game.Source : "PC";
        var badge = new Label
        {
            Text = PosterCard.SourceLetter(store),
            Size = new Size(30, 26),
            Margin = new Padding(0, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = PosterCard.SourceColor(store),
            Font = new Font(Theme.Family, 8f, FontStyle.Bold),
        };
        _chips.Controls.Add(badge);
    }

    /// <summary>
    /// Shared look for the action buttons; primary buttons use the accent colours and the others
    /// use the surface colours.
    /// </summary>
    private static void Style(ModernButton b, string text, string name, bool primary = false)
    {
        b.Text = text;
        b.Name = name;
        b.Radius = 10;
        b.Cursor = Cursors.Hand;
        b.Font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        b.FillColor = primary ? Theme.Accent : Theme.Surface;
        b.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        b.BorderColor = primary ? Theme.Accent : Theme.Border;
        b.ForeColor = primary ? Theme.OnAccent : Theme.Text;
    }

    private void BuildRight()
    {
        _right.Dock = DockStyle.Right;
        _right.Width = 390;
        _right.BackColor = Theme.Background;
        _right.Padding = new Padding(0, 6, 0, 0);

        // Ação principal: iniciar o jogo (fica dentro do bloco, logo abaixo do topo → y 6..86).
        var playBlock = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Location = new Point(0, 6), Size = new Size(372, 80), Name = "play" };
        Style(_play, "Iniciar Jogo", "play", primary: true);
        _play.Location = new Point(16, 17);
        _play.Size = new Size(272, 46);
        _play.Font = new Font(Theme.Family, 10.5f, FontStyle.Bold);
        _play.Click += (_, _) => _host.PlayGame(_game);
        // Estrela de favorito ao lado de "Iniciar jogo".
        Style(_fav, _game.Favorite ? "\u2605" : "\u2606", "fav");
        _fav.Location = new Point(298, 17);
        _fav.Size = new Size(58, 46);
        _fav.Font = new Font(Theme.Family, 13f);
        _fav.ForeColor = _game.Favorite ? Theme.StatusWarning : Theme.TextMuted;
        _fav.Click += (_, _) =>
        {
            // The host changes Favorite on this same GameEntry, so the star is re-read from it
            // right after.
            _host.ToggleFavoriteFromPage(_game);
            _fav.Text = _game.Favorite ? "\u2605" : "\u2606";
            _fav.ForeColor = _game.Favorite ? Theme.StatusWarning : Theme.TextMuted;
        };
        playBlock.Controls.AddRange([_play, _fav]);
        _right.Controls.Add(playBlock);

        // Gerenciar na lista: trocar capa, remover e (se houver) desfazer a otimização.
        var manageBlock = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Location = new Point(0, 100), Size = new Size(372, 210), Name = "manage" };
        manageBlock.Controls.Add(new Label
        {
            Text = "Este jogo na lista",
            Location = new Point(18, 18),
            Size = new Size(338, 22),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
        });
        Style(_cover, "Trocar capa…", "cover");
        _cover.Location = new Point(18, 52);
        _cover.Size = new Size(338, 40);
        _cover.Click += (_, _) => _host.ChangeCover(_game);
        Style(_remove, "Remover da lista", "remove");
        _remove.Location = new Point(18, 100);
        _remove.Size = new Size(338, 40);
        // The removal task is discarded, so its outcome is not observed by this page.
        _remove.Click += (_, _) => _ = _host.RemoveAsync(_game);
        Style(_undo, "Desfazer a otimização antiga", "undo");
        _undo.Location = new Point(18, 148);
        _undo.Size = new Size(338, 40);
        // The undo action only applies to games marked optimized.
        _undo.Visible = _game.IsOptimized;
        // After the undo finishes, visibility is re-read from the game, and the block shrinks to
        // fit if the game is no longer optimized.
        _undo.Click += async (_, _) =>
        {
            await _host.UndoAsync(_game);
            _undo.Visible = _game.IsOptimized;
            LayoutRight();
        };

        manageBlock.Controls.AddRange([_cover, _remove, _undo]);
        _right.Controls.Add(manageBlock);

        _right.Resize += (_, _) => LayoutRight();
        _overview.Controls.Add(_right);
        LayoutRight();
    }

    /// <summary>Ajusta a altura do bloco de gerenciar pela quantidade de ações visíveis.</summary>
    private void LayoutRight()
    {
        // Finds the manage block by its Name among direct children only; indexing [0] assumes
        // BuildRight has already added it.
        var manage = (RoundedPanel)_right.Controls.Find("manage", false)[0];
        // The undo button ends at y 188, so 210 leaves room for three buttons; without it, the
        // remove button ends at 140 and 158 is enough.
        manage.Height = _game.IsOptimized ? 210 : 158;
    }

    // =====================================================================
    //   INFORMAÇÕES (Steam)
    // =====================================================================

    private async Task LoadInfoAsync()
    {
        GameInfo? info = null;
        // Any exception from the lookup is swallowed and becomes null, which is shown as "not on
        // Steam".
        try { info = await _host.GetInfoAsync(_game); } catch { }
        // The page may have been closed while awaiting; returning here avoids touching disposed
        // controls.
        if (IsDisposed) return;
        _info = info;
        ApplyInfo();
    }

    private void ApplyInfo()
    {
        if (_info is null)
        {
            _desc.Text = "Este jogo não está na Steam, então não há descrição para mostrar aqui.";
            _showMore.Visible = false;
            _meta.Text = $"{_game.SourceText}  ·  {System.IO.Path.GetFileName(_game.ExePath)}";
            return;
        }

        var full = _info.Description;
        // For example, a 250-character description shows its first 190 characters, trimmed, plus
        // "…", and the button appears; a 150-character one is shown whole with no button.
        var needsMore = full.Length > 190;
        _desc.Text = needsMore && !_descExpanded ? full[..190].TrimEnd() + "…" : full;
        // The height is estimated at about 70 characters per 17-pixel line, using integer
        // division: 700 characters gives 20 + 10 × 17 = 190, and anything above roughly 750 is
        // capped at 200.
        _desc.Height = _descExpanded ? Math.Min(200, 20 + (full.Length / 70) * 17) : 66;
        _showMore.Visible = needsMore;
        _showMore.Text = _descExpanded ? "Ver menos" : "Ver mais";
        // Each element is placed relative to the one above it, so a taller description pushes the
        // button, chips, metadata and header height down in turn.
        _showMore.Top = _desc.Bottom + 4;
        // Chips, metadata and the header height follow the button, so nothing overlaps or is cut.
        _chips.Top = _showMore.Bottom + 6;
        _meta.Top = _chips.Bottom + 6;
        // The parent here is the fixed header panel; resizing it keeps the media title directly
        // below the header.
        _desc.Parent!.Height = _meta.Bottom + 10;

        // Chips de gênero (máx. 4), depois do indicador de loja fixo.
        foreach (var genreChip in _chips.Controls.OfType<Label>().Skip(1).ToList())
        {
            // Skip(1) keeps the store badge and removes and disposes only the genre chips from any
            // earlier call, so toggling "Ver mais" does not duplicate them.
            _chips.Controls.Remove(genreChip);
            genreChip.Dispose();
        }
        // At most four genres are shown, since the chip row does not wrap.
        foreach (var genre in _info.Genres.Take(4))
        {
            var chip = new Label
            {
                Text = genre,
                AutoSize = false,
                Size = new Size(TextRenderer.MeasureText(genre, _small).Width + 22, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 8, 0),
                ForeColor = Theme.Text,
                BackColor = Theme.IconBadge,
                Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            };
            _chips.Controls.Add(chip);
        }

        var lines = new System.Collections.Generic.List<string>();
        // Empty fields are left out; when both are empty the metadata label is blank.
        if (_info.ReleaseDate.Length > 0) lines.Add("Lançamento: " + _info.ReleaseDate);
        if (_info.Developer.Length > 0) lines.Add("Produtora: " + _info.Developer);
        _meta.Text = string.Join("\n", lines);

        // The count appears in the heading only when there is at least one screenshot.
        _mediaTitle.Text = _info.Screenshots.Count > 0 ? "Imagens do jogo (" + _info.Screenshots.Count + ")" : "Imagens do jogo";
        ShowMedia();
    }

    /// <summary>Mostra as imagens do jogo vindas da Steam (ou um aviso quando não há).</summary>
    private void ShowMedia()
    {
        // Clears the previous flow panel, along with its picture boxes, before rebuilding, so
        // repeated ApplyInfo calls do not stack galleries.
        foreach (var c in _mediaHost.Controls.Cast<Control>().ToList())
        {
            _mediaHost.Controls.Remove(c);
            c.Dispose();
        }
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            AutoScroll = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 8, 0, 0),
        };
        _mediaHost.Controls.Add(flow);

        // This branch covers both the time before info loads and games whose info has no
        // screenshots.
        if (_info is null || _info.Screenshots.Count == 0)
        {
            flow.Controls.Add(new Label
            {
                Text = "Sem imagens deste jogo.",
                AutoSize = true,
                ForeColor = Theme.TextMuted,
                Font = Theme.FontBody,
            });
            return;
        }

        foreach (var url in _info.Screenshots)
        {
            var pic = new PictureBox
            {
                Size = new Size(280, 158),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Theme.Surface,
                Margin = new Padding(0, 0, 12, 12),
            };
            flow.Controls.Add(pic);
            // The continuation may run off the UI thread, so the image is assigned through
            // BeginInvoke instead of directly.
            _host.LoadShotAsync(url).ContinueWith(t =>
            {
                if (t.Result is not null && !pic.IsDisposed)
                {
                    // Disposal is checked again on the UI thread because the gallery may be
                    // rebuilt between the load finishing and the invoke running; if the control's
                    // handle is already gone, BeginInvoke throws and the exception is ignored.
                    try { pic.BeginInvoke(() => { if (!pic.IsDisposed) pic.Image = t.Result; }); }
                    catch { }
                }
            });
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the measuring font is released here; child controls are disposed by the base
            // class.
            _small.Dispose();
        }
        base.Dispose(disposing);
    }
}
