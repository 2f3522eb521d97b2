// A stand-in for the host game's map events, which are not rebuilt here. It holds only the
// event classes and properties that the mod system, the example and the tests name.

namespace Ambermoon.Data
{
    public enum EventType
    {
        TeleportEvent = 1,
        DoorEvent,
        ChestEvent,
        MapTextEvent,
        SpinnerEvent,
        TrapEvent,
        ChangeBuffsEvent,
        RiddlemouthEvent,
        RewardEvent,
        ChangeTileEvent,
        StartBattleEvent,
        EnterPlaceEvent,
        ConditionEvent,
        ActionEvent,
        Dice100RollEvent,
        ConversationEvent,
        PrintTextEvent,
        CreateEvent,
        DecisionEvent,
        ChangeMusicEvent,
        ExitEvent,
        SpawnEvent,
        InteractEvent,
        RemovePartyMemberEvent,
        DelayEvent,
        PartyMemberConditionEvent,
        ShakeEvent,
        ShowMapEvent,
        ToggleSwitchEvent,
        DynamicTileChangeEvent,
        RectangularExplorationEvent,
        VerticalLineRevealEvent
    }

    [System.Flags]
    public enum EventTrigger
    {
        None = 0,
        Move = 1,
        Eye = 2
    }

    public class Event
    {
        public uint Index { get; set; }
        public EventType Type { get; set; }
        public Event? Next { get; set; }
    }

    /// <summary>An event that continues with another event when its condition fails.</summary>
    public interface IBranchEvent
    {
        uint AlternativeBranchEventIndex { get; set; }
    }

    public class TeleportEvent : Event
    {
        public enum TransitionType
        {
            Teleporter,
            GoldFade
        }

        public uint MapIndex { get; set; }
        public uint X { get; set; }
        public uint Y { get; set; }
        public CharacterDirection Direction { get; set; }
        public TransitionType Transition { get; set; }
        public byte[] Unknown2 { get; set; }
    }

    public class DoorEvent : Event
    {
        public byte DoorIndex { get; set; }
        public uint LockpickingChanceReduction { get; set; }
        public uint KeyIndex { get; set; }
        public uint TextIndex { get; set; }
        public uint UnlockTextIndex { get; set; }
    }

    public class ChestEvent : Event
    {
        [System.Flags]
        public enum ChestFlags
        {
            None = 0,
            Locked = 1
        }

        public uint ChestIndex { get; set; }
        public uint LockpickingChanceReduction { get; set; }
        public uint KeyIndex { get; set; }
        public uint TextIndex { get; set; }
        public ChestFlags Flags { get; set; }
    }

    public class PopupTextEvent : Event
    {
        public uint TextIndex { get; set; }
        public EventTrigger PopupTrigger { get; set; }
        public uint EventImageIndex { get; set; }
        public bool TriggerIfBlind { get; set; }
        public byte[] Unknown { get; set; }
    }

    public class ChangeTileEvent : Event
    {
        public uint X { get; set; }
        public uint Y { get; set; }
        public uint MapIndex { get; set; }
        public uint FrontTileIndex { get; set; }
        public byte[] Unknown { get; set; }
    }

    public class StartBattleEvent : Event
    {
        public uint MonsterGroupIndex { get; set; }
        public byte[] Unknown1 { get; set; }
        public byte[] Unknown2 { get; set; }
    }

    public class ConditionEvent : Event, IBranchEvent
    {
        public uint AlternativeBranchEventIndex { get; set; }
    }

    public class DecisionEvent : Event, IBranchEvent
    {
        public uint AlternativeBranchEventIndex { get; set; }
        public byte[] Unknown1 { get; set; }
    }

    public class Dice100RollEvent : Event, IBranchEvent
    {
        public uint AlternativeBranchEventIndex { get; set; }
        public byte[] Unused { get; set; }
    }

    public class PartyMemberConditionEvent : Event, IBranchEvent
    {
        public uint AlternativeBranchEventIndex { get; set; }
    }

    public class SpinnerEvent : Event { public byte[] Unused { get; set; } }
    public class TrapEvent : Event { public byte[] Unused { get; set; } }
    public class ChangeBuffsEvent : Event { public byte[] Unused2 { get; set; } }
    public class RiddlemouthEvent : Event { public byte[] Unused { get; set; } }
    public class RewardEvent : Event { }
    public class EnterPlaceEvent : Event { }
    public class ActionEvent : Event { public byte[] Unknown1 { get; set; } public byte[] Unknown2 { get; set; } }
    public class ConversationEvent : Event { public byte[] Unused1 { get; set; } public byte[] Unused2 { get; set; } }
    public class PrintTextEvent : Event { public byte[] Unused { get; set; } }
    public class CreateEvent : Event { public byte[] Unused { get; set; } }
    public class ChangeMusicEvent : Event { public byte[] Unknown1 { get; set; } }
    public class ExitEvent : Event { public byte[] Unused { get; set; } }
    public class SpawnEvent : Event { public byte[] Unknown1 { get; set; } public byte[] Unknown2 { get; set; } }
    public class InteractEvent : Event { public byte[] Unused { get; set; } }
    public class RemovePartyMemberEvent : Event { public byte[] Unused { get; set; } }
    public class DelayEvent : Event { public byte[] Unused1 { get; set; } }
    public class ShakeEvent : Event { public byte[] Unused1 { get; set; } }
    public class ShowMapEvent : Event { public byte[] Unused { get; set; } }
    public class ToggleSwitchEvent : Event { public byte[] GlobalVariableBytes { get; set; } }
    public class DynamicChangeTileEvent : Event { }
    public class RectangularExplorationEvent : Event { }
    public class VerticalLineRevealEvent : Event { }
}

namespace Ambermoon.Data.Legacy.ExecutableData
{
    public class DebugEvent : Event { public byte[] Data { get; set; } }
}
