/*
 * Checks a mod's manifest, quest file and asset files without running it, collecting problems into
 * an error list and a warning list instead of stopping at the first one. Errors mark content that
 * failed to parse or breaks a naming rule; warnings mark files that are reported as not used. Each
 * asset file is classified by the folder directly beneath "assets", and an exception while
 * checking one file becomes an error for that file alone, so the remaining files are still
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Data;
using Ambermoon.Mod.Assets;
using Newtonsoft.Json.Linq;

namespace Ambermoon.Mod.Packaging
{
    /// <summary>Checks a mod for mistakes without running it.</summary>
    public static class ModValidator
    {
        /// <summary>The folders whose files are named by a 1-based index.</summary>
        internal static readonly string[] IndexedAssetFolders =
            { "maps", "monsters", "monstergroups", "items", "partymembers", "npcs" };

        /// <summary>
        /// Warnings alone still count as success; only errors fail the result.
        /// </summary>
        public record Result(List<string> Errors, List<string> Warnings)
        {
            public bool Success => Errors.Count == 0;
        }

        /// <summary>
        /// Only the first character must be a digit, so "12-battle.mp3" passes.
        /// </summary>
        internal static bool IsMusicFile(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            return file.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) &&
                name.Length > 0 && char.IsAsciiDigit(name[0]);
        }

        public static Result Validate(IModSource source)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            ModManifest manifest = null;

            try
            {
                if (!source.Exists(ModManifest.FileName))
                    errors.Add("mod.json is missing.");
                else
                    manifest = ModManifest.Parse(source.ReadAllText(ModManifest.FileName));
            }
            catch (Exception ex)
            {
                errors.Add($"mod.json: {ex.Message}");
            }

            // Checked only when the manifest parsed and declares code; a missing or broken
            // manifest has already produced its own error.
            if (manifest?.HasCode == true && !source.Exists(manifest.Assembly))
                errors.Add($"The mod assembly '{manifest.Assembly}' is missing.");

            if (source.Exists(ModQuests.FileName))
            {
                try { ModQuests.Parse(source.ReadAllText(ModQuests.FileName)); }
                catch (Exception ex) { errors.Add(ex.Message); }
            }

            var knownFolders = new HashSet<string>(IndexedAssetFolders.Concat(new[] { "graphics", "music" }));
            foreach (var file in source.ListFiles("assets"))
            {
                // Listed paths begin with "assets", so parts[1] is the asset folder;
                // "assets/readme.txt" has only two parts and is merely warned about.
                var parts = file.Split('/');
                if (parts.Length < 3 || !knownFolders.Contains(parts[1]))
                {
                    warnings.Add($"'{file}' is not used (unknown asset folder).");
                    continue;
                }
                var folder = parts[1];

                try
                {
                    if (Array.IndexOf(IndexedAssetFolders, folder) >= 0)
                    {
                        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        {
                            warnings.Add($"'{file}' is not used (only .json files).");
                            continue;
                        }
                        // The name must parse as a positive integer: "3.json" passes, while
                        // "0.json" and "first.json" are errors.
                        if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), out var index) || index == 0)
                        {
                            errors.Add($"'{file}': the file name must be a 1-based index.");
                            continue;
                        }
                        var json = JObject.Parse(source.ReadAllText(file));
                        // Only map files with a Grid key are built here; other indexed files are
                        // checked only by parsing them as a JSON object above.
                        if (folder == "maps" && json.ContainsKey("Grid"))
                        {
                            // The range error does not stop the build below, so a structural
                            // problem in the same file is reported as a second error.
                            if (index > 767)
                                errors.Add($"'{file}': map indices must be between 1 and 767.");
                            // Catch structural errors on load, not in-game
                            json.ToObject<MapDefinition>(Newtonsoft.Json.JsonSerializer.Create(ModJson.Settings))
                                .CreateMap(index);
                        }
                        continue;
                    }

                    // JSON files among the graphics are skipped without a warning; images must sit
                    // at exactly "assets/graphics/{type}/{number}.png", where the type is matched
                    // case-insensitively against GraphicType.
                    if (folder == "graphics")
                    {
                        if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (parts.Length != 4 || !Enum.TryParse<GraphicType>(parts[2], true, out _) ||
                            !int.TryParse(Path.GetFileNameWithoutExtension(parts[3]), out _) ||
                            !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                        {
                            warnings.Add($"'{file}' is not used (expected graphics/{{GraphicType}}/{{index}}.png).");
                            continue;
                        }
                        // Decoding only proves the image can be read; the decoded result is
                        // discarded.
                        PngDecoder.Decode(source.ReadAllBytes(file));
                        continue;
                    }

                    if (folder == "music")
                    {
                        // Music files are never opened.
                        if (!IsMusicFile(file))
                            warnings.Add($"'{file}' is not used (expected music/{{song number}}.mp3).");
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures, map building failures and PNG decoding failures all land
                    // here with the file's path.
                    errors.Add($"'{file}': {ex.Message}");
                }
            }

            return new Result(errors, warnings);
        }
    }
}
