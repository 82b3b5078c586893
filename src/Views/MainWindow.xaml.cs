/*
 * Code-behind for the main window that turns key presses and buttons into calls on the
 * MainViewModel held in DataContext. The preview handler maps Alt+letter to the registry hive
 * checkboxes. The bubbling KeyDown handler first checks F1, Ctrl+N, Ctrl+F and Esc, then Shift+key
 * shortcuts for commands, tabs and paging. Both handlers fetch the view model on each press and do
 * nothing without one, and both stand down during a scan, except for Esc.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Input;
using FolderRegistryScanner.ViewModels;

using System.Windows.Navigation;

namespace FolderRegistryScanner.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        UpdateThemeButton();
    }

    private void BtnThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Toggle();
        UpdateThemeButton();
    }

    private void UpdateThemeButton()
    {
        var isDark = ThemeManager.Current == AppTheme.Dark;
        // The label names the theme a click will switch to, so the dark theme shows the Light
        // option.
        TxtTheme.Text = isDark ? "☀ Light" : "🌙 Dark";
        BtnThemeToggle.ToolTip = isDark ? "Switch to Light theme" : "Switch to Dark theme";
    }

    private TextBox? FindSearchTextBox()
    {
        // The search box is found again on every key press. This returns null when no element with
        // that tag is loaded, and every caller checks for null.
        return FindVisualChildByTag(this, "SearchTextBox") as TextBox;
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it. It returns the first
    /// FrameworkElement whose Tag string equals the given tag, or null once the whole subtree has
    /// been searched.
    /// </summary>
    private static DependencyObject? FindVisualChildByTag(DependencyObject parent, string tag)
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.Tag?.ToString() == tag)
                return child;
            var result = FindVisualChildByTag(child, tag);
            if (result != null) return result;
        }
        return null;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        if (vm == null) return;
        // The key is not marked handled here, so Esc still reaches Window_KeyDown and can cancel
        // the scan.
        if (vm.IsScanning) return; // block all keys during scan

        
        // Alt+key checkbox shortcuts
        if (e.SystemKey == Key.None || (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            return;

        // While Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey.
        // A plain key therefore gives None and returns above, and Alt+Shift or Alt+Ctrl
        // combinations are ignored. For example, Alt+M flips IsHKLMSelected.
        switch (e.SystemKey)
        {
            case Key.A: vm.IsAllSelected  = !vm.IsAllSelected;  e.Handled = true; break;
            case Key.R: vm.IsHKCRSelected = !vm.IsHKCRSelected; e.Handled = true; break;
            case Key.M: vm.IsHKLMSelected = !vm.IsHKLMSelected; e.Handled = true; break;
            case Key.Y: vm.IsHKUSelected  = !vm.IsHKUSelected;  e.Handled = true; break;
            case Key.U: vm.IsHKCUSelected = !vm.IsHKCUSelected; e.Handled = true; break;
            case Key.C: vm.IsHKCCSelected = !vm.IsHKCCSelected; e.Handled = true; break;
        }
    }

    // ───── Window shortcuts ────────────────────────────────────────────────

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        if (vm == null) return;

        // While scanning only Esc is allowed
        if (vm.IsScanning && e.Key != Key.Escape) return;

        // The focus state is read before the shortcut checks because both the Esc branch and the
        // final guard depend on it.
        var searchBox = FindSearchTextBox();
        var searchFocused = searchBox?.IsFocused ?? false;

        // F1 = open Help
        if (e.Key == Key.F1)
        {
            OpenHelp();
            e.Handled = true;
            return;
        }

        // Ctrl+N = Clear all
        if (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            // CanExecute is checked first, so a disabled command does nothing, yet the key is
            // still marked handled and goes no further.
            if (vm.ClearAllCommand.CanExecute(null))
                vm.ClearAllCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+F = Focus and select all in search box
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            searchBox?.Focus();
            searchBox?.SelectAll();
            e.Handled = true;
            return;
        }

        // Esc = Clear search (if focused) or Cancel (if idle)
        if (e.Key == Key.Escape)
        {
            // With the search box focused, Esc clears the query and moves focus to the window.
            // Otherwise it runs CancelCommand, which during a scan is the only key that gets this
            // far.
            if (searchFocused)
            {
                vm.SearchQuery = string.Empty;
                this.Focus(); // Defocus the search box
            }
            else
            {
                if (vm.CancelCommand.CanExecute(null))
                    vm.CancelCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        // ── Remaining shortcuts only fire when search box is NOT focused ──
        if (searchFocused) return;

        // Each flag tests one bit, so the switch below fires only when Shift is held without Ctrl
        // and Alt. For example, Ctrl+Shift+E does not export.
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift)   == ModifierKeys.Shift;
        var ctrl  = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var alt   = (Keyboard.Modifiers & ModifierKeys.Alt)     == ModifierKeys.Alt;
        if (shift && !ctrl && !alt)
        {
            // This is reached only while the search box is unfocused, so capitals and symbols
            // typed there are never taken as shortcuts. Digits and plus/minus accept both main-row
            // and keypad keys.
            switch (e.Key)
            {
                case Key.B:                    if (vm.SelectFolderCommand.CanExecute(null))    vm.SelectFolderCommand.Execute(null);    e.Handled = true; return;
                case Key.D1: case Key.NumPad1: if (vm.FirstScanCommand.CanExecute(null))       vm.FirstScanCommand.Execute(null);       e.Handled = true; return;
                case Key.D2: case Key.NumPad2: if (vm.SecondScanCommand.CanExecute(null))      vm.SecondScanCommand.Execute(null);      e.Handled = true; return;
                // The tabs are set directly rather than through a command, so no CanExecute check
                // applies.
                case Key.F:                    vm.SelectedTabIndex = 0;                                                                  e.Handled = true; return;
                case Key.R:                    vm.SelectedTabIndex = 1;                                                                  e.Handled = true; return;
                case Key.A:                 if (vm.ShowAllCommand.CanExecute(null))         vm.ShowAllCommand.Execute(null);         e.Handled = true; return;
                case Key.M:             if (vm.ShowModifiedCommand.CanExecute(null))    vm.ShowModifiedCommand.Execute(null);    e.Handled = true; return;
                case Key.Add: case Key.OemPlus: if (vm.ShowAddedCommand.CanExecute(null))       vm.ShowAddedCommand.Execute(null);       e.Handled = true; return;
                case Key.Subtract: case Key.OemMinus: if (vm.ShowDeletedCommand.CanExecute(null))     vm.ShowDeletedCommand.Execute(null);     e.Handled = true; return;
                case Key.T:            if (vm.TreeViewCommand.CanExecute(null))        vm.TreeViewCommand.Execute(null);        e.Handled = true; return;
                case Key.P:                if (vm.PathViewCommand.CanExecute(null))        vm.PathViewCommand.Execute(null);        e.Handled = true; return;
                case Key.Left:  if (vm.FilePreviousPageCommand.CanExecute(null)) vm.FilePreviousPageCommand.Execute(null); e.Handled = true; return;
                case Key.Right:      if (vm.FileNextPageCommand.CanExecute(null))     vm.FileNextPageCommand.Execute(null);     e.Handled = true; return;
                case Key.E:                 if (vm.ExportCommand.CanExecute(null))          vm.ExportCommand.Execute(null);          e.Handled = true; return;
                case Key.C: if (vm.ClearAllCommand.CanExecute(null))       vm.ClearAllCommand.Execute(null);       e.Handled = true; return;
                // Shift+Up does the same as the collapse button.
                case Key.Up:  CollapseAllItems(FileTreeView); CollapseAllItems(RegistryTreeView); e.Handled = true; return;
            }
        }
    }

    private void OpenHelp()
    {
        // Setting Owner ties the dialog to this window. ShowDialog blocks until the dialog closes.
        var win = new HelpWindow { Owner = this };
        win.ShowDialog();
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        CollapseAllItems(FileTreeView);
        CollapseAllItems(RegistryTreeView);
    }

    private void CollapseAllItems(TreeView treeView)
    {
        // Only top-level items that already have generated containers are collapsed.
        // ContainerFromItem returns null for the rest, and they are skipped.
        foreach (var item in treeView.Items)
        {
            if (treeView.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi)
            {
                CollapseTreeViewItem(tvi);
            }
        }
    }

    /// <summary>
    /// Descendants are collapsed before the item itself, so nested branches stay closed when the
    /// item is expanded again.
    /// </summary>
    private void CollapseTreeViewItem(TreeViewItem item)
    {
        foreach (var subItem in item.Items)
        {
            if (item.ItemContainerGenerator.ContainerFromItem(subItem) is TreeViewItem subTvi)
            {
                CollapseTreeViewItem(subTvi);
            }
        }
        item.IsExpanded = false;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Setting UseShellExecute to true lets the operating system open the URL in its default
        // handler instead of treating the address as an executable to run.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

}
