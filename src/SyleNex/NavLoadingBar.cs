/*
 * An animated progress strip three pixels high, hidden until Start. Start resets the position,
 * shows the control, starts a 20 ms timer and brings it to the front. Each tick advances the
 * position and repaints, and OnPaint draws a fading blue segment at that position. Stop halts the
 * timer and hides the strip.
 */
namespace SyleNex;

// ── Mini loading bar for navigation progress ──────────────────────────────────
sealed class NavLoadingBar : Control
{
    private float _pos;
    private readonly System.Windows.Forms.Timer _anim;

    public NavLoadingBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        Height  = 3;
        Visible = false;

        _anim = new System.Windows.Forms.Timer { Interval = 20 };
        _anim.Tick += (_, _) =>
        {
            _pos += 0.012f;
            // The position runs from -0.3 to 1.5 in steps of 0.012, so one sweep takes 150 ticks,
            // about 3 s, before it wraps back.
            if (_pos > 1.5f) _pos = -0.3f;
            Invalidate();
        };
    }

    public void Start()
    {
        _pos    = -0.3f;
        Visible = true;
        _anim.Enabled = true;
        BringToFront();
    }

    public void Stop()
    {
        _anim.Enabled = false;
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g    = e.Graphics;
        float seg = Width * 0.3f;
        // With Width 400 the segment is 120, so _pos 0 gives cur -120 and _pos 1 gives cur 400.
        // Values below 0 or above 1 draw nothing through the early return, which leaves a pause
        // between sweeps.
        float cur = _pos * (Width + seg) - seg;
        float x1  = Math.Max(0f,   cur);
        float x2  = Math.Min(Width, cur + seg);
        if (x2 <= x1) return;

        using var b = new System.Drawing.Drawing2D.LinearGradientBrush(
            new System.Drawing.PointF(cur,     0),
            new System.Drawing.PointF(cur+seg, 0),
            System.Drawing.Color.FromArgb(0,   37, 99, 235),
            System.Drawing.Color.FromArgb(255, 37, 99, 235));
        // The triangular blend puts full colour at the segment's centre and fades both ends to
        // transparent.
        b.SetBlendTriangularShape(0.5f);
        g.FillRectangle(b, x1, 0, x2 - x1, Height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _anim.Dispose();
        base.Dispose(disposing);
    }
}
