/*
 * Protected paths and the freedesktop trash: names that are taken, folders, and failures.
 */
using Avalonia.Headless.XUnit;
using Platzhirsch.Win;
using Xunit;

namespace Platzhirsch.Tests;

public class FileActionsTests
{
    /// <summary>
    /// IsProtected must accept a trailing slash on the home folder, reject folders beneath home,
    /// and match system prefixes only at a path separator, so "/usrlocal" stays unprotected while
    /// "/usr" and everything under "/etc" are protected.
    /// </summary>
    [AvaloniaFact]
    public void ProtectsRootsHomeAndSystemFolders()
    {
        Assert.True(FileActions.IsProtected("/"));
        Assert.True(FileActions.IsProtected(UserFolders.Home + "/"));
        Assert.True(FileActions.IsProtected("/usr"));
        Assert.True(FileActions.IsProtected("/etc/hosts"));
        Assert.False(FileActions.IsProtected(Path.Combine(UserFolders.Home, "Downloads")));
        Assert.False(FileActions.IsProtected("/usrlocal"));
    }

    [AvaloniaFact]
    public void TakenTrashNamesGetANumberAndFoldersMoveWhole()
    {
        var trash = Path.Combine(TestApp.Home, ".local", "share", "Trash");
        // Two separate trees each hold a small.txt of their own, so the second trashing meets a
        // name already taken in the trash's files folder.
        var first = TestApp.Tree();
        var second = TestApp.Tree();
        FileActions.MoveToRecycleBin(Path.Combine(first, "small.txt"), false);
        FileActions.MoveToRecycleBin(Path.Combine(second, "small.txt"), false);
        // The folder "a" is passed with true and must leave its tree entirely, with big.bin and
        // the subfolder b inside it.
        FileActions.MoveToRecycleBin(Path.Combine(second, "a"), true);
        // The second small.txt gets " 2" before its extension, and its .trashinfo file, named
        // after the new name, still records the second tree's original path.
        Assert.True(File.Exists(Path.Combine(trash, "files", "small 2.txt")));
        Assert.Contains("Path=" + Path.Combine(second, "small.txt"), File.ReadAllText(Path.Combine(trash, "info", "small 2.txt.trashinfo")));
        Assert.Contains("DeletionDate=", File.ReadAllText(Path.Combine(trash, "info", "small 2.txt.trashinfo")));
        Assert.False(Directory.Exists(Path.Combine(second, "a")));
    }

    [AvaloniaFact]
    public void FailedMoveThrowsAndLeavesNoInfo()
    {
        var missing = Path.Combine(TestApp.Home, "verschwunden.txt");
        Assert.ThrowsAny<IOException>(() => FileActions.MoveToRecycleBin(missing, false));
        Assert.False(File.Exists(Path.Combine(TestApp.Home, ".local", "share", "Trash", "info", "verschwunden.txt.trashinfo")));
    }
}
