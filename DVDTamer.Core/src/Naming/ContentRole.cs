namespace DVDTamer.Core.Naming;

/// <summary>What kind of item a title is.</summary>
public enum ContentRole { Movie, Episode, Extra }
