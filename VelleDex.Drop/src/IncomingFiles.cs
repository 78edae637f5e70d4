using System.Security.Cryptography;
using VelleDex.Core;

namespace VelleDex.Drop;

/// <summary>Stores an incoming body in the receive folder under its own name, never over another file.</summary>
internal static class IncomingFiles
{
    /// <summary>
    /// Writes the body to a temporary file in <paramref name="folder"/>, hashing it as it goes, then
    /// moves it to the first free variant of <paramref name="name"/> ("a.txt", "a (1).txt", …):
    /// through <paramref name="commitFinal"/>(partial, final) when given. Gives the stored path.
    /// </summary>
    /// <exception cref="IncomingFileException">Invalid, NotEnoughSpace or "Checksum mismatch".</exception>
    public static async Task<string> ReceiveAsync(
        Stream body, string folder, string name, long size, string? sha256 = null,
        CancellationToken cancellation = default, Func<string, string, string>? commitFinal = null)
    {
        // Only a plain file name: no folder part on any system, so nothing lands outside the folder.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny([.. Path.GetInvalidFileNameChars(), '/', '\\']) >= 0)
            throw new IncomingFileException(nameof(DropRefusal.Invalid));

        var partial = Path.Combine(folder, $".{Guid.NewGuid():N}.partial");
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var received = 0L;
            await using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancellation)) > 0)
                {
                    received += read;
                    // More than the declared size is refused before it reaches the disk.
                    if (received > size) throw new IncomingFileException(nameof(DropRefusal.Invalid));
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                }
            }
            if (received != size) throw new IncomingFileException(nameof(DropRefusal.Invalid));
            if (sha256 is not null && !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
                throw new IncomingFileException("Checksum mismatch");

            for (var n = 0; ; n++)
            {
                var final = Path.Combine(folder, n == 0 ? name : $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
                try
                {
                    if (commitFinal is not null) return commitFinal(partial, final);
                    File.Move(partial, final);
                    return final;
                }
                catch (IOException) when (File.Exists(final))
                {
                    // The move never replaces a file, so a taken name fails here: try the next one.
                }
            }
        }
        catch (IOException full) when (full.HResult is 28 or unchecked((int)0x80070070) or unchecked((int)0x80070027))
        {
            // ENOSPC on Unix; ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL on Windows.
            throw new IncomingFileException(nameof(DropRefusal.NotEnoughSpace));
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
