/*
 * Launches the reader and the StandInPath program as child processes, waits until each is usable,
 * and queries the reader over HTTP on a fixed loopback port. Get turns a refused connection into
 * status 0, so Poll can keep retrying while the reader starts. Poll, and Snapshot through it,
 * retry every 200 ms for up to 30 s and then return without throwing, which leaves the test's own
 * assertions to report the mismatch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Xunit;

// The port is fixed, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Processes {
    public const string BaseUrl = "http://127.0.0.1:48722";
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Keys are ReaderPath and StandInPath; First throws if the assembly carries no metadata entry
    /// with that key.
    /// </summary>
    private static string PathOf(string key) =>
        typeof(Processes).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    public static Process Start(string key, params string[] args) {
        var info = new ProcessStartInfo(PathOf(key)) { RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    // Starts the reader and waits until it serves.
    public static Process StartReader(params string[] args) {
        var reader = Start("ReaderPath", args);
        Poll(() => Get("/health").Status == 200);
        return reader;
    }

    public static Process StartStandIn(params string[] args) {
        var standIn = Start("StandInPath", args);
        // ReadLine blocks until the first output line; if the process exits without printing, it
        // returns null and the assert fails.
        Assert.Equal("ready", standIn.StandardOutput.ReadLine());
        return standIn;
    }

    public static void Stop(Process process) {
        // Kill throws InvalidOperationException on a process that has already exited, so Stop can
        // safely run twice on the same process.
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.WaitForExit();
    }

    public static (int Status, string Body) Get(string path) {
        try {
            using var response = Http.Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + path));
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        } catch (HttpRequestException) {
            // Status 0 means nothing answered, typically a reader that is not yet listening.
            return (0, "");
        }
    }

    // Polls /snapshot until the check passes; after 30 s the last one is returned as it is.
    public static JsonElement Snapshot(Func<JsonElement, bool> done) {
        var last = default(JsonElement);
        Poll(() => {
            // Poll always calls this at least once, so last is never left at its default.
            last = JsonDocument.Parse(Get("/snapshot").Body).RootElement;
            return done(last);
        });
        return last;
    }

    public static JsonElement SnapshotOf(Process standIn) =>
        Snapshot(s => s.TryGetProperty("pid", out var pid) && pid.GetInt32() == standIn.Id);

    private static void Poll(Func<bool> done) {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(200);
    }
}

// One reader serves every test of a class.
public sealed class ReaderFixture : IDisposable {
    /// <summary>
    /// Runs once, when xUnit builds the fixture for a test class.
    /// </summary>
    public Process Reader { get; } = Processes.StartReader();
    public void Dispose() => Processes.Stop(Reader);
}
