/*
 * Stores AppData as encrypted JSON in profiles.dat under the application-data folder. Save
 * serialises, encrypts, writes a .tmp file and moves it over the old one. Load reverses those
 * steps, and if decryption, parsing or reading fails it copies the file to a .unreadable name and
 * returns defaults. On Windows the data is protected with the current user's DPAPI and Entropy as
 * extra entropy. On other systems it uses AES-GCM with a random 32-byte key kept in key.bin beside
 * the data, with Entropy as associated data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;

namespace MaplePlayer.Core;

public sealed class AppData
{
    public List<Profile> Profiles { get; set; } = new();
    public string? LastProfileId { get; set; }
    public Dictionary<string, List<string>> Favourites { get; set; } = new();
    public int Volume { get; set; } = 80;
}

public sealed class ProfileStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.example/profiles/v1");
    /// <summary>
    /// JsonStringEnumConverter writes ProviderType by name, for example "M3u", rather than as a
    /// number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public ProfileStore(string? folder = null)
    {
        Folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MaplePlayer");
    }

    public string Folder { get; }
    private string FilePath => Path.Combine(Folder, "profiles.dat");

    public AppData Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new AppData();
            // A file containing the JSON literal null also yields defaults.
            return JsonSerializer.Deserialize<AppData>(Unprotect(File.ReadAllBytes(FilePath)), Options) ?? new AppData();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // Keep the unreadable file around rather than overwriting it blindly.
            try { File.Copy(FilePath, FilePath + ".unreadable", true); } catch (IOException) { }
            return new AppData();
        }
    }

    public void Save(AppData data)
    {
        Directory.CreateDirectory(Folder);
        var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(data, Options));
        var tmp = FilePath + ".tmp";
        // Writing to a temporary file and then moving it over the old one with overwrite means a
        // failed write leaves the previous profiles.dat in place.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, FilePath, true);
    }

    private byte[] Protect(byte[] plain)
    {
        // The method is chosen by the current OS on every call, so a file can only be read back by
        // the same method that wrote it.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Dpapi(plain, true);
        return AesFallback(plain, true);
    }

    private byte[] Unprotect(byte[] data)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Dpapi(data, false);
        return AesFallback(data, false);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] Dpapi(byte[] data, bool protect)
        => protect
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
            : ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    // Not OS-bound.
    private byte[] AesFallback(byte[] data, bool protect)
    {
        Directory.CreateDirectory(Folder);
        var keyFile = Path.Combine(Folder, "key.bin");
        if (!File.Exists(keyFile))
        {
            // A new key is made only when key.bin is missing; replacing it makes existing data
            // fail to decrypt, which Load treats as unreadable.
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
            // On non-Windows systems only the owner can read or write the key file.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var key = File.ReadAllBytes(keyFile);
        using var aes = new AesGcm(key, 16);
        if (protect)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[data.Length];
            var tag = new byte[16];
            aes.Encrypt(nonce, data, cipher, tag, Entropy);
            // The output layout is a 12-byte nonce, then a 16-byte tag, then ciphertext the same
            // length as the input.
            return nonce.Concat(tag).Concat(cipher).ToArray();
        }
        else
        {
            // Inputs under 28 bytes can't hold nonce and tag; Load treats them as unreadable.
            if (data.Length < 28) throw new CryptographicException("The profiles file is too short.");
            var plain = new byte[data.Length - 28];
            // A 100-byte file gives nonce bytes 0–11, tag bytes 12–27 and 72 bytes of plaintext; a
            // wrong key or altered data throws CryptographicException.
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain, Entropy);
            return plain;
        }
    }
}
