/*
 * Runs SingBoxRunner against the executable at stubs/sing-box under the solution root. The first
 * test checks that a built config is written and served until Stop. The second checks that an
 * invalid config ends the process by itself, with its output relayed.
 */
using PrisaVel.Core.Models;
using PrisaVel.Core.Parsers;
using PrisaVel.Core.SingBox;

namespace PrisaVel.Core.Tests;

/// <summary>SingBoxRunner на stubs/sing-box — заменителе sing-box.</summary>
public class SingBoxRunnerTests
{
    /// <summary>
    /// Walks up from the test output folder to the folder holding PrisaVel.sln; each runner gets
    /// its own temporary work directory.
    /// </summary>
    private static SingBoxRunner NewRunner(out string workDir)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "PrisaVel.sln"))) root = root.Parent!;
        workDir = Directory.CreateTempSubdirectory().FullName;
        return new SingBoxRunner(Path.Combine(root.FullName, "stubs", "sing-box"), workDir);
    }

    [Fact]
    public async Task RunsConfigFromBuilderUntilStopped()
    {
        var runner = NewRunner(out var workDir);
        LinkParser.TryParse("trojan://pw@t.example.com:443#T", out var server, out _);
        var json = new SingBoxConfigBuilder().BuildJson(server!, new AppSettings { HttpInboundPort = 20809 });
        // Output and Exited fire on background threads, so TaskCompletionSources hand them to the
        // test. TrySetResult tolerates repeated matching lines.
        var mixedLine = new TaskCompletionSource<string>();
        var exited = new TaskCompletionSource();
        runner.Output += line => { if (line.Contains("mixed-in")) mixedLine.TrySetResult(line); };
        runner.Exited += () => exited.TrySetResult();

        runner.Start(json);

        Assert.Contains("127.0.0.1:20809", await mixedLine.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(runner.IsRunning);
        Assert.Equal(json, File.ReadAllText(Path.Combine(workDir, "config.json")));
        runner.Stop();
        // Stop waits for the exit, so IsRunning is already false here; the Exited event may still
        // be in flight and is awaited separately.
        Assert.False(runner.IsRunning);
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task BadConfigEndsOnItsOwn()
    {
        var runner = NewRunner(out _);
        var fatalLine = new TaskCompletionSource();
        var exited = new TaskCompletionSource();
        runner.Output += line => { if (line.StartsWith("FATAL")) fatalLine.TrySetResult(); };
        runner.Exited += () => exited.TrySetResult();

        runner.Start("{ не json");

        await Task.WhenAll(exited.Task, fatalLine.Task).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(runner.IsRunning);
    }
}
