/*
 * The scanned tree and the walk that builds it. DiskScanner.Scan lists one directory after the
 * other, depth first, without following symbolic links or junctions, so no folder is entered twice
 * and no loop can form. Each directory's size and file count are the sums of its subtree, and its
 * children are sorted largest first once the subtree is complete. A directory that cannot be
 * listed is kept as an empty node marked unreadable; only an unreadable root ends the scan. Mount
 * points of pseudo filesystems such as /proc are not entered.
 */
using System.Diagnostics;

namespace Platzhirsch.Win;

/// <summary>One file or directory of a scanned tree.</summary>
public sealed class FileNode(string name, string fullPath, bool isDirectory, FileNode? parent)
{
    public string Name { get; } = name;
    public string FullPath { get; } = fullPath;
    public bool IsDirectory { get; } = isDirectory;
    /// <summary>A directory whose contents could not be listed.</summary>
    public bool IsUnreadable { get; set; }
    /// <summary>Bytes; a directory holds the sum of its subtree.</summary>
    public long Size { get; set; }
    /// <summary>Files in the subtree; 1 for a file.</summary>
    public int FileCount { get; set; }
    public List<FileNode> Children { get; } = [];
    public FileNode? Parent { get; set; } = parent;
    public bool IsRoot => Parent == null;

    /// <summary>The nodes from the root down to this node, in that order.</summary>
    public List<FileNode> Lineage()
    {
        var lineage = new List<FileNode>();
        for (FileNode? node = this; node != null; node = node.Parent) lineage.Add(node);
        lineage.Reverse();
        return lineage;
    }

    /// <summary>True when the other node is a proper ancestor of this one.</summary>
    public bool IsDescendantOf(FileNode other)
    {
        for (var node = Parent; node != null; node = node.Parent)
            if (node == other) return true;
        return false;
    }

    /// <summary>Largest first; equal sizes keep their names in order.</summary>
    public void SortChildren() =>
        Children.Sort((a, b) => a.Size != b.Size ? b.Size.CompareTo(a.Size) : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

    /// <summary>The largest files of the subtree, largest first.</summary>
    public List<FileNode> LargestFiles(int count)
    {
        var files = new List<FileNode>();
        var pending = new Stack<FileNode>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (!node.IsDirectory) files.Add(node);
            foreach (var child in node.Children) pending.Push(child);
        }
        return files.OrderByDescending(f => f.Size).Take(count).ToList();
    }
}

public static class DiskScanner
{
    /// <summary>Progress is reported at most this often.</summary>
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Returns null when the root cannot be read, does not exist or the scan was cancelled.
    /// </summary>
    public static ScanResult? Scan(string path, string displayName, CancellationToken token, Action<ScanProgress> progress)
    {
        var clock = Stopwatch.StartNew();
        var root = new FileNode(displayName, path, true, null);
        var walk = new Walk(token, progress, clock, VolumeService.PseudoMounts());
        if (!walk.List(root) || token.IsCancellationRequested) return null;
        progress(new ScanProgress(walk.Files, walk.Bytes, path));
        return new ScanResult(root, walk.Unreadable, clock.Elapsed);
    }

    private sealed class Walk(CancellationToken token, Action<ScanProgress> progress, Stopwatch clock, HashSet<string> pseudoMounts)
    {
        private static readonly EnumerationOptions Options = new()
        {
            IgnoreInaccessible = false,
            AttributesToSkip = 0,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false
        };

        public int Files;
        public long Bytes;
        public int Unreadable;
        private TimeSpan _lastReport;

        /// <summary>
        /// Fills the directory's subtree and sums it up; false when the directory itself could not
        /// be listed.
        /// </summary>
        public bool List(FileNode directory)
        {
            List<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(directory.FullPath).EnumerateFileSystemInfos("*", Options).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return false;
            }

            foreach (var entry in entries)
            {
                if (token.IsCancellationRequested) return true;
                // Symbolic links and junctions are reparse points: neither followed nor counted.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var isDirectory = entry.Attributes.HasFlag(FileAttributes.Directory);
                if (isDirectory && pseudoMounts.Contains(entry.FullName)) continue;
                var node = new FileNode(entry.Name, entry.FullName, isDirectory, directory);
                if (isDirectory)
                {
                    if (!List(node))
                    {
                        node.IsUnreadable = true;
                        Unreadable++;
                    }
                }
                else
                {
                    node.Size = ((FileInfo)entry).Length;
                    node.FileCount = 1;
                    Files++;
                    Bytes += node.Size;
                }
                directory.Children.Add(node);
                directory.Size += node.Size;
                directory.FileCount += node.FileCount;
                Report(directory.FullPath);
            }
            directory.SortChildren();
            return true;
        }

        private void Report(string currentPath)
        {
            if (clock.Elapsed - _lastReport < ProgressInterval) return;
            _lastReport = clock.Elapsed;
            progress(new ScanProgress(Files, Bytes, currentPath));
        }
    }
}
