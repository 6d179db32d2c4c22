// Replacement for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows; compiled into the console when not building on Windows.
// Data is sealed with AES-GCM under a random key kept in a file under LocalApplicationData that only
// the current user may read. A changed or foreign blob throws CryptographicException.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipherText = new byte[userData.Length];
        using (var aes = new AesGcm(LoadOrCreateKey(), TagSize))
            aes.Encrypt(nonce, userData, cipherText, tag, optionalEntropy);
        // Blob layout: nonce, tag, cipher text.
        return [.. nonce, .. tag, .. cipherText];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Dati protetti troppo corti.");
        var plainText = new byte[encryptedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(LoadOrCreateKey(), TagSize))
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plainText, optionalEntropy);
        return plainText;
    }

    private static byte[] LoadOrCreateKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "ProtectedData", "user.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var file = new FileStream(path, options))
            file.Write(key);
        return key;
    }
}
