/*
 * Drives a loaded mod through the game's hook surface. Start loads a mod into fresh GameData and
 * then attaches a GameCore with one hero, and the tests call the hooks the game would call, then
 * read quest states, the quest log and what the code mod wrote. CodeMod ships this test assembly
 * as bin/Code.dll, so TestCodeMod serves as the mod's code. The Quests document is one quest line
 * whose steps unlock each other, shared by the quest, code-mod and savegame tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Data;
using Ambermoon.Mod.Assets;
using Ambermoon.Mod.Packaging;
using Ambermoon.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ambermoon.Mod.Tests
{
    /// <summary>The code mod of the tests: ModRuntime loads it from a copy of this assembly.</summary>
    public class TestCodeMod : ModBase
    {
        /// <summary>
        /// Counts OnPlayerMoved calls and is carried through saves under the key moves.
        /// </summary>
        int moves;

        /// <summary>
        /// Item 99 serves as the place where the tests read what the mod saw; after Start it
        /// already carries the manifest id.
        /// </summary>
        public override void OnInitialize() => Api.GameData.Items[99] = new Item { Name = Api.Manifest.Id };
        /// <summary>
        /// The test sees go as Done after the move that completes it, so the quests handle a move
        /// before the mod hears of it.
        /// </summary>
        public override void OnPlayerMoved(Map map, uint x, uint y) =>
            Api.GameData.Items[99].Name = $"moves: {++moves}, step go: {Api.Quests.GetState("go")}";
        public override void OnSaving(ModSaveData data) => data.Set("moves", moves);
        public override void OnLoading(ModSaveData data) => moves = data.GetInt("moves");
    }

    public class RuntimeTests
    {
        /// <summary>
        /// go is active from the start and ends at map 1 (2, 3). Completing it activates open and
        /// fight, but fight requires open and needs two wins against group 5. friend follows fight
        /// and waits for party member 2, gems starts once item 7 is held and counts to 3, and grow
        /// follows gems and ends at level 5.
        /// </summary>
        const string Quests = @"{ ""Quests"": [ { ""Id"": ""main"", ""Name"": { ""en"": ""Main"", ""de"": ""Haupt"" }, ""Steps"": [
            { ""Id"": ""go"", ""Active"": true, ""Text"": { ""en"": ""Go"", ""de"": ""Geh"" }, ""Hint"": { ""en"": ""North"" },
              ""CompleteOn"": [ { ""Type"": ""Map"", ""Map"": 1, ""X"": 2, ""Y"": 3 } ] },
            { ""Id"": ""open"", ""Text"": { ""en"": ""Open"" }, ""ActivateOn"": [ { ""Type"": ""StepCompleted"", ""Step"": ""go"" } ],
              ""CompleteOn"": [ { ""Type"": ""Event"", ""Map"": 1, ""EventType"": ""ChestEvent"" } ] },
            { ""Id"": ""fight"", ""Text"": { ""en"": ""Fight"" }, ""Amount"": 2, ""Requires"": [ ""open"" ],
              ""ActivateOn"": [ { ""Type"": ""StepCompleted"", ""Step"": ""go"" } ], ""CompleteOn"": [ { ""Type"": ""Battle"", ""MonsterGroup"": 5 } ] },
            { ""Id"": ""friend"", ""Text"": { ""en"": ""Friend"" }, ""ActivateOn"": [ { ""Type"": ""StepCompleted"", ""Step"": ""fight"" } ],
              ""CompleteOn"": [ { ""Type"": ""PartyMemberJoined"", ""PartyMember"": 2 } ] },
            { ""Id"": ""gems"", ""Text"": { ""en"": ""Gems"" }, ""Amount"": 3, ""ActivateOn"": [ { ""Type"": ""Item"", ""Item"": 7 } ],
              ""CompleteOn"": [ { ""Type"": ""Item"", ""Item"": 7, ""Amount"": 3 } ] },
            { ""Id"": ""grow"", ""Text"": { ""en"": ""Grow"" }, ""ActivateOn"": [ { ""Type"": ""StepCompleted"", ""Step"": ""gems"" } ],
              ""CompleteOn"": [ { ""Type"": ""Level"", ""Level"": 5 } ] } ] } ] }";

        static readonly Map Map1 = new() { Index = 1 };

        /// <summary>
        /// The mod is loaded before the game exists and only then attached, which gives the game
        /// its hooks and quest log.
        /// </summary>
        static (ModRuntime, GameCore, GameData) Start(string folder)
        {
            var gameData = new GameData();
            var runtime = ModRuntime.Load(ModPackage.Open(folder), gameData, "1.0");
            var game = new GameCore();
            game.PartyMembers.Add(new PartyMember { Index = 1, Name = "Hero" });
            runtime.AttachGame(game);
            return (runtime, game, gameData);
        }

        /// <summary>
        /// Adds a manifest with an Assembly entry, and this test assembly's bytes as that file, to
        /// the given path and content pairs.
        /// </summary>
        static string CodeMod(params object[] files) => TestMod.Folder(files.Concat(new object[]
        {
            "mod.json", @"{ ""Id"": ""code"", ""Name"": ""Code"", ""Assembly"": ""bin/Code.dll"" }",
            "bin/Code.dll", File.ReadAllBytes(typeof(TestCodeMod).Assembly.Location)
        }).ToArray());

        /// <summary>
        /// Reads the single quest of the single log source as Text:State pairs; steps with an
        /// Amount show their count in the text, as in Fight (0/2).
        /// </summary>
        static string States(GameCore game, GameLanguage language = GameLanguage.English) =>
            string.Join(" ", game.QuestLogSources.Single().GetEntries(language).Single().SubEntries.Select(e => $"{e.Text}:{e.State}"));

        [Fact]
        public void ACodeModIsInitializedWithItsApiAndReceivesTheHooksAfterTheQuests()
        {
            var (runtime, game, gameData) = Start(CodeMod("quests.json", Quests));

            Assert.Equal("code", gameData.Items[99].Name);
            // The mod class comes from the copied assembly, so its type differs from this
            // assembly's TestCodeMod.
            Assert.NotSame(typeof(TestCodeMod), runtime.Mod.GetType());
            game.ModHooks!.OnPlayerMoved(Map1, 2, 3);
            Assert.Equal("moves: 1, step go: Done", gameData.Items[99].Name);
        }

        [Fact]
        public void AnAssemblyWithoutAModClassIsRefused()
        {
            // The game's assembly holds no ModBase subclass, so the load fails with a count of 0.
            var folder = TestMod.Folder("mod.json", @"{ ""Id"": ""code"", ""Name"": ""Code"", ""Assembly"": ""Code.dll"" }",
                "Code.dll", File.ReadAllBytes(typeof(GameCore).Assembly.Location));

            var error = Assert.Throws<InvalidDataException>(() => Start(folder));
            Assert.Contains("but 0 were found", error.Message);
        }

        [Fact]
        public void AQuestLineMovesOnThroughTheGamesHooks()
        {
            var (runtime, game, _) = Start(TestMod.Folder("mod.json", TestMod.Manifest, "quests.json", Quests));
            var hooks = game.ModHooks!;
            var completed = new List<string>();
            runtime.Api.Quests.StepCompleted += completed.Add;
            hooks.OnGameStarted();

            // Wrong tile on map 1, then the right tile on the wrong map: go stays active.
            hooks.OnPlayerMoved(Map1, 2, 2);
            hooks.OnPlayerMoved(new Map { Index = 2 }, 2, 3);
            Assert.Equal("Go:Active Open:Undone Fight (0/2):Undone Friend:Undone Gems (0/3):Undone Grow:Undone", States(game));
            // The right tile completes go and activates open and fight; fight is Blocked because
            // open is not done yet.
            hooks.OnPlayerMoved(Map1, 2, 3);
            hooks.OnBattleEnded(5, true); // blocked by "open": not counted
            Assert.StartsWith("Go:Done Open:Active Fight (0/2):Blocked Friend:Undone", States(game));
            // A StartBattle event is not the ChestEvent that open waits for; the chest then
            // completes open and unblocks fight.
            hooks.OnEvent(Map1, EventFactory.StartBattle(5), 4, 4);
            hooks.OnEvent(Map1, EventFactory.Chest(1), 4, 4);
            // A lost battle and a win against group 6 don't count; only wins against group 5 do.
            hooks.OnBattleEnded(5, false);
            hooks.OnBattleEnded(6, true);
            hooks.OnBattleEnded(5, true);
            Assert.Equal(1, runtime.Api.Quests.GetAmount("fight"));
            hooks.OnBattleEnded(5, true);
            // Party member 3 is not the one friend waits for.
            hooks.OnPartyMemberJoined(new PartyMember { Index = 3 });
            Assert.Equal(QuestState.Active, runtime.Api.Quests.GetState("friend"));
            hooks.OnPartyMemberJoined(new PartyMember { Index = 2 });

            var hero = game.PartyMembers[0];
            // Item 7 in the hero's inventory both activates gems and counts towards it.
            hero.Inventory.Slots.Add(new ItemSlot { ItemIndex = 7, Amount = 1 });
            hooks.OnUpdate(0.6);
            Assert.Equal(1, runtime.Api.Quests.GetAmount("gems"));
            hero.Inventory.Slots.Add(new ItemSlot { ItemIndex = 7, Amount = 1 });
            hero.Equipment.Slots[0] = new ItemSlot { ItemIndex = 7, Amount = 1 };
            // The hero now holds 3, counting the equipment slot, yet after 0.3 seconds the count
            // is still 1: items are recounted only once enough update time has built up, which the
            // next 0.3 reaches.
            hooks.OnUpdate(0.3);
            Assert.Equal(1, runtime.Api.Quests.GetAmount("gems"));
            hooks.OnUpdate(0.3);
            // With grow active, raising the level and updating once more completes the last step.
            hero.Level = 5;
            hooks.OnUpdate(0.5);

            // StepCompleted fired once per step, in the order the line was finished.
            Assert.Equal(new[] { "go", "open", "fight", "friend", "gems", "grow" }, completed);
            // German gives Geh for go, and steps without a de text fall back to English.
            Assert.Equal("Geh:Done Open:Done Fight (2/2):Done Friend:Done Gems (3/3):Done Grow:Done", States(game, GameLanguage.German));
            // French has no texts, so the name and hint come out in English; a step without a Hint
            // gives null.
            var entry = game.QuestLogSources.Single().GetEntries(GameLanguage.French).Single();
            Assert.Equal("Main", entry.Name);
            Assert.Equal("North", entry.SubEntries[0].Hint);
            Assert.Null(entry.SubEntries[1].Hint);
        }

        [Fact]
        public void AModWithoutQuestsStaysOutOfTheQuestLog()
        {
            // A mod without quests.json adds no quest log source, and its hooks still run.
            var (_, game, _) = Start(TestMod.Folder("mod.json", TestMod.Manifest));
            Assert.Empty(game.QuestLogSources);
            game.ModHooks!.OnGameStarted();
        }

        /// <summary>
        /// Each case is the Steps list of a quest q: unknown or duplicate ids, an empty text, a
        /// zero Amount, and conditions lacking fields their Type needs.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""Requires"": [ ""b"" ] }", "unknown step 'b'")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" } }, { ""Id"": ""a"", ""Text"": { ""en"": ""A"" } }", "must be unique")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": {} }", "needs a text")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""Amount"": 0 }", "must be positive")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""ActivateOn"": [ { ""Type"": ""StepCompleted"", ""Step"": ""b"" } ] }", "needs a known 'Step'")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""CompleteOn"": [ { ""Type"": ""Event"" } ] }", "needs a 'Map'")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""CompleteOn"": [ { ""Type"": ""Map"", ""Map"": 1, ""X"": 1 } ] }", "both 'X' and 'Y'")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""CompleteOn"": [ { ""Type"": ""Item"", ""Item"": 1, ""Amount"": 0 } ] }", "positive 'Amount'")]
        [InlineData(@"{ ""Id"": ""a"", ""Text"": { ""en"": ""A"" }, ""CompleteOn"": [ { ""Type"": ""Level"" } ] }", "needs a 'Level'")]
        public void QuestFilesAreValidated(string steps, string message)
        {
            var error = Assert.Throws<InvalidDataException>(() =>
                ModQuests.Parse(@"{ ""Quests"": [ { ""Id"": ""q"", ""Name"": { ""en"": ""Q"" }, ""Steps"": [ " + steps + " ] } ] }"));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void SavingAndLoadingHandTheModDataBack()
        {
            // The code mod with the quests, so a save holds the mod's own data and the quest
            // state.
            var (runtime, game, gameData) = Start(CodeMod("quests.json", Quests));
            var saves = Path.Combine(TestMod.NewFolder(), "saves");
            // Mod data goes to its own ModData files in the saves folder, next to what the wrapped
            // manager saves.
            var manager = runtime.WrapSavegameManager(new MemorySavegameManager(), saves);
            var hooks = game.ModHooks!;

            hooks.OnPlayerMoved(Map1, 2, 3);
            // Slot 3 is written as ModData.03.json, with moves 1 and the quest state as a string
            // under $quests.
            manager.Save(gameData, null, 3, "Three", new Savegame());
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(saves, "ModData.03.json")));
            Assert.Equal("1", saved["moves"]);
            Assert.Contains("\"go\"", (string)saved["$quests"]);

            // After the save, moves reaches 2 and the chest completes open.
            hooks.OnPlayerMoved(Map1, 0, 0);
            hooks.OnEvent(Map1, EventFactory.Chest(1), 0, 0);
            Assert.Null(manager.Load(gameData, null, 4, 10)); // a failed load changes nothing
            Assert.Equal(QuestState.Done, runtime.Api.Quests.GetState("open"));

            // Loading slot 3 restores both sides: open is active again and the move count is back
            // to 1, so the next move writes 2.
            Assert.NotNull(manager.Load(gameData, null, 3, 10));
            Assert.Equal(QuestState.Active, runtime.Api.Quests.GetState("open"));
            hooks.OnPlayerMoved(Map1, 0, 0);
            Assert.StartsWith("moves: 2,", gameData.Items[99].Name);

            // A crashed game is saved as ModData.99.json and leaves slot 3 as it was;
            // RemoveCrashedSavegame deletes that file again.
            manager.SaveCrashedGame(null, new Savegame());
            Assert.Equal("2", JObject.Parse(File.ReadAllText(Path.Combine(saves, "ModData.99.json")))["moves"]);
            Assert.Equal("1", JObject.Parse(File.ReadAllText(Path.Combine(saves, "ModData.03.json")))["moves"]);
            Assert.True(manager.RemoveCrashedSavegame());
            Assert.False(File.Exists(Path.Combine(saves, "ModData.99.json")));
        }
    }
}
