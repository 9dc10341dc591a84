using System.Windows;
using BloodborneLauncher.Core;

namespace BloodborneLauncher;

/// <summary>
/// The start: the one-time migrations run before any window of the launcher opens (they show
/// their own progress windows), then the theme is merged and the main window shown.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // True when the copy under the new name was started in this one's place.
        if (LanternRename.Run(e.Args)) { Shutdown(); return; }

        if (Updater.OwnPackage is { } package && LayoutCleanup.Run(package) is { Count: > 0 } failed)
            MessageBox.Show("These old engine files could not be removed. Close whatever holds them and delete them by hand:\n\n"
                + string.Join("\n", failed), "Lantern Engine", MessageBoxButton.OK, MessageBoxImage.Warning);

        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Wpf.Ui;component/Theme.xaml") });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Launcher.xaml") });

        // A migration's window may have become the main window; MainWindow.Instance needs this one.
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
