/*
 * Drives VaultManager through create, lock and unlock in a temp root, and also covers a wrong
 * password, a damaged vault and a diagnostics run. CreateLockedVaultAsync gives each test a locked
 * vault that holds one text file and no Unlocked folder.
 */
using QuadCrypt.Desktop.Diagnostics;
using QuadCrypt.Desktop.Security;
using QuadCrypt.Desktop.Vault;

namespace QuadCrypt.Desktop.Tests;

public sealed class VaultManagerTests : IDisposable
{
    private static readonly string[] Passwords = ["first-password-1", "second-password-2", "third-password-3", "fourth-password-4"];
    private static readonly VaultSecurityOptions Normal = new() { ParanoidMode = false };

    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("quadcrypt-vault-");

    public void Dispose() => root.Delete(recursive: true);

    private async Task<VaultManager> CreateLockedVaultAsync()
    {
        // The vault folder does not exist yet; creating the Unlocked folder inside it creates the
        // parent folder too.
        var manager = new VaultManager(Path.Combine(root.FullName, "vault"));
        manager.CreateUnlockedVault();
        File.WriteAllText(Path.Combine(manager.UnlockedDirectory.FullName, "secret.txt"), "secret");
        await manager.LockAsync(Passwords, Normal, null);
        return manager;
    }

    [Fact]
    public async Task Lifecycle_CreateLockUnlock_GivesTheFilesBack()
    {
        var manager = await CreateLockedVaultAsync();

        Assert.Equal(VaultState.Locked, manager.State);
        Assert.False(manager.UnlockedDirectory.Exists);
        // Four layers and an outer length that matches the file, so no error lines.
        Assert.False(manager.CheckHealth().HasErrors);

        await manager.UnlockAsync(Passwords, Normal, null);

        Assert.Equal(VaultState.Unlocked, manager.State);
        Assert.Equal("secret", File.ReadAllText(Path.Combine(manager.UnlockedDirectory.FullName, "secret.txt")));
    }

    [Fact]
    public async Task Unlock_WithOneWrongPassword_StaysLocked()
    {
        var manager = await CreateLockedVaultAsync();
        var wrong = Passwords.ToArray();
        // The fourth password seals the outermost layer, so unlocking fails on the first layer
        // opened, before anything is extracted.
        wrong[3] = "not-the-fourth-password";

        await Assert.ThrowsAsync<InvalidVaultPasswordException>(() => manager.UnlockAsync(wrong, Normal, null));

        Assert.Equal(VaultState.Locked, manager.State);
        // Directory.Exists reads the disk directly.
        Assert.False(Directory.Exists(manager.UnlockedDirectory.FullName));
    }

    [Fact]
    public async Task CheckHealth_OnACutShortVault_ReportsAnError()
    {
        var manager = await CreateLockedVaultAsync();
        // Keeping 100 bytes leaves the header and the full frame prefix readable, but far fewer
        // bytes than the prefix declares.
        File.WriteAllBytes(manager.VaultFile.FullName, File.ReadAllBytes(manager.VaultFile.FullName)[..100]);

        Assert.True(manager.CheckHealth().HasErrors);
    }

    [Fact]
    public async Task Diagnostics_Pass()
    {
        var report = await new DiagnosticsService().RunAsync();

        // The joined lines serve as the assertion message, so a failure shows the output of every
        // check.
        Assert.True(report.Passed, string.Join(" ", report.Lines));
        Assert.Equal(5, report.Lines.Count);
    }
}
