// A stand-in for the host game's map and event types, which are not rebuilt here. It holds only
// what the mod system, the example and the tests call.
using System.Collections.Generic;
using Ambermoon.Data.Enumerations;

namespace Ambermoon.Data
{
    public enum MapType
    {
        Map2D,
        Map3D
    }

    [System.Flags]
    public enum MapFlags
    {
        None = 0
    }

    public enum World
    {
        First,
        Second,
        Third
    }

    public enum CharacterType
    {
        Monster,
        NPC,
        PartyMember,
        MapObject
    }

    public class Map
    {
        public uint Index { get; set; }
        public MapType Type { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public MapFlags Flags { get; set; }
        public uint TilesetOrLabdataIndex { get; set; }
        public uint MusicIndex { get; set; }
        public uint PaletteIndex { get; set; }
        public World World { get; set; }
        public uint LabyrinthBackgroundIndex { get; set; }
        public uint NPCGfxIndex { get; set; }
        public List<string> Texts { get; set; } = new();
        public List<GotoPoint> GotoPoints { get; set; } = new();
        /// <summary>All events of the map.</summary>
        public List<Event> Events { get; } = new();
        /// <summary>The entry events, which tiles, blocks and characters refer to by their 1-based position.</summary>
        public List<Event> EventList { get; } = new();
        public List<AutomapType> EventAutomapTypes { get; } = new();
        public Block[,] Blocks { get; set; }
        public Block[,] InitialBlocks { get; set; }
        public Tile[,] Tiles { get; set; }
        public Tile[,] InitialTiles { get; set; }
        public CharacterReference[] CharacterReferences { get; } = new CharacterReference[32];

        public class Block
        {
            public uint WallIndex { get; set; }
            public uint ObjectIndex { get; set; }
            public uint MapEventId { get; set; }
            public bool MapBorder { get; set; }

            public Block Clone() => (Block)MemberwiseClone();
        }

        public class Tile
        {
            public uint BackTileIndex { get; set; }
            public uint FrontTileIndex { get; set; }
            public uint MapEventId { get; set; }

            public Tile Clone() => (Tile)MemberwiseClone();
        }

        public class CharacterReference
        {
            [System.Flags]
            public enum Flags
            {
                None = 0,
                RandomMovement = 1,
                Stationary = 2
            }

            public CharacterType Type { get; set; }
            public uint Index { get; set; }
            public uint GraphicIndex { get; set; }
            public Flags CharacterFlags { get; set; }
            public uint EventIndex { get; set; }
            public int CollisionClass { get; set; }
            public uint CombatBackgroundIndex { get; set; }
            public List<Position> Positions { get; } = new();
        }

        public class GotoPoint
        {
            public uint X { get; set; }
            public uint Y { get; set; }
            public string Name { get; set; } = "";
        }
    }
}
