using System;
using Ambermoon.Data;

namespace Ambermoon.Mod
{
    /// <summary>
    /// Hands the game's hooks and its saving and loading on to the mod.
    /// </summary>
    internal class ModHookDispatcher : IModHooks
    {
        public ModHookDispatcher(ModBase? mod, ModApi api) { }

        public void OnGameStarted() => throw new NotImplementedException();
        public void OnUpdate(double deltaTime) => throw new NotImplementedException();
        public void OnPlayerMoved(Map map, uint x, uint y) => throw new NotImplementedException();
        public void OnEvent(Map map, Event @event, uint x, uint y) => throw new NotImplementedException();
        public void OnBattleEnded(uint monsterGroupIndex, bool monstersDefeated) => throw new NotImplementedException();
        public void OnPartyMemberJoined(PartyMember partyMember) => throw new NotImplementedException();
        public void Saving(ModSaveData data) => throw new NotImplementedException();
        public void Loading(ModSaveData data) => throw new NotImplementedException();
    }
}
