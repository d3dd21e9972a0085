/*
 * Minimising hides the form and shows the tray icon, and RestoreFromTray reverses both. ExitApp
 * stops the containers only when _containersStartedByUs is set, so the containers stay running
 * after exit otherwise.
 */
namespace SyleNex.Tests;

public class TrayAndExitTests
{
    [Fact]
    public void MinimizingSendsWindowToTrayAndRestoreBringsItBack()
    {
        using var app = new Launcher();
        app.Form.Show();
        var tray = app.Field<NotifyIcon>("_trayIcon");
        Assert.NotNull(tray.Icon);
        Assert.False(tray.Visible);

        app.Form.WindowState = FormWindowState.Minimized;
        Assert.True(Launcher.Pump(() => !app.Form.Visible));
        Assert.True(tray.Visible);

        app.Call("RestoreFromTray");
        Assert.True(app.Form.Visible);
        Assert.False(tray.Visible);
        Assert.True(Launcher.Pump(() => app.Form.WindowState == FormWindowState.Normal));
        Assert.True(app.Form.Visible);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ExitStopsOnlyContainersThisRunStarted(bool startedByUs, bool runningAfterExit)
    {
        using var app = new Launcher();
        app.Form.Show();
        app.Call("DockerCompose", "up -d");
        // The flag is set directly, so both exit outcomes are tested against the same running
        // containers.
        app.SetField("_containersStartedByUs", startedByUs);

        app.Call("ExitApp");
        Assert.True(Launcher.Pump(() => !app.Form.Visible));
        Assert.Equal(runningAfterExit, (bool)app.Call("AreContainersRunning")!);
    }
}
