using StbImageSharp;

namespace Ambermoon.Mod.Assets;

/// <summary>
/// Decodes the PNG graphics of mods.
/// </summary>
public static class PngDecoder
{
    /// <summary>
    /// A decoded image with 4 bytes (red, green, blue, alpha) a pixel.
    /// </summary>
    public record Image(int Width, int Height, byte[] Rgba);

    /// <summary>
    /// Throws when the data is no image that can be decoded.
    /// </summary>
    public static Image Decode(byte[] data)
    {
        var result = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        return new Image(result.Width, result.Height, result.Data);
    }
}
