namespace OpenVideoMenu;

/// <summary>What packing a bundle had to leave out, so an exporter can report it.</summary>
/// <param name="Problems">Files the manifest names that could not be packed, or a manifest that could not be read.</param>
public sealed record PackResult(IReadOnlyList<string> Problems);
