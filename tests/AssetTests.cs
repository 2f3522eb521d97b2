/*
 * Checks how a mod's asset files are applied to the game data. Each load test writes a mod with
 * TestMod.Folder, opens it with ModPackage.Open and runs ModRuntime.Load against a fresh GameData
 * from NewGameData, then inspects the maps, monsters, items, graphics, music files and warnings
 * that result. Broken map files must fail the load, and an unsupported base game must fail it
 * without touching the data. The last two tests call EventFactory directly, and LabdataBuilder
 * through the Api of a mod that has only a manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Data;
using Ambermoon.Data.Enumerations;
using Ambermoon.Data.Serialization;
using Ambermoon.Mod.Assets;
using Ambermoon.Mod.Packaging;
using Xunit;
using static Ambermoon.Data.Tileset;

namespace Ambermoon.Mod.Tests
{
    public class AssetTests
    {
        /// <summary>2x2 pixels: red, transparent, almost green, black.</summary>
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAFUlEQVR4nGP4z8AAREDA9YsVxPgPACwxBQY9DFbBAAAAAElFTkSuQmCC");

        /// <summary>
        /// A 3x2 map: the legend turns each grid character into block settings, Event numbers count
        /// 1-based through Events, and Next 1 chains the chest to the text event. Row 0 '#C#' puts
        /// the chest at x 1, and row 1 '.T.' puts the teleport at x 1.
        /// </summary>
        const string Map = @"{ ""Width"": 3, ""Height"": 2, ""Labdata"": 1,
            ""Legend"": { ""#"": { ""Wall"": 1, ""Border"": true }, ""."": {}, ""C"": { ""Event"": 2, ""Automap"": ""Chest"" }, ""T"": { ""Event"": 3 } },
            ""Grid"": [ ""#C#"", "".T."" ],
            ""Events"": [ { ""Type"": ""MapTextEvent"", ""TextIndex"": 7 }, { ""Type"": ""ChestEvent"", ""ChestIndex"": 4, ""Next"": 1 },
                { ""Type"": ""TeleportEvent"", ""MapIndex"": 2, ""X"": 5, ""Y"": 6 } ],
            ""Characters"": [ { ""Index"": 3, ""Type"": ""NPC"", ""Event"": 3, ""Positions"": [ { ""X"": 1, ""Y"": 2 } ] } ] }";

        static GameData NewGameData()
        {
            // Only palette 1 is filled, and the expected portrait indices below match its four
            // colours.
            var gameData = new GameData();
            // Palette 1: black, red, green, dark blue.
            gameData.Palettes[1] = new Graphic { Data = new byte[] { 0, 0, 0, 255, 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 60, 255 } };
            return gameData;
        }

        [Fact]
        public void AModsAssetsAreLoadedOntoTheGameData()
        {
            var gameData = NewGameData();
            gameData.Monsters[2] = new Monster { Name = "Orc", Level = 3 };
            gameData.Maps[9] = new Map { Index = 9, MusicIndex = 1 };
            // Files are given as path and content pairs. Map 9 and monster 2 already exist and get
            // patched, while map 10, item 5 and portrait 6 are new.
            var folder = TestMod.Folder("mod.json", TestMod.Manifest,
                "assets/maps/4.json", Map,
                "assets/maps/9.json", @"{ ""MusicIndex"": 4 }",
                "assets/maps/10.json", @"{ ""MusicIndex"": 4 }",
                "assets/monsters/2.json", @"{ ""Level"": 9 }",
                "assets/items/5.json", @"{ ""Name"": ""Gem"", ""Price"": 10 }",
                "assets/items/0.json", "{}",
                "assets/graphics/Portrait/6.png", Png,
                "assets/graphics/Portrait/6.json", "{}",
                "assets/music/12-other.mp3", "",
                "assets/music/12-battle.mp3", "",
                "assets/music/3.mp3", "",
                "assets/music/theme.mp3", "",
                "assets/readme.txt", "");

            var runtime = ModRuntime.Load(ModPackage.Open(folder), gameData, "1.0");

            var map = gameData.Maps[4];
            // No Type is given, yet the map comes out as Map3D, and Labdata fills
            // TilesetOrLabdataIndex.
            Assert.Equal((MapType.Map3D, 3, 2, 1u), (map.Type, map.Width, map.Height, map.TilesetOrLabdataIndex));
            // Blocks are indexed [x, y]: [0, 0] is the '#' at the start of row 0, and [0, 1] is
            // the '.' below it, which keeps wall 0.
            Assert.True(map.Blocks[0, 0].WallIndex == 1 && map.Blocks[0, 0].MapBorder && map.Blocks[0, 1].WallIndex == 0);
            // MapEventId counts 1-based through EventList, not Events: 'C' names event 2 but gets
            // id 1, and 'T' names event 3 and gets id 2.
            Assert.Equal(new uint[] { 1, 2 }, new[] { map.Blocks[1, 0].MapEventId, map.Blocks[1, 1].MapEventId });
            // InitialBlocks holds its own block objects, so changing a live block leaves the
            // initial state as it was.
            Assert.NotSame(map.InitialBlocks[1, 0], map.Blocks[1, 0]);
            // EventList holds only the events that the grid or characters start; the text event is
            // reached only through Next, so it stays out.
            Assert.Equal(new[] { map.Events[1], map.Events[2] }, map.EventList);
            // There is one automap type per EventList entry, and 'T', which names none, gets None.
            Assert.Equal(new[] { AutomapType.Chest, AutomapType.None }, map.EventAutomapTypes);
            var chest = Assert.IsType<ChestEvent>(map.Events[1]);
            // Index is the event's 1-based number in Events, and the 'MapTextEvent' type builds a
            // PopupTextEvent that takes TextIndex 7 from the JSON.
            Assert.Equal((2u, 4u, 7u), (chest.Index, chest.ChestIndex, ((PopupTextEvent)chest.Next!).TextIndex));
            Assert.Null(map.Events[2].Next);
            // Fields the JSON leaves out are still sized: the teleport gets a 2-byte Unknown2.
            Assert.Equal(2, ((TeleportEvent)map.Events[2]).Unknown2.Length);
            var character = map.CharacterReferences[0];
            // The character's Event 3 becomes EventIndex 2, its entry position, the same
            // translation as for 'T'.
            Assert.Equal((CharacterType.NPC, 3u, 2u, 2), (character.Type, character.Index, character.EventIndex, character.Positions[0].Y));
            // A file for an existing map patches it: MusicIndex goes from 1 to 4.
            Assert.Equal(4u, gameData.Maps[9].MusicIndex);
            // A file with only MusicIndex doesn't create a new map, so map 10 is skipped with a
            // warning.
            Assert.False(gameData.Maps.ContainsKey(10));
            // Monster 2 keeps its name and gets the new Level, while item 5 did not exist and is
            // built from its file.
            Assert.Equal(("Orc", 9u), (gameData.Monsters[2].Name, gameData.Monsters[2].Level));
            Assert.Equal(("Gem", 10u), (gameData.Items[5].Name, gameData.Items[5].Price));
            // Going by the Png comment, the transparent pixel gets index 0, the almost green one
            // the nearest colour 2, and the black one dark blue 3 rather than black 0.
            Assert.Equal(new byte[] { 1, 0, 2, 3 }, gameData.Graphics[GraphicType.Portrait][6].Data);
            // MusicFiles maps a music index to the mod path. Of the two files for 12, only
            // 12-battle.mp3 appears, and 12-other.mp3 draws no warning either.
            Assert.Equal(new Dictionary<int, string> { [3] = "assets/music/3.mp3", [12] = "assets/music/12-battle.mp3" }, runtime.MusicFiles);
            // Each warning quotes its path between its first two apostrophes. Split picks the path
            // out and the range drops the 7-character 'assets/' prefix, so 'assets/readme.txt'
            // becomes readme.txt.
            Assert.Equal(new[] { "items/0.json", "maps/10.json", "music/theme.mp3", "readme.txt" },
                runtime.Warnings.Select(w => w.Split('\'')[1]["assets/".Length..]));
        }

        /// <summary>
        /// Grid rows are checked against Height and Width; an Event number past the list fails for
        /// characters and for Next alike; an unknown Type such as Nothing is named in the message.
        /// </summary>
        [Theory]
        [InlineData(@"""Grid"": [ ""..."" ]", "must have 2 rows with 2 characters")]
        [InlineData(@"""Grid"": [ "".."", "".x"" ]", "character 'x' which is not part")]
        [InlineData(@"""Grid"": [ "".."", "".."" ], ""Characters"": [ { ""Event"": 2, ""Positions"": [ {} ] } ]", "unknown event 2")]
        [InlineData(@"""Grid"": [ "".."", "".."" ], ""Events"": [ { ""Type"": ""ChestEvent"", ""Next"": 2 } ]", "unknown next event 2")]
        [InlineData(@"""Grid"": [ "".."", "".."" ], ""Events"": [ { ""ChestIndex"": 2 } ]", "has no 'Type'")]
        [InlineData(@"""Grid"": [ "".."", "".."" ], ""Characters"": [ { ""Index"": 1 } ]", "needs at least one position")]
        [InlineData(@"""Grid"": [ "".."", "".."" ], ""Type"": ""Map2D"", ""Events"": [ { ""Type"": ""Nothing"" } ]", "Nothing")]
        public void BrokenMapsFailTheLoad(string json, string message)
        {
            // Every case shares a 2x2 map whose legend knows only '.', and adds the JSON fragment
            // under test.
            var folder = TestMod.Folder("mod.json", TestMod.Manifest, "assets/maps/1.json",
                @"{ ""Width"": 2, ""Height"": 2, ""Legend"": { ""."": {} }, " + json + " }");

            // ThrowsAny accepts any exception type, so only the message text is pinned down.
            var error = Assert.ThrowsAny<Exception>(() => ModRuntime.Load(ModPackage.Open(folder), NewGameData(), "1.0"));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void AnUnsupportedBaseGameLeavesTheGameDataUnchanged()
        {
            // The manifest accepts only the original game, while this game data is marked
            // Advanced.
            var folder = TestMod.Folder("mod.json", @"{ ""Id"": ""a"", ""Name"": ""A"", ""Base"": { ""Game"": ""Original"" } }",
                "assets/items/1.json", @"{ ""Name"": ""Gem"" }");
            var gameData = NewGameData();
            gameData.Advanced = true;

            // The load throws and Items is still empty afterwards, so item 1 from the mod was
            // never applied.
            Assert.Throws<InvalidOperationException>(() => ModRuntime.Load(ModPackage.Open(folder), gameData, "1.0"));
            Assert.Empty(gameData.Items);
        }

        [Fact]
        public void EventFactoryHelpersFillTheEvents()
        {
            // StartBattle fills the group index and sizes both unknown byte arrays, to 6 and 2
            // bytes.
            var battle = EventFactory.StartBattle(5);
            Assert.Equal((EventType.StartBattleEvent, 5u, 6, 2), (battle.Type, battle.MonsterGroupIndex, battle.Unknown1.Length, battle.Unknown2.Length));
            // Teleport sets Unknown2 to 0, 0xff and the transition to GoldFade without being
            // asked.
            var teleport = EventFactory.Teleport(3, 4, 5, CharacterDirection.Left);
            Assert.Equal(new byte[] { 0, 0xff }, teleport.Unknown2);
            Assert.Equal(TeleportEvent.TransitionType.GoldFade, teleport.Transition);
            Assert.Equal(EventFactory.NoEvent, ((IBranchEvent)EventFactory.Create(EventType.ConditionEvent)).AlternativeBranchEventIndex);
            // Chest takes a 1-based chest number and stores it 0-based, so 5 becomes 4.
            Assert.Equal(4u, EventFactory.Chest(5).ChestIndex);
            Assert.Equal(0xffu, EventFactory.MapText(2).EventImageIndex);
            // FrontTileIndex depends on the last two arguments: 3 and 7 give 103, 0 and 7 give 7,
            // and leaving both out gives 0.
            Assert.Equal(new uint[] { 103, 7, 0 }, new[] { EventFactory.ChangeBlock(1, 2, 3, 7).FrontTileIndex,
                EventFactory.ChangeBlock(1, 2, 0, 7).FrontTileIndex, EventFactory.ChangeBlock(1, 2).FrontTileIndex });
            Assert.Equal((byte)2, EventFactory.Door(2).DoorIndex);
            Assert.Throws<NotSupportedException>(() => EventFactory.Create((EventType)0));
        }

        [Fact]
        public void LabdataBuilderBuildsA3DMapsGraphicsFromTheGamesTextures()
        {
            var gameData = NewGameData();
            // Registers raw texture bytes under an archive name and file index, and creates the
            // container on an archive's first use.
            void AddTexture(string archive, int index, params byte[] data)
            {
                if (!gameData.Files.TryGetValue(archive, out var container))
                    gameData.Files[archive] = container = new FileContainer();
                container.Files[index] = new DataReader(data);
            }
            // Textures pack two pixels per byte, high nibble first, so each 0x12 floor byte
            // unpacks to 1, 2 and the floor starts 1, 2, 1.
            AddTexture("Floors.amb", 1, Enumerable.Repeat((byte)0x12, 64 * 32).ToArray());
            AddTexture("2Wall3D.amb", 1, Enumerable.Repeat((byte)0x33, 128 * 40).ToArray());
            // Only the 3Overlay3D.amb entry has data. Its bytes 0x40 0x05 unpack to a 2x2 overlay
            // of 4, 0 / 0, 5, and the expected wall pixels come from it.
            AddTexture("2Overlay3D.amb", 2);
            AddTexture("3Overlay3D.amb", 2, 0x40, 0x05);
            AddTexture("2Object3D.amb", 3, 0x12, 0x34, 0x56);
            // Labdata 2 is the copy source: one object whose single sub-object sits at (10, 20)
            // and uses an info with flags 0x30000001.
            var source = new Labdata();
            var info = new Labdata.ObjectInfo { Flags = (TileFlags)0x30000001 };
            source.ObjectInfos.Add(info);
            source.ObjectGraphics.Add(new Graphic(1, 1));
            source.Objects.Add(new Labdata.Object { SubObjects = { new() { X = 10, Y = 20, Object = info } } });
            gameData.Labdata[2] = source;
            // The builder needs the Api of a loaded mod, and a mod with only a manifest is enough.
            var api = ModRuntime.Load(ModPackage.Open(TestMod.Folder("mod.json", TestMod.Manifest)), gameData, "1.0").Api;

            // 0x15 ends up as CombatBackground 5 and Flags 5, as checked below.
            var builder = new LabdataBuilder(api, 0x15);
            builder.SetFloor(1, 9);
            // Walls and objects come back as 1-based indices into the new labdata.
            Assert.Equal(1u, builder.AddWall(1, TileFlags.None, AutomapType.Wall, 4, new[] { new WallOverlay(2, 1, 1, 2, 2, true) }));
            Assert.Equal(1u, builder.AddObject(3, 2, 1, TileFlags.Transparency, frames: 3));
            // Copies object 1 of labdata 2. Each copy is a new object, so the two copies get 2 and
            // 3.
            Assert.Equal(2u, builder.CopyObject(2, 1));
            Assert.Equal(3u, builder.CopyObject(2, 1, TileFlags.Transparency));
            // Labdata 2 has only one object, so asking for object 2 throws.
            Assert.Throws<KeyNotFoundException>(() => builder.CopyObject(2, 2));

            var labdata = builder.Labdata;
            Assert.Equal((5u, (ushort)5), (labdata.CombatBackground, labdata.Flags));
            Assert.Equal(new byte[] { 1, 2, 1 }, labdata.FloorGraphic!.Data[..3]);
            // Every info the builder makes carries 0x5 in the top nibble, whatever the source had.
            Assert.Equal((TileFlags)0x50000000, labdata.Walls[0].Flags);
            var wall = labdata.WallGraphics[0].Data;
            // wall[0] keeps the wall colour 3. The overlay lands at x 1, y 1 of a 128-wide image,
            // so wall[129] is 4 and wall[258] is 5, while its zero pixels at 130 and 257 let the
            // wall's 3 show.
            Assert.Equal(new byte[] { 3, 4, 3, 3, 5 }, new[] { wall[0], wall[129], wall[130], wall[257], wall[258] });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, labdata.ObjectGraphics[0].Data);
            Assert.Equal((TileFlags)0x50000002, labdata.ObjectInfos[0].Flags);
            // The plain copy keeps the source's low bit 1, and the copy given Transparency gets 3,
            // the same 2 that the new object shows, while the source info stays unchanged.
            Assert.Equal((TileFlags)0x50000001, labdata.ObjectInfos[1].Flags);
            Assert.Equal(((TileFlags)0x50000003, (TileFlags)0x30000001), (labdata.ObjectInfos[2].Flags, info.Flags));
            // The copied object keeps its sub-object position.
            Assert.Equal((short)20, labdata.Objects[1].SubObjects[0].Y);
            // Object graphics are shared with the source labdata, not duplicated.
            Assert.Same(source.ObjectGraphics[0], labdata.ObjectGraphics[1]);
        }
    }
}
