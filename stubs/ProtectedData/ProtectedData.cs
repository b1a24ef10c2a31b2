/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws on Linux.
 * Only the two calls SecretProtector makes. Data is sealed with AES-GCM under a random 256-bit key
 * made once per user and kept, readable by that user only, in the user's data directory
 * ($XDG_DATA_HOME/HL7Insight, else ~/.local/share/HL7Insight). The optional entropy is bound in as
 * associated data, so it must match to unprotect. Output: 12-byte nonce, 16-byte tag, ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
        var userData = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), userData, optionalEntropy);
        return userData;
    }

    private static byte[] Key()
    {
        // On Linux LocalApplicationData is $XDG_DATA_HOME, else ~/.local/share.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HL7Insight");
        var path = Path.Combine(dir, "protected-data.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(dir);
        var key = RandomNumberGenerator.GetBytes(32);
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(key);
        return key;
    }
}
