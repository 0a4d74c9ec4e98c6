using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Starts the online-services stand-in (stubs/services/start.sh: TMDb, TheTVDB, TVmaze and Azure
/// Vision on 127.0.0.1:443 under their real names) once for the tests that look things up.
/// </summary>
public sealed class StandIn
{
    /// <summary>The Azure endpoint the stand-in answers as.</summary>
    public const string AzureEndpoint = "https://standin.cognitiveservices.azure.com/";

    static string SourceFile([CallerFilePath] string path = "") => path;

    public StandIn()
    {
        var dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", ".."));
        var psi = new ProcessStartInfo("sh") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(dir, "stubs", "services", "start.sh"));
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("stubs/services/start.sh failed: " + err.Result);
    }
}

[CollectionDefinition("Stand-in services")]
public sealed class StandInCollection : ICollectionFixture<StandIn>;
