/*
 * Checks that with no licence file, or with a short key, the form ends on the licence error with a
 * retry button. It also checks that clicking retry disposes that button, shows a new one and
 * reaches the same error again.
 */
namespace SyleNex.Tests;

public class LicenceTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("ABC-12345")]
    public void MissingOrShortKeyEndsOnLicenceErrorAndRetryChecksAgain(string? key)
    {
        using var app = new Launcher(dir => { if (key != null) File.WriteAllText(Path.Combine(dir, ".license"), key); });
        app.Form.Show();
        Assert.True(Launcher.Pump(() => app.Field<Button?>("_retryBtn") != null));
        Assert.StartsWith("Neplatná nebo chybějící licence", app.Field<Label>("_statusLabel").Text);
        var retry = app.Field<Button>("_retryBtn");
        Assert.Equal("Zkusit znovu", retry.Text);

        retry.PerformClick();
        Assert.True(Launcher.Pump(() => app.Field<Button?>("_retryBtn") is { } again && again != retry));
        Assert.True(retry.IsDisposed);
        Assert.StartsWith("Neplatná nebo chybějící licence", app.Field<Label>("_statusLabel").Text);
    }
}
