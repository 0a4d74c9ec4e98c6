using DVDTamer.Core.Services;

namespace DVDTamer.Core.Ocr;

/// <summary>Provider availability, creation, and platform rejection when a requested engine can't run.</summary>
public static class OcrProviders
{
    private static readonly List<IOcrProvider> Registered = new();
    private static readonly TesseractOcrProvider Tesseract = new();

    public static void Register(IOcrProvider provider)
    {
        lock (Registered)
        {
            // Providers are keyed by name, so a second registration with a name already present is
            // ignored and the first one stays.
            if (Registered.All(p => p.Name != provider.Name))
                Registered.Add(provider);
        }
    }

    public static IReadOnlyList<IOcrProvider> All
    {
        get
        {
            lock (Registered)
                return Registered.ToArray();
        }
    }

    private static IOcrProvider? Windows
    {
        get
        {
            lock (Registered)
                return Registered.FirstOrDefault(p => p.Name == "Windows");
        }
    }

    /// <summary>The best local OCR engine: the registered Windows provider when it's available, otherwise Tesseract when it's installed,
    /// otherwise <see langword="null"/>.</summary>
    public static IOcrProvider? Local
    {
        get
        {
            var w = Windows;
            if (w != null && w.IsAvailable(out _))
                return w;
            return Tesseract.IsAvailable(out _) ? Tesseract : null;
        }
    }

    /// <summary>A display name for <see cref="Local"/>'s engine, or <see langword="null"/> when there is none.</summary>
    public static string? LocalDescription => Local?.Name switch
    {
        "Windows" => "Windows built-in OCR",
        null => null,
        var name => $"{name} OCR",
    };

    /// <summary>
    /// The provider for the given choice, or <see langword="null"/> with <paramref name="reason"/> explaining why none can be used.
    /// </summary>
    public static IOcrProvider? Select(OcrProviderChoice choice, out string? reason)
    {
        reason = null;
        var azure = new AzureOcrProvider();
        // Only the Auto choice (and any value the switch doesn't list) uses the combined
        // provider, and only Auto gives it a local engine to fall back on.
        var best = choice == OcrProviderChoice.Auto ? Local : null;
        // Azure first when it's configured, with the best local engine as its fallback.
        var combined = azure.IsAvailable(out _) ? (best is null ? (IOcrProvider)azure : new FallbackOcrProvider(azure, best)) : best;
        var chosen = choice switch
        {
            OcrProviderChoice.None => null,
            OcrProviderChoice.Azure => azure,
            OcrProviderChoice.Windows => Windows,
            OcrProviderChoice.Tesseract => Tesseract,
            _ => combined
        };

        if (chosen == null)
        {
            // Called only to get Tesseract's install hint for the message below; its result is
            // ignored.
            Tesseract.IsAvailable(out var tessReason);
            reason = choice switch
            {
                OcrProviderChoice.Windows => "Windows OCR is only available on Windows.",
                OcrProviderChoice.None => "OCR is turned off in Preferences.",
                _ => "No OCR provider is available. Configure Azure Vision in Preferences, or install Tesseract. " + tessReason,
            };
            return null;
        }
        // An explicit choice such as Azure or Tesseract can exist and still be unusable, so its
        // own reason is passed on.
        if (!chosen.IsAvailable(out var unavailableReason))
        {
            reason = unavailableReason;
            return null;
        }
        return chosen;
    }
}
