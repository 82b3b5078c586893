/*
 * Loads the saved colour theme at application startup, before the base startup logic runs.
 */
namespace FolderRegistryScanner {

    public partial class App : System.Windows.Application {

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            ThemeManager.LoadSaved();
            base.OnStartup(e);
        }
    }
}
