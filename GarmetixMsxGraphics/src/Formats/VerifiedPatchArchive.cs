/*
 * Gets a zip archive, preferring a cached copy whose SHA-256 matches and otherwise downloading it
 * over HTTPS, then extracts one named entry and checks its SHA-256 as well. Archives and entries
 * are capped at 2 MiB, and a download replaces the cache only after its hash matches.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace Garmetix.MsxGraphics.Formats;

/// <summary>Reads a patch entry from a cached or downloaded archive, accepting both only when their SHA-256 hashes match.</summary>
public static class VerifiedPatchArchive
{
    /// <summary>
    /// All calls share one client, with a 30-second timeout per request.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<byte[]> ReadAsync(Uri uri, string cachePath, string archiveSha256, string entryName, string entrySha256,
        CancellationToken cancellationToken = default)
    {
        byte[]? archive = null;
        // A missing, oversized or mismatching cache file is ignored, refetched and then
        // overwritten.
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length <= 2L * 1024 * 1024)
        {
            byte[] cached = await File.ReadAllBytesAsync(cachePath, cancellationToken);
            if (Matches(cached, archiveSha256)) archive = cached;
        }
        if (archive is null)
        {
            if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Patch downloads require HTTPS.");
            using HttpResponseMessage response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using MemoryStream memory = new();
            // The body is streamed in 8 KiB chunks and rejected as soon as it would pass 2 MiB.
            // This works because headers were read without buffering the body.
            byte[] chunk = new byte[8192];
            int count;
            while ((count = await source.ReadAsync(chunk, cancellationToken)) > 0)
            {
                if (memory.Length + count > 2L * 1024 * 1024) throw new InvalidDataException("Patch archive exceeds the size limit.");
                memory.Write(chunk, 0, count);
            }
            archive = memory.ToArray();
            if (!Matches(archive, archiveSha256)) throw new InvalidDataException("The downloaded patch archive failed its SHA-256 check.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath))!);
            // The archive is written to a uniquely named temporary file and then moved over the
            // cache, so a failed or cancelled write leaves any existing cache in place. The
            // finally block deletes a leftover temporary file.
            string temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporaryPath, archive, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temporaryPath, cachePath, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        using ZipArchive zip = new(new MemoryStream(archive), ZipArchiveMode.Read);
        ZipArchiveEntry entry = zip.GetEntry(entryName)
            ?? throw new InvalidDataException("The patch archive is missing the required entry.");
        if (entry.Length > 2L * 1024 * 1024) throw new InvalidDataException("Patch entry exceeds the size limit.");
        using Stream stream = entry.Open();
        // The 2 MiB check keeps the int cast in range, and ReadExactlyAsync throws
        // EndOfStreamException if the entry yields fewer bytes.
        byte[] patch = new byte[(int)entry.Length];
        await stream.ReadExactlyAsync(patch, cancellationToken);
        if (!Matches(patch, entrySha256)) throw new InvalidDataException("The patch entry failed its SHA-256 check.");
        return patch;
    }

    /// <summary>
    /// Convert.ToHexString produces uppercase digits, and the comparison ignores case, so the
    /// expected hash may be written in either case.
    /// </summary>
    private static bool Matches(byte[] bytes, string expected) =>
        Convert.ToHexString(SHA256.HashData(bytes)).Equals(expected, StringComparison.OrdinalIgnoreCase);
}
