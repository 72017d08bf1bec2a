using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret kept encrypted in memory (AES-GCM with the given key) and wiped on Dispose; it is
/// decrypted only when read.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _key;
    private readonly byte[] _nonce;
    private readonly byte[] _cipherText;
    private readonly byte[] _tag;

    /// <summary>
    /// The key is 16, 24 or 32 bytes; it is kept by reference, not copied.
    /// </summary>
    public SecureBytes(string value, byte[] key)
    {
        _key = key;
        _nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        _tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var plainText = Encoding.UTF8.GetBytes(value ?? "");
        _cipherText = new byte[plainText.Length];
        using (var aes = new AesGcm(_key, _tag.Length))
        {
            aes.Encrypt(_nonce, plainText, _cipherText, _tag);
        }
        CryptographicOperations.ZeroMemory(plainText);
    }

    private SecureBytes(byte[] key, byte[] nonce, byte[] cipherText, byte[] tag)
    {
        _key = key;
        _nonce = nonce;
        _cipherText = cipherText;
        _tag = tag;
    }

    public string ToUnsecureString()
    {
        var plainText = new byte[_cipherText.Length];
        using (var aes = new AesGcm(_key, _tag.Length))
        {
            aes.Decrypt(_nonce, _cipherText, _tag, plainText);
        }
        var value = Encoding.UTF8.GetString(plainText);
        CryptographicOperations.ZeroMemory(plainText);
        return value;
    }

    public SecureBytes Clone()
    {
        return new SecureBytes(_key, (byte[])_nonce.Clone(), (byte[])_cipherText.Clone(), (byte[])_tag.Clone());
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_cipherText);
    }
}
