/*
 * Exports a converted disc to a bundle file in stages. It optionally renders menu art into the
 * builder, then builds and validates the manifest. Next it packs the manifest into a temporary
 * file, checks that file, and moves it over the target path. Warnings from every stage collect in
 * one DvdWarnings that the result carries; a failed manifest or bundle check returns a result with
 * no path instead of throwing. A per-call temp directory holds the art and manifest, and the
 * finally block removes it along with the maker's own cleanup.
 */
using OpenVideoMenu.Dvd.Art;
using OpenVideoMenu.Dvd.Machine;
using OpenVideoMenu.Dvd.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace OpenVideoMenu.Dvd.Export;

// Write a converted disc as a menu bundle: the manifest describes and animates the
// menu, and the bundle carries the title files it plays.
public static class DvdExport
{
    public static async System.Threading.Tasks.Task<DvdExportResult> ToBundleAsync(MenuManifestBuilder builder, DvdDisc disc, string bundlePath, DvdArtOptions? art,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var warnings = new DvdWarnings();
        // Eight hex digits from a fresh GUID give each call its own asset directory.
        var assets = Path.Combine(Path.GetTempPath(), "ovm-dvd-" + Guid.NewGuid().ToString("N")[..8]);
        MenuArtMaker? maker = null;
        try
        {
            // Art is made only when options are given and ask for at least one kind; otherwise the
            // manifest is built without art.
            if (art is { Kinds: not MenuArtKinds.None })
            {
                maker = new MenuArtMaker(disc, art.Decoder, assets, warnings);
                var motion = art.Kinds.HasFlag(MenuArtKinds.Motion);
                var menus = builder.Menus.ToList();
                int n = 0;
                foreach (var menu in menus)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report($"Menu art {++n} of {menus.Count}");
                    builder.Art[menu] = await maker.MakeAsync(menu, builder.IdOf(menu), art.Kinds, ct,
                        motion ? builder.LoopContinuation(menu) : null,
                        builder.ButtonSetHighlights(menu));
                }
                if (art.Kinds.HasFlag(MenuArtKinds.Highlights)) builder.OverlayArt = maker.TitleHighlights;
                if (motion)
                {
                    var video = menus.FirstOrDefault()?.Video ?? new VideoAttributes();
                    // The callback blocks on the async transition to fit the builder's synchronous
                    // Transition. It captures ct and the first menu's video attributes, or
                    // defaults when there are no menus.
                    builder.Transition = cells => maker.TransitionAsync(cells, video, ct).GetAwaiter().GetResult();
                }
            }

            progress?.Report("Writing the menu file");
            var manifest = builder.Build();
            warnings.AddRange(builder.Warnings);
            var result = manifest.Validate();
            foreach (var w in result.Warnings) warnings.Add(DvdWarningCode.ManifestWarning, w.Path + ": " + w.Message);
            if (!result.Ok)
            {
                warnings.AddRange(result.Errors.Select(e => new DvdWarning(DvdWarningCode.ManifestInvalid, "Not written, " + e.Path + ": " + e.Message)));
                // A null path and zero menus mark the result as not written.
                return new DvdExportResult(null, 0, builder.UnrippedButtons, warnings);
            }

            var dir = Path.GetDirectoryName(Path.GetFullPath(bundlePath));
            if (dir is not null) Directory.CreateDirectory(dir);
            // Packing goes to a .tmp sibling that is moved into place only after it validates, so
            // an existing file at bundlePath survives a failed export.
            var temp = bundlePath + ".tmp";
            Directory.CreateDirectory(assets);
            var manifestPath = Path.Combine(assets, Bundle.ManifestEntry);
            File.WriteAllText(manifestPath, CompactJson(manifest));
            var pack = Bundle.Pack(manifestPath, temp);
            warnings.AddRange(pack.Problems.Select(p => new DvdWarning(DvdWarningCode.BundleProblem, p)));
            if (!File.Exists(temp) || !Bundle.Validate(temp).Ok)
            {
                ArtProcess.TryDelete(temp);
                warnings.Add(DvdWarningCode.BundleInvalid, "The menu bundle didn't pass its own check; not written.");
                return new DvdExportResult(null, 0, builder.UnrippedButtons, warnings);
            }
            File.Move(temp, bundlePath, overwrite: true);
            return new DvdExportResult(bundlePath, manifest.Menus?.Count ?? 0, builder.UnrippedButtons, warnings);
        }
        finally
        {
            maker?.Cleanup();
            // Delete errors are swallowed so that cleanup cannot replace the method's result or
            // exception.
            try { if (Directory.Exists(assets)) Directory.Delete(assets, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Serializes with the compiler's DeepJson options and appends a trailing newline.
    /// </summary>
    public static string CompactJson(Manifest manifest) => System.Text.Json.JsonSerializer.Serialize(manifest, DvdMenuCompiler.DeepJson) + "\n";
}
