/*
 * Tests the install helpers: the install choice is offered only without the installed flag, and
 * uninstalling while the tests run from another folder removes the install folder at once.
 */
using QuadCrypt.Desktop.Installation;

namespace QuadCrypt.Desktop.Tests;

public class InstallationServiceTests
{
    [Fact]
    public void ShouldOfferInstallChoice_OnlyWithoutTheInstalledFlag()
    {
        Assert.True(InstallationService.ShouldOfferInstallChoice([]));
        Assert.False(InstallationService.ShouldOfferInstallChoice(["--INSTALLED"]));
    }

    [Fact]
    public void UninstallInstalledBuild_FromAnotherFolder_RemovesTheInstallFolderAtOnce()
    {
        // On Linux, .NET reads LocalApplicationData from XDG_DATA_HOME: point it away from the real one.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh temp folder for each run, so the install folder created below starts out empty.
        var root = Directory.CreateTempSubdirectory("quadcrypt-install-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root.FullName);
        // Restores the variable before deleting the folder even when an assertion fails; if it was
        // unset, previous is null and setting null removes it again.
        try
        {
            var installDirectory = InstallationService.InstallDirectory;
            installDirectory.Create();
            // One file makes the install folder non-empty, so the test shows that uninstall
            // removes a folder with contents.
            File.WriteAllText(Path.Combine(installDirectory.FullName, "QuadCrypt.Desktop.exe"), "program");

            var result = InstallationService.UninstallInstalledBuild();

            Assert.False(Directory.Exists(installDirectory.FullName));
            // The test process does not run from installDirectory, so nothing needs to wait for
            // exit.
            Assert.False(result.RemovesAfterExit);
            Assert.Equal(installDirectory.FullName, result.InstallDirectory);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            root.Delete(recursive: true);
        }
    }
}
