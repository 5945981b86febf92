using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Decrypts the values that WebConfig.ini keeps encrypted: AES-256-CBC with PKCS7 padding under the
/// project's own key and IV, base64 text (the README shows how openssl makes such a value).
/// </summary>
public static class CryptoGraphy
{
    private const String KeyHex = "38ce30d4e5fc14915731773af559d0833cfc55705432edb78f433b6fd233a350";
    private const String IVHex = "0911a93ac431ed8fd99c8c7a9e01078c";

    /// <summary>The plain text, or null when the value is missing or can't be decrypted.</summary>
    public static String DecryptText(String cipherText)
    {
        try
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Bytes(KeyHex), Bytes(IVHex)))
            {
                byte[] cipher = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Bytes(String hex)
    {
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return bytes;
    }
}
