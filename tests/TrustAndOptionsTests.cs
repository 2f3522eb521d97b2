/*
 * Checks that trust in a mod is tied to the exact bytes of its code assembly, and that manifest
 * options are loaded, read only as their exact type, and written to a per-mod options file. The
 * trust test reopens the package after changing the assembly. The options test edits the stored
 * JSON directly and reloads it to see which stored values are kept.
 */
using System.IO;
using Ambermoon.Mod.Packaging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ambermoon.Mod.Tests
{
    public class TrustAndOptionsTests
    {
        [Fact]
        public void CodeRunsOnlyWhileItsExactAssemblyIsTrusted()
        {
            var folder = TestMod.Folder("mod.json", @"{ ""Id"": ""code"", ""Name"": ""Code"", ""Assembly"": ""Code.dll"" }",
                "Code.dll", new byte[] { 1 });
            // Each check builds a new ModTrustStore over this same file, so granted trust has to
            // be read back from disk.
            var trustFile = Path.Combine(TestMod.NewFolder(), "user", "trust.json");

            using (var mod = ModPackage.Open(folder))
            {
                Assert.False(ModRuntime.IsTrusted(mod, new ModTrustStore(trustFile)));
                ModRuntime.Trust(mod, new ModTrustStore(trustFile));
                Assert.True(ModRuntime.IsTrusted(mod, new ModTrustStore(trustFile)));
            }

            // Changing the assembly's single byte from 1 to 2 makes the reopened mod untrusted, so
            // trust follows the exact content and not just the mod id.
            File.WriteAllBytes(Path.Combine(folder, "Code.dll"), new byte[] { 2 });
            using (var mod = ModPackage.Open(folder))
                Assert.False(ModRuntime.IsTrusted(mod, new ModTrustStore(trustFile)));

            // This manifest has no Assembly, so it counts as trusted even though the store only
            // records the code mod.
            using var dataMod = ModPackage.Open(TestMod.Folder("mod.json", TestMod.Manifest));
            Assert.True(ModRuntime.IsTrusted(dataMod, new ModTrustStore(trustFile)));
        }

        [Fact]
        public void OptionsAreAppliedOnceReadTypedAndRemoved()
        {
            var manifest = ModManifest.Parse(@"{ ""Id"": ""a"", ""Name"": ""A"",
                ""Options"": { ""BattleSpeed"": 40, ""Movement3D"": ""Smooth"", ""ShowFog"": false } }");
            var file = Path.Combine(TestMod.NewFolder(), "options", "a.json");

            var options = ModOptions.Load(manifest, file);
            Assert.True(options.TryGet<int>("BattleSpeed", out var speed));
            Assert.Equal(40, speed);
            // The value 40 reads as int but not as long, so TryGet does not widen numbers.
            Assert.False(options.TryGet<long>("BattleSpeed", out _));
            Assert.True(options.TryGet<Movement3D>("Movement3D", out var movement));
            Assert.Equal(Movement3D.Smooth, movement);

            options.Remove("BattleSpeed");
            var stored = JObject.Parse(File.ReadAllText(file));
            // After reload, ShowFog stored as the number 1 is rejected as a bool, while the stored
            // "Grid" replaces the manifest's "Smooth".
            stored["Options"]!["ShowFog"] = 1;
            stored["Options"]!["Movement3D"] = "Grid";
            File.WriteAllText(file, stored.ToString());

            options = ModOptions.Load(manifest, file);
            Assert.False(options.TryGet<int>("BattleSpeed", out _));
            Assert.False(options.TryGet<bool>("ShowFog", out _));
            Assert.True(options.TryGet("Movement3D", out movement));
            Assert.Equal(Movement3D.Grid, movement);
        }

        [Theory]
        [InlineData("BattleSpeed", "1.5")]
        [InlineData("BattleSpeed", "\"1\"")]
        [InlineData("AutoDerune", "\"true\"")]
        [InlineData("Movement3D", "1")]
        [InlineData("Movement3D", "\"7\"")]
        [InlineData("Movement3D", "\"Diagonal\"")]
        public void OptionValuesMustHaveTheExactType(string option, string value)
        {
            // Every case gives a known option the wrong JSON type, such as 1.5 or "1" for a
            // number, "true" as a string, or 1, "7" or "Diagonal" for Movement3D, and Validate
            // must throw.
            Assert.Throws<InvalidDataException>(() =>
                ModOptions.Validate(JObject.Parse($"{{ \"{option}\": {value} }}").ToObject<System.Collections.Generic.Dictionary<string, JToken>>()));
        }
    }
}
