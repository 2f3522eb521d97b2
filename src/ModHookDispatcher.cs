using Ambermoon.Data;

namespace Ambermoon.Mod
{
    /// <summary>
    /// Hands the game's hooks and its saving and loading on to the mod's quests first and then
    /// to the mod's code (if it has any). Exceptions of the mod are not caught.
    /// </summary>
    internal class ModHookDispatcher : IModHooks
    {
        readonly ModBase? mod;
        readonly ModQuests quests;

        public ModHookDispatcher(ModBase? mod, ModApi api)
        {
            this.mod = mod;
            quests = api.Quests;
        }

        public void OnGameStarted()
        {
            quests.OnGameStarted();
            mod?.OnGameStarted();
        }

        public void OnUpdate(double deltaTime)
        {
            quests.OnUpdate(deltaTime);
            mod?.OnUpdate(deltaTime);
        }

        public void OnPlayerMoved(Map map, uint x, uint y)
        {
            quests.OnPlayerMoved(map, x, y);
            mod?.OnPlayerMoved(map, x, y);
        }

        public void OnEvent(Map map, Event @event, uint x, uint y)
        {
            quests.OnEvent(map, @event, x, y);
            mod?.OnEvent(map, @event, x, y);
        }

        public void OnBattleEnded(uint monsterGroupIndex, bool monstersDefeated)
        {
            quests.OnBattleEnded(monsterGroupIndex, monstersDefeated);
            mod?.OnBattleEnded(monsterGroupIndex, monstersDefeated);
        }

        public void OnPartyMemberJoined(PartyMember partyMember)
        {
            quests.OnPartyMemberJoined(partyMember);
            mod?.OnPartyMemberJoined(partyMember);
        }

        public void Saving(ModSaveData data)
        {
            quests.Save(data);
            mod?.OnSaving(data);
        }

        public void Loading(ModSaveData data)
        {
            quests.Load(data);
            mod?.OnLoading(data);
        }
    }
}
