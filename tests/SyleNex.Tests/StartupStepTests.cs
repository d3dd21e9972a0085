using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace SyleNex.Tests;

// The steps that StartupSequence runs behind the licence, called as it calls them, against the
// docker and WebODM stand-ins.
public class StartupStepTests
{
    const string AppUrl = "http://localhost:8000";

    /// <summary>
    /// Blocks until the web app returns the page body. A non-success status makes GetStringAsync
    /// throw, which fails the test.
    /// </summary>
    static string Get(string path)
    {
        using var client = new HttpClient();
        return client.GetStringAsync(AppUrl + path).GetAwaiter().GetResult();
    }

    [Fact]
    public void DockerRunsOnlyWhenItAnswers()
    {
        using (var app = new Launcher())
            Assert.True((bool)app.Call("IsDockerRunning")!);
        // Here PATH holds only the temporary root, so no docker can be found and the check must
        // report false.
        using (var app = new Launcher(dockerOnPath: false))
            Assert.False((bool)app.Call("IsDockerRunning")!);
    }

    [Fact]
    public void ContainersRunOnlyWhenAllAreUpAndNotWithoutTheirComposeFiles()
    {
        using var app = new Launcher();
        Assert.False((bool)app.Call("AreContainersRunning")!);
        app.Call("DockerCompose", "up -d");
        Assert.True((bool)app.Call("AreContainersRunning")!);

        // An exited web app container is not "already running": compose up must bring it back.
        app.Call("DockerCompose", "stop webapp");
        Assert.False((bool)app.Call("AreContainersRunning")!);
        app.Call("DockerCompose", "up -d");

        // A compose file in the install folder is preferred; without the node-odm file beside it compose fails.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "docker-compose.yml"), Path.Combine(app.InstallDir, "docker-compose.yml"));
        Assert.False((bool)app.Call("AreContainersRunning")!);
    }

    [Fact]
    public void WebAppIsReadyOnceUp()
    {
        using var app = new Launcher();
        Assert.False((bool)app.Call("IsWebAppReady")!);
        app.Call("DockerCompose", "up -d");
        Assert.True((bool)app.Call("IsWebAppReady")!);
    }

    [Fact]
    public void AdminIsCreatedOnceAndBrandingIsAppliedOnce()
    {
        using var app = new Launcher();
        app.Call("DockerCompose", "up -d");
        app.Call("EnsureAdminAccount");
        // Calling twice and then counting superusers shows that the second call does not add
        // another admin.
        app.Call("EnsureAdminAccount");
        Assert.Equal("1", app.Docker("exec webapp python manage.py shell -c " +
            "\"from django.contrib.auth.models import User; print(len(User.objects.filter(is_superuser=True)))\"").Trim());

        app.Call("ConfigureWebODMBranding");
        string page = Get("/dashboard/");
        Assert.Contains("<title>MelleNex Drone - Dashboard</title>", page);
        Assert.Contains("MelleNex Group s.r.o.", page);
        Assert.True(File.Exists(Path.Combine(app.InstallDir, ".branded")));
        string log = Path.Combine(app.StateDir, "webodm", "server.log");
        Assert.Contains("\"PATCH /api/admin/app/setting/1/ HTTP/1.1\" 200", File.ReadAllText(log));

        app.Call("ConfigureWebODMBranding");
        // A single token-auth request in the log means the second branding call, with .branded
        // present, did not log in again.
        Assert.Single(Regex.Matches(File.ReadAllText(log), "/api/token-auth/").Cast<Match>());
    }

    [Fact]
    public void ReportBrandingRewritesBothTitles()
    {
        using var app = new Launcher();
        app.Call("DockerCompose", "up -d");
        app.Call("PatchReportBranding");
        string report = app.Docker("exec node-odm bash -c \"cat $(find /code -name report.py)\"");
        Assert.DoesNotContain("OpenSfM", report);
        // Both titles in report.py must be replaced, so the brand appears exactly twice and the
        // old name not at all.
        Assert.Equal(2, Regex.Matches(report, "MelleNex Drone").Count);
    }

    [Fact]
    public void WebViewLoadsAppKeepsAdminSettingsOutAndShowsErrorPage()
    {
        using var app = new Launcher();
        app.Call("DockerCompose", "up -d");
        app.Call("InitWebView2");
        Assert.True(Launcher.Pump(() => app.Form.Text == "MelleNex Drone - Dashboard"), app.Form.Text);

        var webView = app.Field<WebView2>("_webView");
        webView.CoreWebView2.Navigate(AppUrl + "/admin/app/setting/");
        // Opening the admin settings page has to end on /dashboard/, so the form keeps that page
        // out of reach.
        Assert.True(Launcher.Pump(() => webView.Source?.AbsolutePath == "/dashboard/"));

        app.Call("DockerCompose", "stop");
        webView.CoreWebView2.Navigate(AppUrl + "/");
        // With the containers stopped, the next navigation must show the loading message together
        // with the CannotConnect error status.
        Assert.True(Launcher.Pump(() => webView.Text.Contains("Aplikace se načítá…")), webView.Text);
        Assert.Contains("(CannotConnect)", webView.Text);
    }
}
