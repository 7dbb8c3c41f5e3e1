using System;
using System.IO;
using System.Security.Cryptography;

namespace BelmeRen.Services
{
  /// <summary>
  /// Protects what the app keeps on the device, such as the session ID. AES-CBC under a key that is
  /// made on first use and kept in the app's data folder, so a later run reads what an earlier one
  /// wrote; each ciphertext starts with its own fresh IV.
  /// </summary>
  public class CryptographyService
  {
    private readonly string KEY_FILENAME = "session.key";

    private static CryptographyService _current;

    private CryptographyService()
    {
    }

    public static CryptographyService Current
    {
      get
      {
        // Created on first access.
        if (_current == null)
        {
          _current = new CryptographyService();
        }
        return _current;
      }
    }

    public byte[] GetCiphertext(byte[] plaintext_)
    {
      using (Aes aes = CreateAes())
      {
        aes.GenerateIV();
        using (ICryptoTransform encryptor = aes.CreateEncryptor())
        {
          byte[] ciphertext = encryptor.TransformFinalBlock(plaintext_, 0, plaintext_.Length);
          byte[] result = new byte[aes.IV.Length + ciphertext.Length];
          aes.IV.CopyTo(result, 0);
          ciphertext.CopyTo(result, aes.IV.Length);
          return result;
        }
      }
    }

    public byte[] GetPlaintext(byte[] ciphertext_)
    {
      using (Aes aes = CreateAes())
      {
        byte[] iv = new byte[aes.BlockSize / 8];
        Array.Copy(ciphertext_, iv, iv.Length);
        aes.IV = iv;
        using (ICryptoTransform decryptor = aes.CreateDecryptor())
        {
          return decryptor.TransformFinalBlock(ciphertext_, iv.Length, ciphertext_.Length - iv.Length);
        }
      }
    }

    /// <summary>
    /// The key file is written the first time and read on every later call.
    /// </summary>
    private Aes CreateAes()
    {
      Aes aes = Aes.Create();
      aes.Mode = CipherMode.CBC;
      aes.Padding = PaddingMode.PKCS7;
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), KEY_FILENAME);
      if (File.Exists(path))
      {
        aes.Key = File.ReadAllBytes(path);
      }
      else
      {
        File.WriteAllBytes(path, aes.Key);
      }
      return aes;
    }
  }
}
