/*
 * Records which method supplied a title's name, or None when none did.
 */
namespace DVDTamer.Core.Ripping;

public enum NameSource { None, ScoutOcr, MetadataByOrder, ScreenOcr, Metadata, MetadataMatched, Manual, Placeholder }
