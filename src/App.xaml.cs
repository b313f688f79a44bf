/*
 * Enforces a single running instance through a named mutex, then either offers to install the
 * current build and hands off to the installed copy, or opens the main window. The mutex is held
 * for the process lifetime and released either just before launching the installed copy or on
 * exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using QuadCrypt.Desktop.Installation;
using QuadCrypt.Desktop.UI;

namespace QuadCrypt.Desktop;

public partial class App : System.Windows.Application
{
    private Mutex? singleInstanceMutex;
    private bool ownsMutex;

    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Keeps the app alive while message boxes and the choice dialog close before any main
        // window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // ownsMutex comes back true only when this call created the mutex, so a second launch sees
        // false.
        singleInstanceMutex = new Mutex(true, @"Local\QuadCrypt.Desktop", out ownsMutex);
        if (!ownsMutex)
        {
            System.Windows.MessageBox.Show("QuadCrypt is already running.", "QuadCrypt", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        if (InstallationService.ShouldOfferInstallChoice(e.Args))
        {
            var choice = new LaunchChoiceDialog();
            if (choice.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            if (choice.Choice == LaunchChoice.Install)
            {
                try
                {
                    FileInfo installedExe = InstallationService.InstallCurrentBuild();
                    // Released before launching so the installed copy can acquire the same mutex
                    // instead of reporting that it is already running.
                    ReleaseSingleInstanceMutex();
                    InstallationService.LaunchInstalled(installedExe);
                    Shutdown();
                    return;
                }
                catch (Exception ex)
                {
                    // After this message, execution falls through to open the main window.
                    System.Windows.MessageBox.Show("Install failed: " + ex.Message + "\n\nQuadCrypt will continue in portable mode.", "QuadCrypt", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        var window = new MainWindow();
        MainWindow = window;
        // Switched only after MainWindow is assigned, so closing that window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseSingleInstanceMutex();
        base.OnExit(e);
    }

    /// <summary>
    /// Can run twice, from the install path and then from OnExit; the second call finds ownsMutex
    /// false and a null mutex and does nothing.
    /// </summary>
    private void ReleaseSingleInstanceMutex()
    {
        if (ownsMutex)
        {
            singleInstanceMutex?.ReleaseMutex();
            ownsMutex = false;
        }
        singleInstanceMutex?.Dispose();
        singleInstanceMutex = null;
    }
}
