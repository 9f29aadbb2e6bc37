namespace ChestCounter;

/// <summary>La moneda del contador como PNG. Sin el dibujo original, es una imagen lisa de sustitución.</summary>
public static class TokenIcon
{
    public static byte[] Frame(int size)
    {
        // BGRA of the gold the report uses (#FFC857).
        var pixels = new byte[size * size * 4];
        for (var i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (0x57, 0xC8, 0xFF, 0xFF);
        return Png.Encode(size, size, pixels);
    }
}
