/*
 * Draws a thin pill-shaped progress bar. It either fills in proportion to Value over Maximum or,
 * in indeterminate mode, sweeps a soft highlight across the track. A timer runs only while the bar
 * is indeterminate and advances a position that OnPaint maps to pixels. Every property setter
 * triggers a repaint. One rounded-path helper builds the track, fill and highlight shapes.
 */
namespace SyleNex;

// ── Smooth edge-to-edge progress bar with shimmer ─────────────────────────────
sealed class SmoothProgressBar : Control
{
    private int   _value;
    private int   _maximum    = 100;
    private bool  _isIndeterminate;
    /// <summary>
    /// Fraction of the sweep. The timer moves it from -0.5 to 1.5 and wraps, and values outside 0
    /// to 1 place the segment fully off the bar, which gives a pause between sweeps.
    /// </summary>
    private float _shimmerPos = -0.5f;
    private readonly System.Windows.Forms.Timer _anim;

    public int Value
    {
        get => _value;
        // Clamped against the current maximum: with Maximum 100, 150 becomes 100 and -5 becomes 0.
        set { _value = Math.Clamp(value, 0, _maximum); Invalidate(); }
    }

    public int Maximum
    {
        get => _maximum;
        // Kept at 1 or more, so the division in OnPaint never divides by zero.
        set { _maximum = Math.Max(1, value); Invalidate(); }
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        // The timer runs only in indeterminate mode; turning the mode off leaves _shimmerPos where
        // it stopped.
        set { _isIndeterminate = value; _anim.Enabled = value; Invalidate(); }
    }

    public SmoothProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 6;

        _anim = new System.Windows.Forms.Timer { Interval = 25 };
        _anim.Tick += (_, _) =>
        {
            // Adding 0.015 per 25 ms tick covers the 2.0 range in about 134 ticks, roughly 3.3 s
            // per cycle.
            _shimmerPos += 0.015f;
            if (_shimmerPos > 1.5f) _shimmerPos = -0.5f;
            Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Track (edge-to-edge, full height, rounded ends)
        using var trackBrush = new System.Drawing.SolidBrush(
            System.Drawing.Color.FromArgb(226, 232, 240));
        using var trackPath  = MakeRoundedRect(0, 0, Width, Height, Height / 2f);
        g.FillPath(trackBrush, trackPath);

        if (_isIndeterminate)
        {
            float segW = Width * 0.35f;
            // Maps 0 to a segment just left of the bar and 1 to just right of it: with Width 200,
            // segW is 70, so 0 gives cur -70, 0.5 gives 65 and 1 gives 200.
            float cur  = _shimmerPos * (Width + segW) - segW;
            float x1   = Math.Max(0f, cur);
            float x2   = Math.Min(Width, cur + segW);

            // At -0.5 with Width 200, cur is -205 and x2 is -135, so nothing is drawn.
            if (x2 > x1)
            {
                // The gradient spans the whole unclipped segment, so a segment cut off at an edge
                // keeps its fade position instead of being restretched.
                using var shimmerBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.PointF(cur,        0),
                    new System.Drawing.PointF(cur + segW, 0),
                    System.Drawing.Color.FromArgb(0,   37, 99, 235),
                    System.Drawing.Color.FromArgb(200, 37, 99, 235));
                // Places the peak at the segment's middle: transparent at both ends and alpha 200
                // at the center.
                shimmerBrush.SetBlendTriangularShape(0.5f);
                using var path = MakeRoundedRect(x1, 0, x2 - x1, Height, Height / 2f);
                g.FillPath(shimmerBrush, path);
            }
        }
        else if (_value > 0)
        {
            // For Value 50 of 100 on a 200-pixel bar, this gives a 100-pixel fill.
            float fillW = (float)_value / _maximum * Width;
            // Below the bar's height, the two end arcs would overlap, so small values draw no
            // fill; with Height 6 and Width 200, Value 2 of 100 gives 4 px and is skipped.
            if (fillW >= Height)
            {
                using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.RectangleF(0, 0, fillW, Height),
                    System.Drawing.Color.FromArgb(37, 99, 235),
                    System.Drawing.Color.FromArgb(29, 78, 216),
                    System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
                using var fillPath = MakeRoundedRect(0, 0, fillW, Height, Height / 2f);
                g.FillPath(fillBrush, fillPath);
            }
        }
    }

    /// <summary>
    /// Builds a closed outline from four corner arcs of diameter 2r, clockwise from the top-left;
    /// when r is half the height, the corners meet as semicircular ends and form a pill.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath MakeRoundedRect(
        float x, float y, float w, float h, float r)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        float d  = r * 2;
        path.AddArc(x,                 y,             d, d, 180, 90);
        path.AddArc(x + w - d,         y,             d, d, 270, 90);
        path.AddArc(x + w - d,         y + h - d,     d, d,   0, 90);
        path.AddArc(x,                 y + h - d,     d, d,  90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is the only resource owned here; the base class disposes the control itself.
        if (disposing) _anim.Dispose();
        base.Dispose(disposing);
    }
}
