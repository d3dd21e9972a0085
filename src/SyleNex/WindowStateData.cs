/*
 * Stores the window's position, size and maximised flag as JSON in a given folder. Load returns
 * the saved state only if it parses and overlaps some screen's working area; otherwise it returns
 * defaults of 1280×800 at 0,0. Load and Save both swallow every exception, so a missing, corrupt
 * or unwritable file never stops the caller.
 */
namespace SyleNex;

// ── Window state persistence ──────────────────────────────────────────────────
sealed class WindowStateData
{
    public int  X   { get; set; }
    public int  Y   { get; set; }
    public int  W   { get; set; } = 1280;
    public int  H   { get; set; } = 800;
    public bool Max { get; set; }

    private static string FilePath(string dir) =>
        Path.Combine(dir, "window-state.json");

    public static WindowStateData Load(string dir)
    {
        try
        {
            var fp = FilePath(dir);
            if (File.Exists(fp))
            {
                var s = System.Text.Json.JsonSerializer
                    .Deserialize<WindowStateData>(File.ReadAllText(fp));
                if (s != null && IsOnScreen(s)) return s;
            }
        }
        catch { }
        return new WindowStateData();
    }

    public void Save(string dir)
    {
        try
        {
            File.WriteAllText(FilePath(dir),
                System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch { }
    }

    /// <summary>
    /// Any overlap with a working area, even a single pixel, counts as on screen.
    /// </summary>
    private static bool IsOnScreen(WindowStateData s)
    {
        var rect = new Rectangle(s.X, s.Y, s.W, s.H);
        foreach (var screen in Screen.AllScreens)
            if (screen.WorkingArea.IntersectsWith(rect)) return true;
        return false;
    }
}
