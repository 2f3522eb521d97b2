// A stand-in for the host game's data types (game data, party members, items, monsters, NPCs),
// which are not rebuilt here. It holds only what the mod system, the example and the tests call.
using System.Collections.Generic;
using Ambermoon.Data.Serialization;

namespace Ambermoon.Data
{
    public enum GameLanguage
    {
        English,
        German,
        French,
        Polish,
        Czech
    }

    /// <summary>The game's content, each by its 1-based index.</summary>
    public interface IGameData
    {
        bool Advanced { get; }
        Dictionary<uint, Map> Maps { get; }
        Dictionary<uint, Labdata> Labdata { get; }
        Dictionary<uint, Item> Items { get; }
        Dictionary<uint, Monster> Monsters { get; }
        Dictionary<uint, MonsterGroup> MonsterGroups { get; }
        Dictionary<uint, PartyMember> PartyMembers { get; }
        Dictionary<uint, NPC> NPCs { get; }
        Dictionary<uint, Graphic> Palettes { get; }
        Dictionary<GraphicType, Dictionary<uint, Graphic>> Graphics { get; }
    }

    /// <summary>Game data read from the original data files.</summary>
    public interface ILegacyGameData : IGameData
    {
        /// <summary>By archive name, e.g. "2Wall3D.amb".</summary>
        Dictionary<string, FileContainer> Files { get; }
    }

    public class FileContainer
    {
        public Dictionary<int, IDataReader> Files { get; } = new();
    }

    /// <summary>In-memory game data that the host fills.</summary>
    public class GameData : ILegacyGameData
    {
        public bool Advanced { get; set; }
        public Dictionary<uint, Map> Maps { get; } = new();
        public Dictionary<uint, Labdata> Labdata { get; } = new();
        public Dictionary<uint, Item> Items { get; } = new();
        public Dictionary<uint, Monster> Monsters { get; } = new();
        public Dictionary<uint, MonsterGroup> MonsterGroups { get; } = new();
        public Dictionary<uint, PartyMember> PartyMembers { get; } = new();
        public Dictionary<uint, NPC> NPCs { get; } = new();
        public Dictionary<uint, Graphic> Palettes { get; } = new();
        public Dictionary<GraphicType, Dictionary<uint, Graphic>> Graphics { get; } = new();
        public Dictionary<string, FileContainer> Files { get; } = new();
    }

    public class ItemSlot
    {
        public uint ItemIndex { get; set; }
        public int Amount { get; set; }
    }

    public class Inventory
    {
        public List<ItemSlot> Slots { get; } = new();
    }

    public class Equipment
    {
        public Dictionary<int, ItemSlot> Slots { get; } = new();
    }

    public class PartyMember
    {
        public uint Index { get; set; }
        public string Name { get; set; } = "";
        public uint Level { get; set; } = 1;
        public Inventory Inventory { get; } = new();
        public Equipment Equipment { get; } = new();
    }

    public class Item
    {
        public string Name { get; set; } = "";
        public uint Price { get; set; }
        public uint Weight { get; set; }
    }

    public class Monster
    {
        public string Name { get; set; } = "";
        public uint Level { get; set; }
        public uint HitPoints { get; set; }
    }

    public class MonsterGroup
    {
        public List<uint> Monsters { get; set; } = new();
    }

    public class NPC
    {
        public string Name { get; set; } = "";
        public uint GraphicIndex { get; set; }
    }
}
