/*
 * Shows a scrollable page of free script cards taken from a catalogue service, grouped under
 * category headings, where each card can download the script's zip, open its article page or open
 * its video. The constructor builds the fixed intro panel, the empty-state label and the retry
 * button, subscribes to the service's Changed event and calls Rebuild, which discards and
 * recreates every heading and card from the service's current Scripts list. LayoutAll then
 * positions everything by hand: the intro, the optional empty state, then each heading followed by
 * rows of one or two cards, and finally sets the scroll extent. Downloading, revealing files and
 * opening links are left to the service; the page only swaps button text and fills a per-card
 * status label. The public accessors find cards by script id for tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Support;

namespace ObvoTor.SuperPack.App.Ui.Pages
{
    /// <summary>
    /// O master da página "Scripts grátis" (MENU-77). Scripts que o cliente baixa e roda pelo .bat — o app não
    /// executa nada (MENU-36), então esta página só lista os cards, baixa o .zip pro Downloads e leva o cliente à
    /// página do artigo ou ao vídeo.
    /// </summary>
    public sealed class FreeScriptsPage : UserControl
    {
        /// <summary>
        /// Fonts are static, so every page instance shares the same Font objects.
        /// </summary>
        private static readonly Font TitleFont = new(Theme.Family, 11.5f, FontStyle.Bold);
        private static readonly Font BodyFont = new(Theme.Family, 9.5f);
        private static readonly Font SmallFont = new(Theme.Family, 8.5f);
        private static readonly Font HeadFont = new(Theme.Family, 9f, FontStyle.Bold);
        private static readonly Font BtnFont = new(Theme.Family, 9.5f, FontStyle.Bold);

        private readonly FreeScriptsService _svc;
        /// <summary>
        /// Cards are stored in build order, one category group after another, which LayoutAll
        /// relies on when it regroups them.
        /// </summary>
        private readonly List<CardParts> _cards = new();
        private readonly List<Label> _heads = new();
        /// <summary>
        /// Maps each card to the heading label created for its category, so LayoutAll can regroup
        /// cards without reading the catalogue again.
        /// </summary>
        private readonly Dictionary<CardParts, Label> _headOf = new();
        private readonly RoundedPanel _intro;
        private readonly Label _introText;
        private readonly Label _empty;
        private readonly ModernButton _retry;

        public ModernButton RetryButton => _retry;
        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        public IReadOnlyList<string> ScriptIds => _cards.Select(c => c.Script.Id).ToList();
        /// <summary>
        /// These lookups use First, so an id with no card throws InvalidOperationException instead
        /// of returning null.
        /// </summary>
        public ModernButton DownloadButton(string id) => _cards.First(c => c.Script.Id == id).Download;
        public ModernButton DetailsButton(string id) => _cards.First(c => c.Script.Id == id).Details;
        public ModernButton VideoButton(string id) => _cards.First(c => c.Script.Id == id).Video;
        public string StatusOf(string id) => _cards.First(c => c.Script.Id == id).Status.Text;
        public int CardCount => _cards.Count;
        public bool ShowsEmpty => _empty.Visible;

        public FreeScriptsPage(FreeScriptsService? svc = null)
        {
            // A null argument falls back to the shared service instance.
            _svc = svc ?? FreeScriptsService.Shared;
            BackColor = Theme.Background;
            Dock = DockStyle.Fill;
            AutoScroll = true;
            Padding = new Padding(32, 12, 32, 16);

            _intro = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "freescripts-intro" };
            _introText = new Label
            {
                ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface,
                Location = new Point(24, 18),
                Text = "Os scripts gratuitos que eu mostro nos vídeos do canal Oficina Digital. São arquivos de texto: dá para abrir e conferir tudo antes de rodar, e cada um faz backup e tem como desfazer.\n\nAqui o app só baixa o .zip na pasta Downloads. Para usar, extraia a pasta e abra o .bat (ele pede administrador). Em Ver detalhes você lê o que o script faz, o código e como desfazer.",
            };
            _intro.Controls.Add(_introText);
            Controls.Add(_intro);

            _empty = new Label { ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Background, Text = "Ainda não consegui carregar a lista de scripts. Confira a internet e tente de novo.", AutoSize = false, Visible = false };
            _retry = new ModernButton { Text = "Tentar de novo", Name = "freescripts-retry", Radius = 12, Size = new Size(200, 40), Cursor = Cursors.Hand, Visible = false, Font = BtnFont, FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent, ForeColor = Theme.OnAccent };
            // The button stays disabled while the refresh runs. The finally block restores it and
            // rebuilds even when RefreshAsync throws, but it skips this when the page was disposed
            // during the await.
            _retry.Click += async (_, _) =>
            {
                _retry.Enabled = false;
                _retry.Text = "Buscando…";
                try { await _svc.RefreshAsync(); }
                finally { if (!IsDisposed) { _retry.Enabled = true; _retry.Text = "Tentar de novo"; Rebuild(); } }
            };
            Controls.Add(_empty);
            Controls.Add(_retry);

            Resize += (_, _) => LayoutAll();
            // The refresh is started without being awaited; its result reaches the page through
            // the Changed event.
            VisibleChanged += (_, _) => { if (Visible && FreeScriptsService.AutoRefresh) _svc.RefreshAsync(); };
            // Removed again in Dispose.
            _svc.Changed += OnChanged;
            Rebuild();
        }

        /// <summary>O catálogo chega de async e pode disparar de outra thread (MENU-105): Rebuild mexe em Controls, então
        /// evento vindo de thread de fundo é jogado pra UI via BeginInvoke; Dispose desliga o assinante pra não bombardear página
        /// descartada.</summary>
        private void OnChanged()
        {
            if (IsDisposed) return;
            // Calls from a background thread are queued to the UI thread; calls already on the UI
            // thread rebuild at once.
            if (InvokeRequired && IsHandleCreated) BeginInvoke(Rebuild);
            else if (!InvokeRequired) Rebuild();
        }

        /// <summary>Reconstrói os cards a partir do catálogo. Também é o que o botão "Tentar de novo" da página chama depois que
        /// o refresh termina.</summary>
        public void Rebuild()
        {
            // Suspends layout so that removing and adding many controls does not relayout after
            // each one.
            SuspendLayout();
            // Disposing a card panel also disposes the labels and buttons it contains.
            foreach (var c in _cards) { Controls.Remove(c.Panel); c.Panel.Dispose(); }
            foreach (var h in _heads) { Controls.Remove(h); h.Dispose(); }
            _cards.Clear();
            _heads.Clear();
            _headOf.Clear();

            var scripts = _svc.Scripts;
            // The empty message and retry button appear only when the catalogue has no scripts;
            // LayoutAll reads _empty.Visible to reserve space for them.
            _empty.Visible = _retry.Visible = scripts.Count == 0;

            // GroupBy keeps categories in the order they first appear and keeps scripts in
            // catalogue order; the heading text comes from the first script in each group.
            foreach (var grp in scripts.GroupBy(s => s.Category))
            {
                var head = new Label { Text = grp.First().CategoryName.ToUpperInvariant(), AutoSize = true, ForeColor = Theme.Accent, Font = HeadFont, BackColor = Theme.Background, Name = "freescripts-head-" + grp.Key };
                Controls.Add(head);
                _heads.Add(head);
                foreach (var s in grp)
                    _cards.Add(BuildCard(s, head));
            }
            ResumeLayout(true);
            // Positions are set manually, so LayoutAll must run after the rebuild for the new
            // controls to land in place.
            LayoutAll();
        }

        private CardParts BuildCard(FreeScript s, Label head)
        {
            var c = new CardParts { Script = s };
            c.Panel = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "freescript-" + s.Id };
            c.Title = new Label { Text = s.Name, AutoSize = true, ForeColor = Theme.Text, Font = TitleFont, BackColor = Theme.Surface, Location = new Point(22, 16) };
            c.Tags = new Label { Text = "Windows 10/11  ·  pede administrador  ·  com desfazer", AutoSize = true, ForeColor = Theme.TextMuted, Font = SmallFont, BackColor = Theme.Surface, Location = new Point(22, 42) };
            c.Summary = new Label { Text = s.Summary, ForeColor = Theme.Text, Font = BodyFont, BackColor = Theme.Surface, Location = new Point(22, 66) };

            // Only the download button uses the accent style; the widths 150, 116 and 112 feed the
            // button placement in MeasureCard.
            c.Download = Btn("freescript-download-" + s.Id, "Baixar · " + s.SizeText, true, 150);
            c.Details = Btn("freescript-details-" + s.Id, "Ver detalhes", false, 116);
            c.Video = Btn("freescript-video-" + s.Id, "Ver o vídeo", false, 112);
            // Disabled when the script has no video URL.
            c.Video.Enabled = s.VideoUrl.Length > 0;
            // Hidden until a download for this card finishes.
            c.Status = new Label { Text = "", ForeColor = Theme.StatusOk, Font = SmallFont, BackColor = Theme.Surface, Visible = false };

            // Each handler captures its own card and script, so clicks act on the right entry.
            c.Download.Click += async (_, _) => await DownloadAsync(c);
            c.Details.Click += (_, _) => OpenLink(s.PageUrl);
            c.Video.Click += (_, _) => OpenLink(s.VideoUrl);

            c.Panel.Controls.AddRange(new Control[] { c.Title, c.Tags, c.Summary, c.Download, c.Details, c.Video, c.Status });
            Controls.Add(c.Panel);
            _headOf[c] = head;
            return c;
        }

        private static ModernButton Btn(string name, string text, bool main, int width) => new()
        {
            Text = text, Name = name, Radius = 10, Size = new Size(width, 36), Cursor = Cursors.Hand,
            Font = BtnFont,
            FillColor = main ? Theme.Accent : Theme.ButtonFill, HoverColor = main ? Theme.AccentHover : Theme.ButtonHover,
            BorderColor = main ? Theme.Accent : Theme.Border, ForeColor = main ? Theme.OnAccent : Theme.Text,
        };

        private void OpenLink(string url)
        {
            // A dialog appears only when Open fails and returns a non-empty message; a failure
            // with an empty message shows nothing.
            if (!_svc.Open(url, out var error) && error.Length > 0)
                AppDialog.Show(this, error, "Scripts grátis", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        /// <summary>Testes: baixa o script pelo id e mostra ele na pasta de Downloads.</summary>
        public async Task DownloadAsync(string id) => await DownloadAsync(_cards.First(c => c.Script.Id == id));

        /// <summary>
        /// Disables the button and shows "Baixando…" while awaiting, then restores the original
        /// text. It returns without touching controls if the page was disposed meanwhile. The
        /// status turns green with the saved path or shows the service's message in the warning
        /// colour. On success the file is revealed, and the page is laid out again because the
        /// status line adds height.
        /// </summary>
        private async Task DownloadAsync(CardParts c)
        {
            c.Download.Enabled = false;
            var old = c.Download.Text;
            c.Download.Text = "Baixando…";
            var done = await _svc.DownloadAsync(c.Script);
            if (IsDisposed) return;
            c.Download.Enabled = true;
            c.Download.Text = old;
            c.Status.ForeColor = done.Ok ? Theme.StatusOk : Theme.StatusWarning;
            c.Status.Text = done.Ok ? "Salvo em " + done.Path + ". Extraia a pasta e abra o .bat." : done.Message;
            c.Status.Visible = true;
            if (done.Ok) _svc.Reveal(done.Path);
            LayoutAll();
        }

        private sealed class CardParts
        {
            /// <summary>
            /// Every field is filled in BuildCard right after construction; default! only silences
            /// nullable warnings.
            /// </summary>
            public FreeScript Script = default!;
            public RoundedPanel Panel = default!;
            public Label Title = default!, Tags = default!, Summary = default!, Status = default!;
            public ModernButton Download = default!, Details = default!, Video = default!;
        }

        /// <summary>Altura do texto medida com TextRenderer (ClearType conta glifo em letra com acento diferente do
        /// MeasureString).</summary>
        private static int TextHeight(string text, Font f, int width)
            => string.IsNullOrEmpty(text) ? 0 : TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

        /// <summary>
        /// Places the summary, buttons and status inside a card of width cw and returns the height
        /// the card needs. Example: a summary 40 px tall puts the buttons at 66+40+16 = 122, so the
        /// height is 122+36+20 = 178; a visible 15 px status sits at 168 and raises it to 178+15+12
        /// = 205.
        /// </summary>
        private static int MeasureCard(CardParts c, int cw)
        {
            // Leaves a 22 px margin on each side, matching the x of 22 used for the child
            // controls.
            c.Summary.Width = cw - 44;
            var sh = TextHeight(c.Summary.Text, BodyFont, c.Summary.Width);
            c.Summary.Height = sh + 2;
            var btnY = 66 + sh + 16;
            c.Download.Location = new Point(22, btnY);
            c.Details.Location = new Point(22 + c.Download.Width + 8, btnY);
            c.Video.Location = new Point(c.Details.Right + 8, btnY);
            var h = btnY + c.Download.Height + 20;
            if (c.Status.Visible)
            {
                c.Status.Width = cw - 44;
                var stH = TextHeight(c.Status.Text, SmallFont, c.Status.Width);
                c.Status.SetBounds(22, btnY + c.Download.Height + 10, c.Status.Width, stH + 2);
                h += stH + 12;
            }
            return h;
        }

        private void LayoutAll()
        {
            // Usable width is the client width minus the 64 px horizontal padding and a scrollbar,
            // never below 600. Example: with a 1100 px client and a 17 px scrollbar this gives
            // 1019, which is two columns of (1019-14)/2 = 502 px.
            var gAll = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 600);
            // AutoScrollPosition is negative once scrolled, so adding it places controls in the
            // current scrolled coordinates.
            var scroll = AutoScrollPosition;
            var x = Padding.Left + scroll.X;
            var y = Padding.Top + scroll.Y;
            const int gap = 14;

            // Intro text is capped at 900 px; the 48 covers its 24 px margin on each side.
            _introText.Width = Math.Min(gAll - 48, 900);
            var it = TextHeight(_introText.Text, BodyFont, _introText.Width);
            _introText.Height = it + 2;
            _intro.SetBounds(x, y, gAll, it + 40);
            y += _intro.Height + 18;

            if (_empty.Visible)
            {
                _empty.SetBounds(x, y, Math.Min(gAll, 760), 40);
                _retry.Location = new Point(x, y + 48);
                y += 100;
            }

            var twoCols = gAll >= 980;
            var cols = twoCols ? 2 : 1;
            var cardW = (gAll - gap * (cols - 1)) / cols;
            // Grouping by heading label yields headings in the order the cards were built.
            foreach (var g in _cards.GroupBy(c => _headOf[c]))
            {
                g.Key.Location = new Point(x + 2, y);
                y += g.Key.PreferredHeight + 10;
                // Chunk splits each category into rows of cols cards; the last row may hold fewer.
                foreach (var row in g.Chunk(cols))
                {
                    // Panel.Tag briefly holds each card's measured height as a boxed int.
                    foreach (var c in row) c.Panel.Tag = MeasureCard(c, cardW);
                    // Every card in a row gets the tallest card's height, so the row lines up.
                    var rowH = row.Max(c => (int)c.Panel.Tag!);
                    for (int i = 0; i < row.Length; i++)
                        row[i].Panel.SetBounds(x + i * (cardW + gap), y, cardW, rowH);
                    y += rowH + gap;
                }
                y += 10;
            }
            y += Padding.Bottom;
            // Subtracting scroll.Y turns y back into the unscrolled content height; width 0 means
            // no horizontal scroll extent.
            AutoScrollMinSize = new Size(0, y - scroll.Y);
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing stops the service from holding on to this disposed page and calling
            // OnChanged on it.
            if (disposing) _svc.Changed -= OnChanged;
            base.Dispose(disposing);
        }
    }
}
