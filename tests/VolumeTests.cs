/*
 * The start page's sources: the volume list without pseudo filesystems, and the XDG user folders.
 */
using Avalonia.Headless.XUnit;
using Platzhirsch.Win;
using Xunit;

namespace Platzhirsch.Tests;

public class VolumeTests
{
    [AvaloniaFact]
    public void ListsTheRootDiskButNoSystemMounts()
    {
        var volumes = VolumeService.MountedVolumes();
        // A container's root is an overlay, which is left out like the other layers.
        if (new DriveInfo("/").DriveFormat != "overlay")
            Assert.InRange(volumes.Single(v => v.Path == "/").UsedFraction, 0.000001, 1);
        Assert.Contains(DriveInfo.GetDrives(), d => d.Name == "/proc");
        Assert.DoesNotContain(volumes, v => v.Path.StartsWith("/proc") || v.Path.StartsWith("/sys") || v.Path.StartsWith("/dev"));
    }

    [AvaloniaFact]
    public void UserFoldersFollowUserDirsWithFallback()
    {
        var config = Path.Combine(TestApp.Home, ".config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), "# xdg\nXDG_DOWNLOAD_DIR=\"$HOME/Heruntergeladen\"\n");
        try
        {
            Assert.Equal(Path.Combine(TestApp.Home, "Heruntergeladen"), UserFolders.Downloads);
            Assert.Equal(Path.Combine(TestApp.Home, "Documents"), UserFolders.Documents);
        }
        finally
        {
            File.Delete(Path.Combine(config, "user-dirs.dirs"));
        }
    }
}
