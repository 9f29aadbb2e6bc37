/*
 * Turns a BGRA pixel buffer into an 8-bit RGB PNG and drops the alpha byte. It first builds
 * unfiltered scanlines, then compresses them with zlib. It then writes the signature and the IHDR,
 * IDAT and IEND chunks, each framed with a length and a CRC-32.
 */
using System.IO.Compression;

namespace ChestCounter;

/// <summary>
/// Encodeur PNG BGRA minimaliste : IHDR → IDAT (deflate via <see cref="ZLibStream"/>) → IEND,
/// avec le CRC32 standard de la spec pour les trois chunks. Pas une lib d'imagerie générale,
/// pas de canal alpha.
/// </summary>
public static class Png
{
    /// <summary>
    /// Standard CRC-32 lookup table built from the reflected polynomial 0xEDB88320, one entry per
    /// byte value.
    /// </summary>
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static void Write(string path, int width, int height, byte[] bgra) => File.WriteAllBytes(path, Encode(width, height, bgra));

    public static byte[] Encode(int width, int height, byte[] bgra)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            // Each scanline must begin with a filter-type byte, and 0 means no filtering.
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                // The source uses 4 bytes per pixel, so bgra needs width*height*4 bytes. For
                // example, at width 10, pixel (3,2) starts at (20+3)*4 = 92, and bytes 94, 93, 92
                // are written as R, G, B.
                var i = ((y * width) + x) * 4;
                raw.WriteByte(bgra[i + 2]); raw.WriteByte(bgra[i + 1]); raw.WriteByte(bgra[i]);
            }
        }

        var deflated = new MemoryStream();
        // leaveOpen keeps deflated usable after disposal, which flushes the final zlib block, so
        // ToArray must come after this block.
        using (var z = new ZLibStream(deflated, CompressionLevel.Optimal, true))
        {
            raw.Position = 0;
            raw.CopyTo(z);
        }

        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)width);
        BE(ihdr, 4, (uint)height);
        // Bit depth 8 and colour type 2, which is truecolour RGB. Bytes 10 to 12 stay 0 for the
        // compression, filter and interlace methods.
        ihdr[8] = 8; ihdr[9] = 2;
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", deflated.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void BE(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; BE(len, 0, (uint)data.Length);
        var typeBytes = new byte[4];
        for (var i = 0; i < 4; i++) typeBytes[i] = (byte)type[i];
        s.Write(len); s.Write(typeBytes); s.Write(data);
        // The CRC covers the type and data but not the length field, starting from all ones and
        // inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes.Concat(data)) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var crcBytes = new byte[4]; BE(crcBytes, 0, crc ^ 0xFFFFFFFF);
        s.Write(crcBytes);
    }
}
