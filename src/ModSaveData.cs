using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Ambermoon.Data;
using Ambermoon.Data.Serialization;
using Newtonsoft.Json;

namespace Ambermoon.Mod
{
    /// <summary>
    /// Key/value storage a mod can save into the standard savegames (like script global variables).
    /// The game doesn't know how to serialize arbitrary data, so a mod has to flatten its state
    /// into strings / numbers / booleans. Whatever is in here when a savegame gets saved will be
    /// written next to the savegame (ModData.xx.json) and handed back when it is loaded.
    /// </summary>
    public class ModSaveData
    {
        /// <summary>
        /// Keys are compared case-sensitively with the default string comparer. Every value is
        /// stored as a string, whatever type it was set with.
        /// </summary>
        readonly Dictionary<string, string> values;

        public ModSaveData() : this(new Dictionary<string, string>()) { }
        ModSaveData(Dictionary<string, string> values) => this.values = values;

        public bool IsEmpty => values.Count == 0;
        public IReadOnlyCollection<string> Keys => values.Keys;

        public bool Contains(string key) => values.ContainsKey(key);
        public void Remove(string key) => values.Remove(key);
        public void Clear() => values.Clear();

        // Values are written with the invariant culture so the numbers come back as they went in.
        public void Set(string key, string value) => values[key] = value;
        public void Set(string key, long value) => values[key] = value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Booleans are stored as "1" and "0". GetBool treats any other stored value as false.
        /// </summary>
        public void Set(string key, bool value) => values[key] = value ? "1" : "0";
        public void SetObject<T>(string key, T value) => values[key] = JsonConvert.SerializeObject(value);

        public string GetString(string key) => values.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// A missing key, or a value that isn't a whole number (for example "abc" or "1.5"), gives
        /// the default instead of throwing.
        /// </summary>
        public long GetLong(string key, long defaultValue = 0) =>
            values.TryGetValue(key, out var value) && long.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        public int GetInt(string key, int defaultValue = 0) => (int)GetLong(key, defaultValue);
        public bool GetBool(string key, bool defaultValue = false) =>
            values.TryGetValue(key, out var value) ? value == "1" : defaultValue;
        /// <summary>
        /// A missing key gives default(T). A stored value that isn't valid JSON for T makes the
        /// deserializer throw.
        /// </summary>
        public T GetObject<T>(string key) =>
            values.TryGetValue(key, out var value) ? JsonConvert.DeserializeObject<T>(value) : default;

        public string ToJson() => JsonConvert.SerializeObject(values, Formatting.Indented);
        /// <summary>
        /// A file holding just "null" deserializes to null, so it yields an empty store instead.
        /// </summary>
        public static ModSaveData FromJson(string json) =>
            new(JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new());
    }

    /// <summary>Puts the mod's save data next to every savegame the game writes.</summary>
    internal class ModSavegameManager : ISavegameManager
    {
        readonly ISavegameManager baseManager;
        readonly string saveDirectory;
        readonly ModHookDispatcher dispatcher;
        /// <summary>
        /// Crash data gets its own file, ModData.99.json, beside the numbered slots.
        /// </summary>
        const int CrashSlot = 99;

        public ModSavegameManager(ISavegameManager baseManager, string saveDirectory,
            ModHookDispatcher dispatcher)
        {
            this.baseManager = baseManager;
            this.saveDirectory = saveDirectory;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Slot 3 gives "ModData.03.json". Slots above 99 keep all their digits, as in
        /// "ModData.123.json".
        /// </summary>
        string ModDataPath(int slot) =>
            Path.Combine(saveDirectory, $"ModData.{slot:00}.json");

        void SaveModData(int slot)
        {
            // A fresh store is used each time, so only what the mods put in during Saving is
            // written. Keys from an earlier save of this slot don't carry over, and an empty store
            // still writes "{}".
            var data = new ModSaveData();
            dispatcher.Saving(data);
            Directory.CreateDirectory(saveDirectory);
            File.WriteAllText(ModDataPath(slot), data.ToJson());
        }

        void LoadModData(int slot)
        {
            var path = ModDataPath(slot);
            // Without a file, Loading is still raised with an empty store, so every successful
            // load reaches the mods.
            var data = File.Exists(path)
                ? ModSaveData.FromJson(File.ReadAllText(path))
                : new ModSaveData();
            dispatcher.Loading(data);
        }

        #region ISavegameManager
        public Savegame LoadInitial(IGameData gameData,
            ISavegameSerializer savegameSerializer) =>
            baseManager.LoadInitial(gameData, savegameSerializer);

        public Savegame Load(IGameData gameData, ISavegameSerializer savegameSerializer,
            int saveSlot, int totalSavegames)
        {
            var savegame = baseManager.Load(gameData, savegameSerializer, saveSlot, totalSavegames);
            if (savegame != null) // don't touch the save data on a failed load attempt
                LoadModData(saveSlot);
            return savegame;
        }

        public void Save(IGameData gameData, ISavegameSerializer savegameSerializer,
            int saveSlot, string name, Savegame savegame)
        {
            // The savegame is written first. If that throws, the slot's mod data stays as it was.
            baseManager.Save(gameData, savegameSerializer, saveSlot, name, savegame);
            SaveModData(saveSlot);
        }

        // Saving the mod data must not disturb the crash handling
        public void SaveCrashedGame(ISavegameSerializer savegameSerializer,
            Savegame savegame)
        {
            baseManager.SaveCrashedGame(savegameSerializer, savegame);
            // This runs only after the crash savegame itself is written, and any failure is
            // swallowed so the crash handling completes.
            try { SaveModData(CrashSlot); }
            catch { }
        }

        public bool HasCrashSavegame() => baseManager.HasCrashSavegame();

        public bool RemoveCrashedSavegame()
        {
            // The mod crash data is removed first and a failed delete is ignored. The result
            // reports only the base savegame's removal.
            try { File.Delete(ModDataPath(CrashSlot)); }
            catch { }
            return baseManager.RemoveCrashedSavegame();
        }

        public string[] GetSavegameNames(IGameData gameData, out int current,
            int totalSavegames) =>
            baseManager.GetSavegameNames(gameData, out current, totalSavegames);

        public void WriteSavegameName(IGameData gameData, int slot, ref string name,
            string externalSavesPath) =>
            baseManager.WriteSavegameName(gameData, slot, ref name, externalSavesPath);

        public void SetActiveSavegame(IGameData gameData, int slot) =>
            baseManager.SetActiveSavegame(gameData, slot);
        #endregion
    }
}
