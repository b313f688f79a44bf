using System.IO;
using QuadCrypt.Desktop.Security;

namespace QuadCrypt.Desktop.Vault;

public sealed class VaultHealthReport
{
    public bool HasErrors { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
}

/// <summary>
/// One vault kept in a folder: the encrypted file, and beside it the plaintext working folder
/// while the vault is unlocked.
/// </summary>
public sealed class VaultManager(string rootDirectory)
{
    /// <summary>
    /// The program always seals a vault with four passwords, one per layer.
    /// </summary>
    private const int ExpectedLayerCount = 4;

    private readonly VaultCryptoService crypto = new();

    public FileInfo VaultFile { get; } = new(Path.Combine(rootDirectory, "vault.qcv"));

    public DirectoryInfo UnlockedDirectory { get; } = new(Path.Combine(rootDirectory, "Unlocked"));

    /// <summary>
    /// Read from the disk each time, since the user or another copy of the program may change the
    /// folder at any moment.
    /// </summary>
    public VaultState State =>
        Directory.Exists(UnlockedDirectory.FullName) ? VaultState.Unlocked
        : File.Exists(VaultFile.FullName) ? VaultState.Locked
        : VaultState.New;

    public void CreateUnlockedVault() => UnlockedDirectory.Create();

    /// <summary>
    /// The plaintext folder is deleted only once the vault is written, so a failed encryption
    /// leaves both the folder and any earlier vault as they were.
    /// </summary>
    public async Task LockAsync(IReadOnlyList<string> passwords, VaultSecurityOptions options, IProgress<string>? progress)
    {
        await crypto.EncryptDirectoryAsync(UnlockedDirectory, VaultFile, passwords, options, progress);
        UnlockedDirectory.Delete(recursive: true);
    }

    public Task UnlockAsync(IReadOnlyList<string> passwords, VaultSecurityOptions options, IProgress<string>? progress) =>
        crypto.DecryptToDirectoryAsync(VaultFile, UnlockedDirectory, passwords, options, progress);

    /// <summary>
    /// Needs no password: only the vault's header and outer frame are read.
    /// </summary>
    public VaultHealthReport CheckHealth()
    {
        var lines = new List<string> { $"State: {State}." };
        // Refresh drops FileInfo's cached state, so Exists and Length reflect the disk now.
        VaultFile.Refresh();
        if (!VaultFile.Exists) return new VaultHealthReport { Lines = lines };

        var inspection = crypto.InspectVault(VaultFile);
        var layersValid = inspection.LayerCount == ExpectedLayerCount;
        lines.Add($"Vault file: {VaultFile.Length:N0} bytes.");
        lines.Add(inspection.OuterLayerFramingValid ? "Outer layer framing is valid." : "Error: the outer layer framing is not valid.");
        lines.Add(layersValid ? $"The vault has {ExpectedLayerCount} layers." : $"Error: the vault has {inspection.LayerCount} layers, not {ExpectedLayerCount}.");
        return new VaultHealthReport { HasErrors = !inspection.OuterLayerFramingValid || !layersValid, Lines = lines };
    }
}
