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
        GameCore? game;

        public ModManifest Manifest { get; }
        public IModSource Source { get; }
        public IGameData GameData { get; }
        /// <summary>
        /// The mod's quest lines (empty when the mod has no quests.json).
        /// </summary>
        public ModQuests Quests { get; }

        public ModApi(ModManifest manifest, IModSource source, IGameData gameData)
        {
            Manifest = manifest;
            Source = source;
            GameData = gameData;
            Quests = ModQuests.Load(this, source);
        }

        /// <summary>
        /// The current party of the attached game; empty before a game is attached.
        /// </summary>
        public IReadOnlyList<PartyMember> PartyMembers =>
            (IReadOnlyList<PartyMember>?)game?.PartyMembers ?? Array.Empty<PartyMember>();

        public Labdata GetLabdata(uint index) => GameData.Labdata[index];

        internal void AttachGame(GameCore game)
        {
            this.game = game;

            // Only a mod with quests shows up in the game's quest log.
            if (Quests.HasQuests)
                game.QuestLogSources.Add(Quests);
        }
    }
}
