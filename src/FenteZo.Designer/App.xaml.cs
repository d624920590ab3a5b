/*
 * Starts the WPF designer by setting up error logging under the user's local application data
 * folder, installing global handlers and editor tab behaviour, then loading settings to apply the
 * theme and install the bundled standard function library. Unhandled exceptions on the UI thread
 * are then logged and shown to the user in a message box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using FenteZo.Core.Services.Diagnostics;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;

namespace FenteZo.Designer
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ErrorLog.Configure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenteZo", "Designer", "Logs"), "Designer");
            ErrorLog.InstallGlobalHandlers();
            EditorTabBehavior.RegisterGlobally();

            AppSettings settings = AppSettings.Load();
            ThemeService.Apply(settings.Theme);
            InstallStandardLibrary(settings);

            bool showingError = false;
            DispatcherUnhandledException += (_, ex) =>
            {
                // Marking the exception handled keeps the application running instead of
                // terminating it.
                ex.Handled = true;
                ErrorLog.Write("UI", ex.Exception);
                // While a message box is already open, further exceptions are only logged, so
                // dialogs do not stack up.
                if (showingError)
                {
                    return;
                }
                showingError = true;
                try
                {
                    MessageBox.Show("An unexpected error occurred:\n\n" + ex.Exception.Message + "\n\nPlease save your work and restart FenteZo.\n\nDetails are in " + ErrorLog.CurrentPath, "Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    showingError = false;
                }
            };
        }

        private static void InstallStandardLibrary(AppSettings settings)
        {
            // Any failure while copying is swallowed, so startup continues without the library.
            try
            {
                string sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Libraries", "FenteZoStandard.gnf");
                if (!File.Exists(sourcePath))
                {
                    return;
                }
                string libraryFolder = settings.FunctionLibraryFolder;
                if (!Directory.Exists(libraryFolder))
                {
                    Directory.CreateDirectory(libraryFolder);
                }
                string targetPath = Path.Combine(libraryFolder, "FenteZoStandard.gnf");
                // An existing copy is never overwritten, so the user's edits to the installed
                // library survive later launches.
                if (!File.Exists(targetPath))
                {
                    File.Copy(sourcePath, targetPath);
                }
            }
            catch
            {
            }
        }
    }
}
