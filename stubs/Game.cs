// A stand-in for the host game (its core class, its hook surface and its quest log), which is
// not rebuilt here. It holds only what the mod system, the example and the tests call.
using System.Collections.Generic;
using Ambermoon.Data;
using Ambermoon.UI;

namespace Ambermoon
{
    /// <summary>What the game calls on the loaded mod.</summary>
    public interface IModHooks
    {
        void OnGameStarted();
        void OnUpdate(double deltaTime);
        void OnPlayerMoved(Map map, uint x, uint y);
        void OnEvent(Map map, Event @event, uint x, uint y);
        void OnBattleEnded(uint monsterGroupIndex, bool monstersDefeated);
        void OnPartyMemberJoined(PartyMember partyMember);
    }

    public class GameCore
    {
        public IModHooks? ModHooks { get; set; }
        /// <summary>The current party.</summary>
        public List<PartyMember> PartyMembers { get; } = new();
        /// <summary>What the game's quest log shows.</summary>
        public List<IQuestLogSource> QuestLogSources { get; } = new();
    }

    public enum Movement3D
    {
        Grid,
        Smooth
    }

    public enum CharacterDirection
    {
        Up,
        Right,
        Down,
        Left
    }

    public class Position
    {
        public int X { get; set; }
        public int Y { get; set; }

        public Position() { }
        public Position(Position position)
        {
            X = position.X;
            Y = position.Y;
        }
    }
}

namespace Ambermoon.UI
{
    public enum QuestState
    {
        Undone,
        Active,
        Done,
        Blocked
    }

    public record QuestLogSubEntry(string Text, QuestState State, string? Hint);
    public record QuestLogEntry(string Id, string Name, List<QuestLogSubEntry> SubEntries);

    public interface IQuestLogSource
    {
        IReadOnlyList<QuestLogEntry> GetEntries(GameLanguage language);
    }
}
