using System;
using System.Security.Cryptography;

namespace Remeslora.Cryptography
{
    public static class ContentHash
    {
        // Upper-case hex without dashes, as the launcher writes its hashes.
        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }
}
