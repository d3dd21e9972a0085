/*
 * Runs the desktop app as one instance per session. It takes a named mutex first, and a second
 * launch shows a notice and exits before any window exists. The first instance applies the shared
 * WinForms settings and shows a borderless splash with a spinning arc. It then builds the main
 * window on the same thread and closes the splash when the main window is first shown. The mutex
 * is held until the message loop ends and is released in a finally block.
 */
namespace SyleNex;

static class Program
{
    /// <summary>
    /// Held for the whole run by the UI thread that created it, which is also the thread that
    /// releases it in Main's finally block.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // ── Single instance — jen jedna kopie současně ──
        _mutex = new Mutex(true, @"Local\SyleNex_SingleInstance", out bool createdNew);
        // Passing true for initial ownership only grants ownership when the name is new in this
        // session's Local namespace, so createdNew false means another instance already holds it.
        if (!createdNew)
        {
            MessageBox.Show("MelleNex Drone již běží.\n\nPodívejte se na ikonu v systémové liště (vpravo dole).",
                "MelleNex Drone", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returning here skips Initialize and creates no windows.
            return;
        }

        // Must run before the first Form is constructed, so it comes after the instance check but
        // before the splash.
        ApplicationConfiguration.Initialize();

        try
        {
            // Splash (vlastní branded loader)
            var splash = new SplashForm();
            splash.Show();
            // Pumps pending messages so the splash paints before the MainForm constructor blocks
            // the thread; the spinner timer cannot tick until Application.Run starts the message
            // loop.
            Application.DoEvents();

            var main = new MainForm();

            // Když main hotový, splash konec
            main.Shown += (_, _) => { splash.Close(); splash.Dispose(); };
            // Blocks until the main window closes; the main window's Shown event closes and
            // disposes the splash, and the splash's OnFormClosed stops its timer.
            Application.Run(main);
        }
        finally
        {
            // Released only after the message loop ends, so any new launch is refused while the
            // main window is open.
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}

/// <summary>
/// Branded splash při startu.
/// </summary>
internal sealed class SplashForm : Form
{
    /// <summary>
    /// Start angle in degrees of the spinner arc; each tick adds 6 and wraps at 360, so one turn
    /// takes 60 ticks of 30 ms, about 1.8 s.
    /// </summary>
    private float _angle;
    private readonly System.Windows.Forms.Timer _spinner;

    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(248, 250, 252);
        Size = new Size(420, 260);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;

        // The labels span the full 420-pixel width, so their centered text stays centered on the
        // form.
        var title = new Label
        {
            Text = "MelleNex Drone",
            Font = new Font("Segoe UI", 28, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(420, 50),
            Location = new Point(0, 55),
            BackColor = Color.Transparent,
        };
        Controls.Add(title);

        var sub = new Label
        {
            Text = "Zpracování leteckých snímků a fotografií",
            Font = new Font("Segoe UI", 11f),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(420, 25),
            Location = new Point(0, 108),
            BackColor = Color.Transparent,
        };
        Controls.Add(sub);

        var loading = new Label
        {
            Text = "Načítám aplikaci…",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(420, 22),
            Location = new Point(0, 195),
            BackColor = Color.Transparent,
        };
        Controls.Add(loading);

        _spinner = new System.Windows.Forms.Timer { Interval = 30 };
        _spinner.Tick += (_, _) =>
        {
            _angle = (_angle + 6) % 360;
            // Repaints only a 50×50 box around the 30×30 spinner at (195,150), leaving margin for
            // the 3-pixel pen, so the labels and border are not redrawn on every tick.
            Invalidate(new Rectangle(185, 145, 50, 50));
        };
        _spinner.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // 195 plus half of 30 gives 210, the horizontal middle of the 420-wide form.
        var rect = new Rectangle(195, 150, 30, 30);

        // Track (šedý kruh pod spinnerem)
        using var track = new Pen(Color.FromArgb(226, 232, 240), 3);
        g.DrawEllipse(track, rect);

        using var pen = new Pen(Color.FromArgb(37, 99, 235), 3)
            { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Drawing 270 degrees from _angle leaves a 90-degree gap over the track, and that gap
        // rotates as _angle grows.
        g.DrawArc(pen, rect, _angle, 270);

        // Border
        using var border = new Pen(Color.FromArgb(226, 232, 240), 1);
        // Width-1 and Height-1 keep the 1-pixel outline inside the client area; with no system
        // border, this line is the only visible edge.
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops ticking before disposal so that no further Invalidate calls reach a closed form.
        _spinner.Stop();
        _spinner.Dispose();
        base.OnFormClosed(e);
    }
}
