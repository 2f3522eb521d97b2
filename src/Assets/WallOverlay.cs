/*
 * An immutable description of a texture rectangle placed on a wall, with optional blending.
 */
namespace Ambermoon.Mod.Assets;

public record WallOverlay(uint Texture, uint X, uint Y, uint Width, uint Height, bool Blend = false);
