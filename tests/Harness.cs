using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SyteNor.Api;
using Xunit;

namespace SyteNor.Tests;

/// <summary>
/// Starts the exam server stand-in on a free port with a copy of its data in which the test
/// account pat@example.com holds a pass: only test code grants one. Each test gets its own
/// application folder (XDG_CONFIG_HOME), so kept sessions and settings don't leak between tests.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public const string Password = "learn-2026";
    private readonly Process _server;

    public ServerFixture()
    {
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        var bin = Path.Combine(root, "stubs/ExamServer/bin/Debug/net10.0");
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(bin, "data.json")))!;
        data["accounts"]!.AsArray().Add(JsonNode.Parse($$"""
            { "email": "pat@example.com", "password": "{{Password}}", "passes": [ { "exam": "NET-110", "name": "Networking Essentials",
              "fromUtc": "{{DateTime.UtcNow.AddDays(-1):o}}", "untilUtc": "{{DateTime.UtcNow.AddDays(30):o}}" } ] }
            """));
        var file = Path.Combine(Path.GetTempPath(), $"exam-data-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, data.ToJsonString());
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin, "ExamServer.dll")}\" --port {port} --data \"{file}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        _server.StandardOutput.ReadLine();
    }

    public string Url { get; }

    /// <summary>A fresh application folder, as on a PC where the app never ran.</summary>
    public void FreshPc() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N")));

    public async Task<LearnClient> SignedIn(string email, string? code = null)
    {
        var client = new LearnClient(Url);
        await client.SignInAsync(email, Password, code, null);
        return client;
    }

    public void Dispose()
    {
        try { _server.Kill(); } catch { }
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// Runs tests on one UI thread for the whole run, as Mono's Windows Forms serves one; the test's
/// awaits continue on that thread's message loop.
/// </summary>
internal static class Gui
{
    private static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run(new ApplicationContext());
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Value.Post(async _ =>
        {
            Exception? error = null;
            try { await body(); }
            catch (Exception e) { error = e; }
            // Closing every window, modal ones included, ends the message loops below the test.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            if (error is null) done.SetResult(true); else done.SetException(error);
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    public static async Task Until(Func<bool> done, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("Waited for: " + what);
            await Task.Delay(20);
        }
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(c => match?.Invoke(c) ?? true);

    public static bool Has<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().Any(match);

    public static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text && b.Visible);

    public static Label Text(Control root, Func<string, bool> match) => Find<Label>(root, l => l.Visible && match(l.Text));

    /// <summary>Clicks after the current message, so a modal window it opens doesn't block the test.</summary>
    public static void Later(Control on, Action action) => on.BeginInvoke(action);

    public static async Task<T> Window<T>(Func<T, bool>? match = null) where T : Form
    {
        T? found = null;
        await Until(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match?.Invoke(f) ?? true))) is not null, typeof(T).Name);
        return found!;
    }
}
