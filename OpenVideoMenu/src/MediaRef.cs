using System.Text.Json.Serialization;

namespace OpenVideoMenu;

/// <summary>
/// Where a media's file is: a path or URL, or a catalog id under a scheme, so a manifest can name
/// media it does not ship.
/// </summary>
[JsonConverter(typeof(MediaRefConverter))]
public sealed record MediaRef
{
    /// <param name="path">a path (relative to the manifest) or URL.</param>
    public MediaRef(string? path) { Path = path; }

    /// <param name="scheme">the catalog the id belongs to.</param>
    /// <param name="id">the id within it.</param>
    public MediaRef(string? scheme, string? id) { Scheme = scheme; Id = id; }

    /// <summary>Non-null for a path or URL.</summary>
    public string? Path { get; }

    /// <summary>The catalog, for an id reference.</summary>
    public string? Scheme { get; }

    /// <summary>The id within the catalog.</summary>
    public string? Id { get; }

    /// <summary>A plain string is a path, so refs can be written as strings.</summary>
    public static implicit operator MediaRef(string path) => new(path);
}
