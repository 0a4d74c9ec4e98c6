using System.Diagnostics;
using System.Text;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>Runs the art tools (ffmpeg) and tidies their work files.</summary>
public static class ArtProcess
{
    /// <summary>Deletes a file, leaving it when it can't be deleted: work files are best effort.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Runs a program to its end; the exit code and the tail of what it wrote to stderr. Cancelling kills it.</summary>
    public static async Task<(int ExitCode, string Errors)> RunAsync(string program, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(program)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = new Process { StartInfo = psi };
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (errors)
            {
                errors.AppendLine(e.Data);
                // Only the tail matters for a message; ffmpeg can write a lot.
                if (errors.Length > 8000) errors.Remove(0, errors.Length - 4000);
            }
        };
        process.OutputDataReceived += (_, _) => { };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return (-1, $"{program} couldn't be started: {e.Message}");
        }
        process.StandardInput.Close();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        lock (errors) return (process.ExitCode, errors.ToString());
    }
}
