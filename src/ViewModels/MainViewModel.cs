/*
 * Runs a two-pass change scan over one folder and a set of registry hives. The first scan stores
 * baseline snapshots, and the second rescans the same scope and turns the differences into
 * ScanItem results. View commands call private methods that run the scanning services on
 * background tasks, then update bindable properties and observable collections on the UI thread.
 * Results are kept in full lists, then filtered by change type and search text, paged, and
 * optionally shaped into trees, while a separate match list tracks the one highlighted search hit.
 * _firstScanDone decides which scan command can run, so First Scan must succeed before Second
 * Scan, and a completed Second Scan clears it again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using FolderRegistryScanner.Models;
using FolderRegistryScanner.Services;
using Microsoft.Win32;
using FolderRegistryScanner.Views;

namespace FolderRegistryScanner.ViewModels;

/// <summary>
/// Holds all state behind the main window. Stored properties go through SetField from the base
/// class, while computed ones such as IsNotScanning and IsPathView are announced by hand whenever
/// the field they read changes.
/// </summary>
public class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Both scanners are created once and reused for every scan, so exclusions pushed into them by
    /// LoadExclusions or ShowSettings stay in force until they are replaced.
    /// </summary>
    private readonly FileScanService _fileSvc = new();
    private readonly RegistryScanService _regSvc = new();
    private ExclusionSettings _exclusions = new(); // in-memory copy, loaded from disk on startup
    /// <summary>
    /// Baseline file snapshot, holding a size and modification time per string key. It stays null
    /// when no folder was scanned, and also after ClearAll, which makes Second Scan skip the file
    /// comparison.
    /// </summary>
    private Dictionary<string, (long Size, DateTime Modified)>? _fileSnap1;
    /// <summary>
    /// Baseline registry snapshot. It is null when no hive was selected for the first scan, and
    /// Second Scan then skips the registry comparison.
    /// </summary>
    private Dictionary<string, string>? _regSnap1;
    // The folder and hives the baseline covers; the second scan compares the same scope.
    private string _snapFolder1 = string.Empty;
    /// <summary>
    /// Hive names captured at first-scan time. Second Scan reads these, not the current checkboxes,
    /// so ticking or unticking hives between the two scans does not change what is compared.
    /// </summary>
    private List<string> _snapHives1 = new();
    /// <summary>
    /// True only from a successful First Scan until the next completed Second Scan or ClearAll. The
    /// two scan commands' enable predicates read it.
    /// </summary>
    private bool _firstScanDone;
    /// <summary>
    /// A fresh source is created for each scan, and CancelScan cancels whichever one is current.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Pagination
    private const int PageSize = 100_000;
    /// <summary>
    /// One-based page numbers. RefreshPage clamps them and writes the clamped value back.
    /// </summary>
    private int _filePage = 1;
    private int _regPage = 1;
    /// <summary>
    /// Full, unfiltered results from the last Second Scan, split into non-registry and registry
    /// items. FileResults and RegistryResults only ever hold the filtered current page of these
    /// lists.
    /// </summary>
    private List<ScanItem> _allFileResults = new();
    private List<ScanItem> _allRegResults = new();
    private string _filePageInfo = "Page 0 / 0";
    private string _regPageInfo = "Page 0 / 0";

    // Filter
    private ChangeType? _activeFilter;

    // Search and tree view
    private string _searchQuery = string.Empty;
    /// <summary>
    /// Matches across both full lists, file results first. _matchIndex is -1 whenever no match is
    /// current.
    /// </summary>
    private List<ScanItem> _searchMatches = new();
    private int _matchIndex = -1;

    // Selection
    private string _selectedFolderPath = string.Empty;
    /// <summary>
    /// Backing fields for the five hive checkboxes. They are read directly by SyncAllCheckbox and
    /// through the properties by GetSelectedHives.
    /// </summary>
    private bool _hkcrSelected, _hkcuSelected, _hklmSelected, _hkuSelected, _hkccSelected;
    private bool _isAllSelected;
    /// <summary>
    /// Set while IsAllSelected pushes its value into the five hive properties. Without it, checking
    /// All while every hive is off would set HKCR first, SyncAllCheckbox would see four hives still
    /// off and reset All to false in the middle of the cascade.
    /// </summary>
    private bool _suppressAllSync;

    // Operation state
    private bool _isScanning;
    /// <summary>
    /// The same text ClearAll restores when the application is reset.
    /// </summary>
    private string _statusMessage = "Ready : select a folder and/or registry hives, then click First Scan.";
    private string _currentOperation = string.Empty;
    private double _progressValue;
    private bool _progressIndeterminate;

    // Status bar counts
    private int _addedCount, _deletedCount, _modifiedCount;
    private string _activeFilterLabel = "All Changes";

    // Tabs
    private int _selectedTabIndex;

    // Match count label
    private string _matchLabel = string.Empty;

    // ViewMode
    private bool _isTreeView;

    // ── Commands ─────────────────────────────────────────────────
    public ICommand SelectFolderCommand { get; }
    public ICommand FirstScanCommand { get; }
    public ICommand SecondScanCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ShowAddedCommand { get; }
    public ICommand ShowDeletedCommand { get; }
    public ICommand ShowModifiedCommand { get; }
    public ICommand FileNextPageCommand { get; }
    public ICommand FilePreviousPageCommand { get; }
    public ICommand RegistryNextPageCommand { get; }
    public ICommand RegistryPreviousPageCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand HelpCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand TreeViewCommand { get; }
    public ICommand PathViewCommand { get; }
    public ICommand SettingsCommand { get; }

    // ── Collections ──────────────────────────────────────────────
    public ObservableCollection<ScanItem>        FileResults      { get; } = new();
    public ObservableCollection<ScanItem>        RegistryResults  { get; } = new();
    public ObservableCollection<TreeNodeItem>    FileTreeRoots    { get; } = new();
    public ObservableCollection<TreeNodeItem>    RegistryTreeRoots{ get; } = new();
    /// <summary>
    /// Newest entry first, because AddLog inserts at index 0.
    /// </summary>
    public ObservableCollection<EventLogEntry>   EventLogs        { get; } = new();

    // ── Properties ───────────────────────────────────────────────
    public string SelectedFolderPath
    {
        get => _selectedFolderPath;
        set => SetField(ref _selectedFolderPath, value);
    }

    /// <summary>
    /// Each hive setter stores its value first and then re-evaluates whether the All checkbox
    /// should read true.
    /// </summary>
    public bool IsHKCRSelected  { get => _hkcrSelected;  set { SetField(ref _hkcrSelected, value); SyncAllCheckbox(); } }
    public bool IsHKCUSelected  { get => _hkcuSelected;  set { SetField(ref _hkcuSelected, value); SyncAllCheckbox(); } }
    public bool IsHKLMSelected  { get => _hklmSelected;  set { SetField(ref _hklmSelected, value); SyncAllCheckbox(); } }
    public bool IsHKUSelected   { get => _hkuSelected;   set { SetField(ref _hkuSelected, value);  SyncAllCheckbox(); } }
    public bool IsHKCCSelected  { get => _hkccSelected;  set { SetField(ref _hkccSelected, value); SyncAllCheckbox(); } }

    /// <summary>
    /// "All" is TRUE only when every hive is on, otherwise FALSE.
    /// Clicking it checks or clears everything.
    /// </summary>
    public bool IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            // The stored value is applied to every hive unconditionally, even when All was already
            // in that state, so setting false here always clears all five checkboxes.
            SetField(ref _isAllSelected, value);
            _suppressAllSync = true;
            IsHKCRSelected = value;
            IsHKCUSelected = value;
            IsHKLMSelected = value;
            IsHKUSelected = value;
            IsHKCCSelected = value;
            _suppressAllSync = false;
        }
    }

    /// <summary>
    /// Writes the field and raises the notification directly rather than using the IsAllSelected
    /// setter. The setter would push the value back into every hive, so unchecking one hive out of
    /// five would otherwise clear the other four as well.
    /// </summary>
    private void SyncAllCheckbox()
    {
        if (_suppressAllSync) return;
        bool all = _hkcrSelected && _hkcuSelected && _hklmSelected && _hkuSelected && _hkccSelected;
        if (_isAllSelected != all)
        {
            _isAllSelected = all;
            OnPropertyChanged(nameof(IsAllSelected));
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        // IsNotScanning is computed from the same field, so it has to be announced here or
        // bindings to it would never refresh.
        set { SetField(ref _isScanning, value); OnPropertyChanged(nameof(IsNotScanning)); }
    }
    public bool IsNotScanning => !_isScanning;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public string CurrentOperation
    {
        get => _currentOperation;
        set => SetField(ref _currentOperation, value);
    }

    public double ProgressValue
    {
        get => _progressValue;
        set => SetField(ref _progressValue, value);
    }

    public bool ProgressIndeterminate
    {
        get => _progressIndeterminate;
        set => SetField(ref _progressIndeterminate, value);
    }

    /// <summary>
    /// These counts cover all results of the last Second Scan and do not follow the active filter
    /// or search.
    /// </summary>
    public int AddedCount    { get => _addedCount;    set => SetField(ref _addedCount, value); }
    public int DeletedCount  { get => _deletedCount;  set => SetField(ref _deletedCount, value); }
    public int ModifiedCount { get => _modifiedCount; set => SetField(ref _modifiedCount, value); }

    public string ActiveFilterLabel
    {
        get => _activeFilterLabel;
        set => SetField(ref _activeFilterLabel, value);
    }

    /// <summary>
    /// Index 0 is the file tab and index 1 is the registry tab, as chosen at the end of
    /// RunSecondScanAsync.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetField(ref _selectedTabIndex, value);
    }

    public string MatchLabel
    {
        get => _matchLabel;
        set => SetField(ref _matchLabel, value);
    }

    /// <summary>
    /// Live-filters as you type, and selects the FIRST matching item.
    /// Nothing is selected if nothing matches.
    /// </summary>
    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // The order matters. The visible rows are filtered first, then the match list is
            // rebuilt, which also clears old highlights and resets the index, and then one forward
            // step makes the first match current. For example, a query matching three items ends
            // with the label "1 / 3".
            SetField(ref _searchQuery, value);
            ApplyFilterAndSearch();
            _matchIndex = -1;
            BuildMatchList();

            // With _matchIndex at -1, AdvanceMatch(+1) lands on index 0 without reaching the
            // end-of-search prompt.
            if (_searchMatches.Count > 0)
                AdvanceMatch(+1);
            else
                MatchLabel = string.IsNullOrEmpty(value?.Trim()) ? string.Empty : "0 / 0";
        }
    }

    public string FilePageInfo
    {
        get => _filePageInfo;
        set => SetField(ref _filePageInfo, value);
    }

    public string RegistryPageInfo
    {
        get => _regPageInfo;
        set => SetField(ref _regPageInfo, value);
    }

    public bool IsTreeView
    {
        get => _isTreeView;
        set
        {
            // The trees are rebuilt every time this is set, including when switching back to path
            // view.
            SetField(ref _isTreeView, value);
            OnPropertyChanged(nameof(IsPathView));
            RebuildTrees();
        }
    }
    public bool IsPathView => !_isTreeView;

    // ── Constructor ──────────────────────────────────────────────
    public MainViewModel()
    {
        SelectFolderCommand         = new RelayCommand(SelectFolder);
        // First Scan is enabled only when idle and no baseline exists, and Second Scan only when
        // idle and a baseline exists, so the two alternate.
        FirstScanCommand            = new RelayCommand(async () => await RunFirstScanAsync(),  () => !IsScanning && !_firstScanDone);
        SecondScanCommand           = new RelayCommand(async () => await RunSecondScanAsync(), () => !IsScanning &&  _firstScanDone);
        // Cancel is only enabled while a scan runs.
        CancelCommand               = new RelayCommand(CancelScan, () => IsScanning);
        // Passing null as the change type means no change-type filter is applied in
        // ApplyFilterAndSearch.
        ShowAllCommand              = new RelayCommand(() => SetFilter(null,                   "All Changes"));
        ShowAddedCommand            = new RelayCommand(() => SetFilter(ChangeType.Added,        "Added Only"));
        ShowDeletedCommand          = new RelayCommand(() => SetFilter(ChangeType.Deleted,      "Deleted Only"));
        ShowModifiedCommand         = new RelayCommand(() => SetFilter(ChangeType.Modified,     "Modified Only"));
        // ◀ / ▶ and Shift+Left / Shift+Right step through search matches across BOTH file and registry results.
        FileNextPageCommand         = new RelayCommand(() => AdvanceMatch(+1));
        FilePreviousPageCommand     = new RelayCommand(() => AdvanceMatch(-1));
        RegistryNextPageCommand     = new RelayCommand(() => AdvanceMatch(+1));
        RegistryPreviousPageCommand = new RelayCommand(() => AdvanceMatch(-1));
        TreeViewCommand             = new RelayCommand(() => IsTreeView = true);
        PathViewCommand             = new RelayCommand(() => IsTreeView = false);

        ExportCommand               = new RelayCommand(ExportResults);
        HelpCommand                 = new RelayCommand(ShowHelp);
        // Only the log is cleared here; results and snapshots are left alone.
        ClearLogsCommand            = new RelayCommand(() => EventLogs.Clear());
        ClearAllCommand             = new RelayCommand(ClearAll);
        SettingsCommand             = new RelayCommand(ShowSettings);

        // Load persisted exclusion settings so they are picked up by every new scan.
        LoadExclusions();
    }

    /// <summary>
    /// Loads the saved exclusion settings and applies them to both scanners.
    /// Called once at startup.
    /// </summary>
    private void LoadExclusions()
    {
        // The loaded settings replace the in-memory copy and are pushed into both scanners, so the
        // very first scan already respects them.
        _exclusions = ExclusionSettings.Load();
        _fileSvc.ApplyExclusions(_exclusions);
        _regSvc.ApplyExclusions(_exclusions);
    }

    private void ShowSettings()
    {
        // The dialog is given the current in-memory exclusions and is owned by the main window, so
        // it stays modal over it.
        var win = new FolderRegistryScanner.Views.SettingsWindow(_exclusions)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Nothing changes unless the dialog was confirmed and produced a result, so the previous
        // exclusions remain active.
        if (win.ShowDialog() != true || win.Result == null) return;

        // The new settings reach both scanners immediately but only affect snapshots taken from
        // now on.
        _exclusions = win.Result;
        _fileSvc.ApplyExclusions(_exclusions);
        _regSvc.ApplyExclusions(_exclusions);

        AddLog(LogLevel.Success,
            $"Exclusions saved. Folders: {_exclusions.FolderExclusions.Count}  " +
            $"Files: {_exclusions.FileExclusions.Count}  " +
            $"Registry: {_exclusions.RegistryKeyExclusions.Count}",
            ExclusionSettings.LastSavedPath);

        // A baseline already taken under the old exclusions would be compared with a snapshot
        // taken under the new ones, which is why re-baselining is suggested.
        if (_firstScanDone)
            AddLog(LogLevel.Warning,
                "New exclusions apply from the next scan. Run First Scan again to re-baseline.",
                string.Empty);
    }

    // ── Folder selection ─────────────────────────────────────────
    private void SelectFolder()
    {
        // Starts the dialog at the root of the drive holding the system folder, for example C:\
        // when that folder lives under C:\Windows. The literal is used only if GetPathRoot returns
        // null.
        string defaultDir = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\";
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title            = "Select folder to scan",
            InitialDirectory = defaultDir,
            Multiselect      = false
        };
        // The selected path changes only when the dialog returns true, so cancelling keeps the
        // previous folder.
        if (dlg.ShowDialog() == true)
            SelectedFolderPath = dlg.FolderName;
    }

    // ── First Scan ───────────────────────────────────────────────
    private async Task RunFirstScanAsync()
    {
        // Stops before any state is touched when neither a folder nor a hive is chosen.
        if (!ValidateSelection()) return;

        _cts = new CancellationTokenSource();
        IsScanning = true;
        ProgressIndeterminate = true;
        ProgressValue = 0;
        StatusMessage = "Running First Scan…";

        // Old Second Scan results are cleared so they do not sit beside a new baseline.
        // BuildMatchList then runs over the emptied lists, dropping any stale match list and
        // setting the label to "0 / 0" if a query is still typed.
        _allFileResults.Clear();
        _allRegResults.Clear();
        FileResults.Clear();
        RegistryResults.Clear();
        FileTreeRoots.Clear();
        RegistryTreeRoots.Clear();
        BuildMatchList();
        AddedCount = DeletedCount = ModifiedCount = 0;
        FilePageInfo = "Page 0 / 0";
        RegistryPageInfo = "Page 0 / 0";

        AddLog(LogLevel.Info, "First scan started.");
        try
        {
            var ct       = _cts.Token;
            // Progress<T> captures the UI thread's context when it is constructed here, so reports
            // raised from the background scan run back on the UI thread when they set
            // CurrentOperation.
            var progress = new Progress<string>(p => CurrentOperation = p);

            // Take file snapshot in background
            Dictionary<string, (long, DateTime)>? fileSnap = null;
            // With no folder chosen, fileSnap stays null and is stored as null, so the next Second
            // Scan skips the file comparison.
            if (!string.IsNullOrWhiteSpace(SelectedFolderPath))
            {
                StatusMessage = "Scanning files…";
                // Passing the token to Task.Run as well means a cancel before the task starts
                // throws OperationCanceledException, which is handled by the catch below.
                fileSnap = await Task.Run(
                    () => _fileSvc.TakeSnapshot(SelectedFolderPath, progress, ct), ct);
            }

            // CHECK CANCELLATION — bail out before touching state if the user
            // pressed Cancel while the file scan was still running. Without
            // this, a cancelled First Scan would still be marked as done, so
            // the next "Second Scan" would report every non-excluded entry
            // as Deleted or Modified.
            if (ct.IsCancellationRequested)
            {
                StatusMessage = "First scan cancelled.";
                CurrentOperation = string.Empty;
                _firstScanDone = false;
                AddLog(LogLevel.Warning, "First scan was cancelled.");
                return;
            }

            // Take registry snapshot in background
            Dictionary<string, string>? regSnap = null;
            // The hive list is captured once, and the same list object becomes _snapHives1 on
            // success.
            var selectedHives = GetSelectedHives();
            if (selectedHives.Count > 0)
            {
                StatusMessage = "Scanning registry…";
                regSnap = await Task.Run(
                    () => _regSvc.TakeSnapshot(selectedHives, progress, ct), ct);
            }

            // This second check covers a cancel pressed while the registry scan was running.
            if (ct.IsCancellationRequested)
            {
                StatusMessage = "First scan cancelled.";
                CurrentOperation = string.Empty;
                _firstScanDone = false;
                AddLog(LogLevel.Warning, "First scan was cancelled.");
                return;
            }

            // The baseline fields are committed only after both scans finish without cancellation,
            // so a partial baseline is never stored.
            _fileSnap1   = fileSnap;
            _regSnap1    = regSnap;
            _snapFolder1 = SelectedFolderPath;
            _snapHives1  = selectedHives;
            _firstScanDone = true;
            StatusMessage  = "First scan complete.";
            CurrentOperation = string.Empty;

            // Log summary counts so the log tab is never empty / confusing
            AddLog(LogLevel.Info,
                $"File entries:     {fileSnap?.Count ?? 0}");
            AddLog(LogLevel.Info,
                $"Registry entries: {regSnap?.Count ?? 0}");
            AddLog(LogLevel.Success,
                "First scan completed successfully.");

            // The finally block runs only after this modal box is closed, so IsScanning stays true
            // until then.
            MessageBox.Show(
                "First scan completed successfully!\n\n" +
                "Please make changes to the system (install software, modify files/registry, etc.), " +
                "then click 'Second Scan' to detect changes.",
                "First Scan Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation surfaces as an exception, either from Task.Run or from the
            // scanner itself, rather than through the explicit checks above.
            StatusMessage = "First scan cancelled.";
            CurrentOperation = string.Empty;
            _firstScanDone = false;
            AddLog(LogLevel.Warning, "First scan was cancelled.");
        }
        catch (Exception ex)
        {
            // A failure leaves _firstScanDone false and leaves the baseline fields untouched,
            // because the commit only happens after both scans succeed.
            StatusMessage = $"Error during first scan: {ex.Message}";
            AddLog(LogLevel.Error, "First scan error.", ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns after cancellation, so the
            // command predicates are re-enabled.
            IsScanning = false;
            ProgressIndeterminate = false;
        }
    }

    // ── Second Scan ──────────────────────────────────────────────
    private async Task RunSecondScanAsync()
    {
        // No selection check is made here, because the scope comes from the stored _snapFolder1
        // and _snapHives1 rather than from the current UI selection.
        _cts = new CancellationTokenSource();
        IsScanning = true;
        ProgressIndeterminate = true;
        StatusMessage = "Running Second Scan…";

        AddLog(LogLevel.Info, "Second scan started.");
        try
        {
            var ct       = _cts.Token;
            var progress = new Progress<string>(p => CurrentOperation = p);
            // Collects the results of both comparisons before they are split by item type.
            var allResults = new List<ScanItem>();

            // File comparison
            if (_fileSnap1 != null && !string.IsNullOrWhiteSpace(_snapFolder1))
            {
                StatusMessage = "Scanning files…";
                var snap2 = await Task.Run(
                    () => _fileSvc.TakeSnapshot(_snapFolder1, progress, ct), ct);

                // CHECK CANCELLATION — each comparison is its own guarded block.
                if (ct.IsCancellationRequested)
                {
                    StatusMessage = "Second scan cancelled.";
                    CurrentOperation = string.Empty;
                    AddLog(LogLevel.Warning, "Second scan was cancelled.");
                    return;
                }

                // The comparison runs on the UI thread after the await, because only the snapshot
                // itself is moved onto Task.Run.
                var fileResults = _fileSvc.Compare(_fileSnap1, snap2);
                allResults.AddRange(fileResults);
            }

            // Registry comparison
            if (_regSnap1 != null)
            {
                StatusMessage = "Scanning registry…";
                var snap2 = await Task.Run(
                    () => _regSvc.TakeSnapshot(_snapHives1, progress, ct), ct);

                if (ct.IsCancellationRequested)
                {
                    StatusMessage = "Second scan cancelled.";
                    CurrentOperation = string.Empty;
                    AddLog(LogLevel.Warning, "Second scan was cancelled.");
                    return;
                }

                var regResults = _regSvc.Compare(_regSnap1, snap2);
                allResults.AddRange(regResults);
            }

            // Anything whose type is not Registry goes to the file list, so the two lists together
            // hold every result exactly once.
            _allFileResults = allResults.Where(x => x.ItemType != ItemType.Registry).ToList();
            _allRegResults  = allResults.Where(x => x.ItemType == ItemType.Registry).ToList();

            // Each count is taken over every result, so Added, Deleted and Modified together cover
            // every result that carries one of those three change types.
            AddedCount    = allResults.Count(x => x.ChangeType == ChangeType.Added);
            DeletedCount  = allResults.Count(x => x.ChangeType == ChangeType.Deleted);
            ModifiedCount = allResults.Count(x => x.ChangeType == ChangeType.Modified);

            // Resets the view to "All Changes" on page 1, rebuilds matches for any query still
            // typed, and fills both visible collections.
            SetFilter(null, "All Changes");

            // Intelligent tab selection: if there are registry changes but no file changes, show registry tab
            if (_allRegResults.Count > 0 && _allFileResults.Count == 0)
            {
                SelectedTabIndex = 1; // Registry tab
            }
            else
            {
                SelectedTabIndex = 0; // File tab (default)
            }

            // Goes through the setter, so path view is shown and the trees are rebuilt from the
            // new pages.
            IsTreeView = false;
            StatusMessage = $"Second scan complete : {allResults.Count} changes found. Click First Scan to begin a new cycle.";
            CurrentOperation = string.Empty;

            // Allow user to run a new First Scan
            _firstScanDone = false;

            AddLog(LogLevel.Info, $"File changes:     {_allFileResults.Count}");
            AddLog(LogLevel.Info, $"Registry changes: {_allRegResults.Count}");
            AddLog(LogLevel.Success,
                $"Second scan done. Added:{AddedCount}  Deleted:{DeletedCount}  Modified:{ModifiedCount}");

            MessageBox.Show(
                $"Second scan completed successfully!\n\n" +
                $"Changes detected:\n" +
                $"  ➕ Added:    {AddedCount}\n" +
                $"  ➖ Deleted:  {DeletedCount}\n" +
                $"  ✏ Modified: {ModifiedCount}\n" +
                $"  📋 Total:    {allResults.Count}\n\n" +
                $"Click 'First Scan' to begin a new scan cycle.",
                "Second Scan Complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves _firstScanDone true and the previous result lists untouched, so
            // Second Scan can be run again against the same baseline.
            StatusMessage = "Second scan cancelled.";
            CurrentOperation = string.Empty;
            AddLog(LogLevel.Warning, "Second scan was cancelled.");
        }
        catch (Exception ex)
        {
            // As with cancellation, the baseline survives an error and Second Scan stays
            // available.
            StatusMessage = $"Error during second scan: {ex.Message}";
            AddLog(LogLevel.Error, "Second scan error.", ex.Message);
        }
        finally
        {
            IsScanning = false;
            ProgressIndeterminate = false;
        }
    }

    // ── Filter ───────────────────────────────────────────────────
    private void SetFilter(ChangeType? filter, string label)
    {
        _activeFilter = filter;
        ActiveFilterLabel = label;
        // Both pages go back to 1 so the new filter starts on its first page. ApplyFilterAndSearch
        // then clamps them if needed.
        _filePage   = 1;

        // Rebuild the match list for the query that stays. It clears the highlight on the full
        // result lists, not only the visible page, so a row that left the page cannot keep
        // IsCurrentMatch set.
        BuildMatchList();

        _regPage    = 1;
        ApplyFilterAndSearch();
    }

    private void ApplyFilterAndSearch()
    {
        // The query and each field are lowercased before Contains, which makes this a
        // case-insensitive substring test, so "Temp" matches a path such as C:\TEMP\a.log.
        var q = _searchQuery.Trim().ToLowerInvariant();

        // Apply to file results
        IEnumerable<ScanItem> fileFiltered = _allFileResults;
        if (_activeFilter != null) fileFiltered = fileFiltered.Where(x => x.ChangeType == _activeFilter);
        // File rows are matched on path and old or new value. Registry rows below are matched on
        // the value name as well.
        if (!string.IsNullOrEmpty(q))
            fileFiltered = fileFiltered.Where(x =>
                x.ItemPath.ToLowerInvariant().Contains(q) ||
                x.OldValue.ToLowerInvariant().Contains(q) ||
                x.NewValue.ToLowerInvariant().Contains(q));

        // The query is materialized once so that RefreshPage can both count the items and page
        // through them.
        var fileList = fileFiltered.ToList();

        // Apply to registry results
        IEnumerable<ScanItem> regFiltered = _allRegResults;
        if (_activeFilter != null) regFiltered = regFiltered.Where(x => x.ChangeType == _activeFilter);
        if (!string.IsNullOrEmpty(q))
            regFiltered = regFiltered.Where(x =>
                x.ItemPath.ToLowerInvariant().Contains(q) ||
                x.ValueName.ToLowerInvariant().Contains(q) ||
                x.OldValue.ToLowerInvariant().Contains(q) ||
                x.NewValue.ToLowerInvariant().Contains(q));
        var regList = regFiltered.ToList();

        // Page display
        RefreshPage(fileList, FileResults, _filePage, out int fp, out _filePage);
        FilePageInfo = $"Page {_filePage} / {Math.Max(1, fp)}";

        RefreshPage(regList, RegistryResults, _regPage, out int rp, out _regPage);
        RegistryPageInfo = $"Page {_regPage} / {Math.Max(1, rp)}";

        // Trees are only rebuilt while tree view is shown; switching to tree view rebuilds them
        // through the IsTreeView setter.
        if (_isTreeView) RebuildTrees();
    }

    /// <summary>
    /// For example, 250,000 items give 3 pages of PageSize 100,000. A request for page 5 is clamped
    /// to 3, which shows items 200,000 to 249,999. An empty source still reports 1 page and leaves
    /// the target empty.
    /// </summary>
    private static void RefreshPage(
        List<ScanItem> source,
        ObservableCollection<ScanItem> target,
        int requestedPage,
        out int totalPages,
        out int actualPage)
    {
        // Dividing by a double keeps the fraction, so Ceiling rounds a partial last page up
        // instead of dropping it.
        totalPages  = (int)Math.Ceiling(source.Count / (double)PageSize);
        if (totalPages == 0) totalPages = 1;
        actualPage  = Math.Clamp(requestedPage, 1, totalPages);

        // The target is cleared and refilled one item at a time, and each Add raises its own
        // collection change.
        target.Clear();
        foreach (var item in source.Skip((actualPage - 1) * PageSize).Take(PageSize))
            target.Add(item);
    }

    /// <summary>
    /// Builds the match list from the full result lists, not from the visible page. It compares
    /// path, value name, old and new values, and hive, using the same lowercase substring test as
    /// the filter.
    /// </summary>
    private void BuildMatchList()
    {
        // Always clear the old highlight first so a query that no longer
        // matches doesn't leave a stale highlighted row behind.
        foreach (var x in _allFileResults.Concat(_allRegResults)) x.IsCurrentMatch = false;

        var q = _searchQuery.Trim().ToLowerInvariant();
        // A blank query clears the matches, the index and the label, and returns before any
        // scanning is done.
        if (string.IsNullOrEmpty(q)) { _searchMatches.Clear(); _matchIndex = -1; MatchLabel = string.Empty; return; }

        var all = _allFileResults.Concat(_allRegResults).ToList();
        _searchMatches = all.Where(x =>
            x.ItemPath.ToLowerInvariant().Contains(q) ||
            x.ValueName.ToLowerInvariant().Contains(q) ||
            x.OldValue.ToLowerInvariant().Contains(q) ||
            x.NewValue.ToLowerInvariant().Contains(q) ||
            x.Hive.ToLowerInvariant().Contains(q)).ToList();

        // No match is current yet; for example, four hits give the label "0 / 4" until
        // AdvanceMatch picks one.
        _matchIndex = -1;
        MatchLabel  = _searchMatches.Count > 0 ? $"0 / {_searchMatches.Count}" : "0 / 0";
    }

    /// <summary>
    /// Steps to the next (+1) or previous (-1) search match.
    ///
    /// The highlight of the match being left is cleared before the cursor
    /// moves, so only the newly-selected match is ever highlighted.
    ///
    /// Once the last (forward) or first (backward) match has been reached,
    /// the user is asked whether to search again. If not, the search ends and
    /// all match highlights are cleared.
    /// </summary>
    private void AdvanceMatch(int direction)
    {
        // With no matches, the label is blank for an empty query and "0 / 0" otherwise, and no
        // highlight is set.
        if (_searchMatches.Count == 0) { MatchLabel = string.IsNullOrEmpty(_searchQuery.Trim()) ? string.Empty : "0 / 0"; return; }

        // Clear the highlight on the item being left BEFORE moving.
        if (_matchIndex >= 0 && _matchIndex < _searchMatches.Count)
            _searchMatches[_matchIndex].IsCurrentMatch = false;

        // Reached the end (last match going forward, or first going backward)
        if (_matchIndex >= 0)
        {
            // For example, with 5 matches and the cursor on index 4, a forward step counts as the
            // end and shows the prompt instead of wrapping silently.
            bool atEnd = (direction > 0 && _matchIndex == _searchMatches.Count - 1) ||
                         (direction < 0 && _matchIndex == 0);
            if (atEnd)
            {
                // Ask the user whether to go around again from the other end
                var result = MessageBox.Show(
                    "Search completed. Do you want to search again?",
                    "Search Completed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Restart from the opposite end and keep searching
                    _matchIndex = direction > 0 ? 0 : _searchMatches.Count - 1;
                }
                else
                {
                    // User declined — end the search entirely and clear all
                    // highlights, then clear the query and refresh the rows.
                    foreach (var x in _searchMatches) x.IsCurrentMatch = false;
                    _searchMatches.Clear();
                    _matchIndex = -1;
                    MatchLabel  = string.Empty;

                    // The field is written directly and the change is announced by hand, bypassing
                    // the SearchQuery setter so that its rebuild and auto-select do not run.
                    // ApplyFilterAndSearch then restores the unsearched rows.
                    _searchQuery = string.Empty;
                    OnPropertyChanged(nameof(SearchQuery));
                    ApplyFilterAndSearch();
                    return;
                }
            }
            else
            {
                // A normal step one match forward or back from the current one.
                _matchIndex += direction;
                if (_matchIndex >= _searchMatches.Count) _matchIndex = 0;
                if (_matchIndex < 0)                      _matchIndex = _searchMatches.Count - 1;
            }
        }
        else
        {
            // No match is current yet. Stepping forward from -1 gives 0, and stepping back gives
            // -2, which wraps to the last match.
            _matchIndex += direction;
            if (_matchIndex >= _searchMatches.Count) _matchIndex = 0;
            if (_matchIndex < 0)                      _matchIndex = _searchMatches.Count - 1;
        }

        // Highlight exactly one match — the new one.
        _searchMatches[_matchIndex].IsCurrentMatch = true;
        // The label is one-based, so index 2 of 7 shows "3 / 7".
        MatchLabel = $"{_matchIndex + 1} / {_searchMatches.Count}";
    }

    // ── Tree Views ───────────────────────────────────────────────
    private void RebuildTrees()
    {
        // Build the trees on the UI thread
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            BuildFileTree();
            BuildRegistryTree();
        });
    }

    /// <summary>
    /// Builds the tree from FileResults, so it only covers the current filtered page.
    /// </summary>
    private void BuildFileTree()
    {
        FileTreeRoots.Clear();
        var items = FileResults.ToList();
        if (!items.Any()) return;

        // Collect unique top-level drive/root segments (e.g. "C:")
        // and build a tree keyed by path segments.
        var nodeCache = new Dictionary<string, TreeNodeItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            var full = item.ItemPath;
            // Splits on both separators and drops empty pieces, so C:\Temp\a.txt becomes "C:",
            // "Temp" and "a.txt".
            var segments = full.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            TreeNodeItem? parent = null;
            var accumulated = "";
            for (int depth = 0; depth < segments.Length; depth++)
            {
                // Folder keys keep a trailing backslash: "C:\" at depth 0, then "C:\Temp\". The
                // case-insensitive cache merges "C:\TEMP\" with "C:\Temp\" into one node.
                accumulated = depth == 0 ? segments[depth] + "\\" : accumulated + segments[depth] + (depth < segments.Length - 1 ? "\\" : "");
                bool isLast = depth == segments.Length - 1;

                // The last segment always becomes a new leaf that is never cached, so two results
                // with the same path appear as two sibling leaves.
                if (isLast)
                {
                    var leaf = new TreeNodeItem
                    {
                        Name = segments[depth],
                        FullPath = full,
                        ChangeType = item.ChangeType.ToString(),
                        OldValue = item.OldValue,
                        NewValue = item.NewValue,
                        Timestamp = item.TimestampDisplay,
                        IsLeaf = true
                    };
                    // A path with a single segment has no parent and becomes a root-level leaf.
                    if (parent == null) FileTreeRoots.Add(leaf);
                    else parent.Children.Add(leaf);
                }
                else
                {
                    // Intermediate folder nodes are looked up by accumulated path, so entries
                    // under the same folder share one parent node.
                    if (!nodeCache.TryGetValue(accumulated, out var existing))
                    {
                        existing = new TreeNodeItem { Name = segments[depth], FullPath = accumulated, IsLeaf = false };
                        nodeCache[accumulated] = existing;
                        if (parent == null) FileTreeRoots.Add(existing);
                        else parent.Children.Add(existing);
                    }
                    parent = existing;
                }
            }
        }
    }

    /// <summary>
    /// Unlike the file tree, every key segment, including the last one, becomes a folder node, and
    /// the value is appended beneath it as a separate leaf.
    /// </summary>
    private void BuildRegistryTree()
    {
        RegistryTreeRoots.Clear();
        var items = RegistryResults.ToList();
        if (!items.Any()) return;

        var nodeCache = new Dictionary<string, TreeNodeItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            // Path e.g. "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\..."
            var hive    = item.Hive.Trim('\\');
            var keyPath = item.ItemPath.Trim('\\');
            // For example, hive HKEY_CURRENT_USER with key path Software\App gives
            // HKEY_CURRENT_USER\Software\App and three segments, while an empty key path leaves
            // the hive on its own.
            var full    = string.IsNullOrEmpty(keyPath) ? hive : hive + "\\" + keyPath;
            var segments = full.Split('\\', StringSplitOptions.RemoveEmptyEntries);

            TreeNodeItem? parent = null;
            var accumulated = "";
            foreach (var seg in segments)
            {
                // Registry keys are joined without a trailing backslash, unlike the folder keys in
                // BuildFileTree.
                accumulated = string.IsNullOrEmpty(accumulated) ? seg : accumulated + "\\" + seg;
                if (!nodeCache.TryGetValue(accumulated, out var existing))
                {
                    existing = new TreeNodeItem { Name = seg, FullPath = accumulated, IsLeaf = false };
                    nodeCache[accumulated] = existing;
                    if (parent == null) RegistryTreeRoots.Add(existing);
                    else parent.Children.Add(existing);
                }
                parent = existing;
            }

            // Append value/change node as a leaf
            if (parent != null)
            {
                var leaf = new TreeNodeItem
                {
                    Name       = string.IsNullOrEmpty(item.ValueName) ? "(Default)" : item.ValueName,
                    FullPath   = full,
                    ChangeType = item.ChangeType.ToString(),
                    OldValue   = item.OldValue,
                    NewValue   = item.NewValue,
                    Timestamp  = item.TimestampDisplay,
                    IsLeaf     = true
                };
                parent.Children.Add(leaf);
            }
        }
    }

    // ── Misc commands ────────────────────────────────────────────
    private void CancelScan()
    {
        // This only signals the token; the scan methods notice it through their checks or through
        // OperationCanceledException. _cts is null if no scan has started yet.
        _cts?.Cancel();
        AddLog(LogLevel.Warning, "Scan cancellation requested.");
    }

    private void ExportResults()
    {
        // The suggested file name carries the local time as year, month, day, then hour, minute
        // and second.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
            FileName = $"ScanResults_{DateTime.Now:yyyyMMdd_HHmmss}",
            InitialDirectory = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Doubles embedded quotes, and each field is wrapped in quotes below, so a value
            // containing "x" is written as ""x"" inside its quotes.
            static string Csv(string? value) => (value ?? string.Empty).Replace("\"", "\"\"");

            var sb = new StringBuilder();
            sb.AppendLine("Type,ChangeType,Path,OldValue,NewValue,Hive,ValueName,Timestamp");
            // Exports every result from the last Second Scan, file results first, regardless of
            // the active filter, search or page.
            foreach (var item in _allFileResults.Concat(_allRegResults))
                sb.AppendLine($"\"{item.ItemType}\",\"{item.ChangeType}\",\"{Csv(item.ItemPath)}\",\"{Csv(item.OldValue)}\",\"{Csv(item.NewValue)}\",\"{Csv(item.Hive)}\",\"{Csv(item.ValueName)}\",\"{Csv(item.TimestampDisplay)}\"");

            // A write failure is caught below, logged and shown to the user; no partial success is
            // reported.
            File.WriteAllText(dlg.FileName, sb.ToString());
            AddLog(LogLevel.Success, $"Results exported to {dlg.FileName}");
            MessageBox.Show("Export completed successfully!", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AddLog(LogLevel.Error, "Export failed.", ex.Message);
            MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearAll()
    {
        // Does nothing during a scan, so running tasks cannot later write into state that has just
        // been reset.
        if (IsScanning) return;

        // Clear snapshots and results
        _fileSnap1 = null;
        _regSnap1  = null;
        _firstScanDone = false;
        _allFileResults.Clear();
        _allRegResults.Clear();
        FileResults.Clear();
        RegistryResults.Clear();
        FileTreeRoots.Clear();
        RegistryTreeRoots.Clear();

        // Reset counts
        AddedCount = DeletedCount = ModifiedCount = 0;

        // Clear filter and search
        _activeFilter = null;
        // Written directly with a manual notification, bypassing the setter's filter and
        // auto-select. BuildMatchList then clears the match list and label.
        _searchQuery = string.Empty;
        OnPropertyChanged(nameof(SearchQuery));
        BuildMatchList();
        ActiveFilterLabel = "All Changes";

        // Reset pagination
        _filePage = 1;
        _regPage = 1;
        FilePageInfo = "Page 0 / 0";
        RegistryPageInfo = "Page 0 / 0";

        // Clear folder selection and all checkboxes
        SelectedFolderPath = string.Empty;
        // Goes through the setter, which clears all five hive checkboxes as well.
        IsAllSelected = false;

        // Reset status
        StatusMessage = "Ready : select a folder and/or registry hives, then click First Scan.";
        CurrentOperation = string.Empty;
        ProgressValue = 0;

        // Clear log entries
        EventLogs.Clear();

        AddLog(LogLevel.Info, "Application reset. Ready for a new scan.");
    }

    private void ShowHelp()
    {
        var win = new FolderRegistryScanner.Views.HelpWindow
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        win.ShowDialog();
    }

    // ── Helpers ──────────────────────────────────────────────────
    private List<string> GetSelectedHives()
    {
        // Hives are listed in a fixed order, and this list becomes the stored baseline scope on a
        // successful First Scan.
        var list = new List<string>();
        if (IsHKCRSelected) list.Add("HKEY_CLASSES_ROOT");
        if (IsHKCUSelected) list.Add("HKEY_CURRENT_USER");
        if (IsHKLMSelected) list.Add("HKEY_LOCAL_MACHINE");
        if (IsHKUSelected)  list.Add("HKEY_USERS");
        if (IsHKCCSelected) list.Add("HKEY_CURRENT_CONFIG");
        return list;
    }

    private bool ValidateSelection()
    {
        // Either a folder or at least one hive is enough to start a scan.
        bool folderOk   = !string.IsNullOrWhiteSpace(SelectedFolderPath);
        bool registryOk = GetSelectedHives().Count > 0;
        if (!folderOk && !registryOk)
        {
            MessageBox.Show("Please select a folder and/or at least one registry hive before scanning.",
                "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void AddLog(LogLevel level, string message, string details = "")
    {
        // Marshals the insert onto the UI thread, because the bound log collection belongs to it.
        // Nothing is logged when Application.Current is null.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            EventLogs.Insert(0, new EventLogEntry { Level = level, Message = message, Details = details });
        });
    }
}
