namespace OpenVideoMenu;

/// <summary>What packing a bundle wrote, and what it had to leave out.</summary>
/// <param name="BundlePath">The <c>.ovmz</c> file written.</param>
/// <param name="Problems">Files the manifest names that could not be packed, or a manifest that could not be read.</param>
public sealed record PackResult(string BundlePath, IReadOnlyList<string> Problems);
