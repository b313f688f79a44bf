/*
 * Wires four password boxes and a set of buttons to one vault in the Documents folder. Every
 * button handler sends its work through RunAsync, which sets a busy flag, refreshes the buttons
 * and turns any exception into an error message box. ShowState reads the vault's state from disk
 * each time, so Create, Lock and Unlock are each enabled in only one state. Lock and Unlock first
 * check every box, then pass the four passwords in box order, with the paranoid-mode choice and a
 * progress sink that writes to the status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuadCrypt.Desktop.Diagnostics;
using QuadCrypt.Desktop.Installation;
using QuadCrypt.Desktop.Security;
using QuadCrypt.Desktop.Vault;

namespace QuadCrypt.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept in Documents, never under the install folder, which uninstall deletes.
    /// </summary>
    private readonly VaultManager vault = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QuadCrypt"));
    /// <summary>
    /// Index i here pairs with index i in strengthTexts and holds password i + 1.
    /// </summary>
    private readonly PasswordBox[] passwordBoxes;
    private readonly TextBlock[] strengthTexts;
    /// <summary>
    /// True while RunAsync runs an action; ShowState then disables every button it manages, so a
    /// second click cannot start overlapping work.
    /// </summary>
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
        // This order is the order in which passwords reach the vault, and box 1 seals the
        // innermost layer, so reordering the boxes would stop existing vaults from opening.
        passwordBoxes = [PasswordBox1, PasswordBox2, PasswordBox3, PasswordBox4];
        strengthTexts = [StrengthText1, StrengthText2, StrengthText3, StrengthText4];
        UnlockedFolderText.Text = "Unlocked files: " + vault.UnlockedDirectory.FullName;
        InstallationText.Text = InstallationService.IsInstalled ? "Installed in " + InstallationService.InstallDirectory.FullName : "Portable copy";
        // Both run once here because the handlers only react to later edits and clicks; without
        // these calls the labels and buttons would stay unset until then.
        ShowPasswordStrengths();
        ShowState();
    }

    /// <summary>
    /// Built anew on each read, so it holds what the four boxes show at that moment.
    /// </summary>
    private string[] Passwords => passwordBoxes.Select(box => box.Password).ToArray();

    /// <summary>
    /// IsChecked is a nullable bool, so only a ticked box turns paranoid mode on; unticked and
    /// indeterminate both give false.
    /// </summary>
    private VaultSecurityOptions Options => new() { ParanoidMode = ParanoidModeCheckBox.IsChecked == true };

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context when it is created; this is read on
    /// the UI thread, so reports from the background encryption task are posted back to it, where
    /// StatusText may be set.
    /// </summary>
    private Progress<string> StatusProgress => new(line => StatusText.Text = line);

    private void ShowState()
    {
        // Read once because State touches the disk; one read keeps the three state buttons
        // consistent with each other.
        var state = vault.State;
        VaultStateText.Text = "Vault: " + state;
        CreateButton.IsEnabled = !busy && state == VaultState.New;
        LockButton.IsEnabled = !busy && state == VaultState.Unlocked;
        UnlockButton.IsEnabled = !busy && state == VaultState.Locked;
        CheckHealthButton.IsEnabled = !busy;
        RunDiagnosticsButton.IsEnabled = !busy;
        // A portable copy never enables uninstall, even when idle.
        UninstallButton.IsEnabled = !busy && InstallationService.IsInstalled;
        InstallUpdateButton.IsEnabled = !busy;
    }

    private void ShowPasswordStrengths()
    {
        for (var i = 0; i < passwordBoxes.Length; i++)
        {
            strengthTexts[i].Text = PasswordStrengthEvaluator.Evaluate(passwordBoxes[i].Password).ToString();
        }
    }

    /// <summary>
    /// Names the first password box that breaks the rule, so the user knows which layer to fix.
    /// </summary>
    private void RequirePasswords(Func<string, bool> acceptable, string problem)
    {
        // FindIndex gives -1 when every box passes, else the first failing box; e.g. boxes 1 and 2
        // filled and box 3 empty gives 2, reported as "Password 3 is empty.".
        var index = Array.FindIndex(passwordBoxes, box => !acceptable(box.Password));
        if (index >= 0) throw new InvalidOperationException($"Password {index + 1} {problem}.");
    }

    /// <summary>
    /// Runs one action with the buttons disabled; an error shows in a message box and the window
    /// stays usable.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Set before the action starts so the buttons are already disabled; the finally block
        // re-enables them even when the action throws.
        busy = true;
        ShowState();
        try
        {
            // The call itself sits inside the try, so actions that throw before returning their
            // task, as RequirePasswords does, are caught too.
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "QuadCrypt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            busy = false;
            ShowState();
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => ShowPasswordStrengths();

    private async void CreateButton_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        vault.CreateUnlockedVault();
        StatusText.Text = "Vault created: put your files in the Unlocked folder, then lock it.";
        return Task.CompletedTask;
    });

    private async void LockButton_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Evaluate returns Empty or TooShort only below MinimumLength and at least Weak from there
        // on, which is why the message names the length.
        RequirePasswords(password => PasswordStrengthEvaluator.Evaluate(password) >= PasswordStrength.Weak, $"is too weak: use at least {PasswordStrengthEvaluator.MinimumLength} characters");
        // VaultManager deletes the Unlocked folder only after the vault is written, so an error
        // reported by RunAsync leaves the plaintext files in place.
        await vault.LockAsync(Passwords, Options, StatusProgress);
        StatusText.Text = "Vault locked.";
    });

    private async void UnlockButton_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Only emptiness is checked here; each layer checks its own password, and a wrong one
        // fails with an error naming that layer.
        RequirePasswords(password => password.Length > 0, "is empty");
        await vault.UnlockAsync(Passwords, Options, StatusProgress);
        StatusText.Text = "Vault unlocked: your files are in the Unlocked folder.";
    });

    private async void CheckHealthButton_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        LogBox.Text = string.Join(Environment.NewLine, vault.CheckHealth().Lines);
        return Task.CompletedTask;
    });

    private async void RunDiagnosticsButton_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        StatusText.Text = "Running diagnostics…";
        var report = await new DiagnosticsService().RunAsync();
        // The verdict is also appended as the last log line, so the log ends the same way as the
        // status line.
        var verdict = report.Passed ? "Diagnostics passed." : "Diagnostics failed.";
        StatusText.Text = verdict;
        LogBox.Text = string.Join(Environment.NewLine, report.Lines.Append(verdict));
    });

    private async void UninstallButton_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        var confirm = $"Remove QuadCrypt from {InstallationService.InstallDirectory.FullName} and its shortcuts? Your vault in Documents stays.";
        // Any answer but Yes, including closing the box, returns with nothing removed.
        if (MessageBox.Show(this, confirm, "QuadCrypt", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return Task.CompletedTask;

        var result = InstallationService.UninstallInstalledBuild();
        // A running program cannot delete its own folder, so then the folder goes after exit.
        var removed = result.RemovesAfterExit
            ? $"The shortcuts are removed; {result.InstallDirectory} is removed once QuadCrypt closes, which it does now."
            : $"Removed {result.InstallDirectory} and the shortcuts.";
        MessageBox.Show(this, removed, "QuadCrypt", MessageBoxButton.OK, MessageBoxImage.Information);
        // Shutdown asks the application to close; the lambda still returns normally and RunAsync's
        // finally block still runs.
        if (result.RemovesAfterExit) Application.Current.Shutdown();
        return Task.CompletedTask;
    });

    private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e) => await RunAsync(() =>
    {
        var dialog = new OpenFileDialog { Title = "Choose the downloaded QuadCrypt update", Filter = "QuadCrypt program (*.exe)|*.exe" };
        // ShowDialog returns a nullable bool, and anything but true, such as Cancel, returns with
        // nothing scheduled.
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;

        InstallationService.ScheduleUpdateAfterExit(new FileInfo(dialog.FileName));
        // The update waits for this process to exit before it copies or starts the new exe.
        Application.Current.Shutdown();
        return Task.CompletedTask;
    });
}
