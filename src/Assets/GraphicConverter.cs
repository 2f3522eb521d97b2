/*
 * Converts an RGBA image into an indexed graphic by mapping each opaque pixel to the closest
 * palette entry. Closeness is measured as squared RGB distance. A cache keyed by packed RGB means
 * each distinct colour is searched only once.
 */
using Ambermoon.Data;
using System.Collections.Generic;

namespace Ambermoon.Mod.Assets;

public static class GraphicConverter
{
    public static Graphic ToIndexedGraphic(PngDecoder.Image image, Graphic palette, int firstColorIndex = 1)
    {
        // Palette entries take four bytes each, and only the first three bytes (RGB) are compared.
        int numColors = palette.Data.Length / 4;
        var data = new byte[image.Width * image.Height];

        var colorCache = new Dictionary<int, byte>();

        for (int i = 0; i < data.Length; ++i)
        {
            int p = i * 4;

            // Mostly transparent pixels stay at index 0 in the output.
            if (image.Rgba[p + 3] < 128) // Transparent pixel
                continue;

            int r = image.Rgba[p];
            int g = image.Rgba[p + 1];
            int b = image.Rgba[p + 2];

            int key = (r << 16) | (g << 8) | b;

            if (!colorCache.TryGetValue(key, out byte index))
            {
                int minDist = int.MaxValue;

                // Entries below firstColorIndex are never chosen. Because the comparison is a
                // strict less-than, a tie keeps the lower index. For example, a pixel (10,20,30)
                // against an entry (12,18,30) gives 4+4+0=8. If no entry is searched, index stays
                // 0.
                for (int c = firstColorIndex; c < numColors; ++c)
                {
                    int dr = r - palette.Data[c * 4];
                    int dg = g - palette.Data[c * 4 + 1];
                    int db = b - palette.Data[c * 4 + 2];
                    int dist = dr * dr + dg * dg + db * db;

                    if (dist < minDist)
                    {
                        minDist = dist;
                        index = (byte)c;
                    }
                }

                colorCache.Add(key, index);
            }

            data[i] = index;
        }

        return new Graphic
        {
            Width = image.Width,
            Height = image.Height,
            Data = data,
            IndexedGraphic = true
        };
    }
}
