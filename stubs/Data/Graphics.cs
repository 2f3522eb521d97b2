// A stand-in for the host game's graphics, 3D map data and their readers, which are not rebuilt
// here. It holds only what the mod system, the example and the tests call.
using System;
using System.Collections.Generic;
using Ambermoon.Data.Enumerations;
using Ambermoon.Data.Serialization;

namespace Ambermoon.Data
{
    public enum GraphicType
    {
        Portrait,
        Item,
        Monster
    }

    public class Graphic
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>One palette index a pixel for indexed graphics; a palette holds 4 bytes (RGBA) a color.</summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public bool IndexedGraphic { get; set; }

        public Graphic() { }
        public Graphic(int width, int height)
        {
            Width = width;
            Height = height;
            Data = new byte[width * height];
            IndexedGraphic = true;
        }

        /// <summary>
        /// Copies the overlay's pixels in at x, y. With blend, the overlay's transparent pixels
        /// (index 0) leave the pixel below.
        /// </summary>
        public void AddOverlay(uint x, uint y, Graphic overlay, bool blend = true)
        {
            for (int oy = 0; oy < overlay.Height; ++oy)
            {
                for (int ox = 0; ox < overlay.Width; ++ox)
                {
                    byte pixel = overlay.Data[oy * overlay.Width + ox];

                    if (!blend || pixel != 0)
                        Data[(y + oy) * Width + x + ox] = pixel;
                }
            }
        }
    }

    public class Tileset
    {
        [Flags]
        public enum TileFlags : uint
        {
            None = 0,
            Transparency = 0x2
        }
    }

    /// <summary>The graphics data of a 3D map.</summary>
    public class Labdata
    {
        public uint WallHeight { get; set; }
        public uint CombatBackground { get; set; }
        public ushort Flags { get; set; }
        public byte FloorTextureIndex { get; set; }
        public byte FloorColorIndex { get; set; }
        public Graphic? FloorGraphic { get; set; }
        public byte CeilingTextureIndex { get; set; }
        public byte CeilingColorIndex { get; set; }
        public Graphic? CeilingGraphic { get; set; }
        public List<WallData> Walls { get; } = new();
        public List<Graphic> WallGraphics { get; } = new();
        public List<ObjectInfo> ObjectInfos { get; } = new();
        public List<Graphic> ObjectGraphics { get; } = new();
        public List<Object> Objects { get; } = new();

        public class OverlayData
        {
            public bool Blend { get; set; }
            public uint TextureIndex { get; set; }
            public uint PositionX { get; set; }
            public uint PositionY { get; set; }
            public uint TextureWidth { get; set; }
            public uint TextureHeight { get; set; }
        }

        public class WallData
        {
            public Tileset.TileFlags Flags { get; set; }
            public uint TextureIndex { get; set; }
            public AutomapType AutomapType { get; set; }
            public byte ColorIndex { get; set; }
            public OverlayData[]? Overlays { get; set; }
        }

        public class ObjectInfo
        {
            public Tileset.TileFlags Flags { get; set; }
            public uint TextureIndex { get; set; }
            public uint NumAnimationFrames { get; set; }
            public uint TextureWidth { get; set; }
            public uint TextureHeight { get; set; }
            public uint MappedTextureWidth { get; set; }
            public uint MappedTextureHeight { get; set; }
        }

        public class ObjectPosition
        {
            public short X { get; set; }
            public short Y { get; set; }
            public short Z { get; set; }
            public ObjectInfo Object { get; set; }
        }

        public class Object
        {
            public AutomapType AutomapType { get; set; }
            public List<ObjectPosition> SubObjects { get; set; } = new();
        }
    }
}

namespace Ambermoon.Data.Enumerations
{
    public enum AutomapType
    {
        None,
        Wall,
        Door,
        Chest
    }
}

namespace Ambermoon.Data.Serialization
{
    public interface IDataReader
    {
        int Position { get; set; }
        int Size { get; }
        byte ReadByte();
    }

    public class DataReader : IDataReader
    {
        readonly byte[] data;

        public DataReader(byte[] data) => this.data = data;

        public int Position { get; set; }
        public int Size => data.Length;
        public byte ReadByte() => data[Position++];
    }

    public interface ISavegameSerializer { }
}

namespace Ambermoon.Data.Legacy.Serialization
{
    public enum GraphicFormat
    {
        Palette4Bit,
        Texture4Bit
    }

    public class GraphicInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public GraphicFormat GraphicFormat { get; set; }
        public int PaletteOffset { get; set; }
        public bool Alpha { get; set; }
    }

    public class GraphicReader
    {
        /// <summary>
        /// Reads a 4-bit graphic: two pixels a byte, high nibble first. The reader stops right
        /// after the graphic's bytes.
        /// </summary>
        public void ReadGraphic(Graphic graphic, IDataReader reader, GraphicInfo info)
        {
            graphic.Width = info.Width;
            graphic.Height = info.Height;
            graphic.IndexedGraphic = true;
            graphic.Data = new byte[info.Width * info.Height];
            byte current = 0;

            // Info.GraphicFormat is never read here: both formats are decoded as two pixels a
            // byte, high nibble first. The host game's reader decodes Palette4Bit as bit planes.
            for (int i = 0; i < graphic.Data.Length; ++i)
            {
                if (i % 2 == 0)
                    current = reader.ReadByte();

                int index = i % 2 == 0 ? current >> 4 : current & 0xf;
                // With alpha, index 0 is transparent and stays 0.
                graphic.Data[i] = (byte)(info.Alpha && index == 0 ? 0 : index + info.PaletteOffset);
            }
        }
    }
}
