/*
 * Turns a JSON map description into a Map. Parse deserializes the definition with the mod's JSON
 * settings. CreateMap then checks the size, the grid and the character count, builds the events
 * and links their Next chains, and collects the events reachable from grid cells and characters as
 * the map's entry list. Finally it fills the block or tile grid and the character references from
 * the legend, with event references translated to positions in that entry list.
 */
using Ambermoon.Data;
using Ambermoon.Data.Enumerations;
using static Ambermoon.Data.Map;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ambermoon.Mod.Assets
{
    /// <summary>The JSON description of a map. The grid, the legend and the events are merged in.</summary>
    public class MapDefinition
    {
        public static MapDefinition Parse(string json)
        {
            // Input that deserializes to null, such as the JSON literal null, throws instead of
            // returning null.
            return JsonConvert.DeserializeObject<MapDefinition>(json, ModJson.Settings)
                ?? throw new InvalidDataException("Empty map definition.");
        }

        public MapType Type { get; set; } = MapType.Map3D;
        public int Width { get; set; }
        public int Height { get; set; }
        public MapFlags Flags { get; set; } = (MapFlags)0x819;
        public uint Labdata { get; set; }
        public uint Tileset { get; set; }
        public uint Music { get; set; } = 1;
        public uint Palette { get; set; } = 1;
        public World World { get; set; }
        public uint LabyrinthBackground { get; set; }
        public uint NPCGraphics { get; set; }
        public List<string> Texts { get; set; } = new();
        public Dictionary<string, MapCellDefinition> Legend { get; set; } = new();
        public List<string> Grid { get; set; } = new();
        public List<JObject> Events { get; set; } = new();
        public List<MapCharacterDefinition> Characters { get; set; } = new();
        public List<Map.GotoPoint> GotoPoints { get; set; } = new();

        public Map CreateMap(uint index)
        {
            if (Width <= 0 || Height <= 0)
                throw new InvalidDataException($"Map {index} needs a positive width and height.");

            // Rows are indexed as Grid[y] and columns as characters within a row, so Height counts
            // rows and Width counts the characters of each row.
            if (Grid.Count != Height || Grid.Any(row => row.Length != Width))
                throw new InvalidDataException($"The grid of map {index} must have {Height} rows with {Width} characters each.");

            if (Characters.Count > 32)
                throw new InvalidDataException($"Map {index} has more than 32 characters.");

            // Only Map3D selects the labdata and wall blocks; every other type uses the tileset
            // and tiles.
            bool isLabyrinth = Type == MapType.Map3D;
            var map = new Map
            {
                Index = index,
                Type = Type,
                Width = Width,
                Height = Height,
                Flags = Flags,
                TilesetOrLabdataIndex = isLabyrinth ? Labdata : Tileset,
                MusicIndex = Music,
                PaletteIndex = Palette,
                World = World,
                LabyrinthBackgroundIndex = LabyrinthBackground,
                NPCGfxIndex = NPCGraphics,
                Texts = Texts.ToList(),
                GotoPoints = GotoPoints.ToList()
            };

            // Events are created in list order with 0-based positions, which CreateEvent turns
            // into 1-based Index values.
            var events = Events.Select((e, i) => CreateEvent(index, e, (uint)i)).ToList();

            // Event chains can be expressed by "Next" with 1-based indices.
            for (int i = 0; i < events.Count; ++i)
            {
                uint nextIndex = Events[i].Value<uint?>("Next") ?? 0;

                if (nextIndex > events.Count)
                    throw new InvalidDataException($"Event {i + 1} of map {index} references unknown next event {nextIndex}.");

                // Next uses the same 1-based numbering: a missing Next or 0 ends the chain, and
                // Next 3 links to events[2].
                events[i].Next = nextIndex == 0 ? null : events[(int)nextIndex - 1];
            }

            map.Events.AddRange(events);

            // Events which can be reached from outside (cells and characters) are the entry points of the map.
            var entryEvents = Legend.Values.Select(c => c.Event)
                .Concat(Characters.Select(c => c.Event))
                .Where(e => e != 0)
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            // The entry points are the distinct non-zero event numbers used by the legend or the
            // characters, in ascending order.
            if (entryEvents.Count > 64)
                throw new InvalidDataException($"Map {index} has more than 64 event entry points.");

            foreach (uint entry in entryEvents)
            {
                if (entry > events.Count)
                    throw new InvalidDataException($"Map {index} references unknown event {entry}.");

                map.EventList.Add(events[(int)entry - 1]);
                // The automap type comes from the first legend cell that uses the event, and
                // events reachable only from characters get None.
                map.EventAutomapTypes.Add(Legend.Values.FirstOrDefault(c => c.Event == entry)?.Automap
                    ?? AutomapType.None);
            }

            // Converts a 1-based event number to the 1-based position of that event in the entry
            // list and keeps 0 for none. If legend cells use events 5 and 2 and a character uses
            // 5, the list is [2, 5], so event 2 becomes id 1 and event 5 becomes id 2.
            uint MapEventId(uint eventIndex) => eventIndex == 0 ? 0 : (uint)(entryEvents.IndexOf(eventIndex) + 1);

            if (isLabyrinth)
            {
                map.Blocks = new Map.Block[Width, Height];
                map.InitialBlocks = new Map.Block[Width, Height];
            }
            else
            {
                map.Tiles = new Map.Tile[Width, Height];
                map.InitialTiles = new Map.Tile[Width, Height];
            }

            for (int y = 0; y < Height; ++y)
            {
                for (int x = 0; x < Width; ++x)
                {
                    // Each grid character is looked up as a one-character string, so legend keys
                    // of any other length never match.
                    string c = Grid[y][x].ToString();

                    if (!Legend.TryGetValue(c, out var cell))
                        throw new InvalidDataException($"Map {index} uses grid character '{c}' which is not part of the legend.");

                    if (isLabyrinth)
                    {
                        map.InitialBlocks[x, y] = new Map.Block
                        {
                            WallIndex = cell.Wall,
                            ObjectIndex = cell.Object,
                            MapEventId = MapEventId(cell.Event),
                            MapBorder = cell.Border
                        };
                        // The current grid gets the result of Clone on the initial block instead
                        // of the same instance.
                        map.Blocks[x, y] = map.InitialBlocks[x, y].Clone();
                    }
                    else
                    {
                        map.InitialTiles[x, y] = new Map.Tile
                        {
                            BackTileIndex = cell.Back,
                            FrontTileIndex = cell.Front,
                            MapEventId = MapEventId(cell.Event)
                        };
                        map.Tiles[x, y] = map.InitialTiles[x, y].Clone();
                    }
                }
            }

            for (int i = 0; i < Characters.Count; ++i)
            {
                var character = Characters[i];

                if (character.Positions.Count == 0)
                    throw new InvalidDataException($"Character {i + 1} of map {index} needs at least one position.");

                var reference = new CharacterReference
                {
                    Type = character.Type,
                    Index = character.Index,
                    GraphicIndex = character.Graphic,
                    CharacterFlags = character.Flags,
                    EventIndex = MapEventId(character.Event),
                    CollisionClass = character.CollisionClass,
                    CombatBackgroundIndex = character.CombatBackground
                };
                reference.Positions.AddRange(character.Positions.Select(p => new Position(p)));
                // Characters fill slots in list order, and the limit of 32 checked above bounds
                // the slot index.
                map.CharacterReferences[i] = reference;
            }

            return map;
        }

        /// <summary>
        /// Builds one event. The required Type selects the concrete class from EventFactory, and
        /// the remaining JSON properties are copied onto it. Index and Type are set afterwards, and
        /// raw data is initialized last, after all fields are set.
        /// </summary>
        static Event CreateEvent(uint mapIndex, JObject json, uint index)
        {
            var type = (json["Type"] ?? throw new InvalidDataException(
                $"Event {index + 1} of map {mapIndex} has no 'Type'."))
                .ToObject<EventType>(JsonSerializer.Create(ModJson.Settings));

            var evt = EventFactory.Create(type);

            // "Next" is resolved manually because it could make deserialization of cyclic data confusing.
            var data = (JObject)json.DeepClone();
            // The removals act on a deep clone because CreateMap reads Next from the original JSON
            // after all events have been created.
            data.Remove("Type");
            data.Remove("Next");

            JsonConvert.PopulateObject(data.ToString(), evt, ModJson.Settings);

            evt.Index = index + 1;
            evt.Type = type;
            EventFactory.InitializeRawData(evt);

            return evt;
        }
    }
}
