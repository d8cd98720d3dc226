/*
 * Starts the app: registers the code pages that robocopy's output is read in, then applies the
 * saved or system language before the main window opens.
 */
using System.Windows;
using BackupManager.Core.Services;

namespace BackupManager;

public partial class App : Application
{
    public App()
    {
        Encodings.EnsureRegistered();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        LocalizationManager.Initialize();
        base.OnStartup(e);
    }
}
