/*
 * Gives each test a fresh temporary folder whose data, home and bin subfolders are wired into the
 * environment, local web sites that serve fixed pages and log every request, and forms running on
 * their own STA threads. Sandbox changes PATH and XDG_DATA_HOME for the whole process, which is
 * why the assembly attribute turns off parallel test runs. Its Dispose closes the open forms,
 * restores PATH, kills every process whose command line mentions the sandbox folder, and then
 * deletes that folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoyGoy.Tests;

/// <summary>
/// A temporary home for one test: LocalApplicationData (XDG_DATA_HOME), HOME (where Mono keeps the registry)
/// and a bin folder put first on PATH.
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each sandbox gets its own folder, and
    /// the path is distinctive enough for pkill to match.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "goygoy-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// PATH is read before the constructor prepends bin, so Dispose can restore it exactly.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "home"));
        Directory.CreateDirectory(Path.Combine(Dir, "bin"));
        // This is set in the test process too, so calls such as AppConfig.Load read the same data
        // folder that a started app writes to.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        // Putting bin first lets a test place a fake command there, such as xdg-open, ahead of the
        // system one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Dir, "bin") + Path.PathSeparator + _path);
    }

    /// <summary>
    /// For example, Data("GoyGoy", "WebView2") gives &lt;Dir&gt;/data/GoyGoy/WebView2.
    /// </summary>
    public string Data(params string[] parts) => Path.Combine(new[] { Dir, "data" }.Concat(parts).ToArray());

    /// <summary>Copies the app's exe into the sandbox, with a trailer appended if one is given.</summary>
    public string CopyApp(string folder, byte[]? trailer = null)
    {
        var exe = Path.Combine(Dir, folder, "GoyGoy.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // A null trailer appends nothing, so the result is a plain copy.
        File.WriteAllBytes(exe, File.ReadAllBytes(typeof(VoiceApp.Desktop.AppConfig).Assembly.Location).Concat(trailer ?? new byte[0]).ToArray());
        return exe;
    }

    /// <summary>Starts the app as its users do, with this sandbox's folders and the stand-ins of stubs/ on PATH.</summary>
    public Process Run(string exe, string arguments)
    {
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // UseShellExecute must be false for the EnvironmentVariables below to apply.
        var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
        info.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
        // The PATH read here already starts with this sandbox's bin folder, so stubs comes ahead
        // of it.
        info.EnvironmentVariables["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(info)!;
    }

    public static void Eventually(Func<bool> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        // The condition is tested before each 100 ms sleep, and the test fails once 30 s have
        // passed without it holding.
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting until " + what);
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // ToArray takes a snapshot, because closing a form removes it from OpenForms, and Invoke
        // closes each form on its own UI thread.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            form.Invoke(new Action(form.Close));
        Environment.SetEnvironmentVariable("PATH", _path);
        // -f matches whole command lines, so every app started from the sandbox is killed before
        // its folder is deleted.
        Process.Start("pkill", "-f " + Dir)!.WaitForExit();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>A web site on 127.0.0.1 that serves the given pages and records each request as "path user-agent".</summary>
public sealed class Site : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = new();
    public readonly string Url = "http://127.0.0.1:" + FreePort();

    public Site(Dictionary<string, string> pages)
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(() =>
        {
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                // The lock is needed because the test thread reads Requests while this task
                // appends to it.
                lock (_requests)
                    _requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.UserAgent);
                // An unknown path gets status 404 and, with page left null, an empty body.
                if (!pages.TryGetValue(context.Request.Url.AbsolutePath, out var page))
                    context.Response.StatusCode = 404;
                var body = Encoding.UTF8.GetBytes(page ?? string.Empty);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public string[] Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    /// <summary>
    /// The trailing space stops prefix matches: Saw("/invite") does not match the entry
    /// "/invite/abc &lt;agent&gt;".
    /// </summary>
    public bool Saw(string path) => Requests.Any(r => r.StartsWith(path + " "));

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Runs a form on a UI thread of its own; the test reaches it through <see cref="On{T}"/>.</summary>
public static class Ui
{
    public static T Show<T>(Func<T> create) where T : Form
    {
        T? form = null;
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            form = create();
            // The handler is attached before Run, so the Shown signal cannot be missed, and form
            // is already set by the time the wait ends.
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)), "the form was not shown");
        return form!;
    }

    /// <summary>
    /// Invoke runs the function on the control's thread and waits for its result; callers with
    /// nothing to return pass a lambda that returns 0.
    /// </summary>
    public static T On<T>(Control control, Func<T> action) => (T)control.Invoke(action);
}
