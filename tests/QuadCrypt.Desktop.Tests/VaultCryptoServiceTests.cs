/*
 * Exercises the vault encryption service on a sample folder: a round trip, wrong or missing
 * passwords, a vault cut short by one byte, and a paranoid-mode vault. xUnit creates a new
 * instance for each test, so each test gets its own temp root, and Dispose deletes it.
 */
using QuadCrypt.Desktop.Security;

namespace QuadCrypt.Desktop.Tests;

public sealed class VaultCryptoServiceTests : IDisposable
{
    /// <summary>
    /// Order matters: index 0 seals the innermost layer and is checked last.
    /// </summary>
    private static readonly string[] Passwords = ["first-password-1", "second-password-2", "third-password-3", "fourth-password-4"];
    private static readonly VaultSecurityOptions Normal = new() { ParanoidMode = false };

    private readonly VaultCryptoService service = new();
    private readonly DirectoryInfo root = Directory.CreateTempSubdirectory("quadcrypt-crypto-");

    public void Dispose() => root.Delete(recursive: true);

    private DirectoryInfo Folder(string name) => new(Path.Combine(root.FullName, name));

    private async Task<FileInfo> EncryptSampleAsync(VaultSecurityOptions options)
    {
        var source = Folder("source");
        // CreateFromDirectory records empty folders as entries, and the round trip checks that
        // this one comes back.
        source.CreateSubdirectory("empty");
        source.CreateSubdirectory("nested");
        // The bytes include 0, 255 and a CR LF pair, so any text-mode handling or line-ending
        // change would alter them.
        File.WriteAllBytes(Path.Combine(source.FullName, "nested", "data.bin"), [0, 255, 13, 10, 0, 128]);
        var vault = new FileInfo(Path.Combine(root.FullName, "test.qcv"));
        await service.EncryptDirectoryAsync(source, vault, Passwords, options, null);
        return vault;
    }

    [Fact]
    public async Task RoundTrip_RestoresNestedFilesEmptyFoldersAndBinaryBytes()
    {
        var vault = await EncryptSampleAsync(Normal);

        await service.DecryptToDirectoryAsync(vault, Folder("restored"), Passwords, Normal, null);

        Assert.Equal([0, 255, 13, 10, 0, 128], File.ReadAllBytes(Path.Combine(root.FullName, "restored", "nested", "data.bin")));
        Assert.True(Directory.Exists(Path.Combine(root.FullName, "restored", "empty")));
    }

    [Fact]
    public async Task Decrypt_WithOneWrongPasswordOfFour_ThrowsAndWritesNothing()
    {
        var vault = await EncryptSampleAsync(Normal);
        var wrong = Passwords.ToArray();
        // Decryption runs from layer 4 inward, so layer 4 opens and layer 3 then fails while
        // everything is still in memory.
        wrong[2] = "not-the-third-password";

        await Assert.ThrowsAsync<InvalidVaultPasswordException>(() => service.DecryptToDirectoryAsync(vault, Folder("restored"), wrong, Normal, null));
        // Nothing is extracted until all layers open, so the destination folder is never created.
        Assert.False(Folder("restored").Exists);
        // Three passwords for a four-layer vault fail the count check before any key is derived.
        await Assert.ThrowsAsync<ArgumentException>(() => service.DecryptToDirectoryAsync(vault, Folder("restored"), Passwords[..3], Normal, null));
    }

    [Fact]
    public async Task InspectVault_ValidatesFramingWithoutPasswords()
    {
        var vault = await EncryptSampleAsync(Normal);
        var cut = new FileInfo(Path.Combine(root.FullName, "cut.qcv"));
        // Dropping the last byte leaves the outer frame one byte shorter than the length its
        // prefix declares.
        File.WriteAllBytes(cut.FullName, File.ReadAllBytes(vault.FullName)[..^1]);

        var good = service.InspectVault(vault);
        var bad = service.InspectVault(cut);

        Assert.Equal(4, good.LayerCount);
        Assert.True(good.OuterLayerFramingValid);
        Assert.False(bad.OuterLayerFramingValid);
        // The length check runs before any tag check, so the cut file is reported as damaged, not
        // as a wrong password.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DecryptToDirectoryAsync(cut, Folder("restored"), Passwords, Normal, null));
    }

    [Fact]
    public async Task ParanoidVault_OpensWithParanoidModeOff()
    {
        var vault = await EncryptSampleAsync(new VaultSecurityOptions { ParanoidMode = true });

        // The paranoid vault records its fourfold iteration count in its header, so Normal options
        // still open it.
        await service.DecryptToDirectoryAsync(vault, Folder("restored"), Passwords, Normal, null);

        Assert.True(File.Exists(Path.Combine(root.FullName, "restored", "nested", "data.bin")));
    }
}
