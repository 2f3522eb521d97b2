using Ambermoon.Data;
using static Ambermoon.Data.Map;
using System.Collections.Generic;

namespace Ambermoon.Mod.Assets
{
    /// <summary>
    /// A map accepts at most 32 of these.
    /// </summary>
    public class MapCharacterDefinition
    {
        public uint Index { get; set; }
        public CharacterType Type { get; set; } = CharacterType.Monster;
        public uint Graphic { get; set; }
        public CharacterReference.Flags Flags { get; set; }
        /// <summary>
        /// At least one position is required, otherwise the map is rejected.
        /// </summary>
        public List<Position> Positions { get; set; } = new();
        /// <summary>1-based index of the event which is triggered by this character, 0 for none.</summary>
        public uint Event { get; set; }
        public int CollisionClass { get; set; }
        public uint CombatBackground { get; set; }
    }
}
