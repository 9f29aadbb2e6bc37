using System.IO;

namespace ChestCounter;

public static class ReplayHeaderProbe
{
    private const uint FileMagic = 0x1CA2E27F;

    /// <summary>
    /// Reads the .replay header to decide whether the AES key can decode it.
    /// It reads the magic and header version, then skips the optional marker
    /// list (v7+) and the length-prefixed string. After that it reads the
    /// encryption flag and the key. Returns true when the key is missing or
    /// all zero (the key is the LAST field), or when the header cannot be
    /// parsed. Returns false when the replay is not encrypted.
    /// </summary>
    public static bool KeyMissing(string path)
    {
        try
        {
            // Sharing read/write and delete lets the header be read while the game still holds the
            // file open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new BinaryReader(fs);
            if (r.ReadUInt32() != FileMagic)
            {
                return true;
            }

            uint headerVersion = r.ReadUInt32();
            if (headerVersion >= 7)
            {
                int markerCount = r.ReadInt32(); // v7+ headers add a marker list
                // A count outside 0..64 is treated as a corrupt header, so at most 64 × 20 = 1280
                // bytes are skipped.
                if (markerCount < 0 || markerCount > 64)
                {
                    return true;
                }
                fs.Seek(markerCount * 20L, SeekOrigin.Current);
            }

            // Skips the three 32-bit fields that IsLive reads and discards, so both parses must
            // stay in step.
            fs.Seek(4 + 4 + 4, SeekOrigin.Current);
            int strLen = r.ReadInt32(); // FString length (negative = UTF-16)
            // Negative lengths count UTF-16 chars of two bytes each: -5 skips 10 bytes, 5 skips 5.
            fs.Seek(strLen >= 0 ? strLen : -2L * strLen, SeekOrigin.Current);
            r.ReadUInt32(); // isLive
            r.ReadInt64();
            r.ReadUInt32();

            if (r.ReadUInt32() == 0)
            {
                return false; // not encrypted, nothing to heal
            }

            int keyLen = r.ReadInt32();
            // A length outside 1..256 is reported as a missing key rather than read.
            if (keyLen <= 0 || keyLen > 256)
            {
                return true;
            }
            return r.ReadBytes(keyLen).All(b => b == 0);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Walks the .replay header to the is-live flag. It follows the magic,
    /// the header version, the optional markers (v7+), three 32-bit fields
    /// and the length-prefixed string. This is the same parse KeyMissing
    /// relies on. Returns null when the header is unreadable.
    /// </summary>
    public static bool? IsLive(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new BinaryReader(fs);
            if (r.ReadUInt32() != FileMagic) return null;
            if (r.ReadUInt32() >= 7u)
            {
                int markerCount = r.ReadInt32();
                if (markerCount < 0 || markerCount > 64) return null;
                fs.Seek(markerCount * 20L, SeekOrigin.Current);
            }
            r.ReadUInt32(); r.ReadUInt32(); r.ReadUInt32();
            int strLen = r.ReadInt32();                     // FString length (negative = UTF-16)
            fs.Seek(strLen >= 0 ? strLen : -2L * strLen, SeekOrigin.Current);
            // Any nonzero value counts as live.
            return r.ReadUInt32() != 0;                     // isLive
        }
        catch { return null; }
    }
}
