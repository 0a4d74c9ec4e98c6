using System.Diagnostics;
using System.Text;

namespace DVDTamer.Core.Ripping;

/// <summary>Finds executables on PATH without parsing every entry as a path.</summary>
static class ToolPath
{
    /// <summary>Searches every PATH entry, ignoring invalid or empty ones.</summary>
    public static string? FindOnPath(string exe)
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (string dir in path.Split(Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Entries are trimmed first, so a PATH entry with stray spaces still resolves.
                string candidate = Path.Combine(dir.Trim(), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException)
            {
                // One invalid PATH entry should not hide tools in later entries.
            }
        }
        return null;
    }
}

/// <summary>Runs an external tool, streams its output, and can kill it on cancel.</summary>
static class ToolProcess
{
    /// <summary>
    /// Starts the tool and waits for it to exit, pushing every line of its output
    /// through the callbacks. Cancelling the token kills the whole process tree,
    /// because these tools fork helpers that would otherwise keep writing.
    /// Arguments are handed over individually: no shell ever parses a disc path.
    /// </summary>
    public static async Task<int> RunAsync(string exe, IEnumerable<string> args,
        Action<string> onStdout, Action<string> onStderr, CancellationToken ct,
        string? workingDirectory = null)
    {
        using var proc = new Process();
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory ?? "", // empty means inherit, not "./"
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true, // closed right after start
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        proc.StartInfo = psi;
        try
        {
            proc.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new EncodeException($"Couldn't start {Path.GetFileName(exe)}: {ex.Message}");
        }
        // Closing stdin straight away means a tool that prompts for input hits end of input
        // instead of waiting forever.
        proc.StandardInput.Close();

        using var stop = ct.Register(() =>
        {
            // The process may exit between the check and Kill, which throws
            // InvalidOperationException; that is ignored.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* already gone */ }
        });

        // Drain both pipes at once, or a full stderr buffer deadlocks a
        // tool that is still encoding against a reader that never gets there.
        var err = Pump(proc.StandardError, onStderr, ct);
        var outp = Pump(proc.StandardOutput, onStdout, ct);

        // Both pipes are fully drained before waiting for exit, so every output line is delivered
        // before the exit code is returned.
        await outp;
        await err;
        // With a cancelled token this wait throws OperationCanceledException rather than returning
        // an exit code.
        await proc.WaitForExitAsync(ct);
        return proc.ExitCode;
    }

    private static async Task Pump(StreamReader reader, Action<string> onLine, CancellationToken ct)
    {
        string? ln;
        while ((ln = await reader.ReadLineAsync(ct)) is not null) onLine(ln);
    }

    /// <summary>Deletes a possibly in-use output file, ignoring failures.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            // Only IO and permission errors are swallowed; an invalid path still throws.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { } // the destination or the next retry may still own it
        catch (UnauthorizedAccessException) { }
    }
}
