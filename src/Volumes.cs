/*
 * The places the start page offers: the mounted volumes, read from DriveInfo, and the user's own
 * folders. On Linux the mount table also lists the kernel's pseudo filesystems, RAM disks,
 * container layers and snap images; those are left out, so only the disks a user has remain.
 */
using System.Runtime.InteropServices;

namespace Platzhirsch.Win;

/// <summary>One mounted volume; Used counts everything that is not available to the user.</summary>
public sealed record VolumeInfo(string Name, string Path, long Available, long Total)
{
    public long Used => Total - Available;
    public double UsedFraction => Total > 0 ? (double)Used / Total : 0;
}

public static class VolumeService
{
    private static readonly HashSet<string> PseudoFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "proc", "sysfs", "tmpfs", "devtmpfs", "devpts", "overlay", "squashfs", "cgroup", "cgroup2",
        "securityfs", "pstore", "debugfs", "tracefs", "configfs", "fusectl", "mqueue", "hugetlbfs",
        "bpf", "autofs", "binfmt_misc", "nsfs", "ramfs", "rpc_pipefs", "efivarfs", "nfsd"
    };

    private static readonly string[] SystemMounts = ["/proc", "/sys", "/dev", "/run", "/snap"];

    public static List<VolumeInfo> MountedVolumes()
    {
        var volumes = new List<VolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.TotalSize <= 0) continue;
                var path = drive.RootDirectory.FullName;
                if (!OperatingSystem.IsWindows() && (PseudoFileSystems.Contains(drive.DriveFormat)
                    || SystemMounts.Any(m => path == m || path.StartsWith(m + "/", StringComparison.Ordinal))
                    || !Directory.Exists(path)))
                    continue;
                volumes.Add(new VolumeInfo(Name(drive, path), path, drive.AvailableFreeSpace, drive.TotalSize));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A drive that vanished or refuses its figures is simply not listed.
            }
        }
        return volumes;
    }

    /// <summary>
    /// Mount points of the kernel's pseudo filesystems; a scan does not enter them, since their
    /// files (such as /proc/kcore) report sizes that occupy no disk.
    /// </summary>
    public static HashSet<string> PseudoMounts() => OperatingSystem.IsWindows()
        ? []
        : DriveInfo.GetDrives().Where(d => PseudoFileSystems.Contains(d.DriveFormat)).Select(d => d.RootDirectory.FullName).ToHashSet();

    private static string Name(DriveInfo drive, string path)
    {
        if (OperatingSystem.IsWindows())
            return drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : "Lokaler Datenträger";
        return path == "/" ? "System" : System.IO.Path.GetFileName(path.TrimEnd('/'));
    }
}

/// <summary>Paths of the user's own folders.</summary>
public static class UserFolders
{
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string Downloads => OperatingSystem.IsWindows()
        ? KnownFolder(new Guid("374DE290-123F-4565-9164-39C4925E467B"))
        : XdgUserDir("XDG_DOWNLOAD_DIR", "Downloads");

    public static string Documents => OperatingSystem.IsWindows()
        ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        : XdgUserDir("XDG_DOCUMENTS_DIR", "Documents");

    /// <summary>
    /// Reads a line such as XDG_DOWNLOAD_DIR="$HOME/Downloads" from user-dirs.dirs; without one the
    /// folder of that name in the home folder is used.
    /// </summary>
    private static string XdgUserDir(string key, string fallback)
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c ? c : Path.Combine(Home, ".config");
        var file = Path.Combine(config, "user-dirs.dirs");
        if (File.Exists(file))
        {
            foreach (var line in File.ReadLines(file))
            {
                if (!line.StartsWith(key + "=", StringComparison.Ordinal)) continue;
                var value = line[(key.Length + 1)..].Trim().Trim('"').Replace("$HOME", Home);
                if (value.Length > 0) return value;
            }
        }
        return Path.Combine(Home, fallback);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out string path);

    private static string KnownFolder(Guid id) => SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var path) == 0 ? path : Home;
}
