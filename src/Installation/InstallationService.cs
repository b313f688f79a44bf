/*
 * Installs, uninstalls and updates the app for the current user on Windows. Installing copies the
 * running executable into a fixed folder under local application data and writes desktop and Start
 * menu shortcuts that start it with the installed flag. That flag and a folder check together
 * decide whether a launch should offer the install choice. Some steps can't run while this process
 * still holds its files: removing the install folder when running from it, replacing the installed
 * exe, and starting a downloaded build. Those are handed to a hidden PowerShell process that first
 * waits for this process ID to exit.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace QuadCrypt.Desktop.Installation;

public static partial class InstallationService
{
    /// <summary>
    /// The shortcuts, LaunchInstalled and the installed-update restart all pass this flag, so a
    /// launch that carries it never shows the install prompt, even if the folder check fails.
    /// </summary>
    public const string InstalledArgument = "--installed";

    /// <summary>
    /// Recomputed on each read, so it follows the current user's folder settings.
    /// </summary>
    public static DirectoryInfo InstallDirectory => GetInstallDirectory();

    public static bool IsInstalled => IsRunningFromInstallLocation();

    public static bool ShouldOfferInstallChoice(string[] args)
    {
        // The match ignores case, so "--INSTALLED" also counts.
        var isInstalledLaunch = args.Any(static arg => arg.Equals(InstalledArgument, StringComparison.OrdinalIgnoreCase));
        return !isInstalledLaunch && !IsRunningFromInstallLocation();
    }

    public static FileInfo InstallCurrentBuild()
    {
        // ProcessPath can be null or empty, and that case is reported separately from an exe that
        // no longer exists on disk.
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe))
        {
            throw new InvalidOperationException("Could not locate the running QuadCrypt executable.");
        }

        if (!File.Exists(currentExe))
        {
            throw new FileNotFoundException("Could not locate the running QuadCrypt executable.", currentExe);
        }

        var installDirectory = GetInstallDirectory();
        installDirectory.Create();

        var installedExe = new FileInfo(Path.Combine(installDirectory.FullName, "QuadCrypt.Desktop.exe"));
        // Skips the copy when the running exe already is the install target, since that would copy
        // a file onto itself.
        if (!PathsEqual(currentExe, installedExe.FullName))
        {
            // overwrite replaces any earlier installed build with the one that is running now.
            File.Copy(currentExe, installedExe.FullName, overwrite: true);
        }

        // Both shortcuts are rewritten on every install and point at the installed copy, not at
        // the exe that ran the install.
        CreateShortcut(GetDesktopShortcutPath(), installedExe.FullName);
        CreateShortcut(GetStartMenuShortcutPath(), installedExe.FullName);
        return installedExe;
    }

    /// <summary>
    /// The shortcuts go first, so they are gone even when the folder itself can only be removed
    /// after exit.
    /// </summary>
    public static UninstallResult UninstallInstalledBuild()
    {
        RemoveShortcut(GetDesktopShortcutPath());
        RemoveShortcut(GetStartMenuShortcutPath());

        var installDirectory = GetInstallDirectory();
        var runningFromInstallDirectory = IsRunningFromInstallLocation();
        // The running executable sits in this folder and can't be deleted while in use, so removal
        // is deferred to a process that waits for this one to exit.
        if (runningFromInstallDirectory)
        {
            ScheduleInstallDirectoryRemovalAfterExit(installDirectory);
        }
        else
        {
            // Refresh makes Exists reflect the disk now rather than any state cached earlier in
            // the object.
            installDirectory.Refresh();
            if (installDirectory.Exists)
            {
                installDirectory.Delete(recursive: true);
            }
        }

        // When RemovesAfterExit is true, the folder still exists as this method returns.
        return new UninstallResult
        {
            RemovesAfterExit = runningFromInstallDirectory,
            InstallDirectory = installDirectory.FullName
        };
    }

    public static void LaunchInstalled(FileInfo installedExe)
    {
        // The installed flag stops the new process from offering the install choice again.
        var startInfo = new ProcessStartInfo(installedExe.FullName, InstalledArgument)
        {
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    public static void ScheduleUpdateAfterExit(FileInfo downloadedExe)
    {
        // Refresh makes sure the existence check reads the disk now.
        downloadedExe.Refresh();
        if (!downloadedExe.Exists)
        {
            throw new FileNotFoundException("Could not locate the downloaded QuadCrypt update.", downloadedExe.FullName);
        }

        var updateTarget = new FileInfo(Path.Combine(GetInstallDirectory().FullName, "QuadCrypt.Desktop.exe"));

        // An installed copy has the download copied over the installed exe and restarted with the
        // flag. A portable copy just has the downloaded file started, leaving the portable exe in
        // place.
        var command = IsRunningFromInstallLocation()
            ? BuildInstalledUpdateCommand(downloadedExe, updateTarget)
            : BuildPortableUpdateCommand(downloadedExe);

        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces, so paths with quotes or spaces need no command-line quoting.
        var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        // The returned process isn't kept, so this app never waits for or checks the update
        // script; it only starts it.
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process.Start(startInfo);
    }

    private static DirectoryInfo GetInstallDirectory()
    {
        // A per-user location, resolved from the special folder each time it is called.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return new DirectoryInfo(Path.Combine(root, "Programs", "QuadCrypt"));
    }

    private static string GetDesktopShortcutPath()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return Path.Combine(desktop, "QuadCrypt.lnk");
    }

    private static string GetStartMenuShortcutPath()
    {
        // SpecialFolder.Programs is the current user's Start menu Programs folder.
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        return Path.Combine(startMenu, "QuadCrypt.lnk");
    }

    private static bool IsRunningFromInstallLocation()
    {
        var currentExe = Environment.ProcessPath;
        // Only the folder of the exe is compared, not its file name, so any executable started
        // from the install folder counts as installed.
        return !string.IsNullOrWhiteSpace(currentExe) &&
               PathsEqual(Path.GetDirectoryName(currentExe) ?? "", GetInstallDirectory().FullName);
    }

    private static bool PathsEqual(string left, string right)
    {
        // GetFullPath resolves relative parts, and the trailing separator is trimmed, so "C:\A\"
        // and "c:\a" compare equal under the case-insensitive check below.
        var normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
        var normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
        return normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        // COM creates the shell link object, and the cast queries it for IShellLinkW. After the
        // path, arguments, working folder and icon (index 0 of the exe) are set, IPersistFile.Save
        // writes the .lnk file, replacing any existing one.
        var shortcut = (IShellLinkW)new ShellLink();
        shortcut.SetPath(targetPath);
        shortcut.SetArguments(InstalledArgument);
        shortcut.SetWorkingDirectory(Path.GetDirectoryName(targetPath) ?? "");
        shortcut.SetIconLocation(targetPath, 0);
        ((IPersistFile)shortcut).Save(shortcutPath, true);
    }

    private static void RemoveShortcut(string shortcutPath)
    {
        // A missing shortcut is simply skipped, so uninstalling twice doesn't fail.
        if (File.Exists(shortcutPath))
        {
            File.Delete(shortcutPath);
        }
    }

    private static void ScheduleInstallDirectoryRemovalAfterExit(DirectoryInfo installDirectory)
    {
        var escapedDirectory = EscapePowerShellSingleQuoted(installDirectory.FullName);
        // SilentlyContinue hides errors from the hidden script. Wait-Process blocks until this
        // process ID exits, and -LiteralPath keeps characters such as [ ] in the path from being
        // read as wildcards.
        var command = $"$ErrorActionPreference='SilentlyContinue'; Wait-Process -Id {Environment.ProcessId}; Remove-Item -LiteralPath '{escapedDirectory}' -Recurse -Force";
        var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process.Start(startInfo);
    }

    private static string BuildInstalledUpdateCommand(FileInfo downloadedExe, FileInfo installedExe)
    {
        var source = EscapePowerShellSingleQuoted(downloadedExe.FullName);
        var destination = EscapePowerShellSingleQuoted(installedExe.FullName);
        // With 'Stop', a failing Copy-Item ends the script, so Start-Process doesn't run after a
        // failed copy.
        return "$ErrorActionPreference='Stop'; " +
               $"Wait-Process -Id {Environment.ProcessId}; " +
               $"Copy-Item -LiteralPath '{source}' -Destination '{destination}' -Force; " +
               $"Start-Process -FilePath '{destination}' -ArgumentList '{InstalledArgument}'";
    }

    private static string BuildPortableUpdateCommand(FileInfo downloadedExe)
    {
        var source = EscapePowerShellSingleQuoted(downloadedExe.FullName);
        // Only the downloaded file is started, once this process has exited; nothing is copied.
        return "$ErrorActionPreference='Stop'; " +
               $"Wait-Process -Id {Environment.ProcessId}; " +
               $"Start-Process -FilePath '{source}'";
    }

    /// <summary>
    /// PowerShell single-quoted strings are literal except that a quote is written twice, so it's
    /// becomes it''s.
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// COM calls these methods by slot position, so the members must keep this exact order, and
    /// unused ones can't be removed.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        /// <summary>
        /// SetPath is the last slot, so nothing placed after it would affect the earlier ones.
        /// </summary>
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// The shell's link object; COM creates it from this CLSID, and it is used only through the
    /// interfaces it is cast to.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}

/// <summary>
/// Lets the caller tell whether the install folder was deleted at once or will go only after this
/// process exits.
/// </summary>
public sealed class UninstallResult
{
    public required bool RemovesAfterExit { get; init; }
    public required string InstallDirectory { get; init; }
}
