/*
 * Checks the packaging layer: opening a mod from a folder or a packed file, manifest validation
 * and version parsing, the base-game check, discovery of a mods folder, the validator's split of
 * errors from warnings, and a folder source that stays inside its folder. Mods are written to disk
 * with the TestMod helpers from path and content pairs and read back through ModPackage,
 * ModManifest, ModValidator and FolderModSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Mod.Packaging;
using Xunit;

namespace Ambermoon.Mod.Tests
{
    public class PackagingTests
    {
        [Fact]
        public void OpensAFolderAndAPackedMod()
        {
            // The manifest names an assembly that is written too, so HasCode is set and Open finds
            // the file. BattleSpeed is an option mods may set, unlike Volume below.
            var folder = TestMod.Folder("mod.json",
                @"{ ""Id"": ""my-mod"", ""Name"": ""My mod"", ""Version"": ""2.3"", ""Assembly"": ""code/My.dll"",
                    ""Options"": { ""BattleSpeed"": 40 } }",
                "code/My.dll", new byte[] { 1, 2, 3 });
            var packed = TestMod.Pack(folder, Path.Combine(TestMod.NewFolder(), "my.mod"));

            // Both forms must answer alike, apart from IsPacked.
            foreach (var path in new[] { folder, packed })
            {
                using var mod = ModPackage.Open(path);
                Assert.Equal(path == packed, mod.IsPacked);
                Assert.Equal("my-mod", mod.Manifest.Id);
                Assert.Equal(new ModVersion(2, 3), mod.Manifest.ParsedVersion);
                Assert.True(mod.Manifest.HasCode);
                Assert.Equal(new byte[] { 1, 2, 3 }, mod.Source.ReadAllBytes("code/My.dll"));
                // ListFiles("") lists the whole mod as relative paths, in the order shown.
                Assert.Equal(new[] { "code/My.dll", "mod.json" }, mod.Source.ListFiles(""));
            }
        }

        [Fact]
        public void OpenReportsAMissingManifestOrAssembly()
        {
            // A folder without mod.json fails already at Open.
            var error = Assert.Throws<InvalidDataException>(() => ModPackage.Open(TestMod.Folder("readme.txt", "")));
            Assert.Contains("no mod.json", error.Message);

            // The manifest names A.dll but no such file is written, so Open rejects the mod.
            var folder = TestMod.Folder("mod.json", @"{ ""Id"": ""a"", ""Name"": ""A"", ""Assembly"": ""A.dll"" }");
            error = Assert.Throws<InvalidDataException>(() => ModPackage.Open(folder));
            Assert.Contains("'A.dll' was not found", error.Message);
        }

        /// <summary>
        /// Ids with a space or a non-ASCII é are refused, ApiVersion 2 is refused, assembly paths
        /// may not climb out with .. or start at the root, Volume may not be set, ShowFog needs a
        /// Boolean, and JSON null counts as an empty manifest.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""Name"": ""A"" }", "needs an 'Id'")]
        [InlineData(@"{ ""Id"": ""a b"", ""Name"": ""A"" }", "Invalid mod id")]
        [InlineData(@"{ ""Id"": ""caf\u00e9"", ""Name"": ""A"" }", "Invalid mod id")]
        [InlineData(@"{ ""Id"": ""a"" }", "needs a 'Name'")]
        [InlineData(@"{ ""Id"": ""a"", ""Name"": ""A"", ""ApiVersion"": 2 }", "API version 2")]
        [InlineData(@"{ ""Id"": ""a"", ""Name"": ""A"", ""Assembly"": ""../A.dll"" }", "relative path")]
        [InlineData(@"{ ""Id"": ""a"", ""Name"": ""A"", ""Assembly"": ""/A.dll"" }", "relative path")]
        [InlineData(@"{ ""Id"": ""a"", ""Name"": ""A"", ""Options"": { ""Volume"": 1 } }", "can't be set by mods")]
        [InlineData(@"{ ""Id"": ""a"", ""Name"": ""A"", ""Options"": { ""ShowFog"": 1 } }", "Boolean expected")]
        [InlineData("null", "Empty mod manifest")]
        public void ManifestValidationRejects(string json, string message)
        {
            var error = Assert.Throws<InvalidDataException>(() => ModManifest.Parse(json));
            Assert.Contains(message, error.Message);
        }

        /// <summary>
        /// Only a plain major or major.minor parses, with minor read as a whole number, so 1.15 is
        /// minor 15, not 1.5. Three parts, a leading v or a minus sign fall back to 1.0.
        /// </summary>
        [Theory]
        [InlineData("3", 3, 0)]
        [InlineData("1.15", 1, 15)]
        [InlineData("1.2.3", 1, 0)]
        [InlineData("v2", 1, 0)]
        [InlineData("-1.0", 1, 0)]
        public void VersionIsMajorOrMajorMinorElseOnePointZero(string version, int major, int minor)
        {
            var manifest = ModManifest.Parse(@"{ ""Id"": ""a"", ""Name"": ""A"", ""Version"": """ + version + @""" }");
            Assert.Equal(new ModVersion(major, minor), manifest.ParsedVersion);
        }

        /// <summary>
        /// Any fits both games, and Original fits only the non-advanced one. Advanced needs the
        /// advanced game at MinVersion 1.2.3 or above: v1.2.4-beta counts as new enough, 1.2.2 is
        /// too old, and an empty game version passes.
        /// </summary>
        [Theory]
        [InlineData("Any", false, "1.3", true)]
        [InlineData("Any", true, "1.3", true)]
        [InlineData("Original", true, "1.3", false)]
        [InlineData("Original", false, "1.3", true)]
        [InlineData("Advanced", false, "1.3", false)]
        [InlineData("Advanced", true, "v1.2.4-beta", true)]
        [InlineData("Advanced", true, "1.2.2", false)]
        [InlineData("Advanced", true, "", true)]
        public void BaseGameAndMinimumVersionAreChecked(string game, bool advanced, string version, bool supported)
        {
            var manifest = ModManifest.Parse(@"{ ""Id"": ""a"", ""Name"": ""A"",
                ""Base"": { ""Game"": """ + game + @""", ""MinVersion"": ""1.2.3"" } }");
            Assert.Equal(supported, manifest.SupportsBaseGame(advanced, version, out var reason));
            // The reason is empty exactly when the base game is supported.
            Assert.Equal(supported, reason == "");
        }

        [Fact]
        public void DiscoverPrefersFoldersReportsBrokenModsAndSortsByName()
        {
            var mods = TestMod.NewFolder();
            // b-folder and the packed a.mod share an id that differs only in case; broken has an
            // empty id, and no-mod has no manifest.
            TestMod.Write(mods,
                "b-folder/mod.json", @"{ ""Id"": ""same"", ""Name"": ""beta"" }",
                "c/mod.json", @"{ ""Id"": ""c"", ""Name"": ""Alpha"" }",
                "broken/mod.json", @"{ ""Id"": """", ""Name"": ""Broken"" }",
                "no-mod/readme.txt", "");
            var packedFolder = TestMod.Folder("mod.json", @"{ ""Id"": ""SAME"", ""Name"": ""Packed"" }");
            TestMod.Pack(packedFolder, Path.Combine(mods, "a.mod"));
            // A .mod that is not a zip is reported through the callback, not thrown.
            File.WriteAllText(Path.Combine(mods, "zip.mod"), "not a zip");
            var errors = new List<string>();

            // The callback gets the path of each mod that failed; its second argument is ignored
            // here.
            var found = ModPackage.Discover(mods, (path, _) => errors.Add(Path.GetFileName(path)));

            // The packed SAME loses to the folder mod same, so two mods remain, sorted by Name
            // with Alpha first. no-mod is skipped without a report.
            Assert.Equal(new[] { "Alpha", "beta" }, found.Select(mod => mod.Manifest.Name));
            Assert.False(found[1].IsPacked);
            // Sorted, so the order of the reports doesn't matter to the check.
            Assert.Equal(new[] { "broken", "zip.mod" }, errors.OrderBy(e => e));
            // A missing mods folder gives an empty result instead of an exception.
            Assert.Empty(ModPackage.Discover(Path.Combine(mods, "missing")));
        }

        [Fact]
        public void ValidatorSeparatesErrorsFromWarnings()
        {
            // Each file sets off one problem: an empty Steps list, a PNG that isn't one, broken
            // JSON, a one-character grid where Width is 2, a map named intro instead of a number,
            // and misplaced files that only warn.
            var folder = TestMod.Folder("mod.json", TestMod.Manifest,
                "quests.json", @"{ ""Quests"": [ { ""Id"": ""q"", ""Name"": { ""en"": ""Q"" }, ""Steps"": [] } ] }",
                "assets/readme.txt", "",
                "assets/sounds/1.wav", "",
                "assets/maps/intro.json", "{}",
                "assets/maps/2.txt", "",
                "assets/maps/3.json", @"{ ""Width"": 2, ""Height"": 1, ""Grid"": [ ""."" ], ""Legend"": { ""."": {} } }",
                "assets/items/4.json", "{ broken",
                "assets/graphics/Portrait/5.png", "not a png",
                "assets/graphics/Portrait/5.json", "{}",
                "assets/graphics/Nothing/1.png", "",
                "assets/music/theme.mp3", "",
                "assets/music/12-battle.mp3", "");
            using var source = new FolderModSource(folder);

            var result = ModValidator.Validate(source);

            Assert.False(result.Success);
            // Errors come quest file first, then assets in path order. maps/intro.json is the only
            // file left to give the last, '1-based index', error.
            Assert.Collection(result.Errors,
                error => Assert.Contains("at least one step", error),
                error => Assert.StartsWith("'assets/graphics/Portrait/5.png'", error),
                error => Assert.StartsWith("'assets/items/4.json'", error),
                error => Assert.Contains("must have 1 rows with 2 characters", error),
                error => Assert.Contains("1-based index", error));
            // Files the loader can't place only warn: an unknown graphic type, a map with a .txt
            // extension, music without a numeric name, a file at the assets root and the sounds
            // folder. 12-battle.mp3 gives neither.
            Assert.Equal(new[] { "graphics/Nothing/1.png", "maps/2.txt", "music/theme.mp3", "readme.txt", "sounds/1.wav" },
                result.Warnings.Select(w => w.Split('\'')[1]["assets/".Length..]));

            // The same source is validated again after mod.json is deleted, so Validate reads the
            // folder anew each time.
            File.Delete(Path.Combine(folder, "mod.json"));
            Assert.Contains("mod.json is missing.", ModValidator.Validate(source).Errors);
        }

        [Fact]
        public void AFolderModCantReadOutsideItsFolder()
        {
            var parent = TestMod.NewFolder();
            // a2 begins with the name a, so the resolved path of ../a2/file still starts with this
            // folder's path text, which the first assertion relies on.
            var folder = TestMod.Write(Path.Combine(parent, "a"), "mod.json", TestMod.Manifest);
            TestMod.Write(parent, "a2/file", "secret", "file", "secret");
            using var source = new FolderModSource(folder);

            // Leaving the folder throws UnauthorizedAccessException, for Exists as well as for
            // reads, instead of answering false.
            Assert.Throws<UnauthorizedAccessException>(() => source.ReadAllBytes("../a2/file"));
            Assert.Throws<UnauthorizedAccessException>(() => source.Exists("../file"));
            // A .. that stays inside is allowed, even though sub does not exist.
            Assert.True(source.Exists("sub/../mod.json"));
            // A path of / means the mod root, and a folder given with a trailing slash lists the
            // same.
            Assert.Equal(new[] { "mod.json" }, source.ListFiles("/"));
            Assert.Equal(new[] { "mod.json" }, new FolderModSource(folder + "/").ListFiles(""));
        }
    }
}
