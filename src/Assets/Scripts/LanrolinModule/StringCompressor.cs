/*
 * Encodes a string as UTF-8, then either GZips it into Base64 text or hashes it into lowercase hex
 * MD5; the two methods share no state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

public static class StringCompressor
{
    // GZip, then Base64: the form that updateavatar/ takes.
    public static string CompressString(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
            {
                zip.Write(bytes, 0, bytes.Length);
            }
            // Read only after the GZipStream is disposed, since disposal flushes the compressed
            // tail into output.
            return Convert.ToBase64String(output.ToArray());
        }
    }

    public static string CompressMD5(string text)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            // The 16-byte hash becomes 32 lowercase hex digits once the dashes are removed.
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
