/*
 * Checks the reader's HTTP answers and how its process ends. EndpointTests share one reader
 * through ReaderFixture. LifetimeTests start their own readers, because each needs special
 * conditions: a port already in use, or a parent pid passed as an argument.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

public class EndpointTests : IClassFixture<ReaderFixture> {
    [Fact]
    public void HealthAnswersOk() {
        // The body must match this exact text.
        Assert.Equal((200, """{"ok":true}"""), Processes.Get("/health"));
    }

    [Fact]
    public void OptionsGetsCorsAndUnknownPathsGet404() {
        using var response = Processes.Http.Send(new HttpRequestMessage(HttpMethod.Options, Processes.BaseUrl + "/anything"));
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal("*", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));

        // Paths match exactly, so a trailing slash is unknown too.
        foreach (var path in new[] { "/nope", "/snapshot/" })
            Assert.Equal((404, """{"ok":false,"error":"not found"}"""), Processes.Get(path));
    }

    [Fact]
    public void SnapshotWithoutGameSaysNotRunning() {
        // Polls past the startup answer, which carries the error "Starting up...".
        var snapshot = Processes.Snapshot(s => s.GetProperty("error").GetString() != "Starting up...");
        Assert.Equal("""{"ok":false,"error":"STS2 not running"}""", snapshot.GetRawText());
    }
}

public class LifetimeTests {
    [Fact]
    public void TakenPortFailsWithExitCode1() {
        // Holding the port before launch makes the reader's listener fail.
        var taken = new TcpListener(IPAddress.Loopback, 48722);
        taken.Start();
        var reader = Processes.Start("ReaderPath");
        try {
            // Waits at most 30 s; if the reader is still running then, the finally block kills it.
            Assert.True(reader.WaitForExit(30000));
            Assert.Equal(1, reader.ExitCode);
            Assert.Contains("Failed to start HTTP listener", reader.StandardOutput.ReadToEnd());
        } finally {
            Processes.Stop(reader);
            taken.Stop();
        }
    }

    [Fact]
    public void ExitsWhenParentEnds() {
        // The reader receives this sleep's pid as its first argument and should exit once that
        // process is gone.
        var parent = Process.Start("sleep", "600");
        var reader = Processes.StartReader(parent.Id.ToString());
        try {
            Processes.Stop(parent);
            // The watcher polls every 2 s.
            Assert.True(reader.WaitForExit(15000));
        } finally {
            // Stopping the parent a second time is harmless, because Stop swallows the error from
            // killing an exited process.
            Processes.Stop(parent);
            Processes.Stop(reader);
        }
    }
}
