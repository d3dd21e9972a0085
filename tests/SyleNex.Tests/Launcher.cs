using System.Diagnostics;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleNex.Tests;

// Runs MainForm on the test's thread with its own install folder (under Mono LocalApplicationData
// follows XDG_DATA_HOME), the docker stand-in first on PATH and its own state folder. No licence key
// is ever written here: the steps behind the licence are called as StartupSequence calls them.
sealed class Launcher : IDisposable
{
    const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";

    readonly string _root = Path.Combine(Path.GetTempPath(), "sylenex-test-" + Guid.NewGuid().ToString("N"));
    readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    public string InstallDir => Path.Combine(_root, "data", "SyleNex");
    public string StateDir => Path.Combine(_root, "docker");
    public MainForm Form { get; }

    public Launcher(Action<string>? prepareInstallDir = null, bool dockerOnPath = true)
    {
        Directory.CreateDirectory(InstallDir);
        prepareInstallDir?.Invoke(InstallDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", StateDir);
        Environment.SetEnvironmentVariable("PATH", dockerOnPath
            ? Path.Combine(Repo, "stubs", "docker") + Path.PathSeparator + OriginalPath
            : _root);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new MainForm();
    }

    public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Members)!.GetValue(Form)!;

    public void SetField(string name, object value) => typeof(MainForm).GetField(name, Members)!.SetValue(Form, value);

    // Calls a MainForm method by name; a returned task is pumped to its end and its result returned.
    public object? Call(string name, params object[] args)
    {
        object? result = typeof(MainForm).GetMethod(name, Members)!.Invoke(Form, args);
        if (result is not Task task) return result;
        Assert.True(Pump(() => task.IsCompleted, 60), $"{name} did not finish");
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    // Runs the UI thread's messages until the condition holds or the time is up.
    public static bool Pump(Func<bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    // Runs the docker stand-in in the folder of the compose files, as the launcher does; returns its output.
    public string Docker(string arguments)
    {
        using var proc = Process.Start(new ProcessStartInfo(Path.Combine(Repo, "stubs", "docker", "docker"), arguments)
            { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // Stops what the test started: the stand-in's containers and its WebODM server.
        if (Directory.Exists(StateDir)) Docker("compose -p mellenex -f docker-compose.yml -f docker-compose.nodeodm.yml stop");
        if (!Form.IsDisposed) Form.Dispose();
        SynchronizationContext.SetSynchronizationContext(_previousContext);
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    static string FindRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
