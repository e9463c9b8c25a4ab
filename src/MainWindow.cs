/*
 * Builds the app's main window and switches one content host between three views: a start page
 * listing volumes and folder shortcuts, a progress view while a scan runs, and a result view with
 * a sunburst chart and a list. A scan runs on the thread pool through DiskScanner.Scan, and its
 * progress and its result are posted back to the UI thread. Each scan is identified by its
 * CancellationTokenSource, so callbacks from a cancelled or replaced scan are ignored. The scanned
 * tree (_root) and the shown directory (_current) drive Refresh, which redraws the chart,
 * breadcrumb, summary and list together. Moving items to the recycle bin also removes them from
 * the tree and subtracts their sizes from every ancestor.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Platzhirsch.Win;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Single host whose Content is replaced wholesale by ShowStart, ShowScanning or ShowResult;
    /// controls kept in fields below are reused each time the result page is rebuilt.
    /// </summary>
    private readonly ContentControl _content = new();

    /// <summary>
    /// Target of the shown result, set when its scan ends, so a cancelled or failed scan leaves it;
    /// Rescan repeats it and RefreshSummary reads its VolumeUsed.
    /// </summary>
    private ScanTarget? _target;
    /// <summary>
    /// Whole tree of the last successful scan, or null when there is nothing to show; FinishScan
    /// sets it and BackToStart clears it.
    /// </summary>
    private FileNode? _root;
    /// <summary>
    /// Directory whose contents are shown. FinishScan resets it to the root, Navigate moves it, and
    /// Detach moves it up when its own subtree is removed.
    /// </summary>
    private FileNode? _current;
    /// <summary>
    /// Number of unreadable folders in the last scan; RefreshSummary shows a badge only when it is
    /// above zero.
    /// </summary>
    private int _unreadable;
    private TimeSpan _duration;
    /// <summary>
    /// Token source of the running scan, or null. It also serves as the scan's identity: progress
    /// and finish callbacks compare their own source with it and do nothing on a mismatch.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Held while the largest-files search walks the tree on the thread pool and while Detach
    /// changes it on the UI thread.
    /// </summary>
    private readonly object _treeLock = new();

    // Scan-Fortschritt
    private readonly TextBlock _scanTitle = Ui.T("", 20, FontWeight.SemiBold);
    /// <summary>
    /// These progress text blocks live for the whole window, so ShowScanning only resets their text
    /// and the progress callback writes into them.
    /// </summary>
    private readonly TextBlock _scanCount = Ui.T("", 15, FontWeight.Normal, Ui.Muted);
    private readonly TextBlock _scanPath = Ui.T("", 11, FontWeight.Normal, Ui.Faint);

    // Ergebnis
    private readonly SunburstView _sunburst = new() { Margin = new Thickness(16) };
    /// <summary>
    /// Holds the crumb buttons; it sits inside _breadcrumbScroll so long paths scroll sideways
    /// instead of widening the toolbar.
    /// </summary>
    private readonly StackPanel _breadcrumb = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer _breadcrumbScroll;
    private readonly WrapPanel _summary = new() { Margin = new Thickness(16, 0, 16, 12) };
    /// <summary>
    /// Multiple selection lets the trash button, the Delete key and the context menu act on several
    /// entries at once.
    /// </summary>
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Multiple, Background = Brushes.Transparent };
    private readonly Button _tabContents = new() { Content = "Inhalt" };
    private readonly Button _tabLargest = new() { Content = "Größte Dateien" };
    private readonly TextBlock _emptyHint = Ui.T("", 13, FontWeight.Normal, Ui.Muted);
    private readonly Button _upButton;
    /// <summary>
    /// False shows the children of _current, true shows the largest files below it.
    /// </summary>
    private bool _showLargest;
    /// <summary>
    /// Node under the mouse in the sunburst; kept so that rows built later by the list template
    /// still receive the highlight.
    /// </summary>
    private FileNode? _hovered;
    /// <summary>
    /// Maps each node to the row BuildRow created for it, so hover highlighting can recolour a row
    /// without rebuilding the list; RefreshList clears it whenever the item source changes.
    /// </summary>
    private readonly Dictionary<FileNode, Border> _rows = new();

    /// <summary>
    /// Read-only views of the shown directory and of whether a scan is active (a non-null token
    /// source).
    /// </summary>
    public FileNode? CurrentNode => _current;
    public bool IsScanning => _scan != null;

    public MainWindow()
    {
        Title = "Platzhirsch";
        Icon = Ui.AppWindowIcon;
        Width = 1180;
        Height = 760;
        MinWidth = 860;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;

        // Created once because Refresh toggles its IsEnabled and every rebuilt result toolbar
        // reuses this same instance.
        _upButton = ToolButton(Ui.Icons.Up, "Nach oben", GoUp);
        _breadcrumbScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _breadcrumb
        };

        // The "tab" class styles both buttons; RefreshList sets "selected" on whichever one is
        // active.
        _tabContents.Classes.Add("tab");
        _tabLargest.Classes.Add("tab");
        _tabContents.Click += (_, _) => SetTab(false);
        _tabLargest.Click += (_, _) => SetTab(true);

        // Event handlers are attached here once, so rebuilding the result page through ShowResult
        // does not add duplicate handlers.
        SetupList();
        SetupSunburst();

        var root = new DockPanel();
        root.Children.Add(Ui.Dock(BuildMenu(), Dock.Top));
        root.Children.Add(Ui.Dock(new Border { Height = 1, Background = Ui.SeparatorBrush }, Dock.Top));
        root.Children.Add(_content);
        Content = root;

        // Key turns each gesture string into a KeyBinding; Back and Alt+Up both go to the parent
        // folder.
        KeyBindings.AddRange(new[]
        {
            Key("Ctrl+O", () => ChooseFolder()),
            Key("F5", Rescan),
            Key("Ctrl+D1", BackToStart),
            Key("Alt+Up", GoUp),
            Key("Back", GoUp),
            Key("Ctrl+Q", Close)
        });

        // Shows the start page first; there is no scan result yet.
        ShowStart();

        // The update check runs only when Updater says it is due, starts three seconds after the
        // window opens, and passes false where the Help menu entry passes true.
        Opened += async (_, _) =>
        {
            if (!Updater.IsAutoCheckDue) return;
            await Task.Delay(TimeSpan.FromSeconds(3));
            await Dialogs.CheckForUpdates(this, false);
        };
    }

    /// <summary>
    /// Parses the gesture text and wraps the action in a Command; a gesture string that cannot be
    /// parsed throws while the window is being constructed.
    /// </summary>
    private static KeyBinding Key(string gesture, Action action) =>
        new() { Gesture = KeyGesture.Parse(gesture), Command = new Command(action) };

    // MARK: – Menüleiste

    private Menu BuildMenu()
    {
        // InputGesture on these items only labels the shortcut in the menu; the keys themselves
        // are handled by the window's KeyBindings. The underscore in each group header marks its
        // access key.
        return new Menu
        {
            Background = Ui.Hex("#F7F7F9"),
            Items =
            {
                Group("_Datei",
                    MenuItem("Ordner scannen …", () => ChooseFolder(), "Ctrl+O"),
                    MenuItem("Erneut scannen", Rescan, "F5"),
                    MenuItem("Zur Übersicht", BackToStart, "Ctrl+D1"),
                    new Separator(),
                    MenuItem("Beenden", Close, OperatingSystem.IsWindows() ? "Alt+F4" : "Ctrl+Q")),
                Group("_Gehe zu",
                    MenuItem("Übergeordneter Ordner", GoUp, "Alt+Up"),
                    MenuItem("Hauptverzeichnis", () => { if (_root != null) Navigate(_root); })),
                Group("_Hilfe",
                    MenuItem("Nach Updates suchen …", () => Dialogs.CheckForUpdates(this, true)),
                    MenuItem("Lizenzen & Rechtliches", () => Dialogs.Licenses(this)),
                    new Separator(),
                    MenuItem("Über Platzhirsch", () => Dialogs.About(this)))
            }
        };
    }

    /// <summary>
    /// Builds a menu entry that runs the action on click and optionally shows a gesture label.
    /// </summary>
    private static MenuItem MenuItem(string header, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = header };
        if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Builds a top-level menu whose submenu contains the given items, separators included, in the
    /// order given.
    /// </summary>
    private static MenuItem Group(string header, params Control[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    // MARK: – Startseite

    private void ShowStart()
    {
        // The start page is rebuilt on every call, so VolumeService is asked for the mounted
        // volumes again each time the user returns here.
        var stack = new StackPanel { Margin = new Thickness(32), Spacing = 26, MaxWidth = 820 };
        stack.Children.Add(BuildHeader());

        var volumes = new StackPanel { Spacing = 10 };
        volumes.Children.Add(SectionTitle("Laufwerke"));
        foreach (var volume in VolumeService.MountedVolumes())
            volumes.Children.Add(VolumeCard(volume));
        stack.Children.Add(volumes);

        var folders = new StackPanel { Spacing = 10 };
        folders.Children.Add(SectionTitle("Ordner"));
        // Four columns, one for each of the four shortcut buttons added below.
        var grid = new UniformGrid { Columns = 4 };
        grid.Children.Add(Shortcut("Ordner wählen …", Ui.Icons.FolderPlus, () => ChooseFolder()));
        grid.Children.Add(Shortcut("Benutzerordner", Ui.Icons.Home, () => ScanFolder(UserFolders.Home)));
        grid.Children.Add(Shortcut("Downloads", Ui.Icons.Download, () => ScanFolder(UserFolders.Downloads)));
        grid.Children.Add(Shortcut("Dokumente", Ui.Icons.Documents, () => ScanFolder(UserFolders.Documents)));
        folders.Children.Add(grid);
        stack.Children.Add(folders);

        stack.Children.Add(AccessHint());

        _content.Content = new ScrollViewer { Content = stack };
    }

    /// <summary>
    /// Logo, product name and one line on what the page offers.
    /// </summary>
    private static Control BuildHeader()
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.T("Platzhirsch", 26, FontWeight.Bold));
        text.Children.Add(Ui.T("Wähle ein Laufwerk oder einen Ordner und sieh, was den Platz belegt.", 13, FontWeight.Normal, Ui.Muted, true));
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(Ui.Logo(52));
        header.Children.Add(text);
        return header;
    }

    private static TextBlock SectionTitle(string text) =>
        Ui.T(text, 14, FontWeight.SemiBold, Ui.Muted);

    /// <summary>
    /// The card scans the volume's path and passes volume.Used as VolumeUsed, which lets
    /// RefreshSummary report how much of the used space the scan could not attribute to files.
    /// </summary>
    private Button VolumeCard(VolumeInfo volume)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var icon = new Border { Width = 44, Child = Ui.Icon(Ui.Icons.Drive, 30, Ui.Accent), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(Ui.Col(icon, 0));

        var text = new StackPanel { Margin = new Thickness(14, 0), Spacing = 7 };
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        nameRow.Children.Add(Ui.Col(Ui.T(volume.Name, 16, FontWeight.SemiBold), 0));
        nameRow.Children.Add(Ui.Col(Ui.T("  " + volume.Path, 11, FontWeight.Normal, Ui.Faint), 1));
        nameRow.Children.Add(Ui.Col(Ui.T($"{Format.Bytes(volume.Available)} frei von {Format.Bytes(volume.Total)}", 13, FontWeight.Normal, Ui.Muted), 2));
        text.Children.Add(nameRow);
        text.Children.Add(new UsageBar(volume.UsedFraction, 8));
        text.Children.Add(Ui.T($"{Format.Bytes(volume.Used)} belegt · {Format.Percent(volume.Used, volume.Total)}", 11.5, FontWeight.Normal, Ui.Muted));
        grid.Children.Add(Ui.Col(text, 1));

        grid.Children.Add(Ui.Col(Ui.T("›", 22, FontWeight.Normal, Ui.Faint), 2));

        var button = new Button { Content = grid };
        button.Classes.Add("card");
        button.Click += (_, _) => StartScan(new ScanTarget(volume.Path, volume.Name, volume.Used));
        return Ui.Tip(button, $"„{volume.Name}“ scannen");
    }

    private static Button Shortcut(string title, Geometry icon, Action action)
    {
        var content = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        var glyph = Ui.Icon(icon, 24, Ui.Accent);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(glyph);
        var label = Ui.T(title, 13, FontWeight.Normal);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(label);
        var button = new Button { Content = content };
        button.Classes.Add("card");
        button.Margin = new Thickness(0, 0, 10, 0);
        button.MinHeight = 76;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Chooses the hint text by operating system; on Windows it suggests running as administrator,
    /// elsewhere it explains that other users' folders stay unreadable.
    /// </summary>
    private static Control AccessHint()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(Ui.Col(Ui.Icon(Ui.Icons.Shield, 22, Ui.Accent), 0));
        var text = new StackPanel { Spacing = 4, Margin = new Thickness(12, 0, 0, 0) };
        string title, body;
        if (!OperatingSystem.IsWindows())
        {
            title = "Gut zu wissen: Ordner anderer Benutzer";
            body = "Systembereiche und die Ordner anderer Benutzer kann Platzhirsch ohne Administratorrechte nicht lesen – sie werden als „nicht lesbar“ markiert. Für deinen eigenen Benutzerordner und externe Laufwerke ist das egal.";
        }
        else
        {
            title = "Tipp: Für vollständige Ergebnisse als Administrator starten";
            body = "Ohne Administratorrechte bleiben manche Systemordner und die Ordner anderer Benutzer verborgen. Die Ergebnisse sind dann etwas zu klein. Rechtsklick auf Platzhirsch → „Als Administrator ausführen“.";
        }
        text.Children.Add(Ui.T(title, 13, FontWeight.SemiBold));
        text.Children.Add(Ui.T(body, 12.5, FontWeight.Normal, Ui.Muted, true));
        row.Children.Add(Ui.Col(text, 1));

        return new Border
        {
            Background = Ui.CardBackground,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = row
        };
    }

    /// <summary>
    /// A single-folder picker. Cancelling returns an empty list, and TryGetLocalPath can return
    /// null for a non-local item; in both cases nothing is scanned.
    /// </summary>
    private async Task ChooseFolder()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ordner wählen, den Platzhirsch vermessen soll",
            AllowMultiple = false
        });
        var path = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (path != null) ScanFolder(path);
    }

    /// <summary>
    /// Normalises the path and derives the display name from its last segment. The trailing
    /// separator is trimmed so that "/home/anna/" yields "anna"; for "/" the trim leaves an empty
    /// string, the name is empty, and the full path is used as the display name. VolumeUsed is
    /// null, so folder scans never show the unattributed-space badge.
    /// </summary>
    public void ScanFolder(string path)
    {
        var full = Path.GetFullPath(path);
        var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar));
        StartScan(new ScanTarget(full, name.Length > 0 ? name : full, null));
    }

    /// <summary>
    /// Repeats the shown result's target unchanged, including the VolumeUsed value captured when it
    /// was first chosen.
    /// </summary>
    private void Rescan()
    {
        if (_target != null) StartScan(_target);
    }

    // MARK: – Scan-Lebenszyklus

    private void StartScan(ScanTarget target)
    {
        // The previous scan is cancelled and the new source is stored before the work starts. Any
        // callback still running for the old scan then finds _scan changed and discards its
        // output.
        _scan?.Cancel();
        var cts = new CancellationTokenSource();
        _scan = cts;

        ShowScanning(target);

        // Fire-and-forget: the scan runs on the thread pool, and every UI update goes through
        // Dispatcher.UIThread.Post because controls may only be touched on the UI thread.
        _ = Task.Run(() =>
        {
            var result = DiskScanner.Scan(target.Path, target.DisplayName, cts.Token, progress =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Progress from a superseded or cancelled scan must not overwrite the texts of
                    // the current one.
                    if (_scan != cts) return;
                    _scanCount.Text = $"{Format.Count(progress.Files)} Dateien · {Format.Bytes(progress.Bytes)}";
                    _scanPath.Text = progress.CurrentPath;
                });
            });
            // Posted even when the scan was cancelled; FinishScan then drops the result by
            // comparing sources.
            Dispatcher.UIThread.Post(() => FinishScan(result, cts, target));
        });
    }

    /// <summary>
    /// Runs on the UI thread. A null result means the target could not be read: the user is told,
    /// and the view falls back to the previous result if one exists, otherwise to the start page.
    /// </summary>
    private void FinishScan(ScanResult? result, CancellationTokenSource cts, ScanTarget target)
    {
        if (_scan != cts) return;
        _scan = null;

        if (result == null)
        {
            Dialogs.Info(this, "Hinweis", $"„{target.DisplayName}“ konnte nicht gelesen werden.");
            if (_root == null) ShowStart(); else ShowResult();
            return;
        }

        // A new tree replaces the old one, navigation restarts at its root, and the list returns
        // to the contents tab.
        _root = _current = result.Root;
        _target = target;
        _unreadable = result.UnreadableCount;
        _duration = result.Duration;
        _showLargest = false;
        ShowResult();
    }

    /// <summary>
    /// Clearing _scan right after cancelling makes the eventual FinishScan for this scan return
    /// early, so the view chosen here stays.
    /// </summary>
    private void CancelScan()
    {
        _scan?.Cancel();
        _scan = null;
        if (_root == null) ShowStart(); else ShowResult();
    }

    // MARK: – Scan-Ansicht

    private void ShowScanning(ScanTarget target)
    {
        // Resets the shared progress texts to zero before the background task reports anything.
        // Prefix ellipsis keeps the end of a long path visible.
        _scanTitle.Text = $"Vermesse „{target.DisplayName}“ …";
        _scanCount.Text = "0 Dateien · 0 KB";
        _scanPath.Text = target.Path;
        _scanPath.TextTrimming = TextTrimming.PrefixCharacterEllipsis;
        _scanPath.MaxWidth = 560;
        Unparent(_scanTitle, _scanCount, _scanPath);

        var column = new StackPanel { Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var spinner = new Spinner { HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(spinner);
        var texts = new StackPanel { Spacing = 6 };
        foreach (var t in new[] { _scanTitle, _scanCount, _scanPath })
        {
            t.HorizontalAlignment = HorizontalAlignment.Center;
            texts.Children.Add(t);
        }
        column.Children.Add(texts);
        var cancel = Ui.Btn("Abbrechen", CancelScan, false);
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        // IsCancel lets the Escape key trigger this button and so cancel the scan.
        cancel.IsCancel = true;
        column.Children.Add(cancel);
        _content.Content = column;
    }

    // MARK: – Ergebnisansicht

    private void BackToStart()
    {
        // Cancels any running scan and drops the tree, so the result view cannot be reached again
        // until a new scan completes.
        _scan?.Cancel();
        _scan = null;
        _root = _current = null;
        ShowStart();
    }

    private void ShowResult()
    {
        // Without a tree there is nothing to show; the start page is used instead.
        if (_root == null || _current == null) { ShowStart(); return; }
        Unparent(_upButton, _breadcrumbScroll, _summary, _sunburst, _tabContents, _tabLargest, _list, _emptyHint);

        // Kopfzeile
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(10, 6) };
        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        leftButtons.Children.Add(ToolButton(Ui.Icons.Grid, "Zur Übersicht", BackToStart));
        leftButtons.Children.Add(_upButton);
        toolbar.Children.Add(Ui.Col(leftButtons, 0));
        toolbar.Children.Add(Ui.Col(_breadcrumbScroll, 1));
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        rightButtons.Children.Add(ToolButton(Ui.Icons.Refresh, "Erneut scannen (F5)", Rescan));
        // Reveals the directory currently shown, not a selected list entry.
        rightButtons.Children.Add(ToolButton(Ui.Icons.Folder, FileActions.RevealLabel, () =>
        {
            if (_current != null) FileActions.Reveal(_current.FullPath);
        }));
        toolbar.Children.Add(Ui.Col(rightButtons, 2));

        // Karte
        var mapPane = new DockPanel();
        // The summary is docked at the bottom first so the sunburst, added last, fills the
        // remaining space.
        mapPane.Children.Add(Ui.Dock(_summary, Dock.Bottom));
        mapPane.Children.Add(_sunburst);

        // Liste
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(12) };
        tabs.Children.Add(_tabContents);
        tabs.Children.Add(_tabLargest);

        // A plain Panel stacks the empty hint on top of the list, so the hint text shows when the
        // list has nothing in it.
        var listStack = new Panel();
        listStack.Children.Add(_list);
        _emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
        _emptyHint.VerticalAlignment = VerticalAlignment.Center;
        listStack.Children.Add(_emptyHint);

        // The trash button is docked at the bottom before the list is added, so the list fills
        // whatever space is left between the tabs and the button.
        var listPane = new DockPanel { Background = Ui.Hex("#FBFBFC") };
        listPane.Children.Add(Ui.Dock(tabs, Dock.Top));
        listPane.Children.Add(Ui.Dock(TrashButton(), Dock.Bottom));
        listPane.Children.Add(listStack);

        // The map takes the remaining width, a one-pixel splitter sits between, and the list pane
        // starts 420 wide.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1,420") };
        split.Children.Add(Ui.Col(mapPane, 0));
        split.Children.Add(Ui.Col(new GridSplitter { Background = Ui.SeparatorBrush, ResizeDirection = GridResizeDirection.Columns }, 1));
        split.Children.Add(Ui.Col(listPane, 2));

        var page = new DockPanel();
        page.Children.Add(Ui.Dock(toolbar, Dock.Top));
        page.Children.Add(Ui.Dock(new Border { Height = 1, Background = Ui.SeparatorBrush }, Dock.Top));
        page.Children.Add(split);
        _content.Content = page;
        // The new page only holds the reused controls; Refresh fills them for _current.
        Refresh();
    }

    /// <summary>
    /// Window title and size refer to the whole scan root, whereas the chart, breadcrumb, summary
    /// and list are redrawn for _current. The Up button is disabled at the top of the tree.
    /// </summary>
    private void Refresh()
    {
        if (_root == null || _current == null) return;
        Title = $"Platzhirsch – {_target?.DisplayName} ({Format.Bytes(_root.Size)})";
        _upButton.IsEnabled = _current.Parent != null;

        _sunburst.Show(_current);
        RefreshBreadcrumb();
        RefreshSummary();
        RefreshList();
    }

    /// <summary>
    /// Files and the already shown directory are ignored. The sunburst's NodeClicked is wired
    /// straight to this method.
    /// </summary>
    public void Navigate(FileNode node)
    {
        if (!node.IsDirectory || node == _current) return;
        _current = node;
        Refresh();
    }

    /// <summary>
    /// Does nothing at the root, where Parent is null.
    /// </summary>
    private void GoUp()
    {
        if (_current?.Parent != null) Navigate(_current.Parent);
    }

    /// <summary>
    /// Rebuilds every crumb from _current.Lineage(), putting a chevron before each crumb except the
    /// first. Each button navigates to its node, and the one for _current gets the "current" class.
    /// </summary>
    private void RefreshBreadcrumb()
    {
        _breadcrumb.Children.Clear();
        var lineage = _current!.Lineage();
        for (var i = 0; i < lineage.Count; i++)
        {
            var node = lineage[i];
            if (i > 0) _breadcrumb.Children.Add(Ui.T("›", 14, FontWeight.Normal, Ui.Faint));
            var button = new Button { Content = node.Name };
            button.Classes.Add("crumb");
            if (node == _current) button.Classes.Add("current");
            button.Click += (_, _) => Navigate(node);
            _breadcrumb.Children.Add(button);
        }
        // Bis zum Ende scrollen, damit der aktuelle Ordner sichtbar ist
        Dispatcher.UIThread.Post(() => _breadcrumbScroll.Offset = new Vector(double.MaxValue, 0), DispatcherPriority.Background);
    }

    /// <summary>
    /// Badges describe the whole scan (_root), not the shown folder. The unattributed space is
    /// shown only when the volume reports more used bytes than were found: 500 GB used against a
    /// 470 GB tree gives a 30 GB badge.
    /// </summary>
    private void RefreshSummary()
    {
        _summary.Children.Clear();
        AddBadge($"{Format.Count(_root!.FileCount)} Dateien in {Format.Duration(_duration)}");
        if (_target?.VolumeUsed is { } volumeUsed && volumeUsed > _root.Size)
            AddBadge($"{Format.Bytes(volumeUsed - _root.Size)} nicht zuordenbar ({(OperatingSystem.IsWindows() ? "System, Schattenkopien" : "System, andere Benutzer, reservierter Platz")})");
        if (_unreadable > 0)
            AddBadge(OperatingSystem.IsWindows()
                ? $"{Format.Count(_unreadable)} Ordner nicht lesbar – als Administrator starten für alles"
                : $"{Format.Count(_unreadable)} Ordner nicht lesbar (fehlende Berechtigung)",
                color: Ui.Accent);
    }

    /// <summary>
    /// Badges default to the muted brush; the unreadable-folder badge passes the accent colour.
    /// </summary>
    private void AddBadge(string text, IBrush? color = null) =>
        _summary.Children.Add(new Border
        {
            Margin = new Thickness(0, 0, 18, 0),
            Child = Ui.T(text, 11.5, FontWeight.Normal, color ?? Ui.Muted)
        });

    // MARK: – Liste

    private void SetupList()
    {
        // Rows are built by BuildRow as the list creates them; a null item gets an empty border.
        _list.ItemTemplate = new FuncDataTemplate<FileNode>((node, _) => node != null ? BuildRow(node) : new Border());

        _list.DoubleTapped += (_, _) =>
        {
            if (_list.SelectedItem is FileNode node) Open(node);
        };
        // Delete passes the whole selection to RequestTrash, while Enter acts only on
        // SelectedItem.
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Delete) { _ = RequestTrash(SelectedNodes()); e.Handled = true; return; }
            if (e.Key == Avalonia.Input.Key.Enter && _list.SelectedItem is FileNode node) { Open(node); e.Handled = true; }
        };

        var menu = new ContextMenu();
        // The menu is refilled from the current selection every time it opens and is not shown
        // when nothing is selected.
        menu.Opening += (_, args) =>
        {
            var selected = SelectedNodes();
            if (selected.Count == 0) { args.Cancel = true; return; }
            FillMenu(menu, selected);
        };
        _list.ContextMenu = menu;
    }

    /// <summary>
    /// Returns an empty list instead of null when there is no selection collection.
    /// </summary>
    private List<FileNode> SelectedNodes() =>
        _list.SelectedItems?.OfType<FileNode>().ToList() ?? new List<FileNode>();

    /// <summary>
    /// Switches tabs and reloads the list; public so other code can choose the tab.
    /// </summary>
    public void SetTab(bool largest)
    {
        _showLargest = largest;
        RefreshList();
    }

    /// <summary>
    /// _rows is cleared because the new item source produces new rows. The contents tab shows a
    /// copy of Children, so Detach changing the tree does not alter the list until the next
    /// refresh.
    /// </summary>
    private void RefreshList()
    {
        _tabContents.Classes.Set("selected", !_showLargest);
        _tabLargest.Classes.Set("selected", _showLargest);
        _rows.Clear();

        var current = _current;
        if (!_showLargest)
        {
            _list.ItemsSource = current!.Children.ToList();
            _emptyHint.Text = current.Children.Count == 0 ? "Dieser Ordner ist leer." : "";
            return;
        }

        // The list is emptied at once while the largest files are computed in the background.
        _list.ItemsSource = Array.Empty<FileNode>();
        _emptyHint.Text = "Suche die größten Dateien …";
        // LargestFiles(200) runs on the thread pool, and the result is handed to the UI thread by
        // Post.
        Task.Run(() => { lock (_treeLock) return current!.LargestFiles(200); }).ContinueWith(task =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // current was captured before the work started; the result is thrown away if the
                // user has since navigated or switched back to the contents tab.
                if (current != _current || !_showLargest) return;
                _list.ItemsSource = task.Result;
                _emptyHint.Text = task.Result.Count == 0 ? "Keine Dateien gefunden." : "";
            });
        });
    }

    /// <summary>
    /// Percentages and bars are relative to _current.Size: a 2.5 GB entry in a 10 GB folder gets a
    /// bar of 0.25 and 25 %. With a zero-size folder the bar is 0. In the largest-files tab the bar
    /// is replaced by the entry's folder path.
    /// </summary>
    private Control BuildRow(FileNode node)
    {
        var reference = _current?.Size ?? 0;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = node.IsDirectory
            ? Ui.Icon(Ui.Icons.Folder, 20, Ui.Hex("#5AA0F2"), filled: true)
            : Ui.Icon(Ui.Icons.File, 20, Ui.Faint);
        icon.Opacity = node.IsUnreadable ? 0.5 : 1;
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Ui.Col(icon, 0));

        var text = new StackPanel { Margin = new Thickness(10, 0), Spacing = 3 };
        var name = Ui.T(node.Name + (node.IsUnreadable ? "  (nicht lesbar)" : ""), 13, FontWeight.Normal);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        if (_showLargest)
        {
            var path = Ui.T(RelativeParentPath(node), 11, FontWeight.Normal, Ui.Muted);
            path.TextTrimming = TextTrimming.PrefixCharacterEllipsis;
            text.Children.Add(path);
        }
        else
        {
            text.Children.Add(new UsageBar(reference > 0 ? (double)node.Size / reference : 0, 4) { Opacity = 0.85 });
        }
        grid.Children.Add(Ui.Col(text, 1));

        var stats = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Right };
        var size = Ui.T(Format.Bytes(node.Size), 13, FontWeight.Normal);
        size.HorizontalAlignment = HorizontalAlignment.Right;
        var percent = Ui.T(Format.Percent(node.Size, reference), 11, FontWeight.Normal, Ui.Muted);
        percent.HorizontalAlignment = HorizontalAlignment.Right;
        stats.Children.Add(size);
        stats.Children.Add(percent);
        grid.Children.Add(Ui.Col(stats, 2));

        var row = new Border
        {
            Child = grid,
            Padding = new Thickness(0, 2),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent
        };
        // Rows created while the sunburst is already hovering over their node start highlighted.
        if (node == _hovered) row.Background = new SolidColorBrush(Ui.AccentColor, 0.18);
        // Registers the row so later hover changes can find it.
        _rows[node] = row;
        return row;
    }

    /// <summary>
    /// Walks up from the node's parent to _current inclusive, stopping when it reaches
    /// _current.Parent, then reverses the names. A file in Projekte/App/bin while Projekte is shown
    /// yields "Projekte/App/bin". When _current is the root, its Parent is null and the walk runs
    /// to the top.
    /// </summary>
    private string RelativeParentPath(FileNode node)
    {
        if (node.Parent == null || _current == null) return "";
        var parts = new List<string>();
        for (var ancestor = node.Parent; ancestor != null && ancestor != _current.Parent; ancestor = ancestor.Parent)
            parts.Add(ancestor.Name);
        parts.Reverse();
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    /// <summary>
    /// Acts on the current list selection; an empty selection returns early inside RequestTrash.
    /// </summary>
    private Control TrashButton()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(Ui.Icon(Ui.Icons.Trash, 15, Ui.Muted));
        content.Children.Add(Ui.T("Ausgewählte in den Papierkorb legen (Entf)", 12.5, FontWeight.Normal, Ui.Muted));
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 44,
            Margin = new Thickness(12),
            Background = Brushes.Transparent,
            BorderBrush = Ui.Hex("#C9CAD1"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10)
        };
        button.Click += (_, _) => _ = RequestTrash(SelectedNodes());
        return button;
    }

    // MARK: – Sonnendiagramm

    private void SetupSunburst()
    {
        // Clicking a segment zooms in, clicking the centre goes up, and hover changes move the row
        // highlight.
        _sunburst.NodeClicked += Navigate;
        _sunburst.CenterClicked += GoUp;
        _sunburst.HoverChanged += node =>
        {
            // The old highlight is removed only if that node still has a row in the current list.
            if (_hovered != null && _rows.TryGetValue(_hovered, out var previous))
                previous.Background = Brushes.Transparent;
            _hovered = node;
            if (node != null && _rows.TryGetValue(node, out var row))
                row.Background = new SolidColorBrush(Ui.AccentColor, 0.18);
        };
        // A right-click on a segment opens the same menu as the list, but for that single node.
        _sunburst.NodeContextRequested += (node, anchor) =>
        {
            var menu = new ContextMenu();
            FillMenu(menu, new List<FileNode> { node });
            menu.Open(anchor);
        };
    }

    // MARK: – Maus-Kontextmenü

    private void FillMenu(ContextMenu menu, List<FileNode> nodes)
    {
        // Zoom appears only for a non-empty directory and Open only for a single node. Reveal
        // always uses the first node. Copy puts all paths on the clipboard, one per line, and does
        // nothing when the clipboard is unavailable.
        menu.Items.Clear();
        if (nodes.Count == 1)
        {
            var node = nodes[0];
            if (node.IsDirectory && node.Children.Count > 0)
                menu.Items.Add(MenuItem("Hineinzoomen", () => Navigate(node)));
            menu.Items.Add(MenuItem("Öffnen", () => FileActions.Open(node.FullPath)));
        }
        menu.Items.Add(MenuItem(FileActions.RevealLabel, () => FileActions.Reveal(nodes[0].FullPath)));
        menu.Items.Add(MenuItem(nodes.Count == 1 ? "Pfad kopieren" : "Pfade kopieren",
            () => Clipboard?.SetTextAsync(string.Join(Environment.NewLine, nodes.Select(n => n.FullPath)))));
        menu.Items.Add(new Separator());
        var trash = MenuItem("In den Papierkorb legen …", () => _ = RequestTrash(nodes));
        trash.Foreground = Ui.Danger;
        menu.Items.Add(trash);
    }

    /// <summary>
    /// Non-empty directories are entered; files and empty directories are handed to
    /// FileActions.Open.
    /// </summary>
    private void Open(FileNode node)
    {
        if (node.IsDirectory && node.Children.Count > 0) Navigate(node);
        else FileActions.Open(node.FullPath);
    }

    // MARK: – In den Papierkorb legen

    private async Task RequestTrash(List<FileNode> nodes)
    {
        // The scan root and any path FileActions.IsProtected reports are dropped first.
        var candidates = nodes.Where(n => !n.IsRoot && !FileActions.IsProtected(n.FullPath)).ToList();
        // Überflüssige Auswählen: Wer einen Eltern-Ordner mitwählt, hat seine Kinder bereits drin
        var unique = candidates.Where(n => !candidates.Any(o => o != n && n.IsDescendantOf(o))).ToList();
        // The empty-selection check follows the filtering, so an empty selection returns here
        // quietly instead of reaching the info dialog below.
        if (nodes.Count == 0) return;
        // Everything selected was filtered out, so the user is told why nothing happens.
        if (unique.Count == 0)
        {
            await Dialogs.Info(this, "Hinweis", "Systemdateien und das gescannte Hauptverzeichnis legt Platzhirsch nicht in den Papierkorb.");
            return;
        }

        // The total comes from the de-duplicated list, so selecting a folder together with one of
        // its files does not count that file twice.
        var size = Format.Bytes(unique.Sum(n => n.Size));
        var question = unique.Count == 1
            ? $"„{unique[0].Name}“ ({size}) in den Papierkorb legen?"
            : $"{unique.Count} Objekte ({size}) in den Papierkorb legen?";
        if (!await Dialogs.ConfirmDestructive(this, question,
                "Du kannst es bis zum Leeren des Papierkorbs wiederherstellen.",
                "In den Papierkorb legen"))
            return;

        var failed = new List<string>();
        foreach (var node in unique)
        {
            try
            {
                // The node is detached only after the move succeeded, so the tree keeps items that
                // are still on disk.
                FileActions.MoveToRecycleBin(node.FullPath, node.IsDirectory);
                lock (_treeLock) Detach(node);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // A failure is recorded by name and the loop continues with the remaining items.
                failed.Add(node.Name);
            }
        }

        // Redraws once after all moves with the reduced sizes; Detach may already have moved
        // _current up to a surviving folder.
        Refresh();
        if (failed.Count > 0)
            await Dialogs.Info(this, "Hinweis", "Nicht in den Papierkorb gelegt: " + string.Join(", ", failed) + ". Vermutlich fehlt die Berechtigung oder die Datei ist geöffnet.");
    }

    /// <summary>
    /// Removes a node from the tree after it was moved to the recycle bin. Its size and file count
    /// are subtracted from every ancestor: 2 GB removed under a 10 GB parent inside a 50 GB root
    /// leaves 8 GB and 48 GB. Each step re-sorts the children of the next level up, because the
    /// ancestor just shrank, while removing the node does not disturb the order of its own
    /// siblings.
    /// </summary>
    private void Detach(FileNode node)
    {
        var parent = node.Parent;
        if (parent == null) return;
        parent.Children.Remove(node);
        for (FileNode? n = parent; n != null; n = n.Parent)
        {
            n.Size -= node.Size;
            n.FileCount -= node.FileCount;
            n.Parent?.SortChildren();
        }
        // If the shown folder was removed or lies inside the removed subtree, the view falls back
        // to the parent. This is checked before Parent is cleared below.
        if (_current != null && (_current == node || _current.IsDescendantOf(node)))
            _current = parent;
        node.Parent = null;
    }

    // MARK: – Hilfsfunktionen

    /// <summary>
    /// Takes reused controls out of the panels of the page built before, since a control may have
    /// only one parent and the new page adds them again.
    /// </summary>
    private static void Unparent(params Control[] controls)
    {
        foreach (var control in controls) (control.Parent as Panel)?.Children.Remove(control);
    }

    private static Button ToolButton(Geometry icon, string tip, Action action)
    {
        var button = new Button { Content = Ui.Icon(icon, 16, Ui.Hex("#3A3A3F")) };
        button.Classes.Add("tool");
        button.Click += (_, _) => action();
        return Ui.Tip(button, tip);
    }
}
