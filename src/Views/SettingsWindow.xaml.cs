using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FolderRegistryScanner.Models;

namespace FolderRegistryScanner.Views
{
    /// <summary>
    /// The exclusion list editor.  Works on a copy of the settings and only
    /// writes them back out when the user presses Save — closing the window
    /// with the cross throws the copy away.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>The saved settings; null when the user cancels.</summary>
        public ExclusionSettings Result { get; private set; }

        private readonly System.Collections.ObjectModel.ObservableCollection<ExclusionItem> _folders =
            new System.Collections.ObjectModel.ObservableCollection<ExclusionItem>();
        private readonly System.Collections.ObjectModel.ObservableCollection<ExclusionItem> _files =
            new System.Collections.ObjectModel.ObservableCollection<ExclusionItem>();
        private readonly System.Collections.ObjectModel.ObservableCollection<ExclusionItem> _registry =
            new System.Collections.ObjectModel.ObservableCollection<ExclusionItem>();

        public SettingsWindow(ExclusionSettings current)
        {
            InitializeComponent();
            // Shrinks the window on small screens. Example: a 1366×728 work area gives a Width of
            // min(780, 1284) = 780 and a Height of min(720, 655.2) = 655.2.
            ClampToWorkArea();

            // Edits go to a clone, so the caller's settings stay untouched until Save. A null
            // argument starts the editor from the defaults.
            Fill(current?.Clone() ?? ExclusionSettings.Defaults());

            FolderList.ItemsSource   = _folders;
            FileList.ItemsSource     = _files;
            RegistryList.ItemsSource = _registry;

            // The path is shown so the user can see where the file will live.
            TxtSavePath.Text = "Saves to " + ExclusionSettings.TemplatePath;
        }

        private void ClampToWorkArea()
        {
            var wa = SystemParameters.WorkArea;
            MaxWidth  = wa.Width;
            MaxHeight = wa.Height;
            Width  = System.Math.Min(Width,  wa.Width  * 0.94);
            Height = System.Math.Min(Height, wa.Height * 0.90);
        }

        // ─────────────────────────────────────────────────────────────
        //  Loading / saving the lists
        // ─────────────────────────────────────────────────────────────

        /// <summary>Replaces everything shown in the three lists.</summary>
        private void Fill(ExclusionSettings s)
        {
            // Clearing first means a second Fill replaces the rows instead of appending to them.
            _folders.Clear(); _files.Clear(); _registry.Clear();
            foreach (string v in s.FolderExclusions)      _folders.Add(new ExclusionItem(v));
            foreach (string v in s.FileExclusions)        _files.Add(new ExclusionItem(v));
            foreach (string v in s.RegistryKeyExclusions) _registry.Add(new ExclusionItem(v));
        }

        /// <summary>
        /// Each click adds one empty row. Save copies every row's Value, including blank ones.
        /// </summary>
        private void AddFolder_Click(object sender, RoutedEventArgs e)   => _folders.Add(new ExclusionItem());
        private void AddFile_Click(object sender, RoutedEventArgs e)     => _files.Add(new ExclusionItem());
        private void AddRegistry_Click(object sender, RoutedEventArgs e) => _registry.Add(new ExclusionItem());

        /// <summary>
        /// Removes the row whose ✕ was clicked.  The ExclusionItem comes in via
        /// the button's Tag binding and we just find which collection holds it.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Each row's buttons carry that row's item in Tag. Any other sender is ignored.
            if (!(sender is Button b) || !(b.Tag is ExclusionItem item)) return;

            // Remove returns true when it found the item, so the search stops at the first list
            // that held it.
            if (_folders.Remove(item))   return;
            if (_files.Remove(item))     return;
            _registry.Remove(item);
        }

        /// <summary>Folder and file pick helpers.</summary>
        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is ExclusionItem item)) return;

            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select a folder to exclude",
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, and only true means a pick was made. Cancelling
            // leaves the row's value unchanged.
            if (dlg.ShowDialog() == true)
                item.Value = dlg.FolderName;
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is ExclusionItem item)) return;

            // Because CheckFileExists is false, the user can name a file that does not exist yet.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a file to exclude",
                Multiselect = false,
                CheckFileExists = false,
                Filter = "All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
                item.Value = dlg.FileName;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so this header is the drag handle. DragMove
            // throws unless the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The text boxes update on every keystroke, so each Value already holds what is typed.
            var s = new ExclusionSettings
            {
                FolderExclusions      = _folders.Select(i => i.Value).ToList(),
                FileExclusions        = _files.Select(i => i.Value).ToList(),
                RegistryKeyExclusions = _registry.Select(i => i.Value).ToList()
            };

            // If neither location could be written, tell the user rather than
            // silently closing the window.
            if (!s.Save())
            {
                MessageBox.Show(
                    this,
                    "Could not write the exclusion list to either location:\n\n"
                    + ExclusionSettings.TemplatePath + "\n"
                    + ExclusionSettings.UserPath     + "\n\n"
                    + "Check that one of these folders is writable.",
                    "Save Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning keeps the window open, so the user's edits are not lost.
                return;
            }

            // Result is set before DialogResult, because setting DialogResult closes the window
            // and the caller reads Result afterwards.
            Result = s;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Null tells the caller that nothing was saved.
            Result = null;
            DialogResult = false;
        }
    }
}
