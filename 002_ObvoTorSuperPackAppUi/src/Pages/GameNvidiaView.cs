/*
 * Shows and changes one game's NVIDIA driver profile settings on a WinForms page, through an
 * NvidiaGamePower service taken from the static ServiceFactory. The top card covers the power
 * mode, with Apply and Undo buttons. The lower card builds a toggle for each other entry in
 * NvidiaGamePower.Options. Each action follows the same path: call the service, show its message,
 * then read Status and Read again, so the labels, button states and toggles show what the driver
 * holds rather than what was clicked. The _syncing flag lets SyncOptions set toggles without their
 * handlers writing back to the driver.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObvoTor.SuperPack.Core.Games;
using WF = System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Placa de vídeo NVIDIA num jogo: grava o modo de energia no perfil DO JOGO no
/// driver da NVIDIA e desfaz devolvendo o que era. Sem alterar o resto do sistema.
/// </summary>
public sealed class GameNvidiaView : WF.UserControl
{
    /// <summary>
    /// The game being configured; its ExePath identifies the driver profile in every service call,
    /// and its Name is also passed to Apply and SetOption.
    /// </summary>
    private readonly ObvoTor.SuperPack.Core.Games.GameEntry _game;
    /// <summary>Serviço injetável nos testes.</summary>
    public static System.Func<ObvoTor.SuperPack.Core.Games.NvidiaGamePower> ServiceFactory = () => new(null, null, null, null);

    private readonly WF.Label _status = new();
    private readonly WF.Label _note = new();
    private readonly WF.Label _result = new();
    private readonly ModernButton _apply = new();
    private readonly ModernButton _undo = new();
    /// <summary>
    /// Last power status that was shown: set by Show, or set to Unavailable when the game has no
    /// exe path.
    /// </summary>
    private ObvoTor.SuperPack.Core.Games.GamePowerStatus _state;

    /// <summary>
    /// One toggle per driver option, keyed by option Id; the "power" option is left out because the
    /// top card handles it.
    /// </summary>
    private readonly Dictionary<string, SettingToggle> _toggles = new();
    private readonly WF.Label _extraNote = new();
    /// <summary>
    /// True only while SyncOptions sets Checked, so those programmatic changes do not reach
    /// ToggleOption and write to the driver.
    /// </summary>
    private bool _syncing;

    /// <summary>Interruptores das outras opções por jogo (driver).</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, SettingToggle> OptionToggles => _toggles;
    /// <summary>Texto da nota das outras opções por jogo.</summary>
    public string ExtraNoteText => _extraNote.Text;

    /// <summary>Texto do status.</summary>
    public string StatusText => _status.Text;
    /// <summary>Texto do resultado.</summary>
    public string ResultText => _result.Text;
    /// <summary>Botão aplicar (para testes).</summary>
    public ModernButton ApplyButton => _apply;
    /// <summary>Botão desfazer (para testes).</summary>
    public ModernButton UndoButton => _undo;
    /// <summary>Estado exibido (para testes).</summary>
    public ObvoTor.SuperPack.Core.Games.GamePowerStatus State => _state;

    /// <summary>
    /// Builds both cards at fixed pixel positions, wires the handlers and reads the driver once, so
    /// ServiceFactory must already be set when a test constructs the view.
    /// </summary>
    public GameNvidiaView(ObvoTor.SuperPack.Core.Games.GameEntry game)
    {
        _game = game;
        BackColor = Theme.Background;
        Dock = WF.DockStyle.Fill;
        Padding = new WF.Padding(0, 24, 0, 0);
        AutoScroll = true;

        var card = new RoundedPanel
        {
            Radius = 14,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Location = new System.Drawing.Point(0, 24),
            Size = new System.Drawing.Size(760, 330),
            Anchor = WF.AnchorStyles.Top | WF.AnchorStyles.Left,
        };
        Controls.Add(card);

        var title = new WF.Label
        {
            Text = "Energia da placa NVIDIA só neste jogo", Location = new System.Drawing.Point(24, 20),
            Size = new System.Drawing.Size(700, 30), ForeColor = Theme.Text,
            Font = new System.Drawing.Font(Theme.Family, 14F, System.Drawing.FontStyle.Bold),
            BackColor = Theme.Surface,
        };
        card.Controls.Add(title);
        var note = new WF.Label
        {
            Text = "O jeito certo é deixar a energia da placa em \"Ideal\" no geral e pedir " +
                   "\"desempenho máximo\" só dentro do jogo: assim a placa não fica com o clock alto o " +
                   "tempo todo (menos calor, barulho e consumo no desktop e no navegador) e rende tudo " +
                   "quando você está jogando. O SuperPack grava isso no perfil deste jogo no driver da " +
                   "NVIDIA (o mesmo do Painel de Controle NVIDIA), guarda o que havia antes e o Desfazer " +
                   "devolve exatamente como estava.",
            Location = new System.Drawing.Point(24, 58), Size = new System.Drawing.Size(712, 92),
            ForeColor = Theme.TextMuted, Font = new System.Drawing.Font(Theme.Family, 9.5F), BackColor = Theme.Surface,
        };
        card.Controls.Add(note);

        _status.Location = new System.Drawing.Point(24, 160);
        _status.Size = new System.Drawing.Size(712, 26);
        _status.Font = new System.Drawing.Font(Theme.Family, 11F, System.Drawing.FontStyle.Bold);
        _status.BackColor = Theme.Surface;
        _status.ForeColor = Theme.TextMuted;

        _note.Location = new System.Drawing.Point(24, 188);
        _note.Size = new System.Drawing.Size(712, 22);
        _note.Font = new System.Drawing.Font(Theme.Family, 9F);
        _note.ForeColor = Theme.TextMuted;
        _note.BackColor = Theme.Surface;
        card.Controls.Add(_status);
        card.Controls.Add(_note);

        _apply.Text = "Ativar energia máxima neste jogo";
        _apply.Name = "nvidia-apply";
        _apply.Size = new System.Drawing.Size(280, 40);
        _apply.Location = new System.Drawing.Point(24, 226);
        _apply.FillColor = Theme.Accent; _apply.HoverColor = Theme.AccentHover;
        _apply.ForeColor = Theme.OnAccent; _apply.Radius = 10;
        _apply.Cursor = WF.Cursors.Hand;
        _apply.Font = new System.Drawing.Font(Theme.Family, 9.5F, System.Drawing.FontStyle.Bold);
        _undo.Text = "Desfazer tudo";
        _undo.Name = "nvidia-undo";
        _undo.Size = new System.Drawing.Size(120, 40);
        _undo.Location = new System.Drawing.Point(316, 226);
        _undo.FillColor = Theme.Surface; _undo.ForeColor = Theme.Text; _undo.Radius = 10;
        _undo.Cursor = WF.Cursors.Hand;
        _undo.Font = new System.Drawing.Font(Theme.Family, 9.5F, System.Drawing.FontStyle.Bold);
        // Both buttons go through Run; the flag chooses Apply or Undo.
        _apply.Click += (_, _) => Run(true);
        _undo.Click += (_, _) => Run(false);
        foreach (var b in new[] { _apply, _undo })
        {
            b.BackColor = Theme.Surface;
            card.Controls.Add(b);
        }

        _result.Location = new System.Drawing.Point(24, 278);
        _result.Size = new System.Drawing.Size(712, 40);
        _result.Font = new System.Drawing.Font(Theme.Family, 9.5F);
        _result.ForeColor = Theme.TextMuted;
        _result.BackColor = Theme.Surface;
        card.Controls.Add(_result);

        var driverCard = new RoundedPanel
        {
            Radius = 14,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Location = new System.Drawing.Point(0, 370),
            Size = new System.Drawing.Size(760, 350),
            Anchor = WF.AnchorStyles.Top | WF.AnchorStyles.Left,
        };
        Controls.Add(driverCard);
        driverCard.Controls.Add(new WF.Label
        {
            Text = "Mais ajustes da placa só neste jogo", Location = new System.Drawing.Point(24, 18),
            Size = new System.Drawing.Size(700, 28), ForeColor = Theme.Text,
            Font = new System.Drawing.Font(Theme.Family, 13F, System.Drawing.FontStyle.Bold),
            BackColor = Theme.Surface,
        });
        driverCard.Controls.Add(new WF.Label
        {
            Text = "Cada interruptor grava a opção só no perfil deste jogo no driver e guarda o que " +
                   "havia antes. Desligar devolve ao que era.",
            Location = new System.Drawing.Point(24, 48), Size = new System.Drawing.Size(712, 22),
            ForeColor = Theme.TextMuted, Font = new System.Drawing.Font(Theme.Family, 9F), BackColor = Theme.Surface,
        });
        // Toggles start at y=80, below the card's title and description; each one is 66 px tall
        // and placed 70 px apart, so three options land at 80, 150 and 220 and the note at 294.
        var yo = 80;
        // Power is excluded here because the Apply and Undo buttons above already control it.
        foreach (var o in ObvoTor.SuperPack.Core.Games.NvidiaGamePower.Options.Where(o => o.Id != "power"))
        {
            var tg = new SettingToggle
            {
                Title = o.Title, Description = o.Description, WrapDescription = true,
                BackColor = Theme.Surface, Name = "nv-" + o.Id,
                Location = new System.Drawing.Point(12, yo), Size = new System.Drawing.Size(736, 66),
            };
            var id = o.Id;
            // The handler captures this iteration's id and toggle and ignores changes made while
            // _syncing is set.
            tg.CheckedChanged += (_, _) => { if (!_syncing) ToggleOption(id, tg.Checked); };
            driverCard.Controls.Add(tg);
            _toggles[id] = tg;
            yo += 70;
        }
        _extraNote.Location = new System.Drawing.Point(24, yo + 4);
        _extraNote.Size = new System.Drawing.Size(712, 46);
        _extraNote.Font = new System.Drawing.Font(Theme.Family, 9.5F);
        _extraNote.ForeColor = Theme.TextMuted;
        _extraNote.BackColor = Theme.Surface;
        driverCard.Controls.Add(_extraNote);
        // Reads the driver again every time the page becomes visible, so it shows the current
        // profile rather than the state from construction.
        VisibleChanged += (_, _) => { if (Visible) RefreshView(); };
        RefreshView();
    }

    /// <summary>Atualiza a leitura.</summary>
    public void RefreshView()
    {
        // Without an exe path there is no profile to address, so the service is never called: both
        // buttons are disabled, and SyncOptions(null) unchecks and disables every toggle.
        if (string.IsNullOrWhiteSpace(_game.ExePath))
        {
            _state = ObvoTor.SuperPack.Core.Games.GamePowerStatus.Unavailable;
            _status.Text = "Este jogo não tem um programa (.exe) conhecido.";
            _status.ForeColor = Theme.StatusWarning;
            _note.Text = "Adicione o jogo de novo pela Biblioteca, escolhendo o programa dele.";
            _apply.Enabled = _undo.Enabled = false;
            SyncOptions(null);
            return;
        }
        // Each refresh creates a new service instance; Show asks the factory again for HasRecord.
        var svc = ServiceFactory();
        var st = svc.Status(_game.ExePath);
        Show(st);
        SyncOptions(svc.Read(_game.ExePath));
    }

    private void SyncOptions(ObvoTor.SuperPack.Core.Games.GameOptionsResult? r)
    {
        _syncing = true;
        // The finally clears _syncing even if setting a toggle throws; otherwise later user clicks
        // would be ignored.
        try
        {
            foreach (var (id, tg) in _toggles)
            {
                // A toggle is checked only if the read succeeded and the option's state is Active;
                // a missing id, Inactive or Other all leave it unchecked.
                tg.Checked = r != null && r.Available && r.States.TryGetValue(id, out var s)
                    && s == ObvoTor.SuperPack.Core.Games.GamePowerStatus.Active;
                // A failed or missing read disables every toggle, so none can be flipped.
                tg.Enabled = r != null && r.Available;
                // The hint marks options whose driver value is neither on nor off, for example
                // Other shows unchecked with "outro valor no driver".
                tg.Hint = r != null && r.Available && r.States.TryGetValue(id, out var s2)
                    && s2 == ObvoTor.SuperPack.Core.Games.GamePowerStatus.Other
                    ? "outro valor no driver"
                    : "";
            }
        }
        finally { _syncing = false; }
    }

    private void ToggleOption(string id, bool on)
    {
        // Normally unreachable, because toggles are disabled when the exe path is empty.
        if (string.IsNullOrWhiteSpace(_game.ExePath)) return;
        // Only switching an option on is gated; switching off, which restores the earlier value,
        // always goes through.
        if (on && UpgradeGate.Locked("games.presets"))
        {
            UpgradeGate.Prompt(this, "games.presets");
            SyncOptions(ServiceFactory().Read(_game.ExePath));   // devolve o interruptor
            return;
        }
        var svc = ServiceFactory();
        // The result message goes to the note under the toggles, colored by whether the write
        // succeeded.
        var res = svc.SetOption(_game.Name, _game.ExePath, id, on);
        _extraNote.Text = res.Message;
        _extraNote.ForeColor = res.Ok ? Theme.StatusOk : Theme.StatusWarning;
        // Both readings are refreshed after the write, so a failed SetOption makes the toggle snap
        // back to the state stored in the driver.
        Show(svc.Status(_game.ExePath));
        SyncOptions(svc.Read(_game.ExePath));
    }

    private void Show(ObvoTor.SuperPack.Core.Games.GamePowerResult st)
    {
        _state = st.Status;
        // Whether the service holds a saved earlier value for this exe; Undo is enabled only when
        // one exists.
        var hasRecord = ServiceFactory().HasRecord(_game.ExePath);
        switch (st.Status)
        {
            case ObvoTor.SuperPack.Core.Games.GamePowerStatus.Active:
                _status.Text = "Ativo: energia em desempenho máximo só neste jogo";
                _status.ForeColor = Theme.StatusOk;
                // An empty ProfileName leaves the note blank instead of showing a bare prefix.
                _note.Text = st.ProfileName.Length > 0 ? "Perfil do driver: " + st.ProfileName : "";
                _apply.Enabled = false;
                _undo.Enabled = hasRecord;
                // Active with no record means the setting came from outside this app: Apply and
                // Undo are both disabled, and the note explains why.
                if (!hasRecord)
                    _note.Text += "  ·  (foi ligado por fora do SuperPack; o Desfazer só vale para o que o SuperPack ligou)";
                break;
            // Another power value is in the profile; Apply stays enabled so it can be replaced
            // with maximum performance.
            case ObvoTor.SuperPack.Core.Games.GamePowerStatus.Other:
                _status.Text = "O perfil deste jogo já tem outra opção de energia";
                _status.ForeColor = Theme.StatusWarning;
                _note.Text = st.Message;
                _apply.Enabled = true;
                _undo.Enabled = hasRecord;
                break;
            case ObvoTor.SuperPack.Core.Games.GamePowerStatus.Inactive:
                _status.Text = "Desativado: o jogo segue a energia geral do driver";
                _status.ForeColor = Theme.TextMuted;
                _note.Text = st.ProfileName.Length > 0 ? "Perfil do driver: " + st.ProfileName : st.Message;
                _apply.Enabled = true;
                _undo.Enabled = hasRecord;
                break;
            // Covers Unavailable and any other status: the service's message is shown and both
            // buttons are disabled.
            default:
                _status.Text = "Indisponível neste PC";
                _status.ForeColor = Theme.StatusWarning;
                _note.Text = st.Message;
                _apply.Enabled = _undo.Enabled = false;
                break;
        }
    }

    private void Run(bool apply)
    {
        if (string.IsNullOrWhiteSpace(_game.ExePath)) return;
        // Only Apply is gated; Undo always runs so a stored change can be reverted.
        if (apply && UpgradeGate.Locked("games.presets"))
        {
            UpgradeGate.Prompt(this, "games.presets");
            return;
        }
        var svc = ServiceFactory();
        // Apply needs the game name and exe path, while Undo needs only the exe path to find the
        // saved record.
        var res = apply ? svc.Apply(_game.Name, _game.ExePath) : svc.Undo(_game.ExePath);
        _result.Text = res.Message;
        _result.ForeColor = res.Ok ? Theme.StatusOk : Theme.StatusWarning;
        // Reads the driver again after the action, so the buttons, status and toggles match what
        // was actually written.
        Show(svc.Status(_game.ExePath));
        SyncOptions(svc.Read(_game.ExePath));
    }
}
