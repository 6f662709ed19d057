using System.Diagnostics;

namespace PrisaVel.Core.SingBox;

/// <summary>
/// Запускает sing-box: пишет config.json в рабочую папку (там же sing-box держит cache.db)
/// и выполняет "&lt;exe&gt; run -c config.json", передавая его вывод построчно.
/// </summary>
public sealed class SingBoxRunner
{
    private readonly string _exePath;
    private readonly string _workDir;
    private Process? _process;

    /// <summary>Строка stdout или stderr sing-box.</summary>
    public event Action<string>? Output;
    /// <summary>Процесс sing-box завершился (сам или через Stop()).</summary>
    public event Action? Exited;

    /// <summary>
    /// False both before the first Start and after the process exits.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };

    public SingBoxRunner(string exePath, string workDir)
    {
        _exePath = exePath;
        _workDir = workDir;
    }

    public void Start(string configJson)
    {
        // Only one instance runs: the old process is killed and awaited before config.json is
        // overwritten.
        Stop();
        File.WriteAllText(Path.Combine(_workDir, "config.json"), configJson);

        // The relative config.json resolves against WorkingDirectory, the folder just written to.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(_exePath, "run -c config.json")
            {
                WorkingDirectory       = _workDir,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
            },
            EnableRaisingEvents = true,
        };
        // Null Data marks the end of a stream and is not forwarded.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Output?.Invoke(e.Data); };
        process.ErrorDataReceived  += (_, e) => { if (e.Data is not null) Output?.Invoke(e.Data); };
        process.Exited             += (_, _) => Exited?.Invoke();
        process.Start();
        // Async reading can only begin after Start.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
    }

    /// <summary>Завершает sing-box и ждёт, пока он выйдет.</summary>
    public void Stop()
    {
        if (_process is null) return;
        if (!_process.HasExited)
        {
            // Kill also raises Exited, since EnableRaisingEvents is set.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
        _process.Dispose();
        _process = null;
    }
}
