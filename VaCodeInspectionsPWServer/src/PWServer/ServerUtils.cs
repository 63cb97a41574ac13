using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System;

namespace TelvoVan.VaCodeInspections.PWServer {
  internal static class ServerUtils {
    /// <summary>
    /// Converts a string to a valid filename by replacing invalid characters with the specified character.
    /// </summary>
    /// <param name="name">The input string to be converted to a valid filename.</param>
    /// <param name="replacement">The character to replace invalid characters with. Defaults to underscore ('_').</param>
    /// <returns>A valid filename with invalid characters replaced.</returns>
    /// <remarks>
    /// Invalid characters are determined by Path.GetInvalidFileNameChars().
    /// If the input string is null, empty, or whitespace, returns replacement.ToString().
    /// </remarks>
    public static string SanitizeFileName(string name, char replacement = '_') {
      // Fetching the set before the empty check still forces the lazy initialization on the first
      // call, even when the input is blank.
      HashSet<char> invalidChars = InvalidFileNameChars.Value;

      // Null, empty and whitespace-only names all map to the single replacement character, so
      // callers never get an empty file name back.
      if (string.IsNullOrWhiteSpace(name)) {
        return replacement.ToString();
      }

      // Replacing invalid characters with the provided replacement
      var sanitized = new string(name
          .Select(c => invalidChars.Contains(c) ? replacement : c)
          .ToArray()).Trim();

      // Trimming happens after replacement, so a name whose characters are all whitespace after
      // substitution still collapses to the replacement character instead of an empty string.
      return string.IsNullOrEmpty(sanitized) ? replacement.ToString() : sanitized;
    }

    /// <summary>
    /// Computes the SHA-256 hash of the input byte array.
    /// </summary>
    /// <param name="input">The byte array to compute the hash for.</param>
    /// <returns>The SHA-256 hash of the input as a byte array.</returns>
    /// <exception cref="ArgumentNullException">Thrown when input is null.</exception>
    /// <remarks>
    /// Uses SHA256.Create() to compute the hash.
    /// </remarks>
    public static byte[] ComputeSha256(byte[] input) {
      using(var sha = SHA256.Create()) {
        // The null check sits inside the call so the exception is raised before the hash object
        // does any work; the using block disposes the algorithm even when it throws.
        return sha.ComputeHash(input ?? throw new ArgumentNullException(nameof(input)));
      }
    }

    /// <summary>
    /// Computes the SHA-256 hash of the input string and returns it as a hexadecimal string.
    /// </summary>
    /// <param name="input">The string to compute the hash for.</param>
    /// <returns>The SHA-256 hash of the input as a lowercase hexadecimal string.</returns>
    /// <exception cref="ArgumentNullException">Thrown when input is null.</exception>
    /// <remarks>
    /// The UTF8 encoding is assumed and the returned hex string uses lowercase letters.
    /// </remarks>
    public static string ComputeSha256Hex(string input) {
      // UTF-8 bytes are hashed, so the same text always yields the same 64-character lowercase hex
      // string whatever the platform default encoding is.
      byte[] hash = ComputeSha256(Encoding.UTF8.GetBytes(input ?? throw new ArgumentNullException(nameof(input))));
      var builder = new StringBuilder(hash.Length * 2);
      foreach(byte b in hash)
        builder.Append(b.ToString("x2"));
      return builder.ToString();
    }

    /// <summary>
    /// Computes the SHA-256 hash of a stream and returns it as a hexadecimal string.
    /// </summary>
    /// <param name="input">The stream to compute the hash for.</param>
    /// <returns>The SHA-256 hash of the stream as a lowercase hexadecimal string.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the input stream is null.</exception>
    public static string ComputeSha256HexFromStream(Stream input) {
      using(var sha = SHA256.Create()) {
        // The stream is read from its current position to its end and is neither rewound nor
        // disposed here; the caller owns its position and lifetime.
        byte[] hash = sha.ComputeHash(input ?? throw new ArgumentNullException(nameof(input)));
        var builder = new StringBuilder(hash.Length * 2);
        foreach(byte b in hash)
          builder.Append(b.ToString("x2"));
        return builder.ToString();
      }
    }

    /// <summary>
    /// Computes the MD5-like hash of the input string using SHA-256 and returns a 32-character hex string.
    /// </summary>
    /// <param name="input">The string to compute the hash for.</param>
    /// <returns>A 32-character hexadecimal string representing the computed MD5-like hash.</returns>
    /// <exception cref="ArgumentNullException">Thrown when input is null.</exception>
    /// <remarks>
    /// The method computes a SHA-256 hash, XORs the first 16 bytes with the second 16 bytes,
    /// and converts the result to a 32-character hexadecimal string.
    /// </remarks>
    public static string ComputeSha256Folded(string input) {
      // Folding halves the 32-byte digest: byte i of the result is hash[i] XOR hash[i+16], so 16
      // bytes give exactly 32 hex characters.
      var hash = ComputeSha256(Encoding.UTF8.GetBytes(input ?? throw new ArgumentNullException(nameof(input))));
      // XOR first and second 16 bytes to build a 16-byte hash equivalent to MD5 in length
      var chars = new char[32];
      for (int index = 0; index < 16; index++)
      {
        // XOR each byte with the corresponding byte offset by 16
        byte folded = (byte)(hash[index] ^ hash[index + 16]);
        // Convert each byte to two hex characters
        chars[index * 2] = ToHexDigit(folded >> 4);
        // The high nibble is written first, so a folded byte of 0x3C becomes "3c", matching the
        // "x2" format used elsewhere.
        chars[index * 2 + 1] = ToHexDigit(folded & 0xF);
      }
      return new string(chars);
    }

    /// <summary>
    /// Compresses a string using Deflate compression and returns the compressed data.
    /// </summary>
    /// <param name="text">The string to compress.</param>
    /// <param name="length">When the method returns, contains the length of the UTF-8 encoded uncompressed string.</param>
    /// <returns>The compressed byte array, or null if the input string is null or empty.</returns>
    /// <remarks>
    /// Uses UTF8 encoding and Optimal compression level.
    /// </remarks>
    public static byte[] CompressText(string text, out int length) {
      // The length is set to zero before the early return, so an empty or null input reports zero
      // with a null result.
      length = 0;
      if (string.IsNullOrEmpty(text)) return null;
      byte[] bytes = Encoding.UTF8.GetBytes(text);
      // The length reported is the UTF-8 byte count, not the character count; "é" gives 2, not 1.
      length = bytes.Length;
      using(var output = new MemoryStream()) {
        // The leaveOpen argument keeps the memory stream usable after the deflate stream is
        // disposed, and disposing the deflate stream first flushes its final block.
        using(var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) {
          deflate.Write(bytes, 0, bytes.Length);
        }
        // ToArray is called only after the inner using ends; reading earlier would return
        // truncated compressed data.
        return output.ToArray();
      }
    }

    /// <summary>
    /// Decompresses deflate-compressed data and writes the result to the output stream.
    /// </summary>
    /// <param name="data">The compressed byte data. Can be null or empty.</param>
    /// <param name="output">The output stream to write decompressed data to.</param>
    /// <remarks>
    /// If the input data is null or empty, the method returns without writing anything.
    /// The input data is decompressed using deflate algorithm.
    /// </remarks>
    public static void DecompressToStream(byte[] data, Stream output) {
      // Null or empty input writes nothing, mirroring CompressText, which returns null for empty
      // text.
      if (data == null || data.Length == 0) return;
      using (var input = new MemoryStream(data, false)) {
        using (var deflate = new DeflateStream(input, CompressionMode.Decompress)) {
          deflate.CopyTo(output);
        }
      }
    }

    /// <summary>
    /// Decompresses a byte array that was previously compressed using DeflateStream into a string.
    /// </summary>
    /// <param name="data">The compressed byte array to decompress. Can be null or empty.</param>
    /// <returns>The decompressed string, or null if the input is null or empty.</returns>
    /// <remarks>
    /// This method uses DeflateStream with Decompress mode to decompress the data into a MemoryStream and decodes the result using UTF-8.
    /// </remarks>
    public static string DecompressToText(byte[] data) {
      // Null or empty data returns null rather than an empty string, so a round trip of empty text
      // stays null.
      if (data == null || data.Length == 0) return null;
      using(var input = new MemoryStream(data, false)) {
        using(var deflate = new DeflateStream(input, CompressionMode.Decompress)) {
          using(var output = new MemoryStream()) {
            deflate.CopyTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
          }
        }
      }
    }

    /// <summary>
    /// Converts a value from 0 to 15 to its hexadecimal character ('0'-'9' or 'a'-'f').
    /// </summary>
    /// <param name="value">The value to convert (0-15).</param>
    /// <returns>Hex character for the input value.</returns>
    internal static char ToHexDigit(int value) {
      // The value must be 0 to 15; larger values give characters past 'f' with no error.
      return (char)(value < 10 ? '0' + value : 'a' + value - 10);
    }

    /// <summary>
    /// Determines whether a character is a directory separator.
    /// </summary>
    /// <param name="c">The character to check.</param>
    /// <returns>True if the character is a directory separator, false otherwise.</returns>
    internal static bool IsDirectorySeparator(char c) {
      return c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
    }

    /// <summary>
    /// A case-insensitive cache of absolute base directories mapped to their normalized form without trailing separators.
    /// </summary>
    private static readonly Dictionary<string, string> NormalizedDirectoryCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A thread-safe, read-only lazy initialization of invalid file name characters as a HashSet for efficient lookup.
    /// Initializes only when first accessed.
    /// </summary>
    private static readonly Lazy<HashSet<char>> InvalidFileNameChars = new Lazy<HashSet<char>>(() => Path.GetInvalidFileNameChars().ToHashSet());

    /// <summary>
    /// Determines whether the specified string is an absolute path (UNC path or drive-rooted path).
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns>True if the path is absolute; otherwise false.</returns>
    internal static bool IsAbsolutePath(string path) {
      // Anything shorter than three characters cannot hold a drive root like "C:\" or a UNC prefix
      // like "\\s", so it is treated as relative.
      if (string.IsNullOrEmpty(path) || path.Length < 3)
        return false;

      // Handle UNC paths: \\server\... or \\?\
      if (IsDirectorySeparator(path[0]))
        return IsDirectorySeparator(path[1]);

      // Handle drive letters: C:\ or C:/ ...
      return path[1] == Path.VolumeSeparatorChar && IsDirectorySeparator(path[2]);
    }

    /// <summary>
    /// Returns a normalized path without trailing directory separators.
    /// </summary>
    /// <param name="baseDirectory">The base directory path to normalize.</param>
    /// <returns>Normalized path without trailing directory or alternative directory separators.</returns>
    private static string NormalizeBaseDirectory(string baseDirectory) {
      // Only absolute paths are cached, because a relative base would resolve against the current
      // directory, which may change between calls.
      bool cacheable = IsAbsolutePath(baseDirectory);
      if(cacheable)
      {
        // Locked dictionary lookup to return a cached normalized path.
        lock (NormalizedDirectoryCache)
        {
          if (NormalizedDirectoryCache.TryGetValue(baseDirectory, out string cached)) {
            return cached;
          }
        }
      }

      // Trailing separators are removed so that "C:\Base\" and "C:\Base" normalize alike and the
      // prefix length used for slicing is consistent.
      string normalized = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      if(cacheable)
      {
        // Cache the normalized result.
        // In the worst case, multiple threads may compute the normalized path at the same time.
        // However, for the sake of code simplicity, we don't bother about this potential inefficiency,
        // as this performance improvement is not critical and a potentially resulting performance hit is not fatal.
        lock (NormalizedDirectoryCache)
        {
          // Indexer assignment rather than Add tolerates another thread having stored the same key
          // in the meantime.
          NormalizedDirectoryCache[baseDirectory] = normalized;
        }
      }
      return normalized;
    }

    /// <summary>
    /// Makes a path relative to a base directory. Returns the original path if it can't be made relative.
    /// </summary>
    /// <param name="baseDirectory">The base directory path.</param>
    /// <param name="path">The path to make relative.</param>
    /// <returns>Relative path if possible, otherwise the full path, or the original path on failure.</returns>
    public static string GetRelativePath(string baseDirectory, string path) {
      // The caller's input is kept so that any exception from path resolution returns it
      // unchanged.
      var original = path;
      try {
        if (string.IsNullOrEmpty(baseDirectory) || string.IsNullOrEmpty(path))
          return path;
        baseDirectory = NormalizeBaseDirectory(baseDirectory);
        // Full-path resolution collapses "." and ".." segments so the prefix test compares like
        // with like.
        path = Path.GetFullPath(path);
        // Use StartsWith on the normalized path to determine if it's relative; the prefix must end
        // at a separator, so with base "C:\Src" the path "C:\Src2\a.cs" stays whole.
        if (path.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase) && (path.Length == baseDirectory.Length
            || path[baseDirectory.Length] == Path.DirectorySeparatorChar || path[baseDirectory.Length] == Path.AltDirectorySeparatorChar)) {
          var relative = path.Substring(baseDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          // When the path equals the base directory, the remainder is empty and the last path
          // segment is returned instead.
          return string.IsNullOrEmpty(relative) ? Path.GetFileName(path) : relative;
        }
        return path;
      } catch {
        return original;
      }
    }
  }
}
