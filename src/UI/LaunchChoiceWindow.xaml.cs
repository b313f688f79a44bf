namespace QuadCrypt.Desktop.UI;

/// <summary>
/// The user's answer when a non-installed launch offers to install.
/// </summary>
public enum LaunchChoice
{
    Continue,
    Install
}
