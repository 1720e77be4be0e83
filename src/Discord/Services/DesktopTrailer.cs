using System.Text;

namespace Discord.Services;

/// <summary>
/// Masaüstü exe'sinin sonuna eklenen "bağlanılacak sunucu" kuyruğu.
/// </summary>
public static class DesktopTrailer
{
    /// <summary>Baytlar: [URL UTF-8][URL uzunluğu int32 LE][imza]</summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VOICEAPP-SRV-v1!");
    /// <summary>
    /// Bounds both what Build accepts and what Read trusts as a length field, so a corrupted length
    /// cannot force a huge allocation.
    /// </summary>
    private const int MaxUrlBytes = 2048;

    public static byte[] Build(string serverUrl)
    {
        var url = Encoding.UTF8.GetBytes(serverUrl);
        if (url.Length > MaxUrlBytes)
            throw new ArgumentException("Adres çok uzun.", nameof(serverUrl));
        // Example: a 21-byte URL gives 21 + 4 + 16 = 37 bytes, because the signature is 16 ASCII
        // bytes.
        var buffer = new byte[url.Length + 4 + Magic.Length];
        Buffer.BlockCopy(url, 0, buffer, 0, url.Length);
        // BitConverter writes in host byte order and Read decodes with the same call. On
        // little-endian Windows this matches the documented layout.
        Buffer.BlockCopy(BitConverter.GetBytes(url.Length), 0, buffer, url.Length, 4);
        Buffer.BlockCopy(Magic, 0, buffer, url.Length + 4, Magic.Length);
        return buffer;
    }

    /// <summary>
    /// Akışın sonundaki URL'i okur; yoksa veya bozuksa null (taşınabilir zip durumu böyle olur).
    /// </summary>
    public static string? Read(Stream stream)
    {
        // A non-seekable stream, or a file shorter than the length field plus the signature,
        // cannot hold a trailer.
        if (!stream.CanSeek || stream.Length < Magic.Length + 4)
            return null;
        var tail = new byte[Magic.Length + 4];
        stream.Seek(-tail.Length, SeekOrigin.End);
        ReadExactly(stream, tail);
        // The first 4 bytes of tail are the length field and the last 16 are the signature.
        if (!tail.AsSpan(4).SequenceEqual(Magic))
            return null;
        var length = BitConverter.ToInt32(tail, 0);
        // The length is checked against the bytes actually before the tail. A matching signature
        // with a garbage length still yields null instead of seeking past the start.
        if (length <= 0 || length > MaxUrlBytes || length > stream.Length - tail.Length)
            return null;
        var url = new byte[length];
        // The URL sits directly before the length field, so this seeks back over both.
        stream.Seek(-(tail.Length + length), SeekOrigin.End);
        ReadExactly(stream, url);
        return Encoding.UTF8.GetString(url);
    }

    /// <summary>
    /// Dosya başka süreç tarafından kullanılıyorsa (ör. zaten çalışan GoyGoy) null döner;
    /// okuma izni olmayan dizinlerde de çökmez.
    /// </summary>
    public static string? ReadFromFile(string path)
    {
        try
        {
            // Broad sharing flags avoid a sharing violation when other handles already have the
            // file open for writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return Read(stream);
        }
        catch (IOException) { return null; }        // sharing violation or an already-opened GoyGoy
        catch (UnauthorizedAccessException) { return null; }
    }

    private static void ReadExactly(Stream s, byte[] buffer)
    {
        var offset = 0;
        // Stream.Read may return fewer bytes than requested. EndOfStreamException is an
        // IOException, so a truncated file ends as null in ReadFromFile.
        while (offset < buffer.Length)
        {
            var read = s.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }
}
