using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// Lower-case hex SHA-256 of the text's UTF-8 bytes.
    /// </summary>
    public static string ComputeSha256Hash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
