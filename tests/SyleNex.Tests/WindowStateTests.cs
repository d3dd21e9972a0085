/*
 * Writes window-state.json into the install folder before the form is created. The tests then
 * check that the form applies the saved bounds and maximised state, and that it falls back to the
 * default size and centred start for off-screen state. They also check that moving and resizing
 * rewrites the file.
 */
namespace SyleNex.Tests;

public class WindowStateTests
{
    static Action<string> Saved(string json) => dir => File.WriteAllText(Path.Combine(dir, "window-state.json"), json);

    [Fact]
    public void SavedStateIsRestored()
    {
        using (var app = new Launcher(Saved("{\"X\":120,\"Y\":60,\"W\":1000,\"H\":700,\"Max\":false}")))
        {
            Assert.Equal(new Point(120, 60), app.Form.Location);
            Assert.Equal(new Size(1000, 700), app.Form.Size);
            Assert.Equal(FormWindowState.Normal, app.Form.WindowState);
        }
        using (var app = new Launcher(Saved("{\"X\":120,\"Y\":60,\"W\":1000,\"H\":700,\"Max\":true}")))
            Assert.Equal(FormWindowState.Maximized, app.Form.WindowState);
    }

    [Fact]
    public void StateOnNoScreenIsIgnored()
    {
        // A window at -9000,-9000 with size 1000×700 reaches only -8000,-8300, so it overlaps no
        // working area and the defaults apply.
        using var app = new Launcher(Saved("{\"X\":-9000,\"Y\":-9000,\"W\":1000,\"H\":700,\"Max\":false}"));
        Assert.Equal(new Size(1280, 800), app.Form.Size);
        Assert.Equal(FormStartPosition.CenterScreen, app.Form.StartPosition);
    }

    [Fact]
    public void MovingAndResizingSavesState()
    {
        using var app = new Launcher();
        app.Form.Show();
        app.Form.Location = new Point(40, 30);
        app.Form.Size = new Size(950, 680);
        // The condition never holds, so messages run for the full second before the file is read.
        Launcher.Pump(() => false, 1);
        string saved = File.ReadAllText(Path.Combine(app.InstallDir, "window-state.json"));
        Assert.Contains("\"X\":40,\"Y\":30,\"W\":950,\"H\":680", saved);
    }
}
