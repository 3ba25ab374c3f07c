/*
 * Stands where the decryptor of the hidden string table would be. The string table and its
 * decryptor are not part of these sources, so DecodePayload decodes nothing and always throws.
 */
using System;
using System.IO;

internal static class StreamDecryptor
{
    public static Stream DecodePayload(Stream? payload)
    {
        throw new NotSupportedException("The encrypted string table is not part of these sources.");
    }
}
