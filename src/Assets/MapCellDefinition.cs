using Ambermoon.Data.Enumerations;

namespace Ambermoon.Mod.Assets
{
    /// <summary>
    /// Definition of one grid cell of a map in ASCII art. For 3D maps, Wall/Object are the wall and object
    /// indices and Back/Front are ignored. For 2D maps, Back/Front are the back and front tile indices and
    /// Wall/Object are ignored.
    /// </summary>
    public class MapCellDefinition
    {
        public uint Wall { get; set; }
        public uint Object { get; set; }
        public uint Back { get; set; }
        public uint Front { get; set; }
        /// <summary>1-based index of the event which is triggered when moving onto this cell, 0 for none.</summary>
        public uint Event { get; set; }
        /// <summary>
        /// Only used by 3D maps.
        /// </summary>
        public bool Border { get; set; }
        /// <summary>
        /// Only used when this cell's event is an entry event. If several cells share an event, the
        /// first one in the legend decides.
        /// </summary>
        public AutomapType Automap { get; set; }
    }
}
