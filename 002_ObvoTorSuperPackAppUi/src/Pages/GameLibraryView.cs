/*
 * Shows the saved game library as two poster rows: favorites, and all games sorted by name.
 * Activating a card swaps the list for a GamePageView. Scanning, manual adds, favorite toggles and
 * removal change the shared _games list and save it, and Render rebuilds the rows from it. Covers
 * load asynchronously into a per-id image cache, and each card receives its own clone of the
 * cached image. GamePageView receives this view, and the public methods below are the library
 * actions available to it.
 */
using System.Diagnostics;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Biblioteca: os jogos achados nos launchers (e os adicionados à mão) em fileiras de capas.
/// Clicar numa capa abre a página do jogo (<see cref="GamePageView"/>) no lugar da lista.
/// </summary>
public sealed class GameLibraryView : UserControl
{
    /// <summary>Escolhe um arquivo (filtro, título); null = cancelado. Trocável para teste.</summary>
    public static Func<string, string, string?> PickFile = (filter, title) =>
    {
        // CheckFileExists makes the dialog refuse names of missing files. Any result other than OK
        // returns null.
        using var d = new OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true };
        return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
    };

    /// <summary>Procura de jogos do "Atualizar". Trocável para teste.</summary>
    public static Func<List<GameEntry>> Scan = () => GameDiscovery.ScanAll();

    private readonly GameLibraryStore _store;
    private readonly GameCoverService _covers;
    private readonly GameInfoService _info;
    private readonly List<GameEntry> _games;
    /// <summary>
    /// Keyed by GameEntry.Id. It is filled by LoadCoverAsync and ChangeCover and cleared per game
    /// by RemoveAsync, and cards only ever get clones of these images.
    /// </summary>
    private readonly Dictionary<string, Image> _coverCache = new();
    private readonly Panel _list = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
    private readonly PosterRow _favRow = new() { RowTitle = "Favoritos", Dock = DockStyle.Top };
    private readonly PosterRow _allRow = new() { RowTitle = "Meus Jogos", Dock = DockStyle.Top };
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 26, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f) };
    private readonly ModernButton _refresh = new(), _add = new();
    private readonly FlowLayoutPanel _bar = new() { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Background, WrapContents = false };
    /// <summary>
    /// Non-null only while a game's page replaces the list and bar.
    /// </summary>
    private GamePageView? _detail;

    public GameLibraryView(GameLibraryStore? store = null, GameCoverService? covers = null, GameInfoService? info = null)
    {
        _store = store ?? new GameLibraryStore();
        _covers = covers ?? new GameCoverService(steamPath: GameDiscovery.FindSteamPath());
        _info = info ?? new GameInfoService(_covers);
        _games = _store.Load();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);

        _bar.Controls.Add(new Label { Text = "Biblioteca", AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 6, 24, 0),
            Font = new Font(Theme.Family, 20f, FontStyle.Bold) });
        Style(_refresh, "Atualizar", "refresh");
        _refresh.Click += async (_, _) => await RefreshAsync();
        Style(_add, "Adicionar jogo…", "add");
        _add.Click += (_, _) => { if (PickFile("Programas (*.exe)|*.exe", "Escolha o .exe do jogo") is { } exe) AddGame(exe); };
        _bar.Controls.AddRange([_refresh, _add]);

        // Top-docked controls stack in reverse order of adding, so _status ends up on top, then
        // favorites, then all games. _bar is added last for the same reason, so it sits above the
        // filling _list.
        _list.Controls.Add(_allRow);
        _list.Controls.Add(_favRow);
        _list.Controls.Add(_status);
        Controls.Add(_list);
        Controls.Add(_bar);
        Render();
    }

    /// <summary>Os jogos da lista (o mesmo objeto que é salvo).</summary>
    public IReadOnlyList<GameEntry> Games => _games;
    public GamePageView? Detail => _detail;
    public PosterRow AllRow => _allRow;
    public string StatusText => _status.Text;

    /// <summary>Grava a lista (as outras abas mudam o jogo e pedem para salvar).</summary>
    public void Save() => _store.Save(_games);

    private static void Style(ModernButton b, string text, string name)
    {
        b.Text = text; b.Name = name; b.Radius = 10; b.Size = new Size(150, 38); b.Margin = new Padding(0, 8, 10, 0);
        b.Cursor = Cursors.Hand; b.Font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        b.FillColor = Theme.Surface; b.HoverColor = Theme.SurfaceHover; b.BorderColor = Theme.Border; b.ForeColor = Theme.Text;
    }

    /// <summary>Procura os jogos dos launchers e junta os novos aos que já estão na lista.</summary>
    public async Task RefreshAsync()
    {
        _refresh.Enabled = false;
        _status.Text = "Procurando os jogos instalados…";
        // Scanning and Dedupe run off the UI thread. Any exception from them yields an empty list,
        // which is reported as no new games.
        var found = await Task.Run(() => { try { return GameDiscovery.Dedupe(Scan()); } catch { return []; } });
        var added = GameLibraryStore.Merge(_games, found);
        Save();
        _refresh.Enabled = true;
        // Merge returns how many entries it added. For example, 1 shows the singular message and 3
        // shows "3 jogos novos na lista."
        _status.Text = added == 0 ? "Nenhum jogo novo encontrado." : added == 1 ? "1 jogo novo na lista." : added + " jogos novos na lista.";
        Render();
    }

    public void AddGame(string exe)
    {
        // The display name comes from the exe's folder and file name, and the source is tagged
        // Manual. If Merge adds nothing, the status reports that the game is already listed.
        var g = GameEntry.Create(GameDiscovery.NameFromFolder(Path.GetDirectoryName(exe) ?? "", Path.GetFileNameWithoutExtension(exe)), exe, "Manual");
        _status.Text = GameLibraryStore.Merge(_games, [g]) == 0 ? "Este jogo já está na lista." : g.Name + " entrou na lista.";
        Save();
        Render();
    }

    private void Render()
    {
        PosterCard Card(GameEntry g)
        {
            var c = new PosterCard(g.Name) { Item = g, Source = g.Source, Favorite = g.Favorite, Optimized = g.IsOptimized };
            // The cover load is started without awaiting. The card shows only its name until the
            // image arrives.
            if (_coverCache.TryGetValue(g.Id, out var img)) c.SetImages((Image)img.Clone(), null);
            else _ = LoadCoverAsync(g, c);
            c.Activated += (_, _) => OpenDetail(g);
            c.FavoriteToggled += (_, _) => { ToggleFavoriteFromPage(g); };
            return c;
        }
        // The empty-library hint only fills an empty status, so a message from RefreshAsync or
        // AddGame stays visible.
        if (_games.Count == 0 && _status.Text.Length == 0)
            _status.Text = "Nenhum jogo ainda. Clique em Atualizar para procurar os jogos instalados ou em Adicionar jogo.";
        // Both rows come from one culture-aware, case-insensitive sort. A favorite gets a separate
        // card in each row, and every Render builds fresh cards.
        var sorted = _games.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var favs = sorted.Where(g => g.Favorite).ToList();
        _favRow.Visible = favs.Count > 0;
        _favRow.SetCards(favs.Select(Card));
        _allRow.SetCards(sorted.Select(Card));
    }

    private async Task LoadCoverAsync(GameEntry g, PosterCard card)
    {
        try
        {
            var path = await _covers.GetCoverPathAsync(g.Id, g.Name, g.SteamAppId);
            // A later Render may have disposed the card during the download. In that case the
            // image is not loaded and nothing is cached.
            if (path is null || card.IsDisposed) return;
            var img = LoadImage(path);
            if (img is null) return;
            // Cached before the second disposal check, so the cards built by a later Render find
            // the cover without downloading it again.
            _coverCache[g.Id] = img;
            // O await volta na thread da tela, então o card pode ser mexido direto.
            if (!card.IsDisposed) card.SetImages((Image)img.Clone(), null);
        }
        catch { }   // sem capa: o card mostra o nome
    }

    /// <summary>Lê a imagem sem prender o arquivo.</summary>
    private static Image? LoadImage(string path)
    {
        // new Bitmap copies the decoded image, so the result is independent of the MemoryStream
        // that is disposed when this block ends. Any read or decode error returns null.
        try { using var ms = new MemoryStream(File.ReadAllBytes(path)); return new Bitmap(Image.FromStream(ms)); }
        catch { return null; }
    }

    // ------------------------------------------------------------ página do jogo

    public void OpenDetail(GameEntry g)
    {
        // Any open page is removed and disposed first, so only one detail view is ever shown.
        CloseDetail();
        _detail = new GamePageView(this, g);
        // A página do jogo tem a própria trilha "Biblioteca / Meus Jogos / jogo".
        _list.Visible = _bar.Visible = false;
        Controls.Add(_detail);
        _detail.BringToFront();
    }

    public void CloseDetail()
    {
        if (_detail is null) return;
        Controls.Remove(_detail);
        _detail.Dispose();
        _detail = null;
        _list.Visible = _bar.Visible = true;
        // Rebuilding the cards here shows favorite changes made on the page, which
        // ToggleFavoriteFromPage does not render while the page is open.
        Render();
    }

    public void CopyCoverTo(GameEntry g, PosterCard card)
    {
        if (_coverCache.TryGetValue(g.Id, out var img)) card.SetImages((Image)img.Clone(), null);
    }

    public void PlayGame(GameEntry g)
    {
        // When LaunchUri is set it is opened instead of the exe, and shell execution is what lets
        // a URI open. Otherwise the exe runs with its own folder as the working directory.
        try { Process.Start(new ProcessStartInfo(g.LaunchUri ?? g.ExePath) { UseShellExecute = true, WorkingDirectory = g.LaunchUri is null ? Path.GetDirectoryName(g.ExePath) : "" }); }
        catch (Exception e) { AppDialog.Show("Não consegui abrir " + g.Name + ": " + e.Message, "Biblioteca", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1); }
    }

    public void ToggleFavoriteFromPage(GameEntry g)
    {
        g.Favorite = !g.Favorite;
        Save();
        // While the page is open the rows are hidden, and CloseDetail re-renders them later.
        if (_detail is null) Render();
    }

    public void ChangeCover(GameEntry g)
    {
        if (PickFile("Imagens|*.jpg;*.jpeg;*.png;*.bmp;*.webp", "Escolha a capa de " + g.Name) is not { } file) return;
        try { _covers.SetCustomCover(g.Id, file); } catch { return; }
        // The cache is replaced only when the stored custom file loads. If the page is open, it is
        // rebuilt from scratch.
        if (_covers.CustomCoverPath(g.Id) is { } p && LoadImage(p) is { } img) _coverCache[g.Id] = img;
        if (_detail is not null) OpenDetail(g);
    }

    /// <summary>Tira o jogo da lista (não desinstala), desfazendo antes a otimização antiga dele.</summary>
    public async Task RemoveAsync(GameEntry g)
    {
        // The undo runs while the entry is still in _games, which is the list passed to Revert.
        if (g.IsOptimized) await UndoAsync(g);
        _games.Remove(g);
        _coverCache.Remove(g.Id);
        Save();
        CloseDetail();
        Render();
    }

    /// <summary>Desfaz os ajustes de jogo antigos (GameTweakEngine) deste jogo.</summary>
    public async Task UndoAsync(GameEntry g)
    {
        // Revert runs off the UI thread with the whole list, and the list is saved afterwards. Any
        // errors it reports are joined with "; " into the status.
        var r = await Task.Run(() => new GameTweakEngine().Revert(g, _games));
        Save();
        _status.Text = r.Errors.Count == 0 ? "Otimização de " + g.Name + " desfeita." : "Problemas ao desfazer: " + string.Join("; ", r.Errors);
    }

    public Task<GameInfo?> GetInfoAsync(GameEntry g) => _info.GetAsync(g.Id, g.Name, g.SteamAppId);

    public async Task<Image?> LoadShotAsync(string url)
    {
        // Any download or decode failure yields null.
        try { return await _covers.GetImageAsync(url) is { } p ? LoadImage(p) : null; }
        catch { return null; }
    }
}
