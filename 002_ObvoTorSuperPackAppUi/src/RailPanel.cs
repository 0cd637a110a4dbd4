using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Navigation rail that paints a highlight behind the active item, gliding it between items and
/// fading it in and out.
///
/// It owns no layout state: the item bounds come from the layout and this panel only
/// PAINTS (`Highlight`/`HighlightAlpha`) and ANIMATES (respecting whether UI animations are enabled).
/// </summary>
internal sealed class RailPanel : Panel, IHighlightRail
{
    /// <summary>
    /// Highlight slot in panel coordinates; only meaningful while _hlValid is true, and it is
    /// emptied when the highlight is cleared before the handle exists.
    /// </summary>
    private RectangleF _hl;
    private bool _hlValid;
    private float _alpha;
    private NavItem _target;
    /// <summary>
    /// Replaced on every MoveTo; OnLayout treats a finished or cancelled handle the same as none.
    /// </summary>
    private AnimHandle _move;          // glide between tabs
    private AnimHandle _fade;          // appear / disappear
    private bool _clearPending;

    public RailPanel()
    {
        // In-panel double-buffered redraw: no flicker and no parent re-paint (which would go over local rails).
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    public RectangleF Highlight => _hl;
    public float HighlightAlpha => _alpha;
    public NavItem HighlightTarget => _target;

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var p = new Pen(Theme.Border, 1);
        e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Re-sync at the rest pose after a relayout (resize/grow) — only when NOT animating, so a live glide isn't cut.
        if (_target is { Active: true } && (_move == null || _move.Finished || _move.Cancelled))
        {
            // Dropping the spent handle means a later layout doesn't keep checking it, and it
            // re-snaps to the target's current bounds.
            _move = null;
            SnapTo(RectOf(_target));
        }
    }

    public void ItemActiveChanged(NavItem item, bool active)
    {
        if (active)
        {
            _clearPending = false;
            MoveTo(item);
            return;
        }
        // Any other tab going inactive is ignored, so a tab deselected after the new one was
        // selected cannot clear the new highlight.
        if (!ReferenceEquals(item, _target)) return;       // only the highlight's owner going inactive clears it

        // A later activation in the same tick resets this flag, which cancels the queued fade-out.
        _clearPending = true;
        // Deferred on purpose: in the same tick another tab may claim the target (in-order selection) —
        // clearing at once could wipe a highlight that is about to move to the new tab.
        if (IsHandleCreated) BeginInvoke(() =>
        {
            // Both checks run again when the callback fires: the target may have changed or become
            // active again in the meantime.
            if (_clearPending && _target is { Active: false }) FadeTo(0, 130);
        });
        else
        {
            // Without a handle nothing can be queued or painted, so the state is reset at once and
            // the next MoveTo snaps instead of gliding.
            _hl = RectangleF.Empty;
            _alpha = 0;
            _hlValid = false;
        }
    }

    /// <summary>Highlight slot: the item's current bounds, inset 2px at top and bottom.</summary>
    private static RectangleF RectOf(NavItem i) => new RectangleF(
        i.Left, i.Top + 2, i.Width, i.Height - 4);

    private void MoveTo(NavItem item)
    {
        _target = item;
        var to = RectOf(item);
        _move?.Cancel();

        // A glide needs a visible starting rect; from an empty or invisible highlight it would
        // sweep in from the corner.
        if (!_hlValid || _alpha <= 0.01f || !UiAnimator.Enabled)
        {
            SnapTo(to);
            FadeTo(1f, 140);                 // first show / animations off: just appears (fade-in into the new slot)
            return;
        }

        FadeTo(1f, 100);
        // Start rect captured once, so every frame interpolates between fixed endpoints even
        // though _hl changes each frame.
        var from = _hl;
        _move = UiAnimator.Run(220, t =>
        {
            var before = _hl;
            _hl = new RectangleF(
                (float)UiAnimator.Lerp(from.X, to.X, t),
                (float)UiAnimator.Lerp(from.Y, to.Y, t),
                (float)UiAnimator.Lerp(from.Width, to.Width, t),
                (float)UiAnimator.Lerp(from.Height, to.Height, t));
            Repaint(before, _hl);
        });
    }

    private void SnapTo(RectangleF to)
    {
        var before = _hl;
        _hl = to;
        _hlValid = true;
        // With animations off the fade may never advance, so the highlight is forced fully opaque
        // here.
        if (_alpha <= 0 && !UiAnimator.Enabled) _alpha = 1;     // animations off: appears at once, no fade
        Repaint(before, _hl);
    }

    private void FadeTo(float to, int ms)
    {
        _fade?.Cancel();
        var from = _alpha;
        _fade = UiAnimator.Run(ms, t =>
        {
            _alpha = (float)UiAnimator.Lerp(from, to, t);
            Repaint(_hl, _hl);
        });
    }

    private void Repaint(RectangleF a, RectangleF b)
    {
        if (IsDisposed) return;
        // An empty side is replaced by the other so a union with Empty does not stretch to the
        // origin; e.g. Empty and (10,40,60,20) give (10,40,60,20).
        var u = RectangleF.Union(a.IsEmpty ? b : a, b.IsEmpty ? a : b);
        if (u.IsEmpty) { Invalidate(true); return; }
        // Inflating by 2px and rounding outward with Ceiling keeps antialiased edges and
        // fractional positions from leaving stale pixels.
        Invalidate(Rectangle.Ceiling(RectangleF.Inflate(u, 2, 2)), true);
    }

    protected override void Dispose(bool disposing)
    {
        // Running animations are cancelled so their callbacks stop touching the disposed panel.
        if (disposing) { _move?.Cancel(); _fade?.Cancel(); }
        base.Dispose(disposing);
    }
}
