// A stand-in for the host game's savegames and its savegame manager, which are not rebuilt here.
// It holds only what the mod system, the example and the tests call, and keeps savegames in memory.
using System.Collections.Generic;
using System.Linq;
using Ambermoon.Data.Serialization;

namespace Ambermoon.Data
{
    public class Savegame { }

    public interface ISavegameManager
    {
        Savegame LoadInitial(IGameData gameData, ISavegameSerializer savegameSerializer);
        /// <summary>Gives null when the slot can't be loaded.</summary>
        Savegame Load(IGameData gameData, ISavegameSerializer savegameSerializer, int saveSlot, int totalSavegames);
        void Save(IGameData gameData, ISavegameSerializer savegameSerializer, int saveSlot, string name, Savegame savegame);
        void SaveCrashedGame(ISavegameSerializer savegameSerializer, Savegame savegame);
        bool HasCrashSavegame();
        bool RemoveCrashedSavegame();
        string[] GetSavegameNames(IGameData gameData, out int current, int totalSavegames);
        void WriteSavegameName(IGameData gameData, int slot, ref string name, string externalSavesPath);
        void SetActiveSavegame(IGameData gameData, int slot);
    }

    /// <summary>Savegames and their names by 1-based slot, and one crash savegame.</summary>
    public class MemorySavegameManager : ISavegameManager
    {
        readonly Dictionary<int, Savegame> savegames = new();
        readonly Dictionary<int, string> names = new();
        Savegame? crashSavegame;
        int current;

        /// <summary>
        /// Gives a new empty savegame and ignores the game data and serializer, where the host game
        /// reads the initial savegame from its data files.
        /// </summary>
        public Savegame LoadInitial(IGameData gameData, ISavegameSerializer savegameSerializer) => new();

        public Savegame Load(IGameData gameData, ISavegameSerializer savegameSerializer, int saveSlot, int totalSavegames) =>
            savegames.GetValueOrDefault(saveSlot);

        public void Save(IGameData gameData, ISavegameSerializer savegameSerializer, int saveSlot, string name, Savegame savegame)
        {
            savegames[saveSlot] = savegame;
            names[saveSlot] = name;
            current = saveSlot;
        }

        public void SaveCrashedGame(ISavegameSerializer savegameSerializer, Savegame savegame) => crashSavegame = savegame;

        public bool HasCrashSavegame() => crashSavegame != null;

        public bool RemoveCrashedSavegame()
        {
            bool removed = crashSavegame != null;
            crashSavegame = null;
            return removed;
        }

        public string[] GetSavegameNames(IGameData gameData, out int current, int totalSavegames)
        {
            current = this.current;
            return Enumerable.Range(1, totalSavegames).Select(slot => names.GetValueOrDefault(slot, "")).ToArray();
        }

        public void WriteSavegameName(IGameData gameData, int slot, ref string name, string externalSavesPath) =>
            names[slot] = name;

        public void SetActiveSavegame(IGameData gameData, int slot) => current = slot;
    }
}
