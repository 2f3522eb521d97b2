using Ambermoon.Data;

namespace Ambermoon.Mod
{
    /// <summary>
    /// The base class of the one public class in a mod's assembly. The game's hooks reach it
    /// after the mod's quests have handled them.
    /// </summary>
    public abstract class ModBase
    {
        /// <summary>
        /// Set before <see cref="OnInitialize"/> is called.
        /// </summary>
        public ModApi Api { get; internal set; }

        public virtual void OnInitialize() { }
        public virtual void OnGameStarted() { }
        public virtual void OnUpdate(double deltaTime) { }
        public virtual void OnPlayerMoved(Map map, uint x, uint y) { }
        public virtual void OnEvent(Map map, Event @event, uint x, uint y) { }
        public virtual void OnBattleEnded(uint monsterGroupIndex, bool monstersDefeated) { }
        public virtual void OnPartyMemberJoined(PartyMember partyMember) { }
        /// <summary>
        /// The game is saved: what the mod puts into the data is written beside the savegame.
        /// </summary>
        public virtual void OnSaving(ModSaveData data) { }
        /// <summary>
        /// A savegame was loaded: the data is what the mod put in when it was saved.
        /// </summary>
        public virtual void OnLoading(ModSaveData data) { }
    }
}
