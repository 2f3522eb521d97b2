using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace Ambermoon.Mod
{
    /// <summary>
    /// This contains a list of mod options that replace user preferences and the file name
    /// where this information is stored (relative to the user path of the game) so other
    /// components can easily store and restore these information on save/load.
    /// </summary>
    public class ModOptions
    {
        // Note: We use this serializer instead of JToken.A/ToObject(typeof(Enum)) because that ignores
        // JsonConverterAttribute on enums (seems to explicitly ignore enums and uses the underlying int value).
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        });
        /// <summary>
        /// Options that can be set by mods and the required type for each option.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Type> AllowedOptions = new Dictionary<string, Type>
        {
            // General options
            { "BattleSpeed", typeof(int) },
            { "AutoBattleRounds", typeof(int) },
            { "AutoDerune", typeof(bool) },
            { "ShowButtonTooltips", typeof(bool) },
            { "ShowPlayerStatsTooltips", typeof(bool) },

            // Advanced options
            { "ShowFloor", typeof(bool) },
            { "ShowCeiling", typeof(bool) },
            { "ShowFog", typeof(bool) },
            { "ShowSaveLoadMessage", typeof(bool) },
            { "Movement3D", typeof(Movement3D) },
            { "TurnWithArrowKeys", typeof(bool) }
        };

        /// <summary>
        /// This is the layout of the options file. Applied lists every key that was ever taken over
        /// from the manifest. Options holds the replacement values that are still in effect.
        /// </summary>
        class StoredOptions
        {
            public List<string> Applied { get; set; } = new();
            public Dictionary<string, JToken> Options { get; set; } = new();
        }

        readonly string? file;
        readonly StoredOptions stored;
        readonly Dictionary<string, object> values = new();

        public IReadOnlyDictionary<string, object> Values => values;

        private ModOptions(string? file, StoredOptions stored)
        {
            this.file = file;
            this.stored = stored;

            // Keys that are not allowed and values of the wrong type are left out of Values but
            // stay in stored, so the next Save writes them back unchanged.
            foreach (var pair in stored.Options)
            {
                if (AllowedOptions.TryGetValue(pair.Key, out var type) && TryConvert(pair.Value, type, out var value))
                    values[pair.Key] = value!;
            }
        }

        /// <summary>
        /// Converts a JSON token of user settings to CLR types.
        /// <para>
        /// Note: JToken.To* methods are not used so they don't match more types like for example
        /// strings to bool or enums and saves an otherwise meaningless full roundtrip of JSON serialization.
        /// </para>
        /// </summary>
        static bool TryConvert(JToken token, Type type, out object? value)
        {
            // The JSON type must match exactly. A bool option rejects 1 and "true", an int option
            // rejects 1.5 and "1", and enums are accepted only as strings.
            var valid = token.Type switch
            {
                JTokenType.Boolean => type == typeof(bool),
                JTokenType.Integer => type == typeof(int),
                JTokenType.String => type.IsEnum,
                _ => false
            };

            if (!valid)
            {
                value = null;
                return false;
            }

            try
            {
                value = token.ToObject(type, Serializer);
                // The enum converter can also turn numeric strings into enum values.
                // Enum.IsDefined rejects numbers that name no member.
                valid = value != null && (!type.IsEnum || Enum.IsDefined(type, value));
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException)
            {
                value = null;
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Checks all allowed options. This is used during manifest loading (mod.json validation) and when loading an actual
        /// option file.
        /// </summary>
        /// <param name="options">The options that should be validated against <see cref="AllowedOptions"/>.</param>
        /// <exception cref="InvalidDataException">If any option is wrong. The exception text includes the reason.</exception>
        public static void Validate(IReadOnlyDictionary<string, JToken> options)
        {
            // The first bad entry throws, and no later entries are checked.
            foreach (var option in options)
            {
                if (!AllowedOptions.TryGetValue(option.Key, out var type))
                    throw new InvalidDataException("The option '" + option.Key + "' can't be set by mods. Allowed options are: " + string.Join(", ", AllowedOptions.Keys) + ".");
                if (!TryConvert(option.Value, type, out _))
                    throw new InvalidDataException($"Invalid value '{option.Value}' for the option '{option.Key}' ({type.Name} expected).");
            }
        }

        /// <summary>
        /// Loads the options from a file and applies the option replacements of the mod that were not applied yet.
        /// <para>If any option was newly applied, the state is written to the file.</para>
        /// </summary>
        /// <param name="manifest">The mod manifest that stores the option replacements in the mod.</param>
        /// <param name="file">The file to load the options from. Can be null.</param>
        public static ModOptions Load(ModManifest manifest, string? file)
        {
            StoredOptions? stored = null;

            try
            {
                // A missing file, a null path or malformed JSON all start from an empty state.
                if (file != null && File.Exists(file))
                    stored = JsonConvert.DeserializeObject<StoredOptions>(File.ReadAllText(file));
            }
            catch (JsonException) { }

            // The file content "null" deserializes to null as well.
            stored ??= new();

            var updated = false;

            foreach (var option in manifest.Options ?? new())
            {
                // Each manifest option is applied only once per file. After that, a user change or
                // a Remove is kept, and a changed manifest value for the same key is ignored.
                if (!stored.Applied.Contains(option.Key))
                {
                    stored.Applied.Add(option.Key);
                    stored.Options[option.Key] = option.Value;
                    updated = true;
                }
            }

            var options = new ModOptions(file, stored);

            // The file is written only when a new key was applied, so loading an unchanged mod
            // never rewrites it.
            if (updated)
                options.Save();

            return options;
        }

        public bool TryGet<T>(string name, out T value)
        {
            // The stored object must be exactly a T, so an int option can't be read as long.
            if (values.TryGetValue(name, out var untyped) && untyped is T typed)
            {
                value = typed;
                return true;
            }
            value = default!;
            return false;
        }

        public void Remove(string name)
        {
            // An unknown name changes nothing and causes no write.
            if (!values.Remove(name))
                return;

            // The key stays in Applied, so the next Load does not reapply the mod's value.
            stored.Options.Remove(name);
            Save();
        }

        private void Save()
        {
            // Without a file the options exist only in memory.
            if (file == null)
                return;

            // If writing fails, the in-memory state and the file can differ until a later Save
            // succeeds.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, JsonConvert.SerializeObject(stored, Formatting.Indented));
            }
            catch (IOException) { } // ignored
            catch (UnauthorizedAccessException) { }
        }
    }
}
