/*
 * Runs a three-step driver workflow: scan the machine through the kit's service, show the scan as
 * rows on a results card, then install the offers the user leaves checked. The `_busy` flag is
 * shared by every operation: `ScanAsync`, `UpdateAsync` and `RecoverAsync` return early while it
 * is set, and `RefreshButtons` disables input from it. Background work goes through `Work`,
 * `WorkV` and `Prog`, which use the thread pool and `Progress<T>` when `Async` is true and run
 * inline otherwise, so tests observe effects in call order. Each visible change ends in
 * `DoLayout`, which places every control by computed coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Drivers;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

// "Drivers": página do Atualizador. Lista os dispositivos do PC, mostra quais estão
// ruins, com driver padrão (MS_) ou antigo, e o que o Windows Update oferece, e instala
// o que o usuário marcar, com ponto de restauração. O scan roda em segundo plano; erros
// inesperados não abortam a operação.
public sealed class DriverUpdatePage : UserControl
{
  /// <summary>
  /// Source of the kit when the constructor receives none. It is static so tests can replace it
  /// before any page is built.
  /// </summary>
  public static Func<DriverKit> KitFactory = () => DriverKit.Real();

  // Ação para abrir o site do fabricante. Produção: navegador padrão. Teste: troca por
  // uma que só anota o link, para o teste nunca depender de navegador.
  public static Action<string> OpenUrlAction = SystemActions.OpenUrl;

  // Ao aparecer, retoma operação pendente, se houver.
  public static bool AutoLoad = true;

  // Operações assíncronas (scan em segundo plano, instalação no pool). Testes definem
  // false para tudo rodar de forma síncrona.
  public static bool Async = true;
  private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
  /// <summary>
  /// Outer margin of the page, used for the card's left offset, the card width (viewport minus
  /// twice this) and the padding below the last card.
  /// </summary>
  private const int Edge = 32;
  /// <summary>
  /// Inner padding of each card. Text width inside a card is the card width minus twice this value.
  /// </summary>
  private const int Pad = 28;

  private readonly DriverKit _kit;
  public ModernButton ScanButton => _scanBtn;
  public ModernButton UpdateButton => _updBtn;
  public SettingToggle ExportToggle => _exportToggle;
  public bool Busy => _busy;
  /// <summary>
  /// Null until the first scan finishes. After that it always holds a scan, either a real one or an
  /// error-only one built from an exception.
  /// </summary>
  public DriverScan? Scan => _scan;
  public bool RebootNeeded => _rebootNeeded;
  public string ScanText => _scanStatus.Text;
  public string SummaryText => _resSummary.Text;
  public string NoteText => _resNote.Text;
  public string UpdateText => _updStatus.Text;
  public int ProgressValue => _progress.Value;
  public int RowCount => _rows.Count;
  /// <summary>
  /// Flattens each row into "mark name — detail", one string per row in display order, so tests can
  /// check rows without reading the layout.
  /// </summary>
  public IReadOnlyList<string> RowTexts => _rows.Select(r => r.Mark.Text + " " + r.Name.Text + " — " + r.Detail.Text).ToList();
  /// <summary>
  /// Rows without a checkbox (device-only rows) count as unchecked because of the null-conditional
  /// comparison.
  /// </summary>
  public int CheckedCount => _rows.Count(r => r.Check?.Checked == true);
  public IReadOnlyList<CheckBox> Checks => _rows.Where(r => r.Check != null).Select(r => r.Check!).ToList();
  public IReadOnlyList<ModernButton> LinkButtons => _rows.Where(r => r.Link != null).Select(r => r.Link!).ToList();
  public IReadOnlyList<string> LinkUrls => _rows.Where(r => r.Link != null).Select(r => r.LinkUrl).ToList();

  /// <summary>
  /// One line of the results card. Both `Device` and `Update` are set for a device with an offer,
  /// only `Update` for an offer with no device, and only `Device` when there is no offer. The
  /// controls live on `_resCard` and are disposed in `ClearRows`.
  /// </summary>
  private sealed class Row
  {
    public DriverDevice? Device;
    public DriverUpdate? Update;
    /// <summary>
    /// Stays empty unless `AddRow` created a link button for the row.
    /// </summary>
    public string LinkUrl = "";
    public CheckBox? Check;
    public Label Mark = null!;
    public Label Name = null!;
    public Label Detail = null!;
    public ModernButton? Link;
  }

  private readonly List<Row> _rows = new();
  /// <summary>
  /// Scroll host. Its only child is `_canvas`, which `DoLayout` resizes to the content height so
  /// the scroll range follows the cards.
  /// </summary>
  private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
  private readonly Panel _canvas = new();

  private readonly Label _title;
  private readonly Label _intro;
  private readonly RoundedPanel _scanCard;
  private readonly RoundedPanel _resCard;
  private readonly RoundedPanel _updCard;
  private readonly Label _scanTitle;
  private readonly Label _scanSub;
  private readonly Label _scanStatus;
  private readonly Label _resTitle;
  private readonly Label _resSummary;
  private readonly Label _resNote;
  private readonly Label _updTitle;
  private readonly Label _updSub;
  private readonly Label _updStatus;
  private readonly ModernButton _scanBtn;
  private readonly ModernButton _updBtn;
  private readonly SettingToggle _exportToggle;
  private readonly ModernProgressBar _progress;
  /// <summary>
  /// True while a scan or an install runs. It is set and cleared on the UI side around each awaited
  /// operation.
  /// </summary>
  private bool _busy;
  /// <summary>
  /// Reset when each scan starts. It is set only at the end of an install pass, from the OR of
  /// every successful result's reboot flag.
  /// </summary>
  private bool _rebootNeeded;
  private DriverScan? _scan;

  // A leitura do catálogo do Windows Update não cobre tudo: placa de vídeo, BIOS, chipset
  // e software de placa-mãe/notebook normalmente só existem no site do fabricante, e
  // periféricos de marca (mouse, headset) podem nem ter driver separado. Esse trecho é o
  // que o usuário lê no relatório para acreditar nos botões "baixar do site" e para saber
  // que uma tela "em dia" não é gabarito de cobertura total.
  private const string CoverageNote = "O Windows Update não tem tudo. Placa de vídeo (NVIDIA, AMD, Intel), BIOS, chipset e utilitários de placa-mãe ou notebook, e periféricos de marca (mouse, teclado, headset) vêm do site do fabricante. Nas linhas acima com botão, o SuperPack leva você ao lugar certo.";

  /// <summary>
  /// Native call that applies a named visual theme to a window handle; `DarkScrollbar` uses it.
  /// </summary>
  [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
  private static extern int SetWindowTheme(IntPtr hWnd, string? pszSubAppName, string? pszSubIdList);

  // Trabalho fora da tela, só quando Async. No teste (Async=false) roda inline para
  // manter os asserts na ordem em que ficam.
  private static Task<T> Work<T>(Func<T> f) => Async ? Task.Run(f) : Task.FromResult(f());

  /// <summary>
  /// Action counterpart of `Work`. In inline mode an exception from `a` is thrown before any task
  /// exists, so a caller's try around the await still catches it.
  /// </summary>
  private static Task WorkV(Action a)
  {
    if (Async)
    {
      return Task.Run(a);
    }

    a();
    return Task.CompletedTask;
  }

  /// <summary>
  /// `Progress&lt;T&gt;` is created here on the UI thread, so reports raised from a pool thread are
  /// posted back to the UI thread. `InlineProgress` calls the action directly on whatever thread
  /// reports.
  /// </summary>
  private static IProgress<T> Prog<T>(Action<T> a) => Async ? new Progress<T>(a) : new InlineProgress<T>(a);

  private sealed class InlineProgress<T> : IProgress<T>
  {
    private readonly Action<T> _a;
    public InlineProgress(Action<T> a) => _a = a;
    public void Report(T value) => _a(value);
  }

  // Barra de rolagem escura do Windows em vez da clara padrão (combina com o resto).
  private static void DarkScrollbar(Control c) => c.HandleCreated +=
      (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };

  /// <summary>
  /// An explicit kit overrides `KitFactory`. The constructor builds every card, wires the events,
  /// then runs `RefreshState` and `DoLayout`. With no scan yet, `RefreshState` adds no rows and
  /// shows the "not checked yet" summary.
  /// </summary>
  public DriverUpdatePage(DriverKit? kit = null)
  {
    _kit = kit ?? KitFactory();
    BackColor = Theme.Background;
    Dock = DockStyle.Fill;
    _scroll.BackColor = Theme.Background;
    DarkScrollbar(_scroll);
    _canvas.BackColor = Theme.Background;
    _scroll.Controls.Add(_canvas);
    Controls.Add(_scroll);

    _title = new Label
    {
      Text = "Drivers",
      AutoSize = true,
      ForeColor = Theme.Text,
      Font = new Font(Theme.Family, 20, FontStyle.Bold),
      BackColor = Theme.Background
    };

    _intro = new Label
    {
      Text = "O SuperPack lista os dispositivos do PC, mostra quais estão com problema, com o driver padrão do Windows ou com um driver antigo, e procura drivers novos no Windows Update. Antes de instalar, ele cria um ponto de restauração. O Windows Update não tem tudo: placa de vídeo, BIOS e periféricos de marca costumam ficar só no site do fabricante, e para esses a tela mostra o caminho.",
      ForeColor = Theme.TextMuted,
      Font = new Font(Theme.Family, 9.5f),
      BackColor = Theme.Background
    };

    // The title and intro sit directly on the canvas, outside any card.
    _canvas.Controls.AddRange(new Control[] { _title, _intro });
    _intro.Text = "";
    _intro.Visible = false;

    // Cartão 1: verificar.
    _scanCard = Card();
    _scanTitle = Lbl("1. Verificar os drivers", Pad, 20, 500, 24, SemiBold(12f), Theme.Text);
    _scanSub = Lbl("Só leitura: o SuperPack olha os dispositivos e pergunta ao Windows Update se há drivers novos. Nada é instalado nesta etapa. A busca leva de 1 a 3 minutos.",
        Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
    _scanBtn = Button("Verificar drivers", "scan", 200, primary: true);
    // The handler awaits `ScanAsync`, whose busy check makes clicks during a running operation
    // return immediately.
    _scanBtn.Click += async (_, _) => await ScanAsync();
    // A y of zero is a placeholder. `DoLayout` computes the real position under the scan button.
    _scanStatus = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
    _scanCard.Controls.AddRange(new Control[] { _scanTitle, _scanSub, _scanBtn, _scanStatus });

    // Cartão 2: resultado.
    _resCard = Card();
    _resTitle = Lbl("2. O que encontrei", Pad, 20, 500, 24, SemiBold(12f), Theme.Text);
    _resSummary = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.TextMuted);
    _resNote = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9f), Theme.TextMuted);
    _resCard.Controls.AddRange(new Control[] { _resTitle, _resSummary, _resNote });

    // Cartão 3: atualizar.
    _updCard = Card();
    _updTitle = Lbl("3. Atualizar", Pad, 20, 500, 24, SemiBold(12f), Theme.Text);
    _updSub = Lbl("Instala os drivers marcados do Windows Update. Antes, o SuperPack cria um ponto de restauração: se algo ficar estranho, a tela Restauração volta o PC ao que era. A tela pode piscar enquanto o driver de vídeo troca.",
        Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
    _exportToggle = new SettingToggle
    {
      Title = "Salvar também uma cópia dos drivers de agora",
      Description = "Guarda os drivers instalados numa pasta do SuperPack (pode ocupar alguns GB e levar alguns minutos). O ponto de restauração já protege; isto é um reforço.",
      WrapDescription = true,
      BackColor = Theme.Surface,
      Size = new Size(600, 74),
      Name = "export-toggle"
    };
    _updBtn = Button("Atualizar os marcados", "update", 240, primary: true);
    _updBtn.Click += async (_, _) => await UpdateAsync();
    // Hidden until an install starts. While it is visible, `DoLayout` reserves extra vertical
    // space for it.
    _progress = new ModernProgressBar { TrackColor = Theme.Background, ProgressColor = Theme.Accent, Height = 10, Visible = false };
    _updStatus = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
    _updCard.Controls.AddRange(new Control[] { _updTitle, _updSub, _exportToggle, _updBtn, _progress, _updStatus });

    _canvas.Controls.AddRange(new Control[] { _scanCard, _resCard, _updCard });

    // Both resizes trigger a relayout because card width is derived from the scroll panel's client
    // width, not from this control's width.
    Resize += (_, _) => DoLayout();
    _scroll.Resize += (_, _) => DoLayout();
    // Retoma operação pendente assim que a tela aparece.
    VisibleChanged += async (_, _) => { if (Visible && AutoLoad) await RecoverAsync(); };
    // Sets the initial summary text and button states before the first layout pass.
    RefreshState();
    DoLayout();
  }

  private static Font SemiBold(float size) => new(Theme.Family, size, FontStyle.Bold);

  private static RoundedPanel Card() => new() { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border };

  private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color) => new()
  {
    Text = text,
    Location = new Point(x, y),
    Size = new Size(w, h),
    Font = font,
    ForeColor = color,
    BackColor = Theme.Surface
  };

  private static ModernButton Button(string text, string name, int width, bool primary) => new()
  {
    Text = text,
    Name = name,
    Radius = 10,
    Size = new Size(width, primary ? 46 : 38),
    Cursor = Cursors.Hand,
    Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
    FillColor = primary ? Theme.Accent : Theme.Surface,
    HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
    BorderColor = primary ? Theme.Accent : Theme.Border,
    ForeColor = primary ? Theme.OnAccent : Theme.Text
  };

  /// <summary>
  /// Empty text measures as zero height, so empty labels collapse and their cards shrink. Width is
  /// clamped to at least 20. A proposed height of zero lets `WordBreak` grow the height freely, and
  /// 2 px of slack is added to the result.
  /// </summary>
  private static int TextHeight(string text, Font font, int width) => string.IsNullOrEmpty(text) ? 0
      : TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;

  /// Recupera uma operação pendente (instalação/exportação interrompida), em segundo plano,
  /// ao abrir a tela. Erros são ignorados.
  public async Task RecoverAsync()
  {
    if (_busy)
    {
      return;
    }

    // Every exception is swallowed, whether `RestorePending` ran inline or on the pool. `_busy` is
    // not set here.
    try
    {
      await WorkV(() => _kit.Service.RestorePending());
    }
    catch { }
  }

  /// <summary>
  /// Scans once, stores the result in `_scan`, then rebuilds the rows and summary. Calls while busy
  /// are ignored.
  /// </summary>
  public async Task ScanAsync()
  {
    if (_busy)
    {
      return;
    }

    // Clears the reboot flag and disables the buttons before any work, so the previous install's
    // reboot notice does not carry over to the new scan.
    _busy = true;
    _rebootNeeded = false;
    RefreshButtons();
    _scanStatus.Text = "Começando…";
    _scanStatus.ForeColor = Theme.TextMuted;
    DoLayout();

    // Em segundo plano, com o andamento mostrado no status: a verificação dura minutos.
    var say = Prog<string>(t => { _scanStatus.Text = t; DoLayout(); });
    DriverScan scan;
    try
    {
      // The service reports text through a callback. That callback is forwarded to `say`, which
      // updates the status label and relayouts, on the UI thread in async mode.
      scan = await Work(() => _kit.Service.Scan(t => say.Report(t)));
    }
    catch (Exception ex)
    {
      // Se a verificação lançar, vira resultado de erro, não crash.
      scan = new DriverScan { InventoryError = ex.Message };
    }

    // `_busy` is cleared before `RefreshState`, so its `RefreshButtons` call re-enables input. The
    // install status is emptied so an old result does not sit beside freshly built rows.
    _scan = scan;
    _busy = false;
    _updStatus.Text = "";
    RenderScanStatus();
    RefreshState();
  }

  /// <summary>
  /// Picks one status in order of precedence: inventory error, then search error, then success. For
  /// example, `TotalDevices` 1 gives the singular "dispositivo conferido" and 12 gives the plural.
  /// A non-empty `ServicesTurnedOn` adds the sentence about the update service.
  /// </summary>
  private void RenderScanStatus()
  {
    if (_scan == null)
    {
      _scanStatus.Text = "";
      return;
    }

    if (_scan.InventoryError.Length > 0)
    {
      _scanStatus.Text = "Não deu certo: " + _scan.InventoryError;
      _scanStatus.ForeColor = Theme.StatusWarning;
      return;
    }

    // Listagem OK, busca não: informa a listagem e o erro da busca.
    if (_scan.SearchError.Length > 0)
    {
      _scanStatus.Text = "Listei os dispositivos, mas a busca no Windows Update falhou: " + _scan.SearchError;
      _scanStatus.ForeColor = Theme.StatusWarning;
      return;
    }

    _scanStatus.Text = "Pronto: " + _scan.TotalDevices + (_scan.TotalDevices == 1 ? " dispositivo conferido." : " dispositivos conferidos.")
        + (_scan.ServicesTurnedOn.Count > 0 ? " O Windows Update estava desligado; o SuperPack ligou só para a busca e desligou de novo." : "");
    _scanStatus.ForeColor = Theme.StatusOk;
  }

  /// <summary>
  /// `Check` and `Link` may be null, so each control is null-checked before it is removed from the
  /// card and disposed.
  /// </summary>
  private void ClearRows()
  {
    foreach (Row r in _rows)
    {
      foreach (Control c in new Control?[] { r.Check, r.Mark, r.Name, r.Detail, r.Link })
      {
        if (c != null)
        {
          _resCard.Controls.Remove(c);
          c.Dispose();
        }
      }
    }

    _rows.Clear();
  }

  // Site oficial de cada fabricante: só abre o navegador, nada é baixado pelo SuperPack.
  private static string VendorUrl(string vendor) => vendor switch
  {
    "NVIDIA" => "https://www.nvidia.com/pt-br/drivers/",
    "AMD" => "https://www.amd.com/pt/support/download/drivers.html",
    "Intel" => "https://www.intel.com.br/content/www/br/pt/support/detect.html",
    _ => ""
  };

  /// <summary>
  /// Rebuilds every row from `_scan`. No rows appear when there is no scan or the inventory failed.
  /// A search error alone still shows the `Attention` devices.
  /// </summary>
  private void RenderRows()
  {
    ClearRows();
    // Sort order: `ProblemGeral` first, then `DriverUltrapassado`, then `NaoRespondeu`, then every
    // other status (including `ConflitoDriver`) together. Ties are broken by device name.
    if (_scan == null || _scan.InventoryError.Length > 0)
    {
      return;
    }

    // Dispositivos com problema primeiro; depois, o que o Windows Update oferece
    // sem dispositivo associado.
    foreach (DriverDevice dev in _scan.Attention.OrderBy(d => d.Status switch
    {
      DriverStatus.ProblemGeral => 0,
      DriverStatus.DriverUltrapassado => 1,
      DriverStatus.NaoRespondeu => 2,
      _ => 3
    }).ThenBy(d => d.Name))
    {
      AddRow(dev, dev.Update);
    }

    // Offers that have no device come last, in the order the scan lists them.
    foreach (DriverUpdate upd in _scan.OtherUpdates)
    {
      AddRow(null, upd);
    }
  }

  /// <summary>
  /// Builds one row. When `d` is set, title, detail and mark come from the device. Otherwise they
  /// come from the offer `u`, which must then be non-null.
  /// </summary>
  private void AddRow(DriverDevice? d, DriverUpdate? u)
  {
    // Um dispositivo com update vira UMA linha: o update fica ligado ao dispositivo
    // (Device.Update), então marcar para instalar marca o próprio dispositivo.
    var row = new Row { Device = d, Update = u };
    string title;
    string detail;
    string mark;
    Color markColor;

    if (d != null)
    {
      // The device class is appended through `ClassName`, so for example "net" shows as "Rede". An
      // empty class adds nothing.
      title = d.Name + (d.DeviceClass.Length > 0 ? "  ·  " + ClassName(d.DeviceClass) : "");
      detail = d.Reason;
      (mark, markColor) = d.Status switch
      {
        DriverStatus.ProblemGeral => ("✖", Color.FromArgb(255, 120, 110)),
        DriverStatus.DriverUltrapassado => ("⬆", Theme.Accent),
        DriverStatus.NaoRespondeu => ("⚠", Theme.StatusWarning),
        DriverStatus.ConflitoDriver => ("⚠", Theme.StatusWarning),
        _ => ("✔", Theme.StatusOk)
      };
    }
    else
    {
      // Oferta do Windows Update que não parece ligada a nenhum dispositivo da lista.
      // Diz só o que é e oferece.
      title = u!.Title.Length > 0 ? u.Title : u.Model;
      // The date uses the invariant "MM/yyyy" format, and the size is added only when it is
      // positive.
      detail = "Driver oferecido pelo Windows Update" + (u.Date is { } dt ? " (" + dt.ToString("MM/yyyy", CultureInfo.InvariantCulture) + ")" : "")
          + (u.SizeBytes > 0 ? ", " + DriverClassifier.SizeText(u.SizeBytes) : "")
          + ". Não achei qual dispositivo da lista usa esse driver.";
      markColor = Theme.Accent;
      mark = "⬆";
    }

    // Created at 0,0; `DoLayout` positions all of the row's controls.
    row.Mark = Lbl(mark, 0, 0, 26, 24, new Font("Segoe UI Symbol", 11f, FontStyle.Bold), markColor);
    row.Mark.TextAlign = ContentAlignment.MiddleCenter;
    // The name takes the mark colour only for `ProblemGeral` devices; every other row uses the
    // normal text colour.
    row.Name = Lbl(title, 0, 0, 100, 24, SemiBold(10.5f), d?.Status == DriverStatus.ProblemGeral ? markColor : Theme.Text);
    row.Detail = Lbl(detail, 0, 0, 100, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
    _resCard.Controls.AddRange(new Control[] { row.Mark, row.Name, row.Detail });

    // Any row with an offer gets a pre-checked box, so a fresh scan selects every offer. The mark
    // is hidden because the checkbox is drawn in nearly the same spot.
    if (u != null)
    {
      // Atualização do Windows Update: já vem marcada.
      var ck = new CheckBox
      {
        Checked = true,
        AutoSize = false,
        Size = new Size(22, 22),
        BackColor = Theme.Surface,
        Cursor = Cursors.Hand,
        Name = "pick"
      };
      row.Check = ck;
      // Checking or unchecking updates the enabled state and the count shown on the update button.
      ck.CheckedChanged += (_, _) => RefreshButtons();
      _resCard.Controls.Add(ck);
      row.Mark.Visible = false;
    }
    else if (d != null)
    {
      // Sem oferta no catálogo: o caminho é o site do FABRICANTE (ou, se o vendor
      // for desconhecido, o Catálogo da Microsoft).
      string url;
      string label;
      // Link choice: a display device whose vendor `VendorUrl` knows opens the vendor page.
      // Otherwise, if the device has a `SearchId`, it opens a Microsoft Update Catalog search with
      // the id URL-escaped. Otherwise the row gets no button.
      if (d.IsDisplay && VendorUrl(d.Vendor).Length > 0)
      {
        url = VendorUrl(d.Vendor);
        label = "Baixar do site da " + d.Vendor;
      }
      else if (d.SearchId.Length > 0)
      {
        url = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(d.SearchId);
        label = "Procurar no Catálogo da Microsoft";
      }
      else
      {
        url = "";
        label = "";
      }

      if (url.Length > 0)
      {
        row.LinkUrl = url;
        row.Link = Button(label, "link", 250, primary: false);
        // The click captures the local `url`, not `row.LinkUrl`.
        row.Link.Click += (_, _) => OpenUrlAction(url);
        _resCard.Controls.Add(row.Link);
      }
    }

    _rows.Add(row);
  }

  /// <summary>
  /// Matching is case-insensitive through `ToUpperInvariant`. An unknown class is returned exactly
  /// as given.
  /// </summary>
  private static string ClassName(string cls) => cls.ToUpperInvariant() switch
  {
    "DISPLAY" => "Vídeo",
    "NET" => "Rede",
    "MEDIA" => "Áudio",
    "BLUETOOTH" => "Bluetooth",
    "CAMERA" => "Câmera",
    "IMAGE" => "Imagem",
    "BIOMETRIC" => "Biometria",
    "SCSIADAPTER" or "HDC" => "Armazenamento",
    "SYSTEM" => "Sistema",
    "USB" => "USB",
    "HIDCLASS" => "Entrada",
    _ => cls
  };

  /// <summary>
  /// Rows that still have a pending offer and a checked box. `MarkDone` sets `Update` to null, so
  /// finished rows drop out.
  /// </summary>
  private List<Row> Selected => _rows.Where(r => r.Update != null && r.Check?.Checked == true).ToList();

  /// <summary>
  /// Installs the selected offers after a gate check and a confirmation dialog. Each early return
  /// before `_busy` is set leaves the page untouched.
  /// </summary>
  public async Task UpdateAsync()
  {
    if (_busy)
    {
      return;
    }

    // When the gate reports this feature as locked, the gate's prompt is shown and nothing else
    // happens.
    if (UpgradeGate.Locked("drivers.update"))
    {
      UpgradeGate.Prompt(this, "drivers.update");

      return;
    }

    List<Row> sel = Selected;
    if (sel.Count == 0)
    {
      return;
    }

    // Lists at most 8 names, using the device name and falling back to the offer title. For
    // example, 11 selected gives 8 bullets plus "e mais 3…".
    string names = string.Join("\n", sel.Take(8).Select(r => "• " + (r.Device?.Name ?? r.Update!.Title)));
    string more = sel.Count > 8 ? "\n• e mais " + (sel.Count - 8) + "…" : "";
    string msg = "O SuperPack vai instalar " + sel.Count + (sel.Count == 1 ? " driver" : " drivers") + " do Windows Update:\n\n" + names + more
        + "\n\nAntes, ele cria um ponto de restauração" + (_exportToggle.Checked ? " e salva uma cópia dos drivers de agora" : "")
        + ". Pode levar vários minutos e a tela pode piscar. Salve o que estiver aberto.\n\nContinuar?";
    // Any answer other than Yes, including closing the dialog, cancels before anything changes.
    if (AppDialog.Show(this, msg, "Atualizar drivers", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
    {
      return;
    }

    _busy = true;
    RefreshButtons();
    _progress.Visible = true;
    _progress.Value = 0;
    _updStatus.ForeColor = Theme.TextMuted;

    // Etapas de progresso: exportar (opcional) + ponto + serviços + uma por driver.
    int total = sel.Count + 2;

    // The percentage is `step*100/total`, rounded. For example, 3 drivers make total 5: export is
    // 0%, restore point 20%, services 40%, and drivers one to three are 40%, 60% and 80%.
    void Step(string text, int step)
    {
      _updStatus.Text = text;
      _progress.Value = (int)Math.Round(step * 100.0 / total);
      DoLayout();
    }

    // Desliga em finally para não ficar com o WU ligado se alguma etapa lançar inesperadamente.
    var turnedOn = new List<ServiceChange>();
    // Counters for the final summary. They are only read after the try/finally finishes without an
    // early return.
    int ok = 0;
    int failed = 0;
    bool reboot = false;
    var problems = new List<string>();
    try
    {
      // Cópia dos drivers em segundo plano: a exportação é síncrona e travaria a UI.
      if (_exportToggle.Checked)
      {
        Step("Salvando a cópia dos drivers…", 0);
        (bool ok2, _, _, string err) = await Work(() => _kit.Service.ExportCurrent());
        // A failed export asks whether to continue, with No as the default button. On cancel, the
        // `return` still runs the finally block, and the "Cancelado" status stays because the
        // summary code is skipped.
        if (!ok2 && AppDialog.Show(this, "Não consegui salvar a cópia dos drivers: " + err + "\n\nInstalar mesmo assim? O ponto de restauração ainda será criado.", "Atualizar drivers", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
          _updStatus.Text = "Cancelado: nada foi instalado.";
          return;
        }
      }

      Step("Criando o ponto de restauração…", 1);
      bool restore;
      try
      {
        // Awaited directly rather than through `Work`. Any exception counts the same as a failed
        // restore point.
        restore = await _kit.RestorePoint();
      }
      catch { restore = false; }

      // Sem garantia de desfazer, pergunta antes de instalar os drivers do WU.
      if (!restore && AppDialog.Show(this, "Não consegui criar o ponto de restauração. Sem ele, não dá para voltar atrás se um driver causar problema.\n\nInstalar mesmo assim?", "Atualizar drivers", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
      {
        _updStatus.Text = "Cancelado: nada foi instalado.";
        return;
      }

      Step("Deixando a atualização pronta…", 2);
      string svcErr = "";
      // The returned list records which services were switched on; the finally block hands exactly
      // that list to `RestoreServices`.
      turnedOn = await Work(() => _kit.Service.TurnOnServices(out svcErr));

      int index = 0;
      foreach (Row r in sel)
      {
        string label = r.Device?.Name ?? r.Update!.Title;
        // `index` is incremented inside the message, so the first driver reads "1 de N" and maps
        // to step 2.
        Step("Instalando " + (++index) + " de " + sel.Count + ": " + label + "…", 2 + index - 1);

        DriverInstallResult res;
        try
        {
          // `Update` is non-null here because `Selected` only keeps rows that had one when the
          // list was taken.
          res = await Work(() => _kit.Service.Install(r.Update!));
        }
        catch (Exception ex)
        {
          // An exception becomes a failed result carrying its message, and the loop continues with
          // the next driver.
          res = new DriverInstallResult { Message = ex.Message };
        }

        if (res.Ok)
        {
          ok++;
          // One successful driver that needs a reboot is enough to ask for a reboot at the end.
          reboot |= res.RebootRequired;
          MarkDone(r, res.Message);
        }
        else
        {
          failed++;
          problems.Add(label + ": " + res.Message);
          // A failure is reported both in the row's detail and in the list appended to the final
          // status.
          r.Detail.Text = "Não instalou: " + res.Message;
          r.Detail.ForeColor = Theme.StatusWarning;
        }
      }
    }
    finally
    {
      // Runs after success, after a cancel return and after an exception. Services are restored
      // only if some were turned on, restore errors are swallowed, and `_busy` is always cleared.
      if (turnedOn.Count > 0)
      {
        try { await WorkV(() => _kit.Service.RestoreServices(turnedOn)); } catch { }
      }

      _busy = false;
      _progress.Visible = false;
      RefreshButtons();
      DoLayout();
    }

    // Example: ok=2, failed=1, reboot=true gives "2 drivers instalados, 1 falhou. Reinicie o PC
    // para terminar." followed by one line per problem.
    _rebootNeeded = reboot;
    _updStatus.Text = ok + (ok == 1 ? " driver instalado" : " drivers instalados")
        + (failed > 0 ? ", " + failed + (failed == 1 ? " falhou" : " falharam") : "")
        + "." + (reboot ? " Reinicie o PC para terminar." : "")
        + (problems.Count > 0 ? "\n" + string.Join("\n", problems) : "");
    _updStatus.ForeColor = failed > 0 ? Theme.StatusWarning : Theme.StatusOk;
    // `rebuild: false` keeps the current rows, so the per-row results written during the loop stay
    // visible.
    RefreshState(rebuild: false);
  }

  /// <summary>
  /// Marks a row as installed and updates the scan data so later passes agree with it. The offer id
  /// is read before `Update` is cleared, because it is needed to remove an offer that has no
  /// device.
  /// </summary>
  private void MarkDone(Row r, string message)
  {
    r.Mark.Text = "✔";
    r.Mark.ForeColor = Theme.StatusOk;
    r.Mark.Visible = true;
    if (r.Check != null)
    {
      r.Check.Checked = false;
      r.Check.Enabled = false;
      r.Check.Visible = false;
    }

    r.Detail.Text = message;
    r.Detail.ForeColor = Theme.StatusOk;
    string id = r.Update?.Id ?? "";
    r.Update = null;
    // A rebuilt device row then shows a check mark and no checkbox, because its `Update` is null.
    if (r.Device != null)
    {
      // O dispositivo fica resolvido: o driver novo já está no aparelho.
      r.Device.Update = null;
      r.Device.Status = DriverStatus.OK;
      r.Device.Reason = message;
    }
    else
    {
      // Removing the offer from `OtherUpdates` keeps a later rebuild from showing it again.
      _scan?.OtherUpdates.RemoveAll(u => u.Id == id);
    }
  }

  /// <summary>
  /// Checkboxes are re-enabled only on rows with a pending offer, so finished rows stay disabled
  /// after the busy state ends.
  /// </summary>
  private void RefreshButtons()
  {
    _scanBtn.Enabled = !_busy;
    _updBtn.Enabled = !_busy && Selected.Count > 0;
    _updBtn.Text = Selected.Count > 0 ? "Atualizar os marcados (" + Selected.Count + ")" : "Atualizar os marcados";
    _exportToggle.Enabled = !_busy;
    foreach (Row r in _rows)
    {
      if (r.Check != null && r.Update != null)
      {
        r.Check.Enabled = !_busy;
      }
    }
  }

  /// <summary>
  /// Summary rules: no scan shows a prompt, an inventory error shows the scan's summary in warning
  /// colour, and otherwise the summary gets an "up to date" count plus the coverage note.
  /// </summary>
  private void RefreshState(bool rebuild = true)
  {
    if (rebuild)
    {
      RenderRows();
    }

    if (_scan == null || _scan.InventoryError.Length > 0)
    {
      _resSummary.Text = _scan == null
          ? "Ainda não verifiquei. Clique em \"Verificar drivers\"."
          : _scan.Summary;
      _resSummary.ForeColor = _scan == null ? Theme.TextMuted : Theme.StatusWarning;
      _resNote.Text = "";
    }
    else
    {
      int shown = _rows.Count;
      // Devices counted as up to date are the total minus the `Attention` devices that
      // `IsPhysical` accepts, floored at zero. For example, 40 total with 3 such devices gives "os
      // outros 37 dispositivos", and 1 gives the singular text.
      int physical = Math.Max(0, _scan.TotalDevices - _scan.Attention.Count(d => DriverClassifier.IsPhysical(d.DeviceId)));
      _resSummary.Text = _scan.Summary
          + (shown > 0 && physical > 0
              ? (physical == 1 ? "  (o outro dispositivo está em dia)" : "  (os outros " + physical + " dispositivos estão em dia)")
              : "");
      bool isWarn = _scan.Problems > 0 || _scan.SearchError.Length > 0;
      // Warning colour when there are problems or a search error, OK colour when no rows are
      // shown, and plain text colour otherwise.
      _resSummary.ForeColor = isWarn ? Theme.StatusWarning : (shown == 0 ? Theme.StatusOk : Theme.Text);
      _resNote.Text = CoverageNote;
    }

    RefreshButtons();
    DoLayout();
  }

  // Layout por posição calculada do Y: nada de Dock interno dentro do contêiner rolável;
  // alturas que crescem com o texto empurram o que vem abaixo.
  private void DoLayout()
  {
    // Resize handlers and progress callbacks can still arrive after disposal; this check returns
    // early in that case.
    if (IsDisposed)
    {
      return;
    }

    // Largura mínima de 880; acima disso acompanha o ClientSize do painel rolável.
    int viewport = Math.Max(_scroll.ClientSize.Width, 880);
    int cardW = viewport - Edge * 2;
    int textW = cardW - Pad * 2;

    _title.Visible = false;
    _title.Location = new Point(Edge, 0);
    _intro.SetBounds(Edge, _title.Bottom + 8, cardW, TextHeight(_intro.Text, _intro.Font, cardW));

    // Cartão 1.
    const int scanTop = 24;
    _scanSub.SetBounds(Pad, 48, textW, TextHeight(_scanSub.Text, _scanSub.Font, textW));
    int y = _scanSub.Bottom + 14;
    _scanBtn.Location = new Point(Pad, y);
    y += _scanBtn.Height + 12;
    _scanStatus.SetBounds(Pad, y, textW, TextHeight(_scanStatus.Text, _scanStatus.Font, textW));
    // Each card's height ends at its last label, plus 8 px when that label is empty or 22 px when
    // it has text.
    _scanCard.SetBounds(Edge, scanTop, cardW, _scanStatus.Bottom + (_scanStatus.Text.Length == 0 ? 8 : 22));

    // Cartão 2: linhas de altura variável (nome + detalhe quebrado em linhas) e o
    // botão do fabricante à direita do cartão.
    int resTop = _scanCard.Bottom + 16;
    y = 56;
    _resSummary.SetBounds(Pad, y, textW, TextHeight(_resSummary.Text, _resSummary.Font, textW));
    y = _resSummary.Bottom + (_resSummary.Text.Length == 0 ? 0 : 14);
    foreach (Row r in _rows)
    {
      bool hasLink = r.Link != null;
      // Row text width is the text column minus 34 for the mark/checkbox column, minus 264 more
      // when a 250-wide link button plus gap sits on the right. For example, text width 760 gives
      // 726, or 462 with a link.
      int txtW = textW - 34 - (hasLink ? 264 : 0);
      if (r.Check != null)
      {
        r.Check.Location = new Point(30, y + 1);
      }

      r.Mark.SetBounds(Pad, y, 26, 24);
      r.Name.SetBounds(62, y, txtW, 24);
      int detailH = TextHeight(r.Detail.Text, r.Detail.Font, txtW);
      r.Detail.SetBounds(62, y + 24, txtW, detailH);
      if (r.Link != null)
      {
        // The link button's right edge lines up with the right edge of the text column.
        r.Link.Location = new Point(Pad + textW - 250, y);
      }

      // Row height is the larger of name plus wrapped detail and the button height, followed by 14
      // px of spacing.
      y += Math.Max(24 + detailH, hasLink ? r.Link!.Height : 0) + 14;
    }

    _resNote.SetBounds(Pad, y, textW, TextHeight(_resNote.Text, _resNote.Font, textW));
    _resCard.SetBounds(Edge, resTop, cardW, _resNote.Bottom + (_resNote.Text.Length == 0 ? 8 : 22));

    // Cartão 3: alturas dependem do texto do toggle e do texto de status (erro ou resumo).
    // Montado em posição absoluta, sem Dock.
    int updTop = _resCard.Bottom + 16;
    y = 48;
    _updSub.SetBounds(Pad, y, textW, TextHeight(_updSub.Text, _updSub.Font, textW));
    y = _updSub.Bottom + 10;
    using (var descFont = new Font(Theme.Family, 8.5f))
    {
      // A temporary font is used only to measure the toggle's description at its wrapped width;
      // `using` disposes it. The toggle is never shorter than 70.
      int descH = TextHeight(_exportToggle.Description, descFont, textW - 76 - 16);
      _exportToggle.SetBounds(16, y, cardW - 16 * 2, Math.Max(70, 34 + descH + 12));
    }

    y = _exportToggle.Bottom + 8;
    _updBtn.Location = new Point(Pad, y);
    y += _updBtn.Height + 14;
    _progress.SetBounds(Pad, y, textW, 10);
    // The progress bar gets vertical space only while it is visible, so the status sits higher
    // when no install is running.
    if (_progress.Visible)
    {
      y += 22;
    }

    _updStatus.SetBounds(Pad, y, textW, TextHeight(_updStatus.Text, _updStatus.Font, textW));
    _updCard.SetBounds(Edge, updTop, cardW, _updStatus.Bottom + (_updStatus.Text.Length == 0 ? 8 : 22));

    int panelHeight = _updCard.Bottom + Edge;
    // The canvas width follows the computed viewport, and its height covers the last card plus the
    // bottom margin. The same height is then passed to `ScrollExtent.Set` for the scroll panel.
    _canvas.SetBounds(_canvas.Left, _canvas.Top, viewport, panelHeight);
    ScrollExtent.Set(_scroll, panelHeight);
  }
}
