using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Ambermoon.Mod
{
    /// <summary>
    /// The JSON settings that the mod files (quests.json, maps and other assets) are read with.
    /// </summary>
    public static class ModJson
    {
        /// <summary>
        /// Enums are read and written by name.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new()
        {
            Converters = { new StringEnumConverter() }
        };
    }
}
