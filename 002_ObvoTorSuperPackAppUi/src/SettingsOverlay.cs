/*
 * Shows a settings card over a darkened snapshot of the window. The user edits preferences as a
 * draft, which is committed through a settings store and an autostart service. ShowCard loads the
 * stored values and the OS autostart state into the controls. Each toggle change reruns
 * UpdateDirty, which enables Save only while the draft differs from what was loaded. Save applies
 * any autostart change to the OS before it writes the store. Save, the close glyph, Cancel, Escape
 * and a left click outside the card all end in Dismiss, which hides the overlay, frees the
 * backdrop and raises Closed.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Settings;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// "Configurações" dialog, rendered as a card on a darkened backdrop. The card is
/// tabbed Geral | Sistema | Depurar. A draft keeps every tab edit uncommitted
/// until Save preferences succeeds, and nothing persists when the user dismisses
/// with X, Cancel or Escape.
/// </summary>
public sealed class SettingsOverlay : Control
{
    /// <summary>
    /// Card geometry in pixels: the panels, footer, separator and status row below are all placed
    /// as offsets from these three values.
    /// </summary>
    private const int CardW = 680;
    private const int CardH = 612;
    /// <summary>
    /// Inner content width is CardW minus two Pads, so 680 - 56 = 624.
    /// </summary>
    private const int Pad = 28;

    /// <summary>Shows text in a scrollable dialog (changelog, privacy).</summary>
    public Action<string, string> ShowText { get; set; } = (title, text) =>
    {
        using TextViewDialog dialog = new(title, text);
        // ShowDialog blocks until the text dialog closes, and the using declaration then disposes
        // it.
        dialog.ShowDialog();
    };

    /// <summary>Opens a folder in Explorer (errors log).</summary>
    public Action<string> OpenFolder { get; set; } = path =>
    {
        // Creating the directory first means Explorer always receives an existing folder; if the
        // folder already exists, the call changes nothing.
        Directory.CreateDirectory(path);
        // The path is wrapped in quotes so that a folder path containing spaces reaches Explorer
        // as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    };

    /// <summary>Changelog text shown under Sistema → Mudanças.</summary>
    public string ChangelogText { get; set; } = "";

    /// <summary>Fires once the overlay closed (cancel, X, Escape or outside click).</summary>
    public event Action? Closed;

    /// <summary>Fires when the user clicks Abrir… under Atendimento técnico.</summary>
    public event Action? AttendanceRequested;

    /// <summary>Fires when preferences saved successfully.</summary>
    public event Action<AppSettings>? Saved;

    /// <summary>
    /// Static, assignable hook that produces a settings store; it is shared by every instance,
    /// because it is a static field rather than per-overlay state.
    /// </summary>
    public static Func<AppSettingsStore> StoreFactory = () => new AppSettingsStore();

    public static Func<IAutostart> AutostartFactory = () => new TaskSchedulerAutostart();

    public static bool ApplyStartMinimized = true;

    /// <summary>
    /// Store and autostart service are fixed at construction, and Load, Save, IsEnabled, Enable and
    /// Disable are all called on these two instances.
    /// </summary>
    private readonly AppSettingsStore _store;
    private readonly IAutostart _autostart;
    private readonly RoundedPanel _card;
    private readonly TabStrip _tabs;
    /// <summary>
    /// Panel indexes match the tab order Geral, Sistema, Depurar, so ShowTab can use the tab
    /// strip's SelectedIndex directly.
    /// </summary>
    private readonly Panel[] _panels = new Panel[3];
    private readonly SettingToggle _tAutostart;
    private readonly SettingToggle _tWidget;
    private readonly SettingToggle _tMinimized;
    private readonly SettingToggle _tMinOnGame;
    private readonly SettingToggle _tMinMonitoring;
    private readonly SettingToggle _tTray;
    private readonly DarkSelect _language;
    private readonly ModernButton _save;
    private readonly ModernButton _cancel;
    private readonly Label _reset;
    private readonly Label _status;
    private readonly Label _close;
    /// <summary>
    /// Darkened copy owned by this overlay; it is replaced in ShowCard and disposed in Dismiss and
    /// Dispose.
    /// </summary>
    private Bitmap? _backdrop;

    /// <summary>
    /// Baseline for Dirty: it holds Defaults until the first ShowCard loads the store, and is
    /// replaced after each successful Save.
    /// </summary>
    private AppSettings _original = AppSettings.Defaults;
    /// <summary>
    /// Autostart is kept apart from AppSettings because its truth is the OS state returned by
    /// IsEnabled, not a stored value.
    /// </summary>
    private bool _originalAutostart;

    public SettingsOverlay(AppSettingsStore store, IAutostart autostart)
    {
        _store = store;
        _autostart = autostart;
        // With UserPaint and AllPaintingInWmPaint set, OnPaint draws the whole surface itself, and
        // double buffering avoids flicker when the backdrop image is redrawn.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        // Starts hidden; only ShowCard makes the overlay visible.
        Visible = false;
        AccessibleRole = AccessibleRole.Dialog;
        AccessibleName = "Configurações";

        _card = new RoundedPanel
        {
            Radius = 18,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Size = new Size(CardW, CardH),
        };
        Controls.Add(_card);

        const int inner = CardW - (Pad * 2);
        _card.Controls.Add(new Label
        {
            Text = "Configurações",
            Location = new Point(Pad, 20),
            Size = new Size(300, 38),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 18f, FontStyle.Bold),
            BackColor = Theme.Surface,
        });
        // The close glyph is a Label rather than a button, so hover colouring and Click are wired
        // by hand below.
        _close = new Label
        {
            Text = "✕",
            Size = new Size(34, 34),
            Location = new Point(CardW - 58, 18),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 11f),
            Cursor = Cursors.Hand,
            BackColor = Theme.Surface,
            AccessibleRole = AccessibleRole.PushButton,
            AccessibleName = "Fechar",
        };
        _close.MouseEnter += (_, _) => _close.ForeColor = Theme.Text;
        _close.MouseLeave += (_, _) => _close.ForeColor = Theme.TextMuted;
        _close.Click += (_, _) => Dismiss();
        _card.Controls.Add(_close);

        _tabs = new TabStrip
        {
            Location = new Point(Pad, 64),
            Size = new Size(inner, 42),
            Tabs = new[] { "Geral", "Sistema", "Depurar" },
            BackColor = Theme.Surface,
        };
        // Tab changes only swap panel visibility; they never reload or reset the draft.
        _tabs.SelectedChanged += (_, _) => ShowTab(_tabs.SelectedIndex);
        _card.Controls.Add(_tabs);

        // -------------------------------------------------------------- Geral
        _panels[0] = NewPanel();
        // Toggle rows are stacked 68 px apart by row index, so row 5 sits at y = 340 inside the
        // panel. Every hint is passed as an empty string.
        _tAutostart = Toggle(_panels[0], 0, "Iniciar o SuperPack com o Windows",
            "Abre o SuperPack sozinho quando você entra no Windows.", "");
        _tWidget = Toggle(_panels[0], 1, "Abrir o widget de hardware ao detectar um jogo",
            "Mostra a janelinha de desempenho por cima do jogo quando um jogo da Biblioteca abrir.", "");
        _tMinimized = Toggle(_panels[0], 2, "Iniciar minimizado",
            "O SuperPack abre na barra de tarefas e fica fora do seu caminho.", "");
        _tMinOnGame = Toggle(_panels[0], 3, "Minimizar ao iniciar um jogo",
            "Minimiza o SuperPack quando um jogo da Biblioteca abrir.", "");
        _tMinMonitoring = Toggle(_panels[0], 4, "Minimizar durante o monitoramento de hardware",
            "Minimiza o SuperPack quando o widget abrir junto com o jogo.", "");
        _tTray = Toggle(_panels[0], 5, "Continuar em segundo plano ao fechar",
            "Fechar a janela deixa o SuperPack na bandeja, vigiando a temperatura do PC.", "");
        _card.Controls.Add(_panels[0]);

        // ------------------------------------------------------------ Sistema
        _panels[1] = NewPanel();
        _panels[1].Controls.Add(SectionLabel("CONFIGURAÇÃO", 0));
        _panels[1].Controls.Add(new Label
        {
            Text = "Idioma",
            Location = new Point(16, 46),
            Size = new Size(200, 28),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
            TextAlign = ContentAlignment.MiddleLeft,
        });
        // Right-aligned inside the panel: 624 - 16 - 220 = 388.
        _language = new DarkSelect
        {
            Location = new Point(inner - 16 - 220, 44),
            Size = new Size(220, 34),
        };
        // A single item selected at index 0. Because Staged copies Language from _original,
        // changing this selection runs UpdateDirty but can never make Dirty true on its own.
        _language.SetItems(new object[] { "Português (Brasil)" }, 0);
        _panels[1].Controls.Add(_language);
        var changelogLink = new SettingLink
        {
            Title = "Mudanças",
            Description = "Veja o que há de novo no SuperPack.",
            Location = new Point(0, 92),
            Width = inner,
        };
        // An empty ChangelogText falls back to a fixed notice, so the dialog is never opened
        // blank.
        changelogLink.Click += (_, _) => ShowText("Mudanças", ChangelogText.Length > 0 ? ChangelogText : "Nenhuma novidade registrada.");
        var privacyLink = new SettingLink
        {
            Title = "Privacidade",
            Description = "Veja o que o SuperPack envia pela internet e o que fica só no seu PC.",
            Location = new Point(0, 156),
            Width = inner,
        };
        privacyLink.Click += (_, _) => ShowText("Privacidade",
            "O SuperPack não envia dados do seu PC para ninguém.\n\n"
            + "O QUE SAI PELA INTERNET\n"
            + "• Validação da licença: a chave, o ID deste computador e a versão do app, só para conferir se a assinatura está ativa. O aviso de versão nova vem junto.\n"
            + "• Testes de rede, quando você usa a aba de rede: ping e velocidade para servidores públicos.\n"
            + "• Links do suporte (vídeo, Discord e WhatsApp): o app busca os endereços no servidor do SuperPack, sem enviar nenhum dado seu.\n"
            + "• Acesso remoto, só se você clicar: o SuperPack baixa o programa RustDesk do site oficial e o abre. Depois é o RustDesk, e não o SuperPack, que se conecta à internet, e o técnico só vê a sua tela se você passar a ele o ID e a senha.\n\n"
            + "O QUE FICA SÓ NESTE PC\n"
            + "• Suas respostas, preferências e a lista de jogos.\n"
            + "• Os valores originais do Windows, guardados para desfazer cada ajuste.\n"
            + "• Resultados de benchmark e relatórios.\n"
            + "• No plano técnico, o histórico dos atendimentos remotos (nome, ID, data, duração e anotações). A senha da conexão nunca é guardada.\n"
            + "• Registros de erro, em C:\\ProgramData\\SOLRITRA\\logs. Só saem do PC se você mandar para o suporte.");
        var remoteLicenseLink = new SettingLink
        {
            Title = "Acesso remoto: licença",
            Description = "O acesso remoto usa o RustDesk (AGPL-3.0). Veja a licença e onde está o código-fonte.",
            Location = new Point(0, 220),
            Width = inner,
        };
        remoteLicenseLink.Click += (_, _) => ShowText("Acesso remoto (RustDesk)",
            "ACESSO REMOTO (RUSTDESK)\n\n"
            + "O acesso remoto do SuperPack usa o RustDesk, um programa livre distribuído com a licença GNU Affero General Public License, versão 3 (AGPL-3.0).\n\n"
            + "O SuperPack não altera o RustDesk: ele só baixa o programa do site oficial, confere o arquivo e o abre como um programa separado. Se o RustDesk já estiver instalado no seu PC, é ele que abre.\n\n"
            + "O código-fonte e o texto completo da licença ficam em:\nhttps://github.com/rustdesk/rustdesk\n\n"
            + "O RustDesk é software livre e vem sem garantia, nos termos da AGPL-3.0.");
        _panels[1].Controls.Add(changelogLink);
        _panels[1].Controls.Add(privacyLink);
        _panels[1].Controls.Add(remoteLicenseLink);
        // One-pixel-high panel used as a horizontal rule between the links and the version lines.
        _panels[1].Controls.Add(new Panel { Location = new Point(16, 296), Size = new Size(inner - 32, 1), BackColor = Theme.Border });
        _panels[1].Controls.Add(new Label
        {
            Text = "Versão " + SolritraInfo.Version,
            Location = new Point(16, 310),
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9f),
            BackColor = Theme.Surface,
        });
        _panels[1].Controls.Add(new Label
        {
            Text = "Suporte: suporte@helpdesk.example",
            Location = new Point(16, 334),
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9f),
            BackColor = Theme.Surface,
        });
        _card.Controls.Add(_panels[1]);

        // -------------------------------------------------------------- Depurar
        _panels[2] = NewPanel();
        _panels[2].Controls.Add(SectionLabel("ACESSO A ARQUIVOS", 0));
        // The three file rows sit at y = 36, 140 and 244, which is 104 px per row.
        AddFileRow(_panels[2], 36, "Registros de erros", "O SuperPack guarda registros no seu PC quando algo dá errado. Se precisar de ajuda, envie esses arquivos ao suporte.",
            "Abrir pasta", () =>
                OpenFolder(Path.Combine(SolritraInfo.ProgramDataDir, "logs")), enabled: true, inner: inner);
        // The middle row is built disabled with a no-op action, so its button does nothing and
        // shows the default cursor.
        AddFileRow(_panels[2], 140, "Perfil de otimizações", "Em breve: salve todas as otimizações do seu PC em um arquivo e volte a elas quando quiser, só enviando o arquivo de volta.",
            "Em breve", () => { }, enabled: false, inner: inner);
        // The overlay only raises AttendanceRequested here; whatever handles the code entry is
        // subscribed from outside.
        AddFileRow(_panels[2], 244, "Atendimento técnico", "Se um técnico do SuperPack está atendendo você, cole aqui o código que ele gerar. Ele libera as ferramentas de técnico por algumas horas, só neste PC.",
            "Abrir…", () => AttendanceRequested?.Invoke(), enabled: true, inner: inner);
        _card.Controls.Add(_panels[2]);

        // --------------------------------------------------------------- Footer
        _save = FooterButton("Salvar preferências", primary: true, width: 190, x: Pad);
        _cancel = FooterButton("Cancelar", primary: false, width: 120, x: 230);
        _save.Click += (_, _) => Save();
        _cancel.Click += (_, _) => Dismiss();
        // The reset label is right-aligned and ends 28 px from the card's right edge (680 - 238 +
        // 210 = 652).
        _reset = new Label
        {
            Text = "↩  Redefinir para os padrões",
            Size = new Size(210, 42),
            Location = new Point(CardW - 238, CardH - 62),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BackColor = Theme.Surface,
            AccessibleRole = AccessibleRole.PushButton,
        };
        _reset.MouseEnter += (_, _) => _reset.ForeColor = Theme.Text;
        _reset.MouseLeave += (_, _) => _reset.ForeColor = Theme.TextMuted;
        _reset.Click += (_, _) => ResetToDefaults();
        // Status row at y = CardH - 96 = 516 uses the warning colour; AutoEllipsis cuts off long
        // OS error messages rather than wrapping them.
        _status = new Label
        {
            Size = new Size(inner, 22),
            Location = new Point(Pad, CardH - 96),
            ForeColor = Theme.StatusWarning,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
            AutoEllipsis = true,
        };
        _card.Controls.Add(_save);
        _card.Controls.Add(_cancel);
        _card.Controls.Add(_reset);
        _card.Controls.Add(_status);
        // Separator above the footer at y = CardH - 78 = 534, drawn across the full card width on
        // each card repaint.
        _card.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, CardH - 78, CardW, CardH - 78);
        };

        // These handlers are attached only after _save exists, and any Checked change, by the user
        // or by Apply, re-evaluates Dirty.
        foreach (SettingToggle toggle in new[] { _tAutostart, _tWidget, _tMinimized, _tMinOnGame, _tMinMonitoring, _tTray })
        {
            toggle.CheckedChanged += (_, _) => UpdateDirty();
        }
        _language.SelectedIndexChanged += (_, _) => UpdateDirty();

        // Only the Geral panel is visible at first; all panels are created with Visible false.
        ShowTab(0);
    }

    /// <summary>The draft preferences on the controls right now.</summary>
    private AppSettings Staged => new()
    {
        StartHardwareWidget = _tWidget.Checked,
        StartMinimized = _tMinimized.Checked,
        MinimizeOnGame = _tMinOnGame.Checked,
        MinimizeDuringMonitoring = _tMinMonitoring.Checked,
        KeepInTray = _tTray.Checked,
        // Only pt-BR ships today; the draft keeps the stored language until a
        // real switch exists.
        Language = _original.Language,
    };

    /// <summary>
    /// Panels start at y = 114, below the tabs (64 + 42 = 106). Their height, 612 - 114 - 104 =
    /// 394, ends them at 508, above the status row at 516.
    /// </summary>
    private Panel NewPanel() => new()
    {
        Location = new Point(Pad, 114),
        Size = new Size(CardW - 56, CardH - 114 - 104),
        BackColor = Theme.Surface,
        Visible = false,
    };

    /// <summary>
    /// Adds the toggle to the host and returns it, so the caller keeps a field reference for Apply
    /// and Staged.
    /// </summary>
    private SettingToggle Toggle(Panel host, int row, string title, string description, string hint)
    {
        var toggle = new SettingToggle
        {
            Title = title,
            Description = description,
            Hint = hint,
            Location = new Point(0, row * 68),
            Width = host.Width,
            BackColor = Theme.Surface,
        };
        host.Controls.Add(toggle);
        return toggle;
    }

    /// <summary>
    /// The label is offset 4 px below y. Both callers pass y = 0, so it sits at y = 4.
    /// </summary>
    private static Label SectionLabel(string text, int y) => new()
    {
        Text = text,
        Location = new Point(16, y + 4),
        AutoSize = true,
        ForeColor = Theme.TextMuted,
        Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
        BackColor = Theme.Surface,
    };

    /// <summary>A file-access row: title, description and a button aligned right.</summary>
    private void AddFileRow(Panel host, int y, string title, string description, string button, Action click, bool enabled, int inner)
    {
        // Title and description are 424 px wide (inner - 200), which leaves room for the 130 px
        // button at x = 478 (624 - 16 - 130).
        host.Controls.Add(new Label
        {
            Text = title,
            Location = new Point(16, y),
            Size = new Size(inner - 200, 24),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
        });
        host.Controls.Add(new Label
        {
            Text = description,
            Location = new Point(16, y + 26),
            Size = new Size(inner - 200, 50),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9f),
            BackColor = Theme.Surface,
        });
        var open = new ModernButton
        {
            Text = button,
            Radius = 10,
            Size = new Size(130, 38),
            Location = new Point(inner - 16 - 130, y + 14),
            Cursor = enabled ? Cursors.Hand : Cursors.Default,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            Enabled = enabled,
            FillColor = Theme.Surface,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.Accent,
        };
        // Wraps the supplied action so each row's button runs only its own click delegate.
        open.Click += (_, _) => click();
        host.Controls.Add(open);
    }

    private ModernButton FooterButton(string text, bool primary, int width, int x) => new()
    {
        Text = text,
        Radius = 10,
        Size = new Size(width, 42),
        Location = new Point(x, CardH - 62),
        Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.Surface,
        HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
        BorderColor = primary ? Theme.Accent : Theme.Border,
        ForeColor = primary ? Theme.OnAccent : Theme.Text,
    };

    /// <summary>
    /// Exactly one panel is visible when i is 0 to 2; an index outside that range hides all three.
    /// </summary>
    private void ShowTab(int i)
    {
        for (int t = 0; t < _panels.Length; t++)
        {
            _panels[t].Visible = (t == i);
        }
    }

    /// <summary>
    /// Discards any earlier draft: values come from the store and the OS each time the card opens,
    /// so a dismissed edit never survives to the next ShowCard.
    /// </summary>
    private void LoadValues()
    {
        _original = _store.Load();
        _originalAutostart = _autostart.IsEnabled();
        // Apply can raise CheckedChanged on several toggles, and UpdateDirty runs once more
        // afterwards to settle the Save button state.
        Apply(_original, _originalAutostart);
        _status.Text = "";
        UpdateDirty();
    }

    /// <summary>
    /// Writes only the six toggles; the language selector is not touched.
    /// </summary>
    private void Apply(AppSettings s, bool autostart)
    {
        _tAutostart.Checked = autostart;
        _tWidget.Checked = s.StartHardwareWidget;
        _tMinimized.Checked = s.StartMinimized;
        _tMinOnGame.Checked = s.MinimizeOnGame;
        _tMinMonitoring.Checked = s.MinimizeDuringMonitoring;
        _tTray.Checked = s.KeepInTray;
    }

    /// <summary>True when the draft differs from what is saved.</summary>
    public bool Dirty => !Staged.SameAs(_original) || _tAutostart.Checked != _originalAutostart;

    /// <summary>
    /// Keeps the Save button enabled only while there is something to commit, and clears any
    /// earlier error whenever the draft changes.
    /// </summary>
    private void UpdateDirty()
    {
        if (_save is null)
        {
            return; // not built yet
        }
        _save.Enabled = Dirty;
        _status.Text = "";
        _save.Invalidate();
    }

    /// <summary>Defaults everywhere, but still needs Save preferences to commit.</summary>
    public void ResetToDefaults()
    {
        // The defaults are applied with autostart off, so if the OS currently has autostart
        // enabled, Dirty becomes true and Save will call Disable.
        Apply(AppSettings.Defaults, autostart: false);
        UpdateDirty();
    }

    /// <summary>Commits preferences. False when the autostart change failed and the dialog stays open.</summary>
    public bool Save()
    {
        // The OS is contacted only when the toggle differs from the loaded state; otherwise only
        // the store is written.
        bool autostartChanged = _tAutostart.Checked != _originalAutostart;
        if (autostartChanged)
        {
            // Start with Windows is an OS action, not just a stored value: only
            // save the stored preference once the OS action succeeded.
            bool ok = _tAutostart.Checked ? _autostart.Enable(out string message) : _autostart.Disable(out message);
            if (!ok)
            {
                // The toggle is reverted so the draft matches the OS again. The status is written
                // after the revert, so that a CheckedChanged raised by the revert cannot blank the
                // message through UpdateDirty. Other draft edits stay on screen, unsaved.
                _tAutostart.Checked = _originalAutostart;
                _status.Text = "Não foi possível mudar o início com o Windows: " + message;
                return false;
            }
        }

        // Staged is read once so that the saved object, the new baseline and the object passed to
        // Saved are the same instance.
        AppSettings staged = Staged;
        _store.Save(staged);
        _original = staged;
        _originalAutostart = _tAutostart.Checked;
        Saved?.Invoke(staged);
        // Saved fires before Dismiss raises Closed, so subscribers see the new settings before the
        // close notification.
        Dismiss();
        return true;
    }

    /// <summary>
    /// Takes ownership of the passed bitmap: a darkened copy is kept and the original is disposed
    /// here, so the caller must not use it afterwards.
    /// </summary>
    public void ShowCard(Bitmap? backdrop)
    {
        _backdrop?.Dispose();
        _backdrop = backdrop is null ? null : Darken(backdrop);
        backdrop?.Dispose();
        // The strip index and the panel visibility are both set, so the card always opens on Geral
        // whatever tab was last shown.
        _tabs.SelectedIndex = 0;
        ShowTab(0);
        LoadValues();
        CenterCard();
        Visible = true;
        BringToFront();
        // Focusing a control inside the overlay makes key presses pass through this overlay's
        // ProcessCmdKey, where Escape is handled.
        _card.Focus();
        Invalidate();
    }

    /// <summary>
    /// Does nothing when already hidden, so Closed fires once per open even if Save, Escape and an
    /// outside click all reach this method.
    /// </summary>
    public void Dismiss()
    {
        if (!Visible)
        {
            return;
        }
        Visible = false;
        _backdrop?.Dispose();
        _backdrop = null;
        Closed?.Invoke();
    }

    /// <summary>
    /// Returns a new bitmap of the same size. The source is drawn at its natural size and then
    /// covered with a near-black fill of alpha 170 out of 255, about two-thirds opacity.
    /// </summary>
    private static Bitmap Darken(Bitmap src)
    {
        var copy = new Bitmap(src.Width, src.Height);
        using Graphics g = Graphics.FromImage(copy);
        g.DrawImageUnscaled(src, 0, 0);
        using var overlay = new SolidBrush(Color.FromArgb(170, 6, 8, 10));
        g.FillRectangle(overlay, 0, 0, copy.Width, copy.Height);
        return copy;
    }

    /// <summary>
    /// Integer centring with clamps. For a 1000 x 500 overlay, x = (1000 - 680) / 2 = 160 and y =
    /// (500 - 612) / 2 = -56, which is raised to 8.
    /// </summary>
    private void CenterCard()
    {
        _card.Location = new Point(
            Math.Max(0, (Width - CardW) / 2),
            Math.Max(8, (Height - CardH) / 2));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        CenterCard();
    }

    /// <summary>
    /// Returning true marks Escape as handled so it goes no further. When the overlay is hidden,
    /// the key passes to the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && Visible)
        {
            Dismiss();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Card bounds are in this control's coordinates because the card is a direct child, so any
        // left press on the backdrop outside the card dismisses.
        if (e.Button == MouseButtons.Left && !_card.Bounds.Contains(e.Location))
        {
            Dismiss();
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_backdrop is not null)
        {
            // The darkened snapshot is stretched to the current control size, so a resize after
            // ShowCard scales it rather than leaving gaps.
            e.Graphics.DrawImage(_backdrop, new Rectangle(0, 0, Width, Height));
        }
        else
        {
            // Without a snapshot, a solid dark fill is painted instead.
            e.Graphics.Clear(Color.FromArgb(10, 12, 14));
        }
    }

    // ----- introspection -----
    public int SelectedTab => _tabs.SelectedIndex;
    /// <summary>
    /// Sets both the strip index and panel visibility, so the right panel shows whether or not
    /// SelectedChanged fires for the assignment.
    /// </summary>
    public void SelectTab(int i) { _tabs.SelectedIndex = i; ShowTab(i); }
    /// <summary>
    /// A new array is built on each read, in the same order as the Geral rows.
    /// </summary>
    public IReadOnlyList<SettingToggle> Toggles => new[] { _tAutostart, _tWidget, _tMinimized, _tMinOnGame, _tMinMonitoring, _tTray };
    public ModernButton SaveButton => _save;
    public ModernButton CancelButton => _cancel;
    public string StatusText => _status.Text;
    public Rectangle CardBounds => _card.Bounds;
    /// <summary>
    /// Searches only inside the card, not the backdrop control itself.
    /// </summary>
    public IEnumerable<T> Find<T>() where T : Control => FindIn<T>(_card);

    /// <summary>
    /// Lazy depth-first walk that yields each matching control before its own descendants, at any
    /// nesting depth.
    /// </summary>
    private static IEnumerable<T> FindIn<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T match)
            {
                yield return match;
            }
            foreach (T nested in FindIn<T>(c))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The point (4, 4) is always outside the card, because CenterCard never places the card's top
    /// above y = 8.
    /// </summary>
    public void ClickOutside() => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 4, 4, 0));
    /// <summary>
    /// Raises the close label's Click handlers directly, which runs Dismiss without a real mouse
    /// event.
    /// </summary>
    public void ClickClose() => _close.PerformClickInternal();

    /// <summary>
    /// Child controls are disposed by the base; only the backdrop bitmap, which is not a control,
    /// needs releasing here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _backdrop?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Raises the Control.Click event without a synthetic mouse press.</summary>
internal static class ControlClickExtensions
{
    /// <summary>
    /// Uses reflection to call the protected Control.OnClick, which raises Click on any control
    /// type. The null-forgiving operator means a failed method lookup throws at Invoke rather than
    /// being checked.
    /// </summary>
    public static void PerformClickInternal(this Control c) =>
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(c, new object?[] { EventArgs.Empty });
}
