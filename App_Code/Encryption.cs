/*
 * The UTF-8 bytes of the key text are hashed twice. SHA-256 gives the 32-byte AES key and MD5
 * gives the 16-byte IV. Aes.Create's defaults, CBC mode and PKCS7 padding, apply.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// AES 加密 (Base64)：同一文字與金鑰永遠得到同一密文
/// </summary>
public static class Encryption
{
    private static Aes CreateAes(string sKey)
    {
        byte[] aKey = Encoding.UTF8.GetBytes(sKey);
        Aes aes = Aes.Create();
        aes.Key = SHA256.Create().ComputeHash(aKey);
        aes.IV = MD5.Create().ComputeHash(aKey);
        return aes;
    }

    public static string AESEncode(string sText, string sKey)
    {
        using (Aes aes = CreateAes(sKey))
        using (ICryptoTransform encryptor = aes.CreateEncryptor())
        {
            byte[] aText = Encoding.UTF8.GetBytes(sText);
            return System.Convert.ToBase64String(encryptor.TransformFinalBlock(aText, 0, aText.Length));
        }
    }
}
