/*
 * Rules of the scan engine: sums, order, links, progress, cancellation and the tree queries that
 * the breadcrumb, the largest-files tab and the trash rely on.
 */
using Avalonia.Headless.XUnit;
using Platzhirsch.Win;
using Xunit;

namespace Platzhirsch.Tests;

public class ScanEngineTests
{
    /// <summary>
    /// Scans with the label "Wurzel", no cancellation, and progress reports discarded; the "!"
    /// assumes every tree given here exists.
    /// </summary>
    private static ScanResult Scan(string path) =>
        DiskScanner.Scan(path, "Wurzel", CancellationToken.None, _ => { })!;

    [AvaloniaFact]
    public void SymbolicLinksAreNeitherFollowedNorCounted()
    {
        var tree = TestApp.Tree();
        // Following this link would lead back into the tree without end, and following the file
        // link would count big.bin twice.
        Directory.CreateSymbolicLink(Path.Combine(tree, "a", "b", "loop"), tree);
        File.CreateSymbolicLink(Path.Combine(tree, "copy.bin"), Path.Combine(tree, "a", "big.bin"));
        var result = Scan(tree);
        Assert.Equal(3510, result.Root.Size);
        Assert.Equal(3, result.Root.FileCount);
        // Skipped links are not counted as unreadable entries either.
        Assert.Equal(0, result.UnreadableCount);
    }

    [AvaloniaFact]
    public void MissingRootGivesNullAndCancelStops()
    {
        // A missing root and an already cancelled token both give null instead of a partial
        // result.
        Assert.Null(DiskScanner.Scan("/gibt/es/nicht", "x", CancellationToken.None, _ => { }));
        Assert.Null(DiskScanner.Scan(TestApp.Tree(), "x", new CancellationToken(true), _ => { }));
    }

    [AvaloniaFact]
    public void ProgressEndsWithTheTotals()
    {
        var reports = new List<ScanProgress>();
        DiskScanner.Scan(TestApp.Tree(), "x", CancellationToken.None, reports.Add);
        // The last progress report carries the final totals, 3 files and 3510 bytes.
        Assert.Equal(3, reports[^1].Files);
        Assert.Equal(3510, reports[^1].Bytes);
    }

    [AvaloniaFact]
    public void TreeQueries()
    {
        var root = Scan(TestApp.Tree()).Root;
        // Index 0 is "a" because it outweighs small.txt (3500 against 10); b is a's only subfolder
        // and mid.bin is b's only child.
        var a = root.Children[0];
        var b = a.Children.Single(c => c.IsDirectory);
        var mid = b.Children[0];
        // Lineage runs from the root down and includes the node itself, the order the breadcrumb
        // shows.
        Assert.Equal(new[] { root, a, b, mid }, mid.Lineage());
        Assert.True(mid.IsDescendantOf(a));
        // IsDescendantOf is strict: a node is not its own descendant.
        Assert.False(a.IsDescendantOf(a));
        Assert.False(a.IsDescendantOf(mid));
        // LargestFiles looks through the whole tree and returns files only: big.bin (3000) and
        // mid.bin (500), with folder "a" and small.txt (10) left out.
        Assert.Equal(new[] { "big.bin", "mid.bin" }, root.LargestFiles(2).Select(f => f.Name));

        // Children stay largest first after a size change.
        a.Size = 1;
        root.SortChildren();
        // With "a" set to 1 byte, small.txt (10) now leads after the re-sort.
        Assert.Equal("small.txt", root.Children[0].Name);
    }
}
