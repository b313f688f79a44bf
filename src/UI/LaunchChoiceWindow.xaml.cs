using System.Windows;
using QuadCrypt.Desktop.Installation;

namespace QuadCrypt.Desktop.UI;

/// <summary>
/// The user's answer when a non-installed launch offers to install.
/// </summary>
public enum LaunchChoice
{
    Continue,
    Install
}

/// <summary>
/// Asked when a copy that is not installed starts. Closing the window without a choice leaves
/// DialogResult unset, which App treats as quit.
/// </summary>
public partial class LaunchChoiceDialog : Window
{
    public LaunchChoiceDialog()
    {
        InitializeComponent();
        InstallExplanationText.Text = $"Install copies QuadCrypt into {InstallationService.InstallDirectory.FullName}, with shortcuts on the desktop and in the Start menu.";
    }

    public LaunchChoice Choice { get; private set; }

    private void InstallButton_Click(object sender, RoutedEventArgs e) => Choose(LaunchChoice.Install);

    private void ContinueButton_Click(object sender, RoutedEventArgs e) => Choose(LaunchChoice.Continue);

    private void Choose(LaunchChoice choice)
    {
        Choice = choice;
        DialogResult = true;
    }
}
