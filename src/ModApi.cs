using System;
using System.Collections.Generic;
using Ambermoon.Data;
using Ambermoon.Mod.Packaging;

namespace Ambermoon.Mod
{
    /// <summary>
    /// What a mod (and its code) is handed to reach the game.
    /// </summary>
    public class ModApi
    {
        public ModManifest Manifest { get; }
        public IModSource Source { get; }
        public IGameData GameData { get; }

        public ModApi(ModManifest manifest, IModSource source, IGameData gameData)
        {
            Manifest = manifest;
            Source = source;
            GameData = gameData;
        }

        public ModQuests Quests => throw new NotImplementedException();

        public IEnumerable<PartyMember> PartyMembers => throw new NotImplementedException();

        public Labdata GetLabdata(uint index) => GameData.Labdata[index];

        internal void AttachGame(GameCore game) => throw new NotImplementedException();
    }
}
