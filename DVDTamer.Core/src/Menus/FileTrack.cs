/*
 * Holds one track's type, codec and language as an immutable record compared by value.
 */
using System;

namespace DVDTamer.Core.Menus
{
    public sealed record FileTrack(string Type, string Codec, string Language);
}
