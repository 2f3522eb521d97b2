using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Data;
using Ambermoon.Mod.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ambermoon.Mod.Assets
{
    /// <summary>
    /// Applies the files under a mod's assets folder to the game data, in the layout that
    /// <see cref="ModValidator"/> checks. Files it would warn about or reject for their folder or
    /// name are skipped with a warning; broken content throws.
    /// </summary>
    public class ModAssetApplier
    {
        readonly IModSource source;
        readonly IGameData gameData;

        public List<string> Warnings { get; } = new();

        public ModAssetApplier(IModSource source, IGameData gameData)
        {
            this.source = source;
            this.gameData = gameData;
        }

        public void Apply()
        {
            foreach (var file in source.ListFiles("assets"))
            {
                // "assets/maps/12.json" splits into three parts.
                var parts = file.Split('/');
                var folder = parts.Length < 3 ? "" : parts[1];
                var name = Path.GetFileNameWithoutExtension(file);

                if (Array.IndexOf(ModValidator.IndexedAssetFolders, folder) >= 0)
                {
                    if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        !uint.TryParse(name, out var index) || index == 0)
                        Warnings.Add($"'{file}' is not used (expected {folder}/{{1-based index}}.json).");
                    else
                        ApplyJson(file, folder, index, source.ReadAllText(file));
                }
                else if (folder == "graphics")
                {
                    // JSON files beside the images are skipped without a warning.
                    if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (parts.Length != 4 || !Enum.TryParse<GraphicType>(parts[2], true, out var type) ||
                        !uint.TryParse(name, out var index) || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        Warnings.Add($"'{file}' is not used (expected graphics/{{GraphicType}}/{{index}}.png).");
                        continue;
                    }

                    var graphic = GraphicConverter.ToIndexedGraphic(PngDecoder.Decode(source.ReadAllBytes(file)), gameData.Palettes[1]);

                    if (!gameData.Graphics.TryGetValue(type, out var graphics))
                        gameData.Graphics[type] = graphics = new();

                    graphics[index] = graphic;
                }
                else if (folder == "music")
                {
                    // The music files themselves are listed by GetMusicFiles.
                    if (!ModValidator.IsMusicFile(file))
                        Warnings.Add($"'{file}' is not used (expected music/{{song number}}.mp3).");
                }
                else
                    Warnings.Add($"'{file}' is not used (unknown asset folder).");
            }
        }

        void ApplyJson(string file, string folder, uint index, string json)
        {
            if (folder == "maps" && JObject.Parse(json).ContainsKey("Grid"))
            {
                if (index > 767)
                    Warnings.Add($"'{file}' is not used (map indices must be between 1 and 767).");
                else
                    gameData.Maps[index] = MapDefinition.Parse(json).CreateMap(index);
                return;
            }

            IDictionary objects = folder switch
            {
                "maps" => gameData.Maps,
                "monsters" => gameData.Monsters,
                "monstergroups" => gameData.MonsterGroups,
                "items" => gameData.Items,
                "partymembers" => gameData.PartyMembers,
                _ => gameData.NPCs
            };

            // The JSON patches the existing object. A new object is read from it, but a map can't
            // be made without a grid.
            if (objects.Contains(index))
                JsonConvert.PopulateObject(json, objects[index]!, ModJson.Settings);
            else if (folder == "maps")
                Warnings.Add($"'{file}' is not used (there is no map {index} to patch and it has no 'Grid').");
            else
                objects[index] = JsonConvert.DeserializeObject(json, objects.GetType().GetGenericArguments()[1], ModJson.Settings)
                    ?? throw new InvalidDataException($"'{file}' holds no object.");
        }

        /// <summary>
        /// The .mp3 files under assets/music by the number that their name starts with
        /// ("12-battle.mp3" is song 12). On a repeated number the first in ordinal order wins.
        /// </summary>
        public static IReadOnlyDictionary<int, string> GetMusicFiles(IModSource source)
        {
            var musicFiles = new Dictionary<int, string>();

            foreach (var file in source.ListFiles("assets/music").Where(ModValidator.IsMusicFile))
            {
                if (int.TryParse(string.Concat(Path.GetFileName(file).TakeWhile(char.IsAsciiDigit)), out var song))
                    musicFiles.TryAdd(song, file);
            }

            return musicFiles;
        }
    }
}
