// The example host: it does the game's part on the stand-in for the host game (stubs/), so
// that every job of the mod system can be run by typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon;
using Ambermoon.Data;
using Ambermoon.Data.Serialization;
using Ambermoon.Mod;
using Ambermoon.Mod.Assets;
using Ambermoon.Mod.Packaging;
using Newtonsoft.Json;

// Handed to ModRuntime.Load together with the package and the game data; nothing else here uses
// it.
const string BaseVersion = "1.0";
// Printed once before the command loop and again for every line that no case accepts. SECONDS is
// read as a double in invariant culture. Every other argument in capitals must parse as a uint.
const string Usage = "Commands: move MAP X Y | event MAP X Y EVENTTYPE | battle GROUP [lost] | join INDEX | item INDEX AMOUNT | level N | update SECONDS | quests [LANGUAGE] | save SLOT | load SLOT | quit";

// args[0] is the folder that mods are discovered in. args[1] is the user folder, which holds the
// trust file, the option files and the saves. An optional third argument picks a mod by id.
if (args.Length < 2)
{
    Console.WriteLine("Usage: dotnet run --project example -- <mods folder> <user folder> [<mod id>]");
    return 1;
}

var userFolder = args[1];

// 1. The installed mods.
var mods = ModPackage.Discover(args[0], (path, error) => Console.WriteLine($"Broken mod '{path}': {error.Message}"));
// Validation only prints its errors and warnings; the choice of mod below does not look at the
// result.
foreach (var mod in mods)
{
    var result = ModValidator.Validate(mod.Source);
    Console.WriteLine($"Mod {mod.Manifest.Id}: {mod.Manifest.Name} {mod.Manifest.Version}" + (mod.Manifest.HasCode ? " (with code)" : ""));
    result.Errors.ForEach(error => Console.WriteLine("  error: " + error));
    result.Warnings.ForEach(warning => Console.WriteLine("  warning: " + warning));
}

// 2. The mod to run, and the trust in its code.
var package = mods.FirstOrDefault(mod => args.Length > 2 && mod.Manifest.Id == args[2]) ?? mods.FirstOrDefault();
// The id match is tried first. Without a third argument or a matching id, the first discovered mod
// is used, so this is null only when no mod was discovered.
if (package == null)
{
    Console.WriteLine("There is no mod to run.");
    return 1;
}
Console.WriteLine($"Running mod {package.Manifest.Id}.");

var trustStore = new ModTrustStore(Path.Combine(userFolder, "trusted-mods.json"));
// Any answer other than "y" (trimmed, any case) ends the program with 0 before the mod is loaded.
// End of input counts too, because ReadLine then gives null.
if (!ModRuntime.IsTrusted(package, trustStore))
{
    Console.Write("Trust this mod's code? (y/n) ");
    if (Console.ReadLine()?.Trim().ToLowerInvariant() != "y")
        return 0;
    ModRuntime.Trust(package, trustStore);
}

// 3. The mod's option replacements.
var options = ModOptions.Load(package.Manifest, Path.Combine(userFolder, "options", package.Manifest.Id + ".json"));
// The options are only printed here.
foreach (var option in options.Values)
    Console.WriteLine($"Option {option.Key} = {option.Value}");

// 4. The game's own data, then the mod on top of it.
var gameData = CreateGameData();
// The snapshot is taken before the load, so the comparison after it sees the mod's changes.
// Suppose the load sets monster 1's HitPoints to 10: the JSON line for "monster 1" changes and is
// printed. An entry that the load removes is not printed, because only keys of the new snapshot
// are walked.
var before = Describe(gameData);
ModRuntime runtime;
try
{
    // Only these three exception types are reported with exit code 1; any other exception ends the
    // program unhandled.
    runtime = ModRuntime.Load(package, gameData, BaseVersion);
}
catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or JsonException)
{
    Console.WriteLine("The mod can't be loaded: " + ex.Message);
    return 1;
}
foreach (var warning in runtime.Warnings)
    Console.WriteLine("Warning: " + warning);
// GetValueOrDefault gives null for a key that was not there before, so every entry the mod adds
// counts as changed.
foreach (var (name, description) in Describe(gameData).Where(entry => before.GetValueOrDefault(entry.Key) != entry.Value))
    Console.WriteLine($"Set {name}: {description}");
foreach (var music in runtime.MusicFiles.OrderBy(music => music.Key))
    Console.WriteLine($"Song {music.Key}: {music.Value}");

// Every save and load command below goes through this returned manager, not through the in-memory
// one it wraps.
var savegameManager = runtime.WrapSavegameManager(new MemorySavegameManager(), Path.Combine(userFolder, "saves"));
var game = new GameCore();
// Join only appends, so this member stays at index 0, and the item and level commands act on it.
game.PartyMembers.Add(gameData.PartyMembers[1]);
// The game is attached before any hook is called. The quest handler is subscribed before
// OnGameStarted, so steps completed on the start hook are printed too.
runtime.AttachGame(game);
runtime.Api.Quests.StepCompleted += step => Console.WriteLine($"Quest step '{step}' completed.");
game.ModHooks!.OnGameStarted();

// 5. The game's part, a command a line.
Console.WriteLine(Usage);
string line;
// Input ends at end of stream or at a line that is exactly "quit" after trimming.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // numbers[i] belongs to words[i + 1], and a word that is not a uint becomes null so positions
    // stay aligned. For "move 1 x 3" this gives [1, null, 3], Numbers(3) is false, and the usage
    // is printed.
    var numbers = words.Skip(1).Select(word => uint.TryParse(word, out var number) ? number : (uint?)null).ToArray();
    bool Numbers(int count) => numbers.Length >= count && numbers.Take(count).All(number => number != null);
    // A map index that the game data lacks gives a new, empty Map with that index. It is not
    // stored in gameData.
    Map GetMap() => gameData.Maps.GetValueOrDefault(numbers[0]!.Value) ?? new Map { Index = numbers[0]!.Value };
    var hooks = game.ModHooks!;

    // A wrong word count or an unparsed number fails every guard and falls to default, which
    // prints the usage.
    switch (words.FirstOrDefault())
    {
        case "move" when words.Length == 4 && Numbers(3):
            hooks.OnPlayerMoved(GetMap(), numbers[1]!.Value, numbers[2]!.Value);
            break;
        // Enum.TryParse ignores case and also accepts numbers such as "99", so IsDefined keeps out
        // values that have no name.
        case "event" when words.Length == 5 && Numbers(3) && Enum.TryParse<EventType>(words[4], true, out var eventType) && Enum.IsDefined(eventType):
            hooks.OnEvent(GetMap(), EventFactory.Create(eventType), numbers[1]!.Value, numbers[2]!.Value);
            break;
        // "battle 3" reports the monsters as defeated (true). "battle 3 lost" reports false.
        case "battle" when Numbers(1) && (words.Length == 2 || words.Length == 3 && words[2] == "lost"):
            hooks.OnBattleEnded(numbers[0]!.Value, words.Length == 2);
            break;
        case "join" when words.Length == 2 && Numbers(1):
            // An index unknown to the game data gives a bare member with only that index. An index
            // already in the party is added again.
            var member = gameData.PartyMembers.GetValueOrDefault(numbers[0]!.Value) ?? new PartyMember { Index = numbers[0]!.Value };
            game.PartyMembers.Add(member);
            hooks.OnPartyMemberJoined(member);
            break;
        case "item" when words.Length == 3 && Numbers(2):
            // Item and level change the party directly and call no hook.
            game.PartyMembers[0].Inventory.Slots.Add(new ItemSlot { ItemIndex = numbers[0]!.Value, Amount = (int)numbers[1]!.Value });
            break;
        case "level" when words.Length == 2 && Numbers(1):
            game.PartyMembers[0].Level = numbers[0]!.Value;
            break;
        // Invariant culture makes "0.5" parse whatever the system locale. A negative value is
        // accepted too.
        case "update" when words.Length == 2 && double.TryParse(words[1], System.Globalization.CultureInfo.InvariantCulture, out var seconds):
            hooks.OnUpdate(seconds);
            break;
        // The guard has already parsed the language, so Enum.Parse below cannot throw. Without an
        // argument the language is English.
        case "quests" when words.Length == 1 || words.Length == 2 && Enum.TryParse<GameLanguage>(words[1], true, out _):
            var language = words.Length == 1 ? GameLanguage.English : Enum.Parse<GameLanguage>(words[1], true);
            // ModApi.AttachGame adds the mod's quests as a source only when it has quests, so a
            // mod without quests prints nothing here.
            foreach (var entry in game.QuestLogSources.SelectMany(source => source.GetEntries(language)))
            {
                Console.WriteLine(entry.Name);
                foreach (var step in entry.SubEntries)
                    Console.WriteLine($"  [{step.State}] {step.Text}" + (step.Hint == null ? "" : $" (hint: {step.Hint})"));
            }
            break;
        case "save" when words.Length == 2 && Numbers(1):
            // The slot name is built from the number, and an empty Savegame is passed each time.
            savegameManager.Save(gameData, null, (int)numbers[0]!.Value, "Slot " + numbers[0], new Savegame());
            Console.WriteLine($"Saved slot {numbers[0]}.");
            break;
        case "load" when words.Length == 2 && Numbers(1):
            var loaded = savegameManager.Load(gameData, null, (int)numbers[0]!.Value, 10);
            // A null result from Load is reported as an empty slot.
            Console.WriteLine(loaded == null ? $"There is no savegame in slot {numbers[0]}." : $"Loaded slot {numbers[0]}.");
            break;
        default:
            Console.WriteLine(Usage);
            break;
    }
}
return 0;

// The game's own content: a palette, a map, a labdata with an object, a few textures, a party member.
static GameData CreateGameData()
{
    var gameData = new GameData();
    // Twenty bytes at four a color make five colors. Palettes[1] is the palette that
    // ModAssetApplier converts PNG graphics against, so it must exist.
    gameData.Palettes[1] = new Graphic { Data = new byte[] { 0, 0, 0, 0, 255, 255, 255, 255, 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255 } };
    gameData.Maps[1] = new Map { Index = 1, Type = MapType.Map2D, Width = 4, Height = 4, MusicIndex = 1, PaletteIndex = 1 };
    // A single ObjectInfo instance is both listed in ObjectInfos and referenced by the sub-object,
    // so the two share one object.
    var info = new Labdata.ObjectInfo { TextureIndex = 1, NumAnimationFrames = 1, TextureWidth = 4, TextureHeight = 4 };
    var labdata = new Labdata { WallHeight = 300 };
    labdata.ObjectInfos.Add(info);
    labdata.ObjectGraphics.Add(new Graphic(4, 4));
    labdata.Objects.Add(new Labdata.Object { SubObjects = { new() { X = 255, Y = 255, Object = info } } });
    gameData.Labdata[1] = labdata;
    // 4-bit textures: two pixels a byte.
    foreach (var (archive, size) in new[] { ("Floors.amb", 64 * 64), ("2Wall3D.amb", 128 * 80), ("2Overlay3D.amb", 32 * 32), ("2Object3D.amb", 4 * 16) })
    {
        var container = gameData.Files[archive] = new FileContainer();
        container.Files[1] = new DataReader(Enumerable.Range(0, size / 2).Select(i => (byte)(0x12 + i % 3)).ToArray());
    }
    gameData.PartyMembers[1] = new PartyMember { Index = 1, Name = "Hero" };
    gameData.Monsters[1] = new Monster { Name = "Rat", Level = 1, HitPoints = 5 };
    gameData.Items[1] = new Item { Name = "Sword", Price = 50, Weight = 1000 };
    return gameData;
}

// A line for each map, labdata, graphic and object of the game data.
static Dictionary<string, string> Describe(GameData gameData)
{
    // Keys combine kind and index, so the before and after snapshots compare entry by entry.
    var lines = new Dictionary<string, string>();
    foreach (var (index, map) in gameData.Maps)
        lines[$"map {index}"] = $"{map.Type} {map.Width}x{map.Height}, tileset/labdata {map.TilesetOrLabdataIndex}, music {map.MusicIndex}, " +
            $"events: {string.Join(" ", map.Events.Select(e => e.Type))}, characters: {map.CharacterReferences.Count(c => c != null)}";
    foreach (var (index, labdata) in gameData.Labdata)
        lines[$"labdata {index}"] = $"{labdata.Walls.Count} walls, {labdata.Objects.Count} objects, {labdata.ObjectGraphics.Count} object graphics, " +
            $"floor {labdata.FloorTextureIndex}, flags {labdata.Flags}";
    foreach (var (type, graphics) in gameData.Graphics)
        foreach (var (index, graphic) in graphics)
            lines[$"graphic {type} {index}"] = $"{graphic.Width}x{graphic.Height}, indices {string.Join(" ", graphic.Data.Take(16))}";
    void Add<T>(string kind, Dictionary<uint, T> objects)
    {
        foreach (var (index, value) in objects)
            lines[$"{kind} {index}"] = JsonConvert.SerializeObject(value);
    }
    Add("monster", gameData.Monsters);
    Add("monster group", gameData.MonsterGroups);
    Add("item", gameData.Items);
    Add("party member", gameData.PartyMembers);
    Add("NPC", gameData.NPCs);
    return lines;
}
