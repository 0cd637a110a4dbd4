/*
 * Fills the Startup and Services tabs. Each tab keeps the items it read in memory, turns them into
 * ItemCards filtered by a search that ignores accents and case, and hands them to its
 * ItemListView. Services have two modes: the recommended list, read on every tab entry, and the
 * machine's full list, read lazily and on a worker when Async is on. Switching a card calls the
 * item's setter and reverts the card on refusal; on success it updates the cached start values
 * through SyncServiceStart instead of querying Windows again. Service cards also add or remove
 * their ServiceId in the preset draft.
 */
using System.Text;
using ObvoTor.SuperPack.Core.Startup;
using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.App.Ui.Dialogs;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Abas de programas na inicialização e de serviços do Windows, cada uma numa <see cref="ItemListView"/>.</summary>
public sealed partial class OptimizePage
{
    private ItemListView _startupView;
    private ItemListView _servicesView;
    private readonly List<StartupItem> _startupItems = new();
    private readonly List<ServiceState> _serviceItems = new();
    private List<ServiceEntry> _allServices = new();
    /// <summary>
    /// False until a full list has been applied. BuildServicesView resets it on every tab entry, so
    /// the full list is read again when it is next asked for.
    /// </summary>
    private bool _allLoaded;
    private int _servicesMode; // 0 recomendados, 1 todos

    private Chip _modeRecommended = null!;
    private Chip _modeAll = null!;
    /// <summary>
    /// Counts from the last FillServices, reused by the counter after a toggle so it keeps showing
    /// the filtered numbers.
    /// </summary>
    private int _svcShown;
    private int _svcTotal;

    public ItemListView StartupView => _startupView;
    public ItemListView ServicesView => _servicesView;
    public IReadOnlyList<ItemCard> StartupCards => _startupView.Cards;
    public IReadOnlyList<StartupItem> StartupItems => _startupItems;
    public IReadOnlyList<ItemCard> ServiceCards => _servicesView.Cards;
    public IReadOnlyList<ServiceState> ServiceItems => _serviceItems;
    public IReadOnlyList<ServiceEntry> AllServiceItems => _allServices;
    public int ServicesMode => _servicesMode;
    public TextBox ServicesSearch => _servicesView.Search;
    public TextBox StartupSearch => _startupView.Search;
    public string ServicesStatusText => _servicesView.CounterText;
    public string StartupStatusText => _startupView.CounterText;

    /// <summary>Falso no teste: tudo roda síncrono, sem segundo plano.</summary>
    public static bool Async = true;

    /// <summary>
    /// Used by the constructor when no store is passed in; replacing it changes the store of pages
    /// created later.
    /// </summary>
    public static Func<TweakPresetStore> PresetStoreFactory = () => new TweakPresetStore(null);

    /// <summary>
    /// Called once from the constructor. The chips switch the services mode, and "Voltar ao padrão"
    /// runs RestoreServices.
    /// </summary>
    private void CreateListViews()
    {
        _startupView = new ItemListView("Buscar programa…") { Name = "startup-view", CardHeight = 216 };
        _startupView.SearchChanged += (_, _) => FillStartup();
        Controls.Add(_startupView);
        _servicesView = new ItemListView("Buscar serviço…") { Name = "services-view" };
        _modeRecommended = _servicesView.AddChip("Recomendados", () => SetServicesMode(0));
        _modeAll = _servicesView.AddChip("Todos os serviços", () => SetServicesMode(1));
        _modeRecommended.On = true;
        _servicesView.SetAction("Voltar ao padrão", 160, "restore", RestoreServices);
        _servicesView.SearchChanged += (_, _) => FillServices();
        Controls.Add(_servicesView);
    }

    /// <summary>As listas de Startup e Serviços são abas da própria página.</summary>
    public void OpenStartupTab() => SelectTab(TabStartup);
    public void OpenServicesTab() => SelectTab(TabServices);

    /// <summary>
    /// Decomposes to FormD, drops the combining marks and lowercases, so "Serviço" and "SERVICO"
    /// both become "servico". FillStartup and FillServices fold both the query and the fields, so
    /// accents and case never decide a match.
    /// </summary>
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>Número seguido da forma no singular ou no plural.</summary>
    private static string Plural(int n, string one, string many) => n + " " + (n == 1 ? one : many);

    /// <summary>Contagem da aba de preset: por tipo, para não prometer "3 ajustes" quando são ajustes e serviços.</summary>
    private static string CountText(IEnumerable<string> ids)
    {
        // Counts by kind, not by total. Example: 3 tweak ids and 2 service ids give "3 ajustes · 2
        // serviços"; services only give "2 serviços"; an empty list gives "0 ajustes".
        var svcN = 0;
        var tweakN = 0;
        foreach (var id in ids)
        {
            if (TweakPresets.IsService(id)) svcN++;
            else tweakN++;
        }
        var t = tweakN + (tweakN == 1 ? " ajuste" : " ajustes");
        var s = svcN + (svcN == 1 ? " serviço" : " serviços");
        return svcN == 0 ? t : tweakN == 0 ? s : t + "  ·  " + s;
    }

    /// <summary>Nome do serviço de um cartão, venha da lista recomendada (<see cref="ServiceState"/>) ou da lista completa (<see cref="ServiceEntry"/>).</summary>
    private static string? ServiceNameOf(object tag) => tag switch
    {
        ServiceState s => s.Service.Name,
        ServiceEntry e => e.Name,
        _ => null
    };

    /// <summary>
    /// Non-service ids are dropped, and the rest are converted to service names before planning.
    /// </summary>
    private ServicePlan ServicePlanFor(IEnumerable<string> ids) => _services.PlanDisable(ids.Where(TweakPresets.IsService).Select(TweakPresets.ServiceName));

    // ------------------------------------------------------------------ startup

    private void BuildStartupView()
    {
        // Re-reads the startup entries on every tab entry.
        _startupItems.Clear();
        _startupItems.AddRange(_startup.List());
        FillStartup();
    }

    private void FillStartup()
    {
        // Matches the folded query against name, source and command; an empty query keeps
        // everything.
        var txt = Fold(_startupView.Filter);
        var items = new List<(ItemCard Card, string Cat)>();
        foreach (var it in _startupItems.Where(i => txt.Length == 0 || Fold(i.Name).Contains(txt) || Fold(i.Source).Contains(txt) || Fold(i.Command).Contains(txt)))
        {
            // Commands longer than 140 characters are cut to 137 plus an ellipsis.
            var cmd = it.Command.Length > 140 ? it.Command[..137] + "…" : it.Command;
            var card = new ItemCard
            {
                Title = it.Name,
                Description = it.Source + "  ·  " + cmd,
                Note = it.KeepAdvice ? it.Reason : "",
                NoteColor = Theme.StatusWarning,
                Hint = it.KeepAdvice ? "Melhor deixar" : "",
                HintColor = Theme.StatusWarning,
                IconKey = "boost",
                IconColor = it.KeepAdvice ? Color.FromArgb(100, 116, 139) : Color.FromArgb(240, 120, 30),
                StatusOn = "Abre com o Windows",
                StatusOff = "Não abre",
                Tag = it,
                Name = "startup-" + it.Name
            };
            card.Checked = it.Enabled;
            var cap = it;
            card.CheckedChanged += (_, _) =>
            {
                // Returns when the card already agrees with the item. That happens when the
                // handler itself puts the card back below, so the revert does not call SetEnabled
                // again.
                if (cap.Enabled == card.Checked) return;
                if (!_startup.SetEnabled(cap, card.Checked))
                {
                    _startupView.Warn("O Windows não deixou mudar \"" + cap.Name + "\".");
                    card.Checked = cap.Enabled; // Reverte o que a troca marcou
                    return;
                }
                UpdateStartupCounter();
            };
            items.Add((card, ""));
        }
        // Tells an empty machine list apart from a search with no hits.
        _startupView.EmptyText = _startupItems.Count == 0
            ? "Nenhum programa na inicialização."
            : "Nenhum programa com \"" + _startupView.Filter + "\".";
        _startupView.SetItems(items);
        UpdateStartupCounter();
    }

    /// <summary>
    /// Example: 12 programs, 5 enabled and a filter showing 3 give "mostrando 3 de 12 · 12
    /// programas · 5 ligados".
    /// </summary>
    private void UpdateStartupCounter()
    {
        var filtered = _startupView.Filter.Length > 0
            ? "mostrando " + _startupView.Cards.Count + " de " + _startupItems.Count + "  ·  "
            : "";
        _startupView.CounterText = filtered + Plural(_startupItems.Count, "programa", "programas") +
            "  ·  " + _startupItems.Count(i => i.Enabled) + " ligados";
    }

    // ------------------------------------------------------------------ serviços

    private static string LevelName(ServiceLevel l) => l switch
    {
        ServiceLevel.Seguro => "Seguro",
        ServiceLevel.Atencao => "Atenção",
        ServiceLevel.Cuidado => "Cuidado",
        _ => "Essencial"
    };

    /// <summary>
    /// Only Seguro and Atencao get their own colours; Cuidado and every other level use the danger
    /// colour.
    /// </summary>
    private static Color LevelColor(ServiceLevel l) => l switch
    {
        ServiceLevel.Seguro => Theme.StatusOk,
        ServiceLevel.Atencao => Theme.StatusWarning,
        _ => Theme.StatusDanger
    };

    /// <summary>
    /// Icon and colour are chosen by the category text; a category not listed falls back to the
    /// settings icon in grey.
    /// </summary>
    private static (string Icon, Color Color) ServiceLook(string category) => category switch
    {
        "Telemetria e relatórios" => ("shield", Color.FromArgb(14, 150, 220)),
        "Desempenho em segundo plano" => ("optimize", Color.FromArgb(240, 120, 30)),
        "Jogos e Xbox" => ("gamepad", Color.FromArgb(34, 160, 90)),
        "Rede e compartilhamento" => ("network", Color.FromArgb(20, 170, 150)),
        "VPN" => ("network", Color.FromArgb(14, 150, 220)),
        "Dispositivos e acessórios" => ("cpu", Color.FromArgb(150, 85, 230)),
        "Impressão, scanner e fax" => ("disk", Color.FromArgb(100, 116, 139)),
        "Backup e arquivos" => ("restore", Color.FromArgb(14, 150, 220)),
        "Programas instalados" => ("essentials", Color.FromArgb(240, 120, 30)),
        _ => ("settings", Color.FromArgb(100, 116, 139))
    };

    /// <summary>Linhas já prontas para a aba: recomendados ou todos os serviços da máquina, na ordem das categorias.</summary>
    private List<ServiceRow> ServiceRows()
    {
        // Mode 0 maps the recommended states and switches them through the service definition.
        // Mode 1 maps every full-list entry except locked ones, switches by name with the entry's
        // DefaultStart, and adds tags for running state, the StartName and third-party services.
        // OrderBy is stable, so services of the same category keep their source order.
        var rows = new List<ServiceRow>();
        if (_servicesMode == 0)
        {
            foreach (var s in _serviceItems)
            {
                var item = s;
                rows.Add(new ServiceRow
                {
                    Name = item.Service.Name,
                    Title = item.Service.Title,
                    Description = item.Service.Description,
                    Warning = item.Service.Warning,
                    Category = item.Service.Category,
                    Level = item.Service.Level,
                    Enabled = item.Enabled,
                    Tag = item,
                    Set = on => _services.SetEnabled(item.Service, on)
                });
            }
        }
        else
        {
            foreach (var e in _allServices)
            {
                if (e.Locked) continue;
                var entry = e;
                var tags = new List<string> { e.Running ? "Em execução" : "Parado", e.StartName };
                if (e.ThirdParty) tags.Add("Programa instalado");
                rows.Add(new ServiceRow
                {
                    Name = e.Name,
                    Title = e.Title,
                    Description = e.Description,
                    Warning = e.Warning,
                    Category = e.Category,
                    Level = e.Level,
                    Enabled = e.Enabled,
                    Tag = entry,
                    Tags = tags,
                    Set = on => _services.SetEnabled(entry.Name, on, entry.DefaultStart)
                });
            }
        }
        return rows.OrderBy(r => ServiceCategories.Rank(r.Category)).ToList();
    }

    private void BuildServicesView()
    {
        // A aba recarrega do zero a cada abertura; a lista completa é lida de novo quando pedida.
        _serviceItems.Clear();
        // The full list is dropped too. In mode 1 it is read again right away; otherwise only when
        // that mode is chosen.
        _serviceItems.AddRange(_services.List());
        _allServices = new List<ServiceEntry>();
        _allLoaded = false;
        if (_servicesMode == 1) { LoadAllServices(); return; }
        FillServices();
    }

    /// <summary>
    /// Chip states follow the mode. Mode 1 goes through LoadAllServices, which reuses a list
    /// already read.
    /// </summary>
    private void SetServicesMode(int mode)
    {
        _servicesMode = mode;
        _modeRecommended.On = mode == 0;
        _modeAll.On = mode == 1;
        if (mode == 1) { LoadAllServices(); return; }
        FillServices();
    }

    /// <summary>Troca entre recomendados (0) e todos os serviços (1).</summary>
    public void SelectServicesMode(int mode) => SetServicesMode(mode);

    /// <summary>Ler todos os serviços é lento; fora do teste vai para segundo plano na primeira abertura.</summary>
    private void LoadAllServices()
    {
        // The first fill shows an empty list with the "reading" text. On a worker, any exception
        // becomes an empty list, and the result is posted back only while the page still has a
        // handle; an error from BeginInvoke, when the handle goes away first, is ignored. An empty
        // result still counts as loaded.
        if (_allLoaded) { FillServices(); return; }
        FillServices(); // Mostra já a tela, vazia, enquanto os serviços são lidos
        if (!Async) { ApplyAllServices(_services.ListAll()); return; }
        Task.Run(() => { try { return _services.ListAll(); } catch { return new List<ServiceEntry>(); } })
            .ContinueWith(t =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(() => ApplyAllServices(t.Result))); } catch { }
            });
    }

    /// <summary>
    /// The list is kept even when the user has moved on; cards are rebuilt only if mode 1 is still
    /// showing.
    /// </summary>
    private void ApplyAllServices(List<ServiceEntry> list)
    {
        _allServices = list;
        _allLoaded = true;
        if (_servicesMode == 1 && _servicesView.Visible) FillServices();
    }

    private void FillServices()
    {
        // Mode 1 shows no rows until the full list arrives.
        var rows = _servicesMode == 1 && !_allLoaded ? new List<ServiceRow>() : ServiceRows();
        var txt = Fold(_servicesView.Filter);
        // Matches the folded query against title, name, description and category.
        var filtered = txt.Length == 0 ? rows
            : rows.Where(r => Fold(r.Title).Contains(txt) || Fold(r.Name).Contains(txt) || Fold(r.Description).Contains(txt) || Fold(r.Category).Contains(txt)).ToList();
        var items = new List<(ItemCard Card, string Cat)>();
        foreach (var r in filtered)
        {
            var (icon, color) = ServiceLook(r.Category);
            var card = new ItemCard
            {
                Title = r.Title,
                Description = r.Description,
                Note = r.Warning.Length > 0 ? "Se desligar: " + r.Warning : "",
                NoteColor = r.Level == ServiceLevel.Cuidado ? Theme.StatusDanger : Theme.StatusWarning,
                Hint = LevelName(r.Level),
                HintColor = LevelColor(r.Level),
                IconKey = icon,
                IconColor = color,
                Detail = r.Name,
                Tag = r.Tag,
                Name = "service-" + r.Name,
                ShowPlus = true,
                InPreset = _draft.Contains(TweakPresets.ServiceId(r.Name))
            };
            card.Tags.AddRange(r.Tags);
            card.Checked = r.Enabled;
            var row = r;
            // Each card captures its own row, so the toggle and the "+" act on that service.
            card.CheckedChanged += (_, _) => OnServiceToggled(card, row);
            card.PresetRequested += (_, _) => TogglePreset(TweakPresets.ServiceId(row.Name));
            items.Add((card, r.Category));
        }
        // Order of the empty texts: still reading, then no search hits, then an empty list for the
        // mode.
        _servicesView.EmptyText = _servicesMode == 1 && !_allLoaded
            ? "Lendo os serviços do Windows..."
            : _servicesView.Filter.Length > 0
                ? "Nenhum serviço com \"" + _servicesView.Filter + "\"."
                : _servicesMode == 0 ? "Nenhum dos serviços da lista existe neste Windows." : "Nenhum serviço para mostrar.";
        _servicesView.SetItems(items);
        _svcShown = filtered.Count;
        _svcTotal = rows.Count;
        UpdateServicesStatus(_svcShown, _svcTotal);
    }

    /// <summary>
    /// Called without counts, it uses the number of cards for both. Example in mode 1 with no
    /// filter: "180 serviços · 70 em execução · 40 desligados · 25 essenciais do Windows ficam
    /// travados", where locked entries are left out of the first three figures.
    /// </summary>
    private void UpdateServicesStatus(int shown = -1, int total = -1)
    {
        if (shown < 0) { shown = _servicesView.Cards.Count; total = shown; }
        var filtered = _servicesView.Filter.Length > 0;
        if (_servicesMode == 0)
        {
            _servicesView.CounterText = (filtered ? "mostrando " + shown + " de " + total + "  ·  " : "")
                + Plural(_serviceItems.Count, "serviço", "serviços") +
                "  ·  " + _serviceItems.Count(i => i.Enabled) + " ligados";
            return;
        }
        if (!_allLoaded) { _servicesView.CounterText = "Lendo os serviços do Windows..."; return; }
        var visible = _allServices.Where(e => !e.Locked).ToList();
        _servicesView.CounterText = filtered
            ? "mostrando " + shown + " de " + visible.Count + " serviços"
            : visible.Count + " serviços  ·  " + visible.Count(e => e.Running) + " em execução  ·  " + visible.Count(e => !e.Enabled) + " desligados  ·  " +
            _allServices.Count(e => e.Locked) + " essenciais do Windows ficam travados";
    }

    private void OnServiceToggled(ItemCard card, ServiceRow row)
    {
        // The same guard as in the startup handler: a programmatic revert arrives with matching
        // values and does nothing.
        if (row.Enabled == card.Checked) return;
        var on = card.Checked;
        // Only turning off a Cuidado service asks first. Answering no puts the card back on, which
        // re-enters this handler and stops at the guard.
        if (!on && row.Level == ServiceLevel.Cuidado)
        {
            var why = row.Warning.Length > 0 ? row.Warning : "Este serviço costuma dar problema quando desligado.";
            var ask = AppDialog.Show(this, "Desligar \"" + row.Title + "\"?\n\n" + why + "\n\nDá para ligar de novo aqui, e o SuperPack guarda o tipo de antes.",
                "Serviço de risco", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            if (ask != DialogResult.Yes) { card.Checked = true; return; }
        }
        // Set returns false when Windows refuses; the card then goes back to the row's last known
        // state.
        if (!row.Set(on))
        {
            card.Checked = row.Enabled;
            _servicesView.Warn("O Windows não deixou mudar \"" + row.Title + "\".");
            return;
        }
        row.Enabled = on;
        SyncServiceStart(row.Name, on);
        UpdateServicesStatus(_svcShown, _svcTotal);
    }

    /// <summary>Atualiza o tipo de início guardado nas listas depois de ligar ou desligar um serviço, sem consultar o Windows de novo.</summary>
    private void SyncServiceStart(string name, bool on)
    {
        // Keeps both lists in step without a new query: off stores 4, and on stores the service's
        // DefaultStart, or 3 when DefaultStart is itself 4. Example: DefaultStart 2 turned on
        // stores 2; DefaultStart 4 turned on stores 3.
        foreach (var s in _serviceItems)
            if (s.Service.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                s.Start = on ? s.Service.DefaultStart == 4 ? 3 : s.Service.DefaultStart : 4;
        foreach (var e in _allServices)
            if (e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                e.Start = on ? e.DefaultStart == 4 ? 3 : e.DefaultStart : 4;
                if (!on) e.Running = false; // Desligado: conta como parado
            }
    }

    private void RestoreServices()
    {
        // RestoreAll returns how many services it put back. The view is rebuilt first, because
        // BuildServicesView rewrites the counter; the result message replaces that text
        // afterwards.
        var back = _services.RestoreAll();
        BuildServicesView();
        _servicesView.CounterText = back == 0
            ? "O SuperPack não tinha desligado nenhum serviço: nada para voltar."
            : back + (back == 1 ? " serviço voltou" : " serviços voltaram") + " ao que eram. Vale depois de reiniciar.";
    }

    /// <summary>
    /// One shape for both service lists, so FillServices and OnServiceToggled need no mode check.
    /// Set defaults to a function that reports failure, and Enabled is updated after each
    /// successful switch.
    /// </summary>
    private sealed class ServiceRow
    {
        public string Name = "";
        public string Title = "";
        public string Description = "";
        public string Warning = "";
        public string Category = "";
        public ServiceLevel Level;
        public bool Enabled;
        public List<string> Tags = new();
        public object? Tag;
        public Func<bool, bool> Set = _ => false;
    }
}
