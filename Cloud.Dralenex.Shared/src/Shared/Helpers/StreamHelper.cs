/*
 * Hashes a stream's remaining bytes with SHA-256 and returns lowercase hex.
 */
using System.Security.Cryptography;

namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class StreamHelper
{
    public static string Hash(this Stream stream) => Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

}
