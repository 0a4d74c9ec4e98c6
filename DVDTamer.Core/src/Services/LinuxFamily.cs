namespace DVDTamer.Core.Services;


/// <summary>The Linux distribution family</summary>
public enum LinuxFamily { Unknown, Debian, Fedora, Arch, Suse }
