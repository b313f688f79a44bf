/*
 * Runs a self-test of the vault pipeline inside a throwaway temp folder. It builds a small source
 * tree (a text file, a 512-byte binary in a subfolder, an empty folder) and encrypts it with four
 * fixed passwords. It then checks the container structure, decrypts and compares the result,
 * confirms that one wrong password is rejected, and finally locks a managed vault and runs its
 * health check. Each passing step appends a line to the report, and the first failure ends the run
 * with its message and Passed set to false.
 */
using System.IO;
using QuadCrypt.Desktop.Security;
using QuadCrypt.Desktop.Vault;

namespace QuadCrypt.Desktop.Diagnostics;

public sealed class DiagnosticsReport
{
    public bool Passed { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
}

public sealed class DiagnosticsService
{
    /// <summary>
    /// The inspection step later demands exactly four layers, which matches the four passwords
    /// listed here.
    /// </summary>
    private static readonly string[] Passwords = ["diagnostic-alpha-111", "diagnostic-bravo-222", "diagnostic-charlie-333", "diagnostic-delta-444"];

    public async Task<DiagnosticsReport> RunAsync()
    {
        var lines = new List<string>();
        // The "N" format gives 32 hex digits with no hyphens, so each run works in its own folder
        // and never touches files left by another run.
        var root = Path.Combine(Path.GetTempPath(), "quadcrypt-diagnostics-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(root, "source");
        var restored = Path.Combine(root, "restored");
        var vault = Path.Combine(root, "diagnostic.qcv");

        try
        {
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(Path.Combine(source, "empty"));
            Directory.CreateDirectory(Path.Combine(source, "nested"));
            File.WriteAllText(Path.Combine(source, "notes.txt"), "QuadCrypt diagnostics");
            // The byte at index i is i mod 256, so every value 0–255 appears twice; for example, i
            // = 300 gives 44.
            File.WriteAllBytes(Path.Combine(source, "nested", "data.bin"), Enumerable.Range(0, 512).Select(i => (byte)(i % 256)).ToArray());

            var service = new VaultCryptoService();
            var options = new VaultSecurityOptions { ParanoidMode = false };
            await service.EncryptDirectoryAsync(new DirectoryInfo(source), new FileInfo(vault), Passwords, options, null);
            lines.Add("Encrypted diagnostic vault.");

            var inspection = service.InspectVault(new FileInfo(vault));
            // Any layer count other than four, or invalid outer framing, throws here and is turned
            // into a failed report by the outer catch.
            if (inspection.LayerCount != 4 || !inspection.OuterLayerFramingValid) throw new InvalidOperationException("Diagnostic vault inspection failed.");
            lines.Add("Validated encrypted container structure.");

            await service.DecryptToDirectoryAsync(new FileInfo(vault), new DirectoryInfo(restored), Passwords, options, null);
            // Checks the text exactly and the binary byte for byte against the source, and checks
            // that the empty folder survived the round trip, since it has no file inside to carry
            // it.
            if (File.ReadAllText(Path.Combine(restored, "notes.txt")) != "QuadCrypt diagnostics"
                || !File.ReadAllBytes(Path.Combine(restored, "nested", "data.bin")).SequenceEqual(File.ReadAllBytes(Path.Combine(source, "nested", "data.bin")))
                || !Directory.Exists(Path.Combine(restored, "empty")))
            {
                throw new InvalidOperationException("Diagnostic restore did not match source data.");
            }
            lines.Add("Restored diagnostic files correctly.");

            // ToArray copies the array, so changing the first entry leaves the shared static
            // Passwords untouched for the later steps.
            var wrong = Passwords.ToArray();
            wrong[0] = "diagnostic-wrong-111";
            try
            {
                await service.DecryptToDirectoryAsync(new FileInfo(vault), new DirectoryInfo(Path.Combine(root, "wrong")), wrong, options, null);
                // This line is reached only if decryption succeeded. The inner catch doesn't
                // handle this exception type, so it falls to the outer catch and fails the run, as
                // does any other exception the decrypt throws.
                throw new InvalidOperationException("Wrong password unexpectedly passed diagnostics.");
            }
            catch (InvalidVaultPasswordException)
            {
                lines.Add("Rejected wrong password.");
            }

            // The manager's folder lives under the temp root, so the cleanup in finally removes it
            // too.
            var manager = new VaultManager(Path.Combine(root, "manager"));
            manager.CreateUnlockedVault();
            File.WriteAllText(Path.Combine(manager.UnlockedDirectory.FullName, "manager.txt"), "manager diagnostics");
            await manager.LockAsync(Passwords, options, null);
            var health = manager.CheckHealth();
            if (health.HasErrors) throw new InvalidOperationException("Health check reported errors: " + string.Join(" ", health.Lines));
            lines.Add("Vault health check passed.");

            // Passed is true only when every step above completed without throwing.
            return new DiagnosticsReport { Passed = true, Lines = lines };
        }
        catch (Exception ex)
        {
            // The lines gathered so far are kept, so the report shows how far the run got before
            // the failure.
            lines.Add("Diagnostics failed: " + ex.Message);
            return new DiagnosticsReport { Passed = false, Lines = lines };
        }
        finally
        {
            // Runs after both the pass and the fail paths and deletes the whole tree, including
            // the restored and wrong-password folders.
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }
}
