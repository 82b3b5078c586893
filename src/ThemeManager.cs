/*
 * Keeps one light or dark resource dictionary merged into the application resources and saves the
 * choice to a small JSON file in the user's roaming application data folder. LoadSaved applies the
 * saved theme at startup. Toggle flips the theme and saves it again. Current holds the last theme
 * applied.
 */
namespace FolderRegistryScanner
{
    public static class ThemeManager
    {
        private const string LightUri = "pack://application:,,,/Resources/LightTheme.xaml";
        private const string DarkUri  = "pack://application:,,,/Resources/DarkTheme.xaml";

        public static AppTheme Current { get; private set; }

        public static void Apply(AppTheme theme)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;

            var dict = new System.Windows.ResourceDictionary
            {
                Source = new System.Uri(theme == AppTheme.Dark ? DarkUri : LightUri)
            };

            // The theme dictionary lives at slot 0. The first call adds it, and later calls
            // replace it there instead of stacking another one.
            if (app.Resources.MergedDictionaries.Count == 0)
                app.Resources.MergedDictionaries.Add(dict);
            else
                app.Resources.MergedDictionaries[0] = dict;

            // This line is reached only after a dictionary is installed. With no running
            // Application the method returns early, and Current keeps its old value.
            Current = theme;
        }

        public static void Toggle() { Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark); Save(); }

        private static string SettingsPath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Solvelix Folder Registry Scanner", "theme.json");

        public static void Save()
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(SettingsPath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(SettingsPath, $"{{ \"Theme\": \"{(Current == AppTheme.Dark ? "Dark" : "Light")}\" }}");
            }
            catch { }
        }

        public static void LoadSaved()
        {
            try
            {
                if (System.IO.File.Exists(SettingsPath))
                {
                    var json = System.IO.File.ReadAllText(SettingsPath);
                    // This is a plain substring test. {"Theme": "Dark"} matches, while a missing
                    // or unreadable file, or any other content, falls through to Light below.
                    if (json.IndexOf("\"Dark\"", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    { Apply(AppTheme.Dark); return; }
                }
            }
            catch { }
            Apply(AppTheme.Light);
        }
    }
}
