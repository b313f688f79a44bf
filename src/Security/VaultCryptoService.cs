using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace QuadCrypt.Desktop.Security;

public sealed class VaultSecurityOptions
{
    /// <summary>
    /// Makes key derivation four times as costly; the vault records the cost, so opening it does
    /// not depend on this setting.
    /// </summary>
    public bool ParanoidMode { get; init; }
}

public sealed class VaultInspection
{
    public int LayerCount { get; init; }
    public bool OuterLayerFramingValid { get; init; }
}

/// <summary>
/// A layer's tag did not verify: the password given for that layer is not the one that sealed it.
/// </summary>
public sealed class InvalidVaultPasswordException(string message) : Exception(message);

/// <summary>
/// Packs a folder into one zip archive and seals it in one AES-256-GCM layer per password, the
/// first password innermost. A vault is a plain header (magic, version, layer count, iteration
/// count) and the outermost layer's frame (salt, nonce, tag, ciphertext length, ciphertext); each
/// layer's plaintext is the frame of the layer inside it.
/// </summary>
public sealed class VaultCryptoService
{
    private const byte FormatVersion = 1;
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int HeaderSize = 4 + 1 + 1 + 4;
    private const int LengthOffset = SaltSize + NonceSize + TagSize;
    private const int FramePrefixSize = LengthOffset + sizeof(int);

    private static ReadOnlySpan<byte> Magic => "QCVT"u8;

    public Task EncryptDirectoryAsync(DirectoryInfo source, FileInfo vault, IReadOnlyList<string> passwords, VaultSecurityOptions options, IProgress<string>? progress) => Task.Run(() =>
    {
        // The layer count is stored in one byte.
        if (passwords.Count is 0 or > byte.MaxValue) throw new ArgumentException("A vault needs from 1 to 255 passwords.", nameof(passwords));

        progress?.Report("Packing files…");
        var archive = new MemoryStream();
        ZipFile.CreateFromDirectory(source.FullName, archive);
        var data = archive.ToArray();

        var iterations = options.ParanoidMode ? Iterations * 4 : Iterations;
        for (var i = 0; i < passwords.Count; i++)
        {
            progress?.Report($"Encrypting layer {i + 1} of {passwords.Count}…");
            data = Seal(data, passwords[i], iterations);
        }

        var header = new byte[HeaderSize];
        Magic.CopyTo(header);
        header[4] = FormatVersion;
        header[5] = (byte)passwords.Count;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), iterations);

        // Written in full beside the vault and then moved over it, so a failure never leaves a
        // half-written vault in place of a good one.
        var temporary = vault.FullName + ".tmp";
        try
        {
            using (var stream = File.Create(temporary))
            {
                stream.Write(header);
                stream.Write(data);
            }
            File.Move(temporary, vault.FullName, overwrite: true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    });

    /// <summary>
    /// Every layer is opened in memory before anything is extracted, so a wrong password leaves
    /// the destination untouched. The options are not read: the header holds the iteration count.
    /// </summary>
    public Task DecryptToDirectoryAsync(FileInfo vault, DirectoryInfo destination, IReadOnlyList<string> passwords, VaultSecurityOptions options, IProgress<string>? progress) => Task.Run(() =>
    {
        var file = File.ReadAllBytes(vault.FullName);
        if (!TryReadHeader(file, out var layerCount, out var iterations)) throw new InvalidDataException("This file is not a QuadCrypt vault.");
        if (passwords.Count != layerCount) throw new ArgumentException($"This vault has {layerCount} layers but {passwords.Count} passwords were given.", nameof(passwords));

        var data = file[HeaderSize..];
        for (var i = layerCount - 1; i >= 0; i--)
        {
            progress?.Report($"Decrypting layer {i + 1} of {layerCount}…");
            data = Open(data, passwords[i], iterations, i + 1);
        }

        progress?.Report("Extracting files…");
        ZipFile.ExtractToDirectory(new MemoryStream(data), destination.FullName);
    });

    /// <summary>
    /// Reads only the header and the outer frame's prefix, so it needs no password and stays quick
    /// on a large vault.
    /// </summary>
    public VaultInspection InspectVault(FileInfo vault)
    {
        var start = new byte[HeaderSize + FramePrefixSize];
        using var stream = vault.OpenRead();
        var read = stream.ReadAtLeast(start, start.Length, throwOnEndOfStream: false);
        if (!TryReadHeader(start.AsSpan(0, read), out var layerCount, out _)) return new VaultInspection();
        return new VaultInspection
        {
            LayerCount = layerCount,
            OuterLayerFramingValid = read == start.Length && FrameLength(start.AsSpan(HeaderSize)) == stream.Length - HeaderSize
        };
    }

    private static bool TryReadHeader(ReadOnlySpan<byte> file, out int layerCount, out int iterations)
    {
        var valid = file.Length >= HeaderSize && file[..4].SequenceEqual(Magic) && file[4] == FormatVersion;
        layerCount = valid ? file[5] : 0;
        iterations = valid ? BinaryPrimitives.ReadInt32LittleEndian(file[6..]) : 0;
        return valid && iterations > 0;
    }

    /// <summary>
    /// The whole frame's length as its prefix declares it; only the prefix has to be present.
    /// </summary>
    private static long FrameLength(ReadOnlySpan<byte> frame) => FramePrefixSize + (long)(uint)BinaryPrimitives.ReadInt32LittleEndian(frame[LengthOffset..]);

    private static byte[] Seal(byte[] plaintext, string password, int iterations)
    {
        var frame = new byte[FramePrefixSize + plaintext.Length];
        var salt = frame.AsSpan(0, SaltSize);
        var nonce = frame.AsSpan(SaltSize, NonceSize);
        RandomNumberGenerator.Fill(salt);
        RandomNumberGenerator.Fill(nonce);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(LengthOffset), plaintext.Length);
        using var aes = new AesGcm(DeriveKey(password, salt, iterations), TagSize);
        aes.Encrypt(nonce, plaintext, frame.AsSpan(FramePrefixSize), frame.AsSpan(SaltSize + NonceSize, TagSize));
        return frame;
    }

    private static byte[] Open(byte[] frame, string password, int iterations, int layer)
    {
        if (frame.Length < FramePrefixSize || FrameLength(frame) != frame.Length) throw new InvalidDataException("The vault is damaged or cut short.");
        var plaintext = new byte[frame.Length - FramePrefixSize];
        using var aes = new AesGcm(DeriveKey(password, frame.AsSpan(0, SaltSize), iterations), TagSize);
        try
        {
            aes.Decrypt(frame.AsSpan(SaltSize, NonceSize), frame.AsSpan(FramePrefixSize), frame.AsSpan(SaltSize + NonceSize, TagSize), plaintext);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidVaultPasswordException($"Password {layer} does not open layer {layer}.");
        }
        return plaintext;
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);
}
