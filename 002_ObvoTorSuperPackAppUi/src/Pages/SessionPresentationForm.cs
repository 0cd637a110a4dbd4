/*
 * Shows a session report as a series of full-size images, one scene at a time, each drawn by
 * SessionPresentation.Render from the session table, the current scene and a shared options
 * object. The scene list is built once in the constructor, and _index is the only position state;
 * every move goes through Go, which clamps the index and calls Redraw. Redraw swaps in the new
 * bitmap, disposes the old one, and refreshes the scene label and the prev/next buttons. The title
 * box and hardware checkbox write into the options and redraw, so both the screen and saved files
 * follow them. Fullscreen hides the bar and status line, and keys or clicks on the image then
 * drive navigation.
 */
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Janela "web" do relatório da sentada: uma tela de cada vez (capa, resultado,
/// gráficos, latência, estabilidade, veredito), navegáveis com setas e com cada
/// imagem salva em PNG para mandar em tela cheia ou compartilhar. A arte é a
/// mesma de <see cref="SessionPresentation"/> — aqui só muda quem mostra.
/// </summary>
public sealed class SessionPresentationForm : Form
{
    private readonly GameSessionTable _table;
    /// <summary>
    /// Fixed at construction; changing the title or hardware option re-renders scenes but never
    /// adds or removes any.
    /// </summary>
    private readonly List<PresentationScene> _scenes;
    /// <summary>
    /// Shared by the on-screen render and SaveAllTo, so the typed title and hardware toggle also
    /// end up in the saved PNGs.
    /// </summary>
    private readonly PresentationOptions _options = new();
    /// <summary>
    /// Owned by the form: Redraw disposes the previous image after replacing it, and Dispose
    /// releases the last one.
    /// </summary>
    private System.Drawing.Bitmap? _bitmap;
    private int _index;

    private readonly FlowLayoutPanel _bar = new()
    { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(12, 10, 12, 4), BackColor = Theme.Surface };
    private readonly PictureBox _picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Background };
    private readonly Label _status = new()
    { Dock = DockStyle.Bottom, Height = 28, ForeColor = Theme.TextMuted, Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _sceneLabel = new() { AutoSize = false, Size = new System.Drawing.Size(270, 40), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Text, Font = new System.Drawing.Font(Theme.Family, 10.5f, System.Drawing.FontStyle.Bold), Margin = new Padding(6, 0, 6, 8) };
    private readonly TextBox _titleBox = new() { Width = 280, MaxLength = 80, BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Background, ForeColor = Theme.Text, Font = new System.Drawing.Font(Theme.Family, 10.5f), Margin = new Padding(0, 6, 12, 8) };
    private readonly CheckBox _hwBox = new() { Text = "Mostrar hardware", Checked = true, AutoSize = false, Size = new System.Drawing.Size(150, 40), ForeColor = Theme.Text, Margin = new Padding(0, 0, 8, 8) };

    public SessionPresentationForm(GameSessionTable table)
    {
        _table = table;
        _scenes = SessionPresentation.Scenes(table).ToList();

        Text = "Relatório de teste";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        Size = new System.Drawing.Size(1360, 900);
        MinimumSize = new System.Drawing.Size(900, 600);
        KeyPreview = true;
        // A failure to load the icon is ignored and the window keeps the default icon.
        try { Icon = AppResources.LoadIcon(); } catch { }

        // ---- barra de navegação ----
        _bar.Controls.Add(Btn("◀ Anterior", 110, false, "present-prev", () => Go(_index - 1)));
        _bar.Controls.Add(Btn("Próxima ▶", 110, primary: true, "present-next", () => Go(_index + 1)));
        _bar.Controls.Add(_sceneLabel);

        var titleCap = new Label { Text = "Título da capa:", AutoSize = false, Size = new System.Drawing.Size(110, 40), TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.TextMuted, Margin = new Padding(0, 0, 4, 8) };
        _bar.Controls.Add(titleCap);
        _titleBox.Name = "present-title";
        // Every keystroke re-renders the current scene so the cover title updates live.
        _titleBox.TextChanged += (_, _) => { _options.Title = _titleBox.Text; Redraw(); };
        _bar.Controls.Add(_titleBox);
        _hwBox.Name = "present-hw";
        _hwBox.CheckedChanged += (_, _) => { _options.ShowHardware = _hwBox.Checked; Redraw(); };
        _bar.Controls.Add(_hwBox);

        _bar.Controls.Add(Btn("Salvar esta tela…", 150, false, "present-save", SaveCurrent));
        _bar.Controls.Add(Btn("Salvar todas…", 130, false, "present-save-all", SaveAll));
        _bar.Controls.Add(Btn("Copiar imagem", 130, false, "present-copy", CopyImage));
        _bar.Controls.Add(Btn("Tela cheia (F11)", 140, false, "present-full", () => SetFullscreen(!_full)));

        // In fullscreen the bar is hidden, so clicking the image advances; outside fullscreen a
        // click does nothing.
        _picture.Click += (_, _) => { if (_full) Go(_index + 1); };

        // The Fill control is added first because WinForms docks from the last-added control
        // backwards: the bar takes the top, the status takes the bottom, then the picture fills
        // what remains.
        Controls.Add(_picture);
        Controls.Add(_status);
        Controls.Add(_bar);
        // First render; _bitmap is still null here, which is also what lets Go draw even when the
        // index does not change.
        Redraw();
    }

    private bool _full;
    /// <summary>
    /// Border style and window state from before fullscreen, restored when it is turned off.
    /// </summary>
    private FormBorderStyle _oldBorder;
    private FormWindowState _oldState;

    public int Index => _index;
    public int SceneCount => _scenes.Count;
    public PresentationScene CurrentScene => _scenes[_index];
    public System.Drawing.Bitmap? CurrentBitmap => _bitmap;
    public bool Fullscreen => _full;
    public string StatusText => _status.Text;
    public TextBox TitleBox => _titleBox;
    public CheckBox HardwareBox => _hwBox;
    /// <summary>
    /// Builds a new list on each access by filtering the bar's children, so it reflects whatever
    /// buttons the bar holds at that moment.
    /// </summary>
    public IReadOnlyList<ModernButton> Buttons => _bar.Controls.OfType<ModernButton>().ToList();

    private ModernButton Btn(string text, int w, bool primary, string name, Action click)
    {
        var button = new ModernButton
        {
            Text = text,
            Name = name,
            Size = new System.Drawing.Size(w, 40),
            Radius = 10,
            Margin = new Padding(0, 0, 8, 8),
            Cursor = Cursors.Hand,
            FillColor = primary ? Theme.Accent : System.Drawing.Color.Transparent,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            Font = new System.Drawing.Font(Theme.Family, 9.5f, System.Drawing.FontStyle.Bold),
        };
        // The action is called on each click; the button keeps no other state.
        button.Click += (_, _) => click();
        return button;
    }

    public void Go(int index)
    {
        // Clamps into the scene range, e.g. with 9 scenes Go(-1) becomes 0 and Go(12) becomes 8,
        // so arrow keys at either end are harmless.
        var next = Math.Max(0, Math.Min(_scenes.Count - 1, index));
        // Skips the render when the clamped index is unchanged and an image already exists.
        if (next == _index && _bitmap != null) return;
        _index = next;
        Redraw();
    }

    private void Redraw()
    {
        var previous = _bitmap;
        // The 1-based position and the total are passed so the art can number the screen.
        _bitmap = SessionPresentation.Render(_table, _scenes[_index], _options, _index + 1, _scenes.Count);
        // The new image is assigned before the old one is disposed, so the picture box never
        // points at a disposed bitmap.
        _picture.Image = _bitmap;
        previous?.Dispose();
        _sceneLabel.Text = $"Tela {_index + 1} de {_scenes.Count} · {SessionPresentation.SceneTitle(_scenes[_index])}";
        // Buttons are found by name: Previous is disabled on the first scene, Next on the last.
        foreach (var button in Buttons)
        {
            if (button.Name == "present-prev") button.Enabled = _index > 0;
            else if (button.Name == "present-next") button.Enabled = _index < _scenes.Count - 1;
        }
        // Resets the status line on every redraw outside fullscreen, so a save or copy message
        // lasts only until the next change.
        if (!_full) _status.Text = "Setas ou espaço trocam de tela · F11 abre em tela cheia · as imagens saem em 1920x1080.";
    }

    public void SetFullscreen(bool on)
    {
        if (on == _full) return;
        _full = on;
        if (on)
        {
            // Remembered only on entry, so toggling off restores what the window had before.
            _oldBorder = FormBorderStyle;
            _oldState = WindowState;
            _bar.Visible = false;
            _status.Visible = false;
            // Going through Normal before dropping the border and maximizing makes the maximize
            // apply again with the borderless style, even if the window was already maximized.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = _oldBorder;
            // A window that was minimized comes back as Normal rather than minimized.
            WindowState = _oldState == FormWindowState.Minimized ? FormWindowState.Normal : _oldState;
            _bar.Visible = true;
            _status.Visible = true;
        }
        Redraw();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the title box has focus, navigation keys stay with the text; F11 and Escape still
        // work.
        var typing = ActiveControl is TextBox;
        switch (keyData)
        {
            // keyData carries modifiers, so Shift+Right or Ctrl+Space match no case and go to the
            // base handler.
            case Keys.Right or Keys.PageDown or Keys.Space when !typing:
                Go(_index + 1);
                return true;
            case Keys.Left or Keys.PageUp when !typing:
                Go(_index - 1);
                return true;
            case Keys.Home when !typing:
                Go(0);
                return true;
            case Keys.End when !typing:
                Go(_scenes.Count - 1);
                return true;
            case Keys.F11:
                SetFullscreen(!_full);
                return true;
            // Escape is consumed only in fullscreen; otherwise it falls through to the base
            // handling.
            case Keys.Escape when _full:
                SetFullscreen(false);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Every scene not listed, including any added later to the enum, gets "veredito".
    /// </summary>
    private static string Slug(PresentationScene scene) => scene switch
    {
        PresentationScene.Cover => "capa",
        PresentationScene.Result => "resultado",
        PresentationScene.Graphs => "graficos",
        PresentationScene.Latency => "latencia",
        PresentationScene.LatencyGraph => "latencia-grafico",
        PresentationScene.Responsiveness => "responsividade",
        PresentationScene.Stability => "estabilidade",
        PresentationScene.Hardware => "hardware",
        _ => "veredito"
    };

    private void SaveCurrent()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Salvar esta tela",
            Filter = "Imagem PNG|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            FileName = $"SuperPack-teste-{_index + 1:00}-{Slug(_scenes[_index])}.png"
        };
        // Saves the bitmap on screen, so it already carries the current title and hardware
        // setting.
        if (dialog.ShowDialog(this) != DialogResult.OK || _bitmap == null) return;
        try
        {
            _bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
            _status.Text = "Salva em " + dialog.FileName;
        }
        catch (Exception ex)
        {
            // Save errors are shown in the status line instead of being thrown.
            _status.Text = "Não consegui salvar: " + ex.Message;
        }
    }

    private void SaveAll()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Escolha a pasta onde as telas do relatório serão salvas (uma imagem PNG por tela).",
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _status.Text = SaveAllTo(dialog.SelectedPath);
    }

    /// <summary>Salva todas as telas 1920x1080 no PNG; devolve o texto de estado.</summary>
    public string SaveAllTo(string folder)
    {
        try
        {
            // Creates the folder if needed; an existing folder is fine.
            Directory.CreateDirectory(folder);
            for (var i = 0; i < _scenes.Count; i++)
            {
                // Each scene is rendered again, independent of the displayed bitmap, and disposed
                // right after its file is written.
                using var image = SessionPresentation.Render(_table, _scenes[i], _options, i + 1, _scenes.Count);
                image.Save(Path.Combine(folder, $"SuperPack-teste-{i + 1:00}-{Slug(_scenes[i])}.png"),
                    System.Drawing.Imaging.ImageFormat.Png);
            }
            return _scenes.Count + " imagens salvas em " + folder;
        }
        catch (Exception ex)
        {
            // An error stops the loop at that scene; files already written stay in the folder.
            return "Não consegui salvar: " + ex.Message;
        }
    }

    private void CopyImage()
    {
        try
        {
            // Clipboard errors, for example when another process holds it, are caught and
            // reported.
            if (_bitmap != null) Clipboard.SetImage(_bitmap);
            _status.Text = "Imagem copiada.";
        }
        catch
        {
            _status.Text = "Não consegui copiar a imagem.";
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The image is detached first so the picture box does not paint a disposed bitmap
            // during teardown.
            _picture.Image = null;
            _bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }
}
