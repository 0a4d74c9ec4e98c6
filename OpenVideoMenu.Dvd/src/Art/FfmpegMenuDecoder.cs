using System.Globalization;
using OpenVideoMenu.Dvd.Structure;

namespace OpenVideoMenu.Dvd.Art;

/// <summary>Decodes menu cells with ffmpeg: a JPEG still, an H.264/AAC MP4 clip, an AAC music track.</summary>
public sealed class FfmpegMenuDecoder : IMenuVideoDecoder
{
    private readonly string _ffmpeg;

    /// <summary>Uses the ffmpeg at <paramref name="ffmpegPath"/>; null runs the ffmpeg on the PATH.</summary>
    public FfmpegMenuDecoder(string? ffmpegPath)
    {
        _ffmpeg = string.IsNullOrEmpty(ffmpegPath) ? "ffmpeg" : ffmpegPath;
    }

    public Task<DecodeResult> StillAsync(string vob, string outImage, double? atSeconds, CancellationToken ct)
    {
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-v", "error" };
        // Seeking after the input decodes up to the time, which a short menu cell needs to be exact.
        args.AddRange(["-i", vob]);
        if (atSeconds is { } at) args.AddRange(["-ss", at.ToString("0.###", CultureInfo.InvariantCulture)]);
        // The picture keeps the disc's storage size, which the buttons' rectangles are in.
        args.AddRange(["-frames:v", "1", "-update", "1", "-q:v", "2", outImage]);
        return RunAsync(args, outImage, "the menu picture", ct);
    }

    public Task<DecodeResult> ClipAsync(string vob, string outMp4, VideoAttributes video, CancellationToken ct)
    {
        var aspect = video.IsWide ? "16/9" : "4/3";
        string[] args =
        [
            "-hide_banner", "-nostdin", "-y", "-v", "error", "-fflags", "+genpts", "-i", vob,
            "-map", "0:v:0", "-map", "0:a:0?",
            "-vf", $"yadif=deint=interlaced,setdar={aspect}",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "192k",
            "-movflags", "+faststart", outMp4,
        ];
        return RunAsync(args, outMp4, "the menu motion", ct);
    }

    public Task<DecodeResult> AudioAsync(string vob, string outM4a, CancellationToken ct)
    {
        string[] args =
        [
            "-hide_banner", "-nostdin", "-y", "-v", "error", "-i", vob,
            "-map", "0:a:0", "-vn", "-c:a", "aac", "-b:a", "192k", outM4a,
        ];
        return RunAsync(args, outM4a, "the menu music", ct);
    }

    private async Task<DecodeResult> RunAsync(IEnumerable<string> args, string output, string what, CancellationToken ct)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(output)) is { } dir) Directory.CreateDirectory(dir);
        var (code, errors) = await ArtProcess.RunAsync(_ffmpeg, args, ct);
        if (code == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            return DecodeResult.Success;
        ArtProcess.TryDelete(output);
        var reason = errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return DecodeResult.Failed($"ffmpeg couldn't make {what} ({Path.GetFileName(output)}): {reason ?? $"exit code {code}"}");
    }
}
