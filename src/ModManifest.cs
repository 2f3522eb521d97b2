using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ambermoon.Mod
{
    /// <summary>
    /// A mod manifest which is stored in the mod.json file in the root of a mod.
    /// </summary>
    public class ModManifest
    {
        /// <summary>
        /// The name of the manifest file that is placed in the root of a mod.
        /// </summary>
        public const string FileName = "mod.json";
        /// <summary>
        /// The current mod API version.
        /// This is incremented whenever a breaking change is done.
        /// </summary>
        public const int CurrentApiVersion = 1;

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "1.0";
        public string[] Authors { get; set; } = Array.Empty<string>();
        public DateOnly? ReleaseDate { get; set; }
        public int ApiVersion { get; set; } = CurrentApiVersion;
        public ModBaseRequirement Base { get; set; } = new();
        /// <summary>
        /// Path to an assembly (.dll) inside the mod that is kind of an additional script besides the manifest
        /// that can call functions from the mod API to more comprehensively modify the game.
        /// Can for example be used to directly read some memory from a specific save slot or to display
        /// some specific information to the player.
        /// <para>This is optional.</para>
        /// </summary>
        public string? Assembly { get; set; }
        /// <summary>
        /// Lists pre-defined option replacements that are used ONLY when this mod is loaded.
        /// So for example the mod expects running water animations but the default setting can't be changed by
        /// the mod itself because it is a user preference. Therefore the mod can replace that option from the user
        /// with a default value so the mod looks like it is intended.
        /// <para>These are basically runtime modifications of the contents of
        /// Ambermoon.dll (and Ambermoon.Core.dll) if that helps.</para>
        /// </summary>
        public Dictionary<string, Newtonsoft.Json.Linq.JToken>? Options { get; set; }

        /// <summary>
        /// Checks if this mod stores compiled code (in a separate assembly).
        /// </summary>
        [JsonIgnore]
        public bool HasCode
            => !string.IsNullOrWhiteSpace(Assembly);

        /// <summary>
        /// Parses the version from the stored string or falls back to 1.0
        /// </summary>
        [JsonIgnore]
        public ModVersion ParsedVersion
            => ModVersion.Parse(Version);

        /// <summary>
        /// Parses a mod manifest from the given source.
        /// </summary>
        /// <param name="json">The source json string.</param>
        /// <returns>The mod manifest.</returns>
        public static ModManifest Parse(string json)
        {
            // DeserializeObject yields null for input such as the JSON literal null, so that case
            // is reported as an empty manifest instead of returning null.
            var manifest = JsonConvert.DeserializeObject<ModManifest>(json) ?? throw new InvalidDataException("Empty mod manifest.");
            manifest.Validate();
            return manifest;
        }

        /// <summary>
        /// Checks if the manifest contains all required properties
        /// and if all state is valid.
        /// <para>Throws an <see cref="InvalidDataException"/> if something is not right.</para>
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Id))
                throw new InvalidDataException("The mod manifest needs an 'Id'.");

            // Only ASCII letters and digits pass, so an id with accented or other non-ASCII
            // letters is rejected even though char.IsLetter would accept it.
            if (Id.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.'))
                throw new InvalidDataException("Invalid mod id '" + Id + "'. Only letters, digits, '-', '_' and '.' are allowed.");

            if (string.IsNullOrWhiteSpace(Name))
                throw new InvalidDataException("The mod manifest needs a 'Name'.");

            // Reading the property runs ModVersion.Parse now, so anything it throws stops
            // validation here instead of later when the version is used.
            _ = ParsedVersion;

            // Older API versions are accepted. Only a manifest that asks for a newer API than this
            // build provides is rejected.
            if (ApiVersion > CurrentApiVersion)
                throw new InvalidDataException($"The mod needs mod API version {ApiVersion} but only version {CurrentApiVersion} is supported. Please update Ambermoon.net.");

            // Any "..", even inside a name such as "a..b.dll", rejects the path. A null Assembly
            // is allowed because the assembly is optional.
            if (Assembly != null &&
                (Path.IsPathRooted(Assembly) || Assembly.Contains("..")))
                throw new InvalidDataException("The mod assembly must be a relative path inside the mod.");

            if (Options != null)
                ModOptions.Validate(Options);
        }

        /// <summary>
        /// Checks if the base requirements of the mod are met.
        /// </summary>
        /// <param name="advanced">This is <code>true</code> when advanced extensions are enabled.</param>
        /// <param name="version">The current game version.</param>
        /// <param name="reason">A text describing which requirement is not met or an empty string.</param>
        /// <returns>Returns <code>true</code> if the requirements are met.</returns>
        public bool SupportsBaseGame(bool advanced, string version, out string reason)
        {
            // The reason stays empty whenever the method returns true.
            reason = "";

            // Any base game value other than these two passes both checks.
            if (Base.Game == ModBaseGame.Original && advanced)
            {
                reason = "The mod needs the original Ambermoon as base game.";
                return false;
            }

            if (Base.Game == ModBaseGame.Advanced && !advanced)
            {
                reason = "The mod needs Ambermoon Advanced as base game.";
                return false;
            }

            // The minimum version is enforced only when both strings are present and both parse.
            // If either is blank or unreadable, the mod counts as supported.
            if (!string.IsNullOrWhiteSpace(Base.MinVersion)
                && !string.IsNullOrWhiteSpace(version)
                && TryParseVersion(version, out var currentVersion)
                && TryParseVersion(Base.MinVersion, out var minVersion)
                && currentVersion < minVersion)
            {
                reason = "The mod needs at least version " + Base.MinVersion + " of the base game.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Leading non-digits are skipped and the parse stops at the first character that is not a
        /// digit or '.', so "v1.2.3-beta" becomes "1.2.3". System.Version needs at least two parts,
        /// so "2" alone fails, and a MinVersion of "2" is never enforced.
        /// </summary>
        static bool TryParseVersion(string version, out Version result)
        {
            // Filter out any non-digit chars in the beginning and something that isn't a number or . afterwards
            return System.Version.TryParse(new string(version.SkipWhile(ch => !char.IsAsciiDigit(ch)).TakeWhile(ch => char.IsAsciiDigit(ch) || ch == '.').ToArray()), out result);
        }
    }

    /// <summary>
    /// What a mod needs of the base game.
    /// </summary>
    public class ModBaseRequirement
    {
        public ModBaseGame Game { get; set; }
        /// <summary>
        /// The lowest version of the base game the mod runs on, or null for any.
        /// </summary>
        public string? MinVersion { get; set; }
    }

    public enum ModBaseGame
    {
        /// <summary>
        /// The mod runs on the original game and on the advanced one.
        /// </summary>
        Any,
        Original,
        Advanced
    }

    /// <summary>
    /// The version of a mod: "major" or "major.minor".
    /// </summary>
    public readonly record struct ModVersion(int Major, int Minor)
    {
        /// <summary>
        /// Anything that isn't one or two whole numbers gives 1.0.
        /// </summary>
        public static ModVersion Parse(string version)
        {
            var parts = (version ?? "").Split('.');
            int minor = 0;

            if (parts.Length <= 2 && TryParsePart(parts[0], out var major) &&
                (parts.Length == 1 || TryParsePart(parts[1], out minor)))
                return new(major, minor);

            return new(1, 0);
        }

        static bool TryParsePart(string part, out int value) =>
            int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
