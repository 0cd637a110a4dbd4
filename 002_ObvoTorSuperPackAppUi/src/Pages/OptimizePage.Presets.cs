/*
 * Builds the preset part of the optimization page: a bottom bar that shows and edits a draft list
 * of tweak and service ids, a Presets tab of saved-preset cards with on/off switches, import and
 * export through file pickers, and the flows that apply or undo a preset. Draft items change
 * through TogglePreset, ClearPreset and LoadPreset. Each of these persists the draft with
 * SaveDraft and then redraws the card marks and bar text with UpdatePresetUi. Applying opens a
 * summary modal built from PlanFor and ServicePlanFor. ApplyPresetAsync then runs the batch and,
 * for saved presets, records which ids it turned on, and UndoPresetAsync later reverts only those.
 * Progress state lives in the _prog fields and is mirrored onto a strip in the Presets tab, which
 * is rebuilt whenever a notice changes while that tab is open.
 */
using ObvoTor.SuperPack.Core.Startup;
using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.App.Ui.Dialogs;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Presets: faixa de montagem, aba própria, importar/exportar, aplicar e desfazer.</summary>
public sealed partial class OptimizePage
{
    /// <summary>
    /// Tab indexes match the order of the names given to the tab strip in the constructor; ApplyTab
    /// and FeatureOfTab rely on the same numbering, and IdxPresets is used to jump straight to the
    /// Presets tab.
    /// </summary>
    private const int IdxGeneral = 0;
    private const int IdxStartup = 1;
    private const int IdxServices = 2;
    private const int IdxPresets = 3;
    /// <summary>
    /// These strings are both the tab captions and the keys SelectTab looks up, so a caller passing
    /// a name must use exactly this text.
    /// </summary>
    public const string TabGeneral = "Geral";
    public const string TabStartup = "Programas na inicialização";
    public const string TabServices = "Serviços do Windows";
    public const string TabPresets = "Presets";
    /// <summary>
    /// Fixed preset card size in pixels; LayoutPresetsView uses it for the column and row pitch,
    /// and AddButton uses the width to decide when a button wraps to a new row.
    /// </summary>
    private const int PresetCardW = 380;
    private const int PresetCardH = 228;

    private readonly TweakPresetStore _presets;
    private readonly Label _presetLabel;
    private readonly ModernButton _presetView;
    private readonly ModernButton _presetApply;
    private readonly ModernButton _presetSave;
    private readonly ModernButton _presetClear;
    private readonly ModernButton _presetList;
    /// <summary>
    /// Ordered ids in the draft preset: tweaks by catalog id, services in the id form made by
    /// TweakPresets.ServiceId. It is persisted with SaveDraft after every change.
    /// </summary>
    private readonly List<string> _draft = new();
    /// <summary>
    /// Name of the saved preset the draft came from or was saved as, empty when unnamed;
    /// DraftSavedName passes it on only while the items still match.
    /// </summary>
    private string _draftName = "";
    /// <summary>
    /// One-off message appended to the bar text, such as a tweak dropped because it cannot be on
    /// together with a new one; toggle, clear, load and save each reset it.
    /// </summary>
    private string _presetNote = "";
    /// <summary>
    /// Scroll offset captured when a modal first opens, or -1 when nothing is waiting to be
    /// restored; CloseModal consumes it and sets it back to -1.
    /// </summary>
    private int _scrollKeep = -1;
    /// <summary>
    /// True while the Presets tab is the active view; CloseModal and SetNotice use it to restore
    /// the modal kind and rebuild the preset cards.
    /// </summary>
    private bool _onPresets;
    private Label? _pvTitle;
    private Label? _pvSub;
    private Label? _pvNote;
    private ProgressStrip? _pvProgress;
    private ModernButton? _pvImport;
    private ModernButton? _pvCreate;
    /// <summary>
    /// Progress state is kept apart from the strip control because the strip is disposed and
    /// recreated on every rebuild of the Presets tab; SyncProgress copies these values onto
    /// whichever strip exists.
    /// </summary>
    private bool _progActive;
    private double _progValue;
    /// <summary>
    /// Upgrade view shown in place of a locked tab; ApplyTab disposes and replaces it on each
    /// locked visit and removes it when an unlocked tab is selected.
    /// </summary>
    private UpgradeView? _upgrade;
    private readonly Panel _presetsView = new();
    private bool _progIndeterminate = true;
    private string _progTitle = "";
    private string _progDetail = "";
    private readonly Panel _presetBar = new();
    private readonly Panel _tabsHost = new();
    private readonly TabStrip _tabs = new();
    /// <summary>
    /// Preset cards in display order, ending with the create-new tile; LayoutPresetsView positions
    /// them by their index in this list.
    /// </summary>
    private readonly List<Control> _pvCards = new();

    /// <summary>Ponto de restauração antes de aplicar um preset; o teste troca por um falso.</summary>
    public Func<Task<bool>> RestorePoint { get; set; } =
        () => ObvoTor.SuperPack.Core.Tools.SystemActions.CreateRestorePointAsync("SuperPack - Antes dos ajustes");

    /// <summary>Escolha de arquivo para exportar e importar; o teste troca pelos dele.</summary>
    public Func<string, string?> PickSaveFile { get; set; } = DefaultSavePicker;
    /// <summary>
    /// Returns the chosen path, or null when the user cancels; ImportPreset and ExportPreset stop
    /// on null.
    /// </summary>
    public Func<string?> PickOpenFile { get; set; } = DefaultOpenPicker;

    public TweakPresetStore PresetStore => _presets;
    public IReadOnlyList<string> PresetIds => _draft;
    public string PresetName => _draftName;
    public string PresetText => _presetLabel.Text;
    public Panel PresetBar => _presetBar;
    public ModernButton PresetViewButton => _presetView;
    public ModernButton PresetApplyButton => _presetApply;
    public ModernButton PresetSaveButton => _presetSave;
    public ModernButton PresetClearButton => _presetClear;
    public ModernButton PresetListButton => _presetList;

    // ------------------------------------------------------------------ faixa de montagem

    private static ModernButton PresetButton(string text, int width, bool primary, string name)
    {
        // MakeButton creates 40-pixel buttons; the bar uses 38 so PositionPresetBar can center
        // them with (height - 38) / 2.
        var button = MakeButton(text, width, primary, name);
        button.Size = new Size(width, 38);
        return button;
    }

    /// <summary>
    /// Places buttons from the right edge leftwards with 8-pixel gaps. With the 64-pixel bar, top
    /// is 13. Widths 128, 80, 118, 92 and 64, each followed by 8, leave x at Width - 554. The label
    /// then gets x - 40 pixels from the left margin, never less than 120.
    /// </summary>
    private void PositionPresetBar()
    {
        var top = (_presetBar.Height - 38) / 2;
        var x = _presetBar.ClientSize.Width - Margin;
        // Right-to-left order, so the list button sits at the far right and Ver is leftmost.
        foreach (var button in new[] { _presetList, _presetClear, _presetSave, _presetApply, _presetView })
        {
            x -= button.Width;
            button.Location = new Point(x, top);
            x -= 8;
        }
        _presetLabel.SetBounds(Margin, 0, Math.Max(120, x - Margin - 8), _presetBar.Height);
    }

    /// <summary>
    /// Persists draft items and name through the preset store; the constructor restores them with
    /// Load.
    /// </summary>
    private void SaveDraft() => _presets.SetDraft(_draft, _draftName);

    private OptCard? FindCard(string id) => _cards.FirstOrDefault(c => c.Tweak.Id == id);

    /// <summary>
    /// Refreshes everything that depends on the draft: the plus marks on tweak and service cards,
    /// the bar label, and the enabled state of the bar buttons.
    /// </summary>
    private void UpdatePresetUi()
    {
        foreach (var card in _cards)
            card.InPreset = _draft.Contains(card.Tweak.Id);
        // Service cards carry their service in Tag; a card is marked only when the Tag resolves to
        // a service name whose id form is in the draft.
        foreach (var card in _servicesView.Cards)
            card.InPreset = card.Tag is { } tag && ServiceNameOf(tag) is { } svc && _draft.Contains(TweakPresets.ServiceId(svc));
        var count = _draft.Count;
        // Example: three items loaded from a preset named Games read "Preset: " plus CountText of
        // the three and the from-Games suffix; a pending note is appended after another separator.
        var text = count == 0
            ? "Preset vazio  ·  toque no + de um cartão para montar o seu"
            : "Preset: " + CountText(_draft) + (_draftName.Length > 0 ? "  ·  de \"" + _draftName + "\"" : "");
        if (_presetNote.Length > 0) text += "  ·  " + _presetNote;
        _presetLabel.Text = text;
        // Ver, Aplicar, Salvar and Limpar are disabled on an empty draft; the list button stays
        // enabled.
        _presetView.Enabled = _presetApply.Enabled = _presetSave.Enabled = _presetClear.Enabled = count > 0;
    }

    /// <summary>Põe ou tira um item do preset. Ajuste que não liga junto com o novo sai.</summary>
    public void TogglePreset(string id)
    {
        // Each toggle starts from an empty note so an old exclusion message does not linger.
        _presetNote = "";
        // Remove returns false when the id was absent, which is the add path; an id already
        // present is simply taken out.
        if (!_draft.Remove(id))
        {
            // Excludes gives one conflicting id or null. The conflicting id is removed before the
            // add. The note is written only if that id was in the draft and has a tweak card to
            // take the title from.
            var other = TweakPresets.Excludes(id);
            if (other is not null && _draft.Remove(other) && FindCard(other) is { } card)
                _presetNote = "\"" + card.Tweak.Title + "\" saiu (não liga junto)";
            // Added at the end, so the draft keeps insertion order.
            _draft.Add(id);
        }
        SaveDraft();
        UpdatePresetUi();
    }

    public void ClearPreset()
    {
        // Items, origin name and note are cleared together and persisted; an open draft-view modal
        // is closed because it would list items that are gone.
        _draft.Clear();
        _draftName = "";
        _presetNote = "";
        SaveDraft();
        UpdatePresetUi();
        if (_modalKind == "presetview") CloseModal();
    }

    /// <summary>Nome do preset salvo só quando o rascunho tem exatamente os mesmos itens; senão, vazio.</summary>
    private string DraftSavedName()
    {
        // An unnamed draft, or a name no longer in the store, gives empty; the apply flow then
        // treats the run as unsaved and records nothing for undo.
        if (_draftName.Length == 0) return "";
        var saved = _presets.Get(_draftName);
        // Both lists are sorted before comparing, so order is ignored but any extra or different
        // id is not: saved {a, b} matches draft {b, a} but not {a, b, c}.
        if (saved is null || !saved.Ids.OrderBy(i => i).SequenceEqual(_draft.OrderBy(i => i))) return "";
        return saved.Name;
    }

    /// <summary>
    /// Lists each draft item with what applying would do to it; the modal is rebuilt from scratch
    /// each time an item is removed.
    /// </summary>
    public void OpenPresetView()
    {
        if (_draft.Count == 0) return;
        // BeginModal takes height before width, so this asks for a card 700 tall and 760 wide.
        var panel = BeginModal("presetview", "Preset em montagem",
            CountText(_draft) + (_draftName.Length > 0 ? "  ·  baseado em \"" + _draftName + "\"" : "") + ". Tire o que não quer e salve ou aplique na faixa de baixo.", 700, 760);
        var list = new Panel
        {
            Location = new Point(8, 100),
            Size = new Size(744, panel.Height - 100 - 80),
            AutoScroll = true,
            BackColor = Theme.Surface
        };
        DarkScrollbar(list);
        var y = 0;
        // Iterates a copy because the remove handlers change _draft.
        foreach (var id in _draft.ToList())
        {
            string title, detail;
            var color = Theme.TextMuted;
            // Service rows are described from live service state: no start value means the service
            // does not exist here, 4 is shown as already off, and anything else as about to be
            // turned off.
            if (TweakPresets.IsService(id))
            {
                var svc = TweakPresets.ServiceName(id);
                var start = _services.StartOf(svc);
                title = _services.TitleOf(svc);
                detail = "Serviço do Windows  ·  " + (start is null ? "este Windows não tem" : start == 4 ? "já está desligado" : "vai desligar");
            }
            else
            {
                var card = FindCard(id);
                // A tweak id with no card gets no row, so there can be fewer rows than draft
                // items.
                if (card is null) continue;
                var t = card.Tweak;
                title = t.Title;
                detail = TweakCatalog.CategoryName(t.Category) + "  ·  " + TweakCatalog.RiskName(t.Risk) + (t.Advanced ? "  ·  Avançado" : "") + "  ·  " +
                    (card.Status == TweakStatus.Aplicado ? "já está ligado" : "vai ligar");
                // High-risk tweaks get their detail line in red.
                if (t.Risk == TweakRisk.AltoRisco) color = Color.FromArgb(255, 110, 100);
            }
            list.Controls.Add(Lbl(title, 16, y + 8, 592, 22, new Font(Theme.Family, 10, FontStyle.Bold), Theme.Text));
            list.Controls.Add(Lbl(detail, 16, y + Margin, 592, 18, new Font(Theme.Family, 8.5f), color));
            var remove = ModalButton("Tirar", "rm-" + id, false, 622, y + 10, 90);
            remove.Height = 34;
            // Copy of the loop variable for the closure, so each button removes its own id.
            var rid = id;
            // After a removal the modal closes if the draft is empty; otherwise the whole view is
            // reopened so the count and rows match the new draft.
            remove.Click += (_, _) =>
            {
                TogglePreset(rid);
                if (_draft.Count == 0)
                {
                    CloseModal();
                    return;
                }
                OpenPresetView();
            };
            list.Controls.Add(remove);
            // Rows are 62 pixels apart; the scroll extent is set to the total plus 8.
            y += 62;
        }
        list.AutoScrollMinSize = new Size(0, y + 8);
        panel.Controls.Add(list);
        var close = ModalButton("Fechar", "close", false, 24, panel.Height - 66, 712);
        close.Click += (_, _) => CloseModal();
        panel.Controls.Add(close);
        ShowModal();
    }

    public void OpenPresetSaveModal()
    {
        // An empty draft opens nothing, matching the disabled save button on the bar.
        if (_draft.Count == 0) return;
        var panel = BeginModal("presetsave", "Salvar preset", CountText(_draft) + " vão para este preset.", 330, 560);
        // A built-in name is never prefilled, so saving a draft from a built-in preset asks for a
        // new name; a user preset's name is prefilled and selected, ready to overwrite.
        var box = new TextBox
        {
            Name = "presetName",
            Text = TweakPresets.IsBuiltIn(_draftName) ? "" : _draftName,
            MaxLength = 40,
            Location = new Point(24, 112),
            Width = 512,
            Font = new Font(Theme.Family, 11),
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "Nome do preset (ex.: Competitivo)"
        };
        var info = Lbl("", 24, 148, 512, 40, new Font(Theme.Family, 9), Theme.TextMuted);
        info.Name = "presetInfo";
        // Live hint: a non-blank name with a validation error shows that error. A valid name that
        // matches another stored preset warns that it will be replaced, with the comparison
        // ignoring case against the draft's own name. Otherwise the hint is empty.
        void Check()
        {
            var error = TweakPresetStore.ValidateName(box.Text);
            // Blank input shows nothing here; any error for it appears only when Save calls
            // SavePreset, which validates again.
            if (box.Text.Trim().Length > 0 && error is not null)
            {
                info.Text = error;
                info.ForeColor = Theme.StatusWarning;
                return;
            }
            // Saving again under the draft's own name gets no warning, since that is how an
            // existing preset is updated.
            if (error is null && _presets.Get(box.Text) is { } existing && !existing.Name.Equals(_draftName, StringComparison.CurrentCultureIgnoreCase))
            {
                info.Text = "Já existe um preset com esse nome: ele será substituído.";
                info.ForeColor = Theme.StatusWarning;
                return;
            }
            info.Text = "";
        }
        box.TextChanged += (_, _) => Check();
        // Run once so the hint matches the prefilled name.
        Check();
        var save = ModalButton("Salvar", "save", true, 24, panel.Height - 66, 240);
        save.Click += (_, _) =>
        {
            // A failure keeps the modal open with the message in the hint label; success closes
            // it.
            var error = SavePreset(box.Text);
            if (error is not null)
            {
                info.Text = error;
                info.ForeColor = Theme.StatusWarning;
                return;
            }
            CloseModal();
        };
        var cancel = ModalButton("Cancelar", "cancel", false, 274, panel.Height - 66, 262);
        cancel.Click += (_, _) => CloseModal();
        panel.Controls.AddRange([box, info, save, cancel]);
        ShowModal();
        // Focus and SelectAll come after ShowModal so the box is already visible when it takes
        // focus.
        box.Focus();
        box.SelectAll();
    }

    /// <summary>Salva o rascunho com o nome dado. Devolve o erro, ou null quando deu certo.</summary>
    public string? SavePreset(string name)
    {
        // Name rules are checked first, then an empty draft; either returns its message without
        // touching the store.
        var error = TweakPresetStore.ValidateName(name);
        if (error is not null) return error;
        if (_draft.Count == 0) return "O preset está vazio.";
        // The store returns the saved preset, and its Name rather than the raw input becomes the
        // draft name, so later DraftSavedName lookups match the stored entry.
        var preset = _presets.SaveAs(name, _draft);
        _draftName = preset.Name;
        SaveDraft();
        _presetNote = "";
        UpdatePresetUi();
        // Shown as a success notice, which also rebuilds the Presets tab if it is open.
        SetNotice("Preset \"" + preset.Name + "\" salvo com " + CountText(preset.Ids) + ".", true);
        return null;
    }

    /// <summary>Progresso do preset: visível, quanto andou e o que está sendo feito. Para acompanhar sem olhar a tela.</summary>
    public bool ProgressVisible => _progActive;
    /// <summary>
    /// These read the _prog fields, not the strip, so they stay valid while the Presets tab is
    /// closed or rebuilt.
    /// </summary>
    public double ProgressValue => _progValue;
    public string ProgressDetail => _progDetail;
    /// <summary>A cada passo de um preset: valor entre 0 e 1 e o que está sendo feito. Negativo = apurando o ponto antes de começar.</summary>
    public event Action<double, string>? ProgressChanged;

    /// <summary>Na thread da interface. Largura ligada aqui, para o teste medir a barra no tamanho de verdade.</summary>
    private void StartProgress(string title, string detail)
    {
        // Starts in indeterminate mode at value 0 until the first ReportProgress; listeners
        // receive -1 for this phase.
        _progActive = true;
        _progIndeterminate = true;
        _progValue = 0;
        _progTitle = title;
        _progDetail = detail;
        SyncProgress();
        ProgressChanged?.Invoke(-1, detail);
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke, otherwise
    /// it updates at once; calls after disposal are dropped.
    /// </summary>
    private void ReportProgress(int done, int total, string what)
    {
        if (IsDisposed) return;
        // When no handle exists yet, the update runs on the calling thread instead.
        if (InvokeRequired && IsHandleCreated) BeginInvoke(() => ReportProgress(done, total, what));
        else ReportProgress(done, total, what);
        // The local function shares the outer name, so both calls above resolve to it and there is
        // no recursion.
        void ReportProgress(int done, int total, string what)
        {
            // Reports arriving after StopProgress are ignored.
            if (!_progActive) return;
            _progIndeterminate = false;
            // Example: done 2, total 5 gives 0.4 and a detail starting "3 de 5", naming the step
            // being started; total 0 gives value 0 and "0 de 0".
            _progValue = total <= 0 ? 0 : Math.Clamp(done / (double)total, 0, 1);
            _progDetail = Math.Min(done + 1, total) + " de " + total + "  ·  " + what;
            SyncProgress();
            ProgressChanged?.Invoke(_progValue, _progDetail);
        }
    }

    private void StopProgress()
    {
        _progActive = false;
        SyncProgress();
    }

    /// <summary>
    /// Copies progress state onto the strip, which exists only once the Presets tab has been built.
    /// </summary>
    private void SyncProgress()
    {
        if (_pvProgress is null || _pvProgress.IsDisposed) return;
        _pvProgress.Title = _progTitle;
        _pvProgress.Detail = _progDetail;
        _pvProgress.Indeterminate = _progIndeterminate;
        _pvProgress.Value = _progValue;
        // Layout is redone only when visibility flips, because showing the strip pushes the preset
        // cards down by its height.
        if (_pvProgress.Visible != _progActive)
        {
            _pvProgress.Visible = _progActive;
            LayoutPresetsView();
        }
    }

    public TabStrip Tabs => _tabs;
    public bool PresetsTabOpen => _onPresets;
    /// <summary>
    /// Clamped so an out-of-range selected index still yields a tab name.
    /// </summary>
    public string CurrentTab => _tabs.Tabs[Math.Clamp(_tabs.SelectedIndex, 0, _tabs.Tabs.Length - 1)];
    public IReadOnlyList<Control> PresetCards => _pvCards;
    public string PresetsNoteText => _pvNote?.Text ?? "";

    public void SelectTab(string name)
    {
        // An unknown name falls back to index 0, since IndexOf returns -1. When the tab is already
        // selected, setting the index would raise no change event, so ApplyTab is called directly
        // to refresh it.
        var i = Math.Max(0, Array.IndexOf(_tabs.Tabs, name));
        if (_tabs.SelectedIndex != i) _tabs.SelectedIndex = i;
        else ApplyTab();
    }

    /// <summary>Qual recurso cada aba representa, para cobrar quem não pagou. Geral (0) é grátis; as outras três podem ficar travadas no plano gratuito.</summary>
    public static string? FeatureOfTab(int idx) => idx switch
    {
        1 => "tweaks.startup",
        2 => "tweaks.services",
        3 => "tweaks.presets",
        _ => null
    };

    /// <summary>
    /// True only while the upgrade view is showing in place of a locked tab.
    /// </summary>
    public bool TabLocked => _upgrade is not null && _upgrade.Visible;

    /// <summary>Seleção vinda de dentro (<see cref="SyncTabTo"/>): muda a aba sem reaplicar a troca.</summary>
    private bool _tabSync;

    /// <summary>
    /// Central tab switch, reached from the strip's change event. It closes any open modal. Then it
    /// either shows the upgrade view for a locked feature, or shows exactly one of the four views
    /// and rebuilds it.
    /// </summary>
    private void ApplyTab()
    {
        var i = _tabs.SelectedIndex;
        if (_modal.Visible) CloseModal(false);
        var feature = FeatureOfTab(i);
        // A locked tab hides all views and the bar, and a new upgrade view is created each time
        // for the current feature.
        if (feature is not null && UpgradeGate.Locked(feature))
        {
            _onPresets = false;
            _modalKind = "";
            _scroll.Visible = _presetsView.Visible = _startupView.Visible = _servicesView.Visible = _presetBar.Visible = false;
            if (_upgrade is not null) { Controls.Remove(_upgrade); _upgrade.Dispose(); }
            _upgrade = new UpgradeView(feature);
            Controls.Add(_upgrade);
            _upgrade.BringToFront();
            return;
        }
        if (_upgrade is not null) { Controls.Remove(_upgrade); _upgrade.Dispose(); _upgrade = null; }
        // After this block exactly one of the four views is visible.
        _onPresets = i == 3;
        _scroll.Visible = i == 0;
        _presetsView.Visible = _onPresets;
        _startupView.Visible = i == 1;
        _servicesView.Visible = i == 2;
        // The bar shows only on the General and Services tabs, and only when presets are not
        // locked for the plan.
        _presetBar.Visible = i is 0 or 2 && !UpgradeGate.Locked("tweaks.presets");
        // The Presets view is rebuilt on every visit, so cards reflect the latest store contents
        // and tweak states.
        if (_onPresets)
        {
            BuildPresetsView();
            _presetsView.BringToFront();
            return;
        }
        // Clears any leftover modal kind, such as "presets" from an earlier visit to the Presets
        // tab.
        _modalKind = "";
        if (i == 0) _scroll.BringToFront();
        else if (i == 1)
        {
            BuildStartupView();
            _startupView.BringToFront();
        }
        else if (i == 2)
        {
            BuildServicesView();
            _servicesView.BringToFront();
        }
    }

    /// <summary>
    /// Moves the strip's selection without running ApplyTab, because the change handler checks
    /// _tabSync; finally resets the flag even if the setter throws.
    /// </summary>
    private void SyncTabTo(int index)
    {
        if (_tabs.SelectedIndex == index) return;
        _tabSync = true;
        try { _tabs.SelectedIndex = index; } finally { _tabSync = false; }
    }

    /// <summary>Leva à aba de Presets; se já estiver nela, redesenha a lista.</summary>
    public void OpenPresetListModal()
    {
        // Setting the index raises the change event, and ApplyTab then builds the Presets view, so
        // the method returns instead of building twice.
        if (_modal.Visible) CloseModal();
        if (_tabs.SelectedIndex != IdxPresets)
        {
            _tabs.SelectedIndex = IdxPresets;
            return;
        }
        BuildPresetsView();
    }

    /// <summary>Sem aba própria de "Criar preset": o fluxo é na aba Geral.</summary>
    public void CreatePresetHint()
    {
        // Switching to General before setting the notice makes the hint show in that tab's info
        // line.
        SelectTab(TabGeneral);
        SetNotice("Para criar um preset: toque no + dos cartões que quer incluir e depois em \"Salvar como…\" na faixa de baixo.", true);
    }

    /// <summary>
    /// Rebuilds the Presets tab from the store. Old controls are removed and disposed, and header
    /// controls and the progress strip are recreated. One card is added per preset, followed by the
    /// create tile, and LayoutPresetsView positions everything.
    /// </summary>
    private void BuildPresetsView()
    {
        _presetsView.SuspendLayout();
        // Copied to a list first because the loop changes the collection; each control is disposed
        // to release its handle.
        foreach (var c in _presetsView.Controls.Cast<Control>().ToList())
        {
            _presetsView.Controls.Remove(c);
            c.Dispose();
        }
        _pvCards.Clear();
        // Built-in presets come first, since true sorts ahead of false in descending order, and
        // then presets sort by name, ignoring case in the current culture.
        var presets = _presets.LoadAll().Presets
            .OrderByDescending(p => p.BuiltIn)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var bg = Theme.Background;
        _pvTitle = new Label
        {
            Text = TabPresets,
            AutoSize = true,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20, FontStyle.Bold),
            BackColor = bg
        };
        _pvSub = new Label
        {
            Text = "Guarde as suas otimizações num lugar só, aplique de uma vez e compartilhe com os amigos. Abrir leva o preset para a faixa de baixo da aba Geral; Desfazer volta só o que o preset ligou neste PC.",
            AutoSize = false,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
            BackColor = bg
        };
        _pvNote = new Label
        {
            Text = _notice ?? "",
            AutoSize = false,
            ForeColor = _noticeOk ? Theme.StatusOk : Theme.StatusWarning,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            BackColor = bg
        };
        _pvImport = new ModernButton
        {
            Text = "Importar preset",
            Name = "import",
            Radius = 10,
            Size = new Size(160, 38),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Surface,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
            BackColor = bg
        };
        _pvImport.Click += (_, _) => ImportPreset();
        _pvCreate = new ModernButton
        {
            Text = "Criar preset",
            Name = "create",
            Radius = 10,
            Size = new Size(150, 38),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
            BackColor = bg
        };
        _pvCreate.Click += (_, _) => CreatePresetHint();
        _pvProgress = new ProgressStrip
        {
            Name = "preset-progress",
            Visible = false,
            BackColor = bg
        };
        _presetsView.Controls.AddRange([_pvTitle, _pvSub, _pvNote, _pvProgress, _pvImport, _pvCreate]);
        // A run still in progress survives the rebuild: the new strip is filled from the saved
        // state at once.
        if (_progActive) SyncProgress();
        foreach (var p in presets)
        {
            var n = p.Name;
            // Returns 2 for an item already on here and 0 otherwise; only 2 is checked below. On
            // means a service with start value 4 or a tweak card reported applied.
            int ToggleState(string i) => TweakPresets.IsService(i)
                ? _services.StartOf(TweakPresets.ServiceName(i)) == 4 ? 2 : 0
                : FindCard(i)?.Status == TweakStatus.Aplicado ? 2 : 0;
            // Counted over the ids this preset recorded as turned on by itself, which is what an
            // undo would revert.
            var applied = p.Applied.Count(i => ToggleState(i) == 2);
            var card = new RoundedPanel
            {
                Radius = 14,
                BackColor = Theme.Surface,
                BorderColor = Theme.Border,
                Size = new Size(PresetCardW, PresetCardH),
                Name = "preset-card-" + n
            };
            var titleFont = new Font(Theme.Family, 12, FontStyle.Bold);
            card.Controls.Add(Lbl(n, Gap, 16, 340, 26, titleFont, Theme.Text));
            if (p.BuiltIn)
                card.Controls.Add(Lbl("do SuperPack", Gap + Math.Min(250, TextRenderer.MeasureText(n, titleFont).Width) + 6, Gap, 100, 18, new Font(Theme.Family, 8.5f), Theme.Accent));
            var services = p.Ids.Count(TweakPresets.IsService);
            var items = p.Ids.Count - services;
            // Advanced items are looked up in the full catalog and services never count there, so
            // "normal" is tweak items minus advanced.
            var advanced = p.Ids.Count(id => TweakCatalog.All.Any(t => t.Id == id && t.Advanced));
            var normal = items - advanced;
            // Example: 6 tweaks of which 1 advanced, plus 2 services, reads "6 ajustes · 5 comuns
            // e 1 avançado · 2 serviços"; a preset of services only falls back to CountText.
            var summary = items == 0 ? CountText(p.Ids)
                : items + (items == 1 ? " ajuste" : " ajustes") + "  ·  " + normal + (normal == 1 ? " comum" : " comuns") + (advanced > 0 ? " e " + advanced + (advanced == 1 ? " avançado" : " avançados") : "") + (services > 0 ? "  ·  " + services + (services == 1 ? " serviço" : " serviços") : "");
            card.Controls.Add(Lbl(summary + (applied > 0 ? "  ·  " + applied + " ligados por ele" : ""), Gap, 46, 340, 36, new Font(Theme.Family, 9), Theme.TextMuted));
            // Interruptor que aplica o preset de uma vez e, ao desligar, desfaz o que ele ligou.
            var box = p.Ids;
            // matching counts items already on. blocked counts tweaks that are off, run without a
            // command and get a reason from Unavailable, plus services the service plan lists as
            // missing or blocked.
            var matching = box.Count(i => ToggleState(i) == 2);
            var blocked = box.Count(i => !TweakPresets.IsService(i) && FindCard(i) is { } c && c.Status != TweakStatus.Aplicado
                && c.Tweak.Command is null && _engine.Unavailable(c.Tweak) is not null);
            var svcPlan = ServicePlanFor(p.Ids);
            blocked += svcPlan.Missing.Count + svcPlan.Blocked.Count;
            // works is how many items can take effect here. Example: 5 ids, 1 blocked and 4 on
            // gives allOn; with 2 on it is partial and reads "2 de 4".
            var works = p.Ids.Count - blocked;
            var note = blocked > 0 ? " " + blocked + (blocked == 1 ? " item fica de fora neste PC." : " itens ficam de fora neste PC.") : "";
            // A preset whose items are all blocked has works 0 and is never shown as on.
            var allOn = works > 0 && matching == works;
            var partial = matching > 0 && !allOn;
            var toggle = new SettingToggle
            {
                Name = "switch-" + n,
                BackColor = Theme.Surface,
                Location = new Point(10, 86),
                Size = new Size(360, 78),
                WrapDescription = true,
                Title = allOn ? "Preset aplicado neste PC" : partial ? "Preset aplicado em parte" : "Preset desligado",
                Description = (allOn ? "Desligue para desfazer o que ele ligou." : partial ? matching + " de " + works + " já estão ligados. Ligue para aplicar o resto." : "Ligue para aplicar este preset.") + note,
                Hint = allOn ? "APLICADO" : partial ? "PARCIAL" : "",
                HintColor = allOn ? Theme.StatusOk : partial ? Theme.StatusWarning : null,
                Checked = allOn
            };
            // Guards the programmatic reset below so it does not re-enter the handler.
            var syncing = false;
            toggle.CheckedChanged += (_, _) =>
            {
                if (syncing) return;
                // Switching on applies nothing directly: the switch is put back off and the apply
                // modal opens, so it reads on only after a run, once the tab is rebuilt from the
                // new states. Switching off starts undoing what this preset turned on.
                if (toggle.Checked) { syncing = true; toggle.Checked = false; syncing = false; OpenPresetApplyModal(p.Ids.ToList(), n); }
                else _ = UndoPresetAsync(n);
            };
            card.Controls.Add(toggle);
            // Botões em linhas: o que não cabe desce para a linha de baixo.
            int bx = Gap, by = 176;
            // Places buttons left to right with 8-pixel gaps and wraps to a row 42 pixels lower
            // when one would pass Gap + 340. Abrir 80, Exportar 96 and Apagar 90 end at 302, so
            // all three fit on one row.
            ModernButton AddButton(string text, string name, int w, Action act, bool enabled = true, bool primary = false)
            {
                if (bx + w > Gap + (PresetCardW - 40))
                {
                    bx = Gap;
                    by += 42;
                }
                var b = ModalButton(text, name + "-" + n, primary, bx, by, w);
                b.Height = 34;
                b.Enabled = enabled;
                b.Click += (_, _) => act();
                card.Controls.Add(b);
                bx += w + 8;
                return b;
            }
            AddButton("Abrir", "open", 80, () => LoadPreset(n));
            AddButton("Exportar", "export", 96, () => ExportPreset(n));
            // Built-in presets get no delete button.
            if (!p.BuiltIn)
            {
                var armed = false;
                // Created with an empty action and given its own handler, because that handler
                // needs the button itself to change its text.
                var del = AddButton("Apagar", "delete", 90, () => { });
                del.Click += (_, _) =>
                {
                    // Two-step delete: the first click only arms and relabels the button, and the
                    // second deletes and rebuilds the tab. Any rebuild creates a new, unarmed
                    // button.
                    if (!armed)
                    {
                        armed = true;
                        del.Text = "Certeza?";
                        return;
                    }
                    DeletePreset(n);
                    OpenPresetListModal();
                };
            }
            _pvCards.Add(card);
            _presetsView.Controls.Add(card);
        }
        var add = new RoundedPanel
        {
            Radius = 14,
            BackColor = Theme.Background,
            BorderColor = Color.Transparent,
            Size = new Size(PresetCardW, PresetCardH),
            Name = "preset-card-new",
            Cursor = Cursors.Hand
        };
        // Painted tile: a dashed border, a filled square with a plus drawn as two lines, and a
        // centered caption.
        add.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var dash = new Pen(Theme.Border, 1.2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                e.Graphics.DrawRectangle(dash, 0.5f, 0.5f, add.Width - 1, add.Height - 1);
            var box = new Rectangle(add.Width / 2 - 22, 38, 44, 44);
            using (var fill = new SolidBrush(Theme.SurfaceHover)) e.Graphics.FillRectangle(fill, box);
            using (var pen = new Pen(Theme.Text, 2))
            {
                e.Graphics.DrawLine(pen, box.X + 13, box.Y + 22, box.Right - 13, box.Y + 22);
                e.Graphics.DrawLine(pen, box.X + 22, box.Y + 13, box.X + 22, box.Bottom - 13);
            }
            TextRenderer.DrawText(e.Graphics, "Criar novo preset", new Font(Theme.Family, 11, FontStyle.Bold),
                new Rectangle(0, 98, add.Width, 28), Theme.Text, TextFormatFlags.HorizontalCenter);
        };
        add.Click += (_, _) => CreatePresetHint();
        _pvCards.Add(add);
        _presetsView.Controls.Add(add);
        // Marks the page as showing the preset list, the same value CloseModal restores while this
        // tab is open.
        _modalKind = "presets";
        // No layout pass on resume, since LayoutPresetsView sets every position right after.
        _presetsView.ResumeLayout(false);
        LayoutPresetsView();
    }

    /// <summary>
    /// Puts the header buttons at the top right, the notice and optional progress strip below them,
    /// and the cards in a grid. It also runs on every resize of the view, and returns early until a
    /// build has created the header controls.
    /// </summary>
    private void LayoutPresetsView()
    {
        if (_pvTitle is null || _pvSub is null || _pvNote is null || _pvImport is null || _pvCreate is null || IsDisposed) return;
        // Width never drops below 760; a narrower view scrolls instead of squeezing the grid.
        var w = Math.Max(_presetsView.ClientSize.Width, 760);
        int x = Margin, y = 24;
        // Criar sits 32 pixels from the right edge and Importar 10 pixels to its left, both 28
        // pixels from the top.
        _pvCreate.Location = new Point(w - Margin - _pvCreate.Width, 28);
        _pvImport.Location = new Point(_pvCreate.Left - 10 - _pvImport.Width, 28);
        _pvTitle.Visible = _pvSub.Visible = false;
        _pvTitle.Location = new Point(x, y);
        const int subY = 24;
        var subW = Math.Max(300, _pvImport.Left - 24 - Margin);
        var subH = TextRenderer.MeasureText(_pvSub.Text, _pvSub.Font, new Size(subW, 0), TextFormatFlags.WordBreak).Height;
        _pvSub.SetBounds(x, subY, subW, 0);
        // Importar/Criar ficam à direita; o aviso começa abaixo deles.
        y = _pvImport.Bottom + 14;
        // An empty notice takes no height and leaves a 4-pixel gap. Otherwise the notice gets its
        // wrapped height plus 2, followed by 12.
        var noteH = _pvNote.Text.Length == 0 ? 0 : TextRenderer.MeasureText(_pvNote.Text, _pvNote.Font, new Size(w - 64, 0), TextFormatFlags.WordBreak).Height + 2;
        _pvNote.SetBounds(x, y, w - 64, noteH);
        y += noteH + (noteH > 0 ? 12 : 4);
        // The strip is at most 720 pixels wide and reserves space only while visible.
        if (_pvProgress is not null && _pvProgress.Visible)
        {
            _pvProgress.SetBounds(x, y, Math.Min(w - 64, 720), _pvProgress.Height);
            y += _pvProgress.Height + 14;
        }
        // Columns are how many 380-pixel cards with 20-pixel gaps fit in w - 64, at least one. For
        // w 1000 that is (936 + 20) / 400 = 2 columns.
        var cols = Math.Max(1, (w - 64 + Gap) / (PresetCardW + Gap));
        // Card i goes to column i % cols and row i / cols, with rows 248 pixels apart (card height
        // plus 20).
        for (var i = 0; i < _pvCards.Count; i++)
            _pvCards[i].Location = new Point(x + i % cols * (PresetCardW + Gap), y + i / cols * (PresetCardH + 20));
        // Rows are rounded up; the scroll extent covers the last row plus the margin.
        var rows = (_pvCards.Count + cols - 1) / cols;
        ScrollExtent.Set(_presetsView, y + rows * (PresetCardH + 20) + Margin);
    }

    /// <summary>Abrir o preset salvo como rascunho (e volta para a aba Geral, que é onde se monta e se aplica).</summary>
    public void LoadPreset(string name)
    {
        // An unknown name leaves the draft untouched.
        var p = _presets.Get(name);
        if (p is null) return;
        _draft.Clear();
        // Ids pass through TweakPresetStore.Clean before replacing the draft, the same step the
        // constructor uses when restoring the saved draft.
        _draft.AddRange(TweakPresetStore.Clean(p.Ids));
        _draftName = p.Name;
        _presetNote = "";
        SaveDraft();
        UpdatePresetUi();
        if (_modal.Visible) CloseModal();
        // Switching to General shows the bar with the loaded draft.
        SelectTab(TabGeneral);
    }

    public void DeletePreset(string name)
    {
        if (!_presets.Delete(name)) return;
        // Only the origin name is cleared when the deleted preset was the draft's source; the
        // draft items stay.
        if (_draftName.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase))
        {
            _draftName = "";
            SaveDraft();
        }
        UpdatePresetUi();
    }

    /// <summary>Escolhe um arquivo e grava o preset nele.</summary>
    public bool ExportPreset(string name)
    {
        // A cancelled picker returns false without a notice.
        var file = PickSaveFile(name);
        if (file is null) return false;
        var ok = _presets.Export(name, file);
        SetNotice(ok ? "Preset \"" + name + "\" exportado para " + file : "Não consegui gravar o arquivo do preset.", ok);
        return ok;
    }

    public void ImportPreset()
    {
        var file = PickOpenFile();
        if (file is null) return;
        // A result with no preset shows the store's error or a generic message. A success also
        // reports how many ids in the file were unknown and left out.
        var result = _presets.Import(file);
        if (result.Preset is null)
        {
            SetNotice(result.Error ?? "Não consegui importar o preset.", false);
            return;
        }
        SetNotice("Preset \"" + result.Preset.Name + "\" importado com " + CountText(result.Preset.Ids) +
            (result.Unknown.Count > 0 ? ". " + result.Unknown.Count + " do arquivo não existem neste SuperPack e ficaram de fora." : ".")
            , true);
        // Opens or rebuilds the Presets tab so the imported card appears.
        OpenPresetListModal();
    }

    /// <summary>
    /// Proposes name.json and asks before overwriting an existing file.
    /// </summary>
    private static string? DefaultSavePicker(string name)
    {
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Exportar preset",
            Filter = "Preset do SuperPack (*.json)|*.json",
            FileName = name + ".json",
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Accepts only files that already exist.
    /// </summary>
    private static string? DefaultOpenPicker()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Importar preset",
            Filter = "Preset do SuperPack (*.json)|*.json",
            CheckFileExists = true
        };
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
    }

    // ------------------------------------------------------------------ aplicar e desfazer

    private PresetPlan PlanFor(IEnumerable<string> ids) => TweakPresets.Plan(ids, t => FindCard(t.Id)?.Status ?? TweakStatus.NaoAplicado,
        t => t.Command is null ? _engine.Unavailable(t) : null);

    /// <summary>Resumo antes de mexer no PC: o que vai ser ligado, o que já estava, o que sai sozinho e o risco de cada um.</summary>
    public void OpenPresetApplyModal(IReadOnlyList<string> ids, string? savedName)
    {
        // Nothing opens for an empty list or while another operation is running.
        if (ids.Count == 0 || _busy) return;
        // PlanFor sorts tweaks by card status and treats an id with no card as not applied. It
        // asks Unavailable only for tweaks without a command. Service ids are planned separately
        // from live service state by ServicePlanFor.
        var plan = PlanFor(ids);
        var svc = ServicePlanFor(ids);
        var svcOff = svc.TurnOff.Count;
        var title = string.IsNullOrEmpty(savedName) ? "Aplicar preset" : "Aplicar \"" + savedName + "\"";
        // Three summaries: nothing to turn on or off, only services to turn off, or tweaks to turn
        // on with optional services and a count of those already on.
        var summary = plan.TurnOn.Count == 0 && svcOff == 0
            ? "Todos os ajustes deste preset já estão ligados" + (plan.Blocked.Count > 0 ? ", fora " + plan.Blocked.Count + " que não dá para ligar aqui." : ".")
            : plan.TurnOn.Count == 0
                ? svcOff + (svcOff == 1 ? " serviço será desligado" : " serviços serão desligados") + ". Cada um pode ser religado depois."
                : plan.TurnOn.Count + (plan.TurnOn.Count == 1 ? " ajuste será ligado" : " ajustes serão ligados") +
                    (svcOff > 0 ? " e " + svcOff + (svcOff == 1 ? " serviço desligado" : " serviços desligados") : "") +
                    (plan.AlreadyOn.Count > 0 ? " (" + plan.AlreadyOn.Count + " já estavam ligados)" : "") + ". Cada um pode ser desfeito depois.";
        // Mais alto que as janelas comuns: os avisos de risco, de serviço e do que fica de fora vão numa lista rolável.
        var panel = BeginModal("presetapply", title, summary, 640, 700);
        // The scroll list starts below the title and subtitle and leaves 170 pixels for the
        // buttons, or 232 when the risk acknowledgement switch must also fit.
        var top = 104;
        ModernButton? withPoint = null, without = null;
        SettingToggle? understood = null;
        var scroll = new Panel
        {
            Location = new Point(8, top),
            Size = new Size(684, panel.Height - top - (plan.HasDanger ? 232 : 170)),
            AutoScroll = true,
            BackColor = Theme.Surface
        };
        DarkScrollbar(scroll);
        var sy = 4;
        var tw = 632;

        // Adds a bold heading and a body label sized by measuring word-wrapped text at 632 pixels,
        // then moves the running y past both plus 12.
        void Show(string head, string body, Color color)
        {
            scroll.Controls.Add(Lbl(head, 16, sy, tw, 18, new Font(Theme.Family, 9, FontStyle.Bold), color));
            var h = TextRenderer.MeasureText(body, new Font(Theme.Family, 9.5f), new Size(tw, 4000), TextFormatFlags.WordBreak).Height + 4;
            scroll.Controls.Add(Lbl(body, 16, sy + Gap, tw, h, new Font(Theme.Family, 9.5f), Theme.Text));
            sy += Gap + h + 12;
        }

        foreach (var t in plan.WithWarning)
            Show((t.Risk == TweakRisk.AltoRisco ? "RISCO ALTO  ·  " : "ATENÇÃO  ·  ") + t.Title, t.Warning.Length > 0 ? t.Warning : t.Description,
                t.Risk == TweakRisk.AltoRisco ? Color.FromArgb(255, 110, 100) : Theme.StatusWarning);
        foreach (var item in svc.WithWarning)
            Show("SERVIÇO  ·  " + (item.Level == ServiceLevel.Cuidado ? "CUIDADO" : "ATENÇÃO") + "  ·  " + item.Title,
                "Se desligar: " + item.Warning, item.Level == ServiceLevel.Cuidado ? Theme.StatusDanger : Theme.StatusWarning);
        foreach (var (t, reason) in plan.Blocked)
            Show("NÃO DÁ PARA LIGAR AQUI  ·  " + t.Title, reason, Theme.TextMuted);
        // With no warnings and nothing blocked, one line says either that nothing needs doing or
        // that no item needs special care.
        if (!plan.WithWarning.Any() && !svc.WithWarning.Any() && plan.Blocked.Count == 0)
            scroll.Controls.Add(Lbl(plan.TurnOn.Count == 0 && svcOff == 0 ? "Nada a fazer." : "Nenhum destes ajustes pede cuidado especial.", 16, sy, tw, 22, new Font(Theme.Family, 10), Theme.TextMuted));

        scroll.AutoScrollMinSize = new Size(0, sy + 8);
        panel.Controls.Add(scroll);

        // Any high-risk item adds an acknowledgement switch, and both apply buttons stay disabled
        // until it is checked.
        if (plan.HasDanger)
        {
            understood = new SettingToggle
            {
                Name = "understood",
                Title = "Entendo o risco dos ajustes de Risco alto",
                Description = "Eles reduzem a segurança do PC. Dá para desligar um a um depois.",
                WrapDescription = true,
                Checked = false,
                Location = new Point(24, panel.Height - 222),
                Size = new Size(652, 64),
                BackColor = Theme.Surface
            };
            panel.Controls.Add(understood);
        }
        var nothing = plan.TurnOn.Count == 0 && svcOff == 0;
        var sName = savedName;
        withPoint = ModalButton("Criar ponto e aplicar", "withpoint", true, 24, panel.Height - 118, 652);
        without = ModalButton("Aplicar sem ponto", "nopoint", false, 24, panel.Height - 66, 321);
        var back = ModalButton(nothing ? "Fechar" : "Cancelar", "cancel", false, 355, panel.Height - 66, 321);
        // Both apply buttons start disabled when there is nothing to do or danger needs
        // acknowledging; only the switch can enable them, and unchecking it disables them again.
        withPoint.Enabled = without.Enabled = !nothing && !plan.HasDanger;
        if (understood is not null)
            understood.CheckedChanged += (_, _) => withPoint.Enabled = without.Enabled = understood.Checked;
        // The modal closes before the run so the progress strip and result notice are not hidden.
        // The task is not awaited; ApplyPresetAsync reports through notices.
        withPoint.Click += (_, _) => { CloseModal(); _ = ApplyPresetAsync(ids, sName, true); };
        without.Click += (_, _) => { CloseModal(); _ = ApplyPresetAsync(ids, sName, false); };
        back.Click += (_, _) => CloseModal();
        panel.Controls.AddRange([withPoint, without, back]);
        ShowModal();
    }

    /// <summary>Aplica o preset passo a passo: a barra e o descritivo andam junto com o processo de verdade.</summary>
    public async Task ApplyPresetAsync(IReadOnlyList<string> ids, string? savedName, bool withRestorePoint)
    {
        // The plan is recomputed instead of reused from the modal, since states may have changed
        // meanwhile; an empty plan only sets a notice.
        if (_busy) return;
        var plan = PlanFor(ids);
        var svc = ServicePlanFor(ids);
        if (plan.TurnOn.Count == 0 && svc.TurnOff.Count == 0)
        {
            SetNotice("Todos os ajustes do preset já estão ligados.", true);
            return;
        }
        // _busy blocks card toggles and a second run; finally always clears it and restores the
        // apply button.
        _busy = true;
        _presetApply.Enabled = false;
        try
        {
            SetNotice("", true);
            StartProgress("Aplicando o preset", withRestorePoint ? "Criando o ponto de restauração…" : "Preparando…");
            var todo = plan.TurnOn;
            var svcNames = svc.TurnOff.Select(i => i.Name).ToList();
            var allSteps = todo.Count + svcNames.Count;
            // Com a janela aberta o lote roda em segundo plano; o progresso volta para a tela a cada passo.
            async Task<(TweakBatchResult, List<string>, List<string>)> Steps()
            {
                // Runs the tweak batch, creating a restore point first when asked, through the
                // replaceable RestorePoint delegate.
                var batch = await TweakBatch.RunAsync(_engine, todo, withRestorePoint, RestorePoint,
                    (i, n, what) => ReportProgress(i, allSteps, what));
                // After a failed restore point nothing counts as applied and no service is
                // touched. Otherwise applied is re-read from the engine, so only tweaks now
                // reporting applied count.
                var ok = batch.RestoreFailed ? new List<string>() : todo.Where(t => _engine.GetStatus(t) == TweakStatus.Aplicado).Select(t => t.Id).ToList();
                var stopped = batch.RestoreFailed ? new List<string>() : _services.DisableMany(svcNames, (i, n, what) => ReportProgress(todo.Count + i, allSteps, "Serviço: " + what));
                return (batch, ok, stopped);
            }
            TweakBatchResult run;
            List<string> applied;
            List<string> svcOff;
            // With Async set and a window handle, the steps run on the thread pool and progress
            // returns through BeginInvoke; otherwise they run inline.
            if (Async && IsHandleCreated)
                (run, applied, svcOff) = await Task.Run(Steps);
            else
                (run, applied, svcOff) = await Steps();
            _busy = false;
            StopProgress();
            // A failed restore point ends the run with a warning, and finally still resets the UI.
            if (run.RestoreFailed)
            {
                SetNotice("O Windows não criou o ponto de restauração (Proteção do Sistema desligada?). Nada foi alterado.", false);
                return;
            }
            // Recording what this run turned on is what the later undo reverts; unsaved drafts are
            // not recorded.
            if (!string.IsNullOrEmpty(savedName))
                _presets.RecordApplied(savedName, applied.Concat(svcOff.Select(TweakPresets.ServiceId)));
            // Setting _commandsAt into the past makes RefreshAll treat command-run tweaks as stale
            // and query them again.
            _commandsAt = Environment.TickCount64 - CommandsFreshMs;
            RefreshAll();
            foreach (var entry in svcOff)
                SyncServiceStart(entry, false);
            if (_servicesView.Visible) FillServices();
            var done = (applied.Count > 0 || svcOff.Count == 0 ? applied.Count + (applied.Count == 1 ? " ajuste ligado" : " ajustes ligados") : "")
                + (svcOff.Count > 0 ? (applied.Count > 0 ? " e " : "") + svcOff.Count + (svcOff.Count == 1 ? " serviço desligado" : " serviços desligados") : "")
                + (withRestorePoint ? " (com ponto de restauração)" : "")
                + (string.IsNullOrEmpty(savedName) && applied.Count + svcOff.Count > 0 ? ". Salve o preset para poder desfazer tudo de uma vez." : ".");
            // Serviço que continua ligado depois do lote entra no aviso.
            var left = svcNames.Where(n => !svcOff.Contains(n, StringComparer.OrdinalIgnoreCase) && _services.StartOf(n) is int s && s != 4).ToList();
            // left holds planned services that were not reported stopped and still have a start
            // value other than 4, so services with no start value are excluded. At most four
            // titles are named, with a count for the rest.
            if (left.Count > 0)
                done += " Não consegui desligar " + left.Count + (left.Count == 1 ? " serviço: " : " serviços: ") +
                    string.Join(", ", left.Take(4).Select(n => _services.TitleOf(n))) + (left.Count > 4 ? " e mais " + (left.Count - 4) : "") + ".";
            // The notice counts as success only with no batch errors and no service left on; at
            // most three errors are listed.
            SetNotice(run.Run.Ok ? done : done + " Não foram ligados (" + run.Run.Errors.Count + "): " + string.Join(" | ", run.Run.Errors.Take(3)) + (run.Run.Errors.Count > 3 ? " | e mais " + (run.Run.Errors.Count - 3) + "." : ""), run.Run.Ok && left.Count == 0);
        }
        finally
        {
            _busy = false;
            if (_progActive) StopProgress();
            // Re-enabled only if the draft still has items.
            _presetApply.Enabled = _draft.Count > 0;
            ApplyFilter();
        }
    }

    /// <summary>Desfaz só o que o preset ligou neste PC. Ajuste que já estava ligado não é tocado.</summary>
    public async Task UndoPresetAsync(string name)
    {
        // While busy nothing happens; a preset with nothing recorded only gets a warning.
        if (_busy) return;
        var p = _presets.Get(name);
        if (p is null || p.Applied.Count == 0)
        {
            SetNotice("Este preset não tem nada ligado por ele neste PC.", false);
            return;
        }
        _busy = true;
        try
        {
            // Any open modal is closed first so progress and the result notice are visible.
            CloseModal();
            SetNotice("", true);
            StartProgress("Desfazendo o preset", "Voltando cada ajuste ao valor de antes…");
            var reverted = new List<SystemTweak>();
            // Recorded service entries are turned back into plain service names for UndoDisable.
            var svcApplied = p.Applied.Where(TweakPresets.IsService).Select(TweakPresets.ServiceName).ToList();
            var svcBack = new List<string>();
            TweakRunResult result;
            if (Async && IsHandleCreated)
            {
                // In the background path both the tweak undo and the service restore run on the
                // pool thread. reverted is filled under a lock and svcBack is replaced there, and
                // both are read only after the await.
                result = await Task.Run(() =>
                {
                    var r = TweakPresets.Undo(_engine, p.Applied, out var back);
                    lock (reverted) reverted.AddRange(back);
                    svcBack = _services.UndoDisable(svcApplied);
                    return r;
                });
            }
            else
            {
                // Inline path: Undo fills reverted through its out parameter, and services are
                // restored by the statement below.
                result = TweakPresets.Undo(_engine, p.Applied, out reverted);
            }
            // Sem segundo plano, os serviços voltam aqui mesmo.
            if (!Async || !IsHandleCreated)
                svcBack = _services.UndoDisable(svcApplied);
            _busy = false;
            StopProgress();
            // Drops from the recorded set the tweaks just reverted, tweaks already off though not
            // reverted now, and services no longer at start value 4. Anything still on stays
            // recorded, so a later undo can retry it.
            _presets.RemoveApplied(name,
                reverted.Select(t => t.Id)
                    .Concat(p.Applied.Where(i => !TweakPresets.IsService(i) && FindCard(i) is { } c && c.Status != TweakStatus.Aplicado && reverted.All(t => t.Id != i)))
                    .Concat(svcApplied.Where(n => _services.StartOf(n) != 4).Select(TweakPresets.ServiceId)));
            _commandsAt = Environment.TickCount64 - CommandsFreshMs;
            RefreshAll();
            foreach (var entry in svcBack)
                SyncServiceStart(entry, true);
            if (_servicesView.Visible) FillServices();
            // Example: 3 tweaks reverted and 1 service re-enabled reads "3 ajustes desligados e 1
            // serviço religado."; with services only, the tweak part is left out.
            var total = reverted.Count + svcBack.Count;
            var done = reverted.Count > 0 || svcBack.Count == 0 ? reverted.Count + (reverted.Count == 1 ? " ajuste desligado" : " ajustes desligados") : "";
            if (svcBack.Count > 0)
                done += (done.Length > 0 ? " e " : "") + svcBack.Count + (svcBack.Count == 1 ? " serviço religado" : " serviços religados");
            // On error the notice gives the total undone and only the first error.
            SetNotice(result.Ok ? done + "." : total + " desfeitos, mas houve erro: " + result.Errors[0], result.Ok);
        }
        finally
        {
            _busy = false;
            if (_progActive) StopProgress();
            ApplyFilter();
        }
    }

    /// <summary>Escape fecha o modal aberto.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is consumed only when a modal is showing; otherwise the key continues through
        // normal processing.
        if (keyData == Keys.Escape && _modal.Visible)
        {
            CloseModal();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
