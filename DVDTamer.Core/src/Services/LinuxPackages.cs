using System.IO;

namespace DVDTamer.Core.Services;

/// <summary>
/// Which Linux package family is installed, read from /etc/os-release (the
/// freedesktop.org standard), and the install command for a missing tool.
/// </summary>
public enum LinuxFamily { Unknown, Debian, Fedora, Arch, Suse }

public enum LinuxTool { Vlc, HandBrakeCli }

public static class LinuxPackages
{
    /// <summary>
    /// Null means not read yet; Unknown is cached too, so a failed read is not retried.
    /// </summary>
    private static LinuxFamily? _family;

    /// <summary>Read once: it cannot change under a running app.</summary>
    public static LinuxFamily Family => _family ??= ReadFamily("/etc/os-release");

    /// <summary>The distro's own PRETTY_NAME, for naming it in an error message.</summary>
    public static string? DistroName => OsRelease("/etc/os-release").GetValueOrDefault("PRETTY_NAME");

    /// <summary>Path injectable: os-release is not a file a test can write.</summary>
    public static LinuxFamily ReadFamily(string osReleasePath) => FamilyOf(OsRelease(osReleasePath));

    /// <summary>
    /// The family named by ID, then by the words of ID_LIKE; Unknown when none
    /// of them is known.
    /// </summary>
    public static LinuxFamily FamilyOf(IReadOnlyDictionary<string, string> release)
    {
        // ID is searched before ID_LIKE, so a distro naming itself wins over the families it
        // claims to resemble; for example, ID=linuxmint ID_LIKE="ubuntu debian" gives Debian.
        foreach (string term in new[] { release.GetValueOrDefault("ID"), release.GetValueOrDefault("ID_LIKE") }
                     .Where(s => !string.IsNullOrWhiteSpace(s))
                     .SelectMany(s => s!.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                     .Select(s => s.ToLowerInvariant()))
        {
            // Terms are lower-cased first, so these labels match in any case.
            switch (term)
            {
                case "debian": case "ubuntu": case "linuxmint": case "pop":
                case "elementary": case "zorin": case "raspbian":
                    return LinuxFamily.Debian;

                case "fedora": case "centos": case "nobara": case "almalinux":
                case "rocky": case "rhel":
                    return LinuxFamily.Fedora;

                case "garuda": case "arch": case "manjaro": case "cachyos":
                case "endeavouros":
                    return LinuxFamily.Arch;

                // A space-separated ID_LIKE such as "opensuse suse" matches on its first known
                // word.
                case "opensuse": case "suse": case "sles": case "opensuse-tumbleweed":
                case "opensuse-leap":
                    return LinuxFamily.Suse;
            }
        }
        return LinuxFamily.Unknown;
    }

    /// <summary>
    /// KEY=VALUE pairs from an os-release(5) file, values unquoted.
    /// Missing or unreadable file yields empty rather than throwing.
    /// </summary>
    public static Dictionary<string, string> OsRelease(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (string line in File.ReadLines(path))
            {
                // A line with no '=' or a line starting with '=' has no key and is skipped.
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.TrimStart().StartsWith('#')) continue;
                // A later duplicate key overwrites an earlier one. For NAME="Fedora Linux" the
                // stored value is Fedora Linux.
                values[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"', '\'');
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return values;
    }

    /// <summary>
    /// Which packages provide each tool, by family.
    /// null where there is no command to give (unknown distro or no package):
    /// a wrong command is worse than none.
    /// </summary>
    public static string[]? PackagesFor(LinuxTool tool, LinuxFamily family) => (tool, family) switch
    {
        (LinuxTool.Vlc, LinuxFamily.Debian) => new[] { "vlc" },
        (LinuxTool.Vlc, LinuxFamily.Fedora) => new[] { "vlc", "vlc-plugins-all" },
        (LinuxTool.Vlc, LinuxFamily.Arch) => new[] { "vlc", "vlc-plugins-all" },
        (LinuxTool.Vlc, LinuxFamily.Suse) => new[] { "vlc" },

        (LinuxTool.HandBrakeCli, LinuxFamily.Debian) => new[] { "handbrake-cli" },
        (LinuxTool.HandBrakeCli, LinuxFamily.Arch) => new[] { "handbrake-cli" },

        _ => null,
    };

    /// <summary>The copyable command, or null where claiming one would mislead.</summary>
    public static string? Command(LinuxTool tool, LinuxFamily family)
    {
        // No prefix is ever added to a null package list, so an Unknown family never gets a bare
        // package list as a command.
        var pkgs = PackagesFor(tool, family);
        if (pkgs is null) return null;
        // For example, Vlc on Fedora gives "sudo dnf install vlc vlc-plugins-all".
        return Prefix(family) + string.Join(' ', pkgs);
    }

    /// <summary>
    /// Uses the cached family read from /etc/os-release.
    /// </summary>
    public static string? Command(LinuxTool tool) => Command(tool, Family);

    private static string Prefix(LinuxFamily family) => family switch
    {
        LinuxFamily.Debian => "sudo apt install ",
        LinuxFamily.Fedora => "sudo dnf install ",
        LinuxFamily.Arch => "sudo pacman -S ",
        LinuxFamily.Suse => "sudo zypper install ",
        _ => ""
    };

    /// <summary>
    /// The graphical package install, or null if there is no safe one to give.
    ///
    /// Returns a (command, args) for pkexec, which runs a fixed install script
    /// through /bin/sh; the package names come only from the fixed lists above.
    /// </summary>
    public static (string command, string[] args)? GraphicalInstall(LinuxTool tool)
    {
        // Family is read here and again for the script below; it is cached, so both reads agree.
        var pkgs = PackagesFor(tool, Family);
        if (pkgs is null) return null;

        // The absolute path, not PATH: a privilege boundary does not inherit it.
        string? pkexec = new[] { "/usr/bin/pkexec", "/bin/pkexec" }.FirstOrDefault(File.Exists);
        // With no pkexec at either fixed path there is no graphical route, so null is returned.
        if (pkexec is null) return null;

        // --non-interactive: libzypp can prompt, and there is no terminal here.
        string packages = string.Join(' ', pkgs);
        // The package names are joined into a shell string, which holds only because they come
        // from the fixed lists in PackagesFor.
        string? script = Family switch
        {
            LinuxFamily.Debian =>
                "DEBIAN_FRONTEND=noninteractive apt-get update && " +
                "DEBIAN_FRONTEND=noninteractive apt-get install -y " + packages,
            LinuxFamily.Fedora => "dnf install -y " + packages,
            LinuxFamily.Arch => "pacman -S --noconfirm --needed " + packages,
            LinuxFamily.Suse => "zypper --non-interactive install " + packages,
            _ => null
        };
        if (script is null) return null;

        // pkexec runs /bin/sh with the script as a single argument, so the && chain on Debian runs
        // as one privileged shell.
        return (pkexec, new[] { "/bin/sh", "-c", script });
    }

    /// <summary>Where to point a user who does not want the command at all.</summary>
    public static string HelpUrl(LinuxTool tool) => tool == LinuxTool.Vlc
        ? "https://www.videolan.org/vlc/#download"
        : "https://handbrake.fr/docs/en/latest/get-handbrake/download-and-install.html";
}
