namespace DVDTamer.Core.Services;

/// <summary>A tool DVD Tamer needs on Linux</summary>
public enum LinuxTool { Vlc, HandBrakeCli }
