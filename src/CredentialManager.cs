using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts host passwords with an AES key kept, Base64 encoded, in the current user's registry.
/// The key is made on first use; Settings exports and imports it, so that another machine can
/// decrypt the same passwords.
/// </summary>
public class CredentialManager
{
    private const string _registryKeyPath = @"Software\RemoteSysManager";
    private const string _registryValueName = "EncryptionKey";

    /// <summary>
    /// The stored key, or a new 256-bit key that is stored before it is returned.
    /// </summary>
    public static byte[] RetrieveUserKey()
    {
        string? storedKey = GetKeyFromRegistry();
        if (!string.IsNullOrWhiteSpace(storedKey))
        {
            return Convert.FromBase64String(storedKey);
        }

        byte[] key = RandomNumberGenerator.GetBytes(32);
        SaveKeyToRegistry(Convert.ToBase64String(key));
        return key;
    }

    /// <summary>
    /// Returns the random IV followed by the AES-CBC cipher text of data.
    /// </summary>
    public static byte[] EncryptData(string data, byte[] key)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            byte[] cipherText = aes.EncryptCbc(Encoding.UTF8.GetBytes(data), aes.IV);
            return aes.IV.Concat(cipherText).ToArray();
        }
    }

    /// <summary>
    /// Reverses EncryptData for a password stored as Base64, with the user's key.
    /// </summary>
    public static string DecryptPassword(string encryptedPassword)
    {
        byte[] data = Convert.FromBase64String(encryptedPassword);
        using (Aes aes = Aes.Create())
        {
            aes.Key = RetrieveUserKey();
            int ivLength = aes.BlockSize / 8;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength)));
        }
    }

    public static void SaveKeyToRegistry(string key)
    {
        using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(_registryKeyPath))
        {
            registryKey.SetValue(_registryValueName, key);
        }
    }

    /// <summary>
    /// The stored Base64 key, or null while none has been made or imported.
    /// </summary>
    public static string? GetKeyFromRegistry()
    {
        using (RegistryKey? registryKey = Registry.CurrentUser.OpenSubKey(_registryKeyPath))
        {
            return registryKey?.GetValue(_registryValueName) as string;
        }
    }
}
