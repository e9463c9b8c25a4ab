/*
 * The jobs as the program joins them: start and --scan through App, keyboard navigation, the
 * result view, opening and revealing entries, and moving one to the trash with confirmation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Platzhirsch.Win;
using Xunit;

namespace Platzhirsch.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Starts the program the way a real launch does, with the given command-line arguments, and
    /// returns its main window only once any scan those arguments started has finished.
    /// </summary>
    private static MainWindow Start(params string[] args)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args };
        // A second App joins the window to the arguments; the headless App stays current.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = (MainWindow)lifetime.MainWindow!;
        window.Show();
        // With "--scan" the window scans in the background, so without this wait CurrentNode could
        // still be null or hold a partial result.
        TestApp.WaitUntil(() => !window.IsScanning);
        return window;
    }

    private static IEnumerable<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    /// <summary>
    /// Clicks the first button in the window whose content is exactly the given label, raising
    /// Click directly instead of simulating a pointer.
    /// </summary>
    private static void Click(Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Raises KeyDown on the control itself, so the key reaches the list whether or not it has
    /// keyboard focus.
    /// </summary>
    private static void Press(Control target, Key key) =>
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    [AvaloniaFact]
    public void StartShowsVolumesAndShortcuts()
    {
        var window = Start();
        // Without arguments no folder is scanned, so the window shows the start page and no
        // current node.
        Assert.Null(window.CurrentNode);
        var texts = Texts(window).ToList();
        Assert.Contains("Laufwerke", texts);
        Assert.Contains(texts, t => t != null && t.Contains(" frei von "));
        Assert.Contains("Downloads", texts);
        Assert.NotEmpty(window.GetVisualDescendants().OfType<UsageBar>());
        window.Close();
    }

    [AvaloniaFact]
    public void ScanArgumentOpensResultAndCtrl1GoesBackToStart()
    {
        var tree = TestApp.Tree();
        var window = Start("--scan", tree);
        var root = window.CurrentNode!;
        Assert.Equal(tree, root.FullPath);
        // 3000 (a/big.bin) + 500 (a/b/mid.bin) + 10 (small.txt) = 3510 bytes in 3 files.
        Assert.Equal(3510, root.Size);
        Assert.Equal(3, root.FileCount);
        // Children are ordered largest first: "a" holds 3500 bytes and comes before small.txt with
        // 10.
        Assert.Equal(new[] { "a", "small.txt" }, root.Children.Select(c => c.Name));
        Assert.Contains("Größte Dateien", window.GetLogicalDescendants().OfType<Button>().Select(b => b.Content as string));

        // Ctrl+1 leaves the result and returns to the start page, which clears CurrentNode.
        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        Assert.Null(window.CurrentNode);
        Assert.Contains("Laufwerke", Texts(window));
        window.Close();
    }

    [AvaloniaFact]
    public void RescanAndSecondScanRebuildThePages()
    {
        var tree = TestApp.Tree();
        var window = Start("--scan", tree);
        // A 100-byte file is added after the first scan, so only a real rescan with F5 can raise
        // the total from 3510 to 3610.
        File.WriteAllBytes(Path.Combine(tree, "new.bin"), new byte[100]);
        window.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        TestApp.WaitUntil(() => !window.IsScanning);
        Assert.Equal(3610, window.CurrentNode!.Size);

        // A failed scan of another folder keeps the shown result's title and rescan target.
        window.ScanFolder(Path.Combine(TestApp.Home, "fehlt"));
        // The failed scan reports through a dialog owned by the window, and the test closes it
        // before checking the title.
        TestApp.WaitUntil(() => window.OwnedWindows.Count > 0);
        window.OwnedWindows[0].Close();
        Assert.StartsWith("Platzhirsch – " + Path.GetFileName(tree), window.Title);

        window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.Control);
        // The "Benutzerordner" tile on the start page scans the home folder; the test reaches its
        // button through the ancestor of that text.
        window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Benutzerordner")
            .FindAncestorOfType<Button>()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        TestApp.WaitUntil(() => !window.IsScanning);
        Assert.Equal(TestApp.Home, window.CurrentNode!.FullPath);
        window.Close();
    }

    [AvaloniaFact]
    public void UnreadableRootGivesNotice()
    {
        // A root that does not exist gives no result but a dialog saying it could not be read.
        var window = Start("--scan", Path.Combine(TestApp.Home, "fehlt"));
        TestApp.WaitUntil(() => window.OwnedWindows.Count > 0);
        Assert.Contains(Texts(window.OwnedWindows[0]), t => t != null && t.Contains("konnte nicht gelesen werden"));
        window.OwnedWindows[0].Close();
        window.Close();
    }

    [AvaloniaFact]
    public void DeleteMovesSelectionToTrashAndShrinksParents()
    {
        var tree = TestApp.Tree();
        var window = Start("--scan", tree);
        var root = window.CurrentNode!;
        var folder = root.Children.First(c => c.Name == "a");
        // Navigating into "a" makes its children the list's items, so big.bin can be selected
        // there.
        window.Navigate(folder);
        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        list.SelectedItem = folder.Children.First(c => c.Name == "big.bin");
        Press(list, Key.Delete);

        // Delete first asks for confirmation; nothing moves until the dialog's trash button is
        // clicked.
        TestApp.WaitUntil(() => window.OwnedWindows.Count > 0);
        Click(window.OwnedWindows[0], "In den Papierkorb legen");
        // The sizes update asynchronously: root 3510 − 3000 = 510, folder "a" 3500 − 3000 = 500,
        // and the file count drops from 3 to 2.
        TestApp.WaitUntil(() => root.Size == 510);
        Assert.Equal(500, folder.Size);
        Assert.Equal(2, root.FileCount);
        Assert.False(File.Exists(Path.Combine(tree, "a", "big.bin")));
        var trash = Path.Combine(TestApp.Home, ".local", "share", "Trash");
        Assert.True(File.Exists(Path.Combine(trash, "files", "big.bin")));
        // The trash entry follows the same layout as in the file action tests: the file under
        // files and its original path in info.
        Assert.Contains("Path=" + Path.Combine(tree, "a", "big.bin"), File.ReadAllText(Path.Combine(trash, "info", "big.bin.trashinfo")));
        window.Close();
    }

    [AvaloniaFact]
    public void EnterOpensFileAndRevealShowsShownFolder()
    {
        var tree = TestApp.Tree();
        var log = Environment.GetEnvironmentVariable("XDG_OPEN_LOG")!;
        // The log is shared by all tests in the run, so it is removed first to make the count of
        // two lines belong to this test alone.
        File.Delete(log);
        var window = Start("--scan", tree);
        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        list.SelectedItem = window.CurrentNode!.Children.First(c => c.Name == "small.txt");
        Press(list, Key.Enter);
        // The reveal button has no text content and is found by its tooltip; revealing the shown
        // result hands xdg-open the folder that contains the scanned tree.
        window.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == FileActions.RevealLabel)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        TestApp.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        // Both stand-in processes run at once, so their lines may land in either order.
        Assert.Equal(new[] { Path.GetDirectoryName(tree)!, Path.Combine(tree, "small.txt") }, File.ReadAllLines(log).Order());
        window.Close();
    }
}
