/*
 * Builds game event objects from their event type and prepares them so they can be used at once.
 * Create looks up the concrete class in EventClasses, instantiates it by reflection, stamps the
 * type, fills any unset byte-array properties using ByteArraySizes, and points branch events at
 * NoEvent. The generic Create<T> finds the type key for T, delegates to that path and then runs
 * the caller's setup. Because setup always runs after InitializeRawData, the shortcut builders
 * such as Teleport can index into byte arrays without allocating them first.
 */
using Ambermoon.Data;
using Ambermoon.Data.Legacy.ExecutableData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ambermoon.Mod.Assets;

public static class EventFactory
{
    /// <summary>
    /// Written into AlternativeBranchEventIndex so that a newly created branch event holds this
    /// value until a caller assigns a real index.
    /// </summary>
    public const uint NoEvent = 65535u;
    /// <summary>
    /// Gives one concrete class per event type; Create and Create&lt;T&gt; both depend on it, so a
    /// class missing here cannot be created by this factory.
    /// </summary>
    static readonly Dictionary<EventType, Type> EventClasses = new()
    {
        { EventType.TeleportEvent, typeof(TeleportEvent) },
        { EventType.DoorEvent, typeof(DoorEvent) },
        { EventType.ChestEvent, typeof(ChestEvent) },
        { EventType.MapTextEvent, typeof(PopupTextEvent) },
        { EventType.SpinnerEvent, typeof(SpinnerEvent) },
        { EventType.TrapEvent, typeof(TrapEvent) },
        { EventType.ChangeBuffsEvent, typeof(ChangeBuffsEvent) },
        { EventType.RiddlemouthEvent, typeof(RiddlemouthEvent) },
        { EventType.RewardEvent, typeof(RewardEvent) },
        { EventType.ChangeTileEvent, typeof(ChangeTileEvent) },
        { EventType.StartBattleEvent, typeof(StartBattleEvent) },
        { EventType.EnterPlaceEvent, typeof(EnterPlaceEvent) },
        { EventType.ConditionEvent, typeof(ConditionEvent) },
        { EventType.ActionEvent, typeof(ActionEvent) },
        { EventType.Dice100RollEvent, typeof(Dice100RollEvent) },
        { EventType.ConversationEvent, typeof(ConversationEvent) },
        { EventType.PrintTextEvent, typeof(PrintTextEvent) },
        { EventType.CreateEvent, typeof(CreateEvent) },
        { EventType.DecisionEvent, typeof(DecisionEvent) },
        { EventType.ChangeMusicEvent, typeof(ChangeMusicEvent) },
        { EventType.ExitEvent, typeof(ExitEvent) },
        { EventType.SpawnEvent, typeof(SpawnEvent) },
        { EventType.InteractEvent, typeof(InteractEvent) },
        { EventType.RemovePartyMemberEvent, typeof(RemovePartyMemberEvent) },
        { EventType.DelayEvent, typeof(DelayEvent) },
        { EventType.PartyMemberConditionEvent, typeof(PartyMemberConditionEvent) },
        { EventType.ShakeEvent, typeof(ShakeEvent) },
        { EventType.ShowMapEvent, typeof(ShowMapEvent) },
        { EventType.ToggleSwitchEvent, typeof(ToggleSwitchEvent) },
        { EventType.DynamicTileChangeEvent, typeof(DynamicChangeTileEvent) },
        { EventType.RectangularExplorationEvent, typeof(RectangularExplorationEvent) },
        { EventType.VerticalLineRevealEvent, typeof(VerticalLineRevealEvent) }
    };

    /// <summary>
    /// Keyed by class and property name, because the same property name can need a different length
    /// in each class. Any byte-array property without an entry gets an empty array. DebugEvent is
    /// listed here but not in EventClasses, so Create never builds one; only a direct
    /// InitializeRawData call on an existing instance uses that entry.
    /// </summary>
    static readonly Dictionary<(Type, string), int> ByteArraySizes = new()
    {
        { (typeof(TeleportEvent), nameof(TeleportEvent.Unknown2)), 2 },
        { (typeof(PopupTextEvent), nameof(PopupTextEvent.Unknown)), 4 },
        { (typeof(SpinnerEvent), nameof(SpinnerEvent.Unused)), 8 },
        { (typeof(TrapEvent), nameof(TrapEvent.Unused)), 5 },
        { (typeof(ChangeBuffsEvent), nameof(ChangeBuffsEvent.Unused2)), 2 },
        { (typeof(RiddlemouthEvent), nameof(RiddlemouthEvent.Unused)), 3 },
        { (typeof(ChangeTileEvent), nameof(ChangeTileEvent.Unknown)), 3 },
        { (typeof(StartBattleEvent), nameof(StartBattleEvent.Unknown1)), 6 },
        { (typeof(StartBattleEvent), nameof(StartBattleEvent.Unknown2)), 2 },
        { (typeof(ActionEvent), nameof(ActionEvent.Unknown1)), 2 },
        { (typeof(ActionEvent), nameof(ActionEvent.Unknown2)), 2 },
        { (typeof(Dice100RollEvent), nameof(Dice100RollEvent.Unused)), 6 },
        { (typeof(ConversationEvent), nameof(ConversationEvent.Unused1)), 4 },
        { (typeof(ConversationEvent), nameof(ConversationEvent.Unused2)), 2 },
        { (typeof(PrintTextEvent), nameof(PrintTextEvent.Unused)), 8 },
        { (typeof(CreateEvent), nameof(CreateEvent.Unused)), 4 },
        { (typeof(DecisionEvent), nameof(DecisionEvent.Unknown1)), 6 },
        { (typeof(ChangeMusicEvent), nameof(ChangeMusicEvent.Unknown1)), 6 },
        { (typeof(ExitEvent), nameof(ExitEvent.Unused)), 9 },
        { (typeof(SpawnEvent), nameof(SpawnEvent.Unknown1)), 2 },
        { (typeof(SpawnEvent), nameof(SpawnEvent.Unknown2)), 2 },
        { (typeof(InteractEvent), nameof(InteractEvent.Unused)), 9 },
        { (typeof(RemovePartyMemberEvent), nameof(RemovePartyMemberEvent.Unused)), 6 },
        { (typeof(DelayEvent), nameof(DelayEvent.Unused1)), 5 },
        { (typeof(ShakeEvent), nameof(ShakeEvent.Unused1)), 5 },
        { (typeof(ShowMapEvent), nameof(ShowMapEvent.Unused)), 8 },
        { (typeof(ToggleSwitchEvent), nameof(ToggleSwitchEvent.GlobalVariableBytes)), 5 },
        { (typeof(DebugEvent), nameof(DebugEvent.Data)), 9 },
    };

    public static Type GetEventClass(EventType type)
    {
        if (!EventClasses.TryGetValue(type, out var eventClass))
            throw new NotSupportedException($"Event type {type} is not supported.");
        return eventClass;
    }

    public static Event Create(EventType type)
    {
        // Activator needs a public parameterless constructor on the mapped class.
        var event_ = (Event)Activator.CreateInstance(GetEventClass(type));
        event_.Type = type;
        // Runs before the branch default and before any setup, so later code can assume the byte
        // arrays exist.
        InitializeRawData(event_);
        if (event_ is IBranchEvent branchEvent) // Init to no event
            branchEvent.AlternativeBranchEventIndex = NoEvent;
        return event_;
    }

    public static T Create<T>(Action<T> setup = null) where T : Event
    {
        // Searches the map by value, so the key is the first entry whose class is exactly T. First
        // throws InvalidOperationException when T is not in the map. A subclass or base class of a
        // listed type does not match.
        var event_ = (T)Create(EventClasses.First(e => e.Value == typeof(T)).Key);
        setup?.Invoke(event_);
        return event_;
    }

    public static void InitializeRawData(Event @event)
    {
        var type = @event.GetType();
        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Only public, writable, instance byte[] properties that are still null are filled;
            // arrays already set by the constructor are left untouched.
            if (property.PropertyType != typeof(byte[]) || !property.CanWrite || property.GetValue(@event) != null)
                continue;

            // For example, ActionEvent.Unknown1 gets a 2-byte array, and a byte[] property with no
            // table entry gets a 0-length array.
            int length = ByteArraySizes.TryGetValue((type, property.Name), out int size) ? size : 0;
            property.SetValue(@event, new byte[length]);
        }
    }

    public static TeleportEvent Teleport(uint mapIndex, uint x, uint y, CharacterDirection direction, TeleportEvent.TransitionType transition = TeleportEvent.TransitionType.GoldFade)
    {
        return Create<TeleportEvent>(e =>
        {
            e.MapIndex = mapIndex;
            e.X = x;
            e.Y = y;
            e.Direction = direction;
            e.Transition = transition;
            // Relies on InitializeRawData having made Unknown2 two bytes long; with a shorter
            // array this index would throw.
            e.Unknown2[1] = 0xff;
        });
    }

    public static ChestEvent Chest(uint chestIndex, uint lockpickingChanceReduction = 0u, uint keyIndex = 0u, uint textIndex = 0xffu, ChestEvent.ChestFlags flags = 0)
    {
        return Create<ChestEvent>(e =>
        {
            // The argument is one higher than the stored value, so 5 stores 4. Passing 0 wraps to
            // uint.MaxValue under default unchecked arithmetic.
            e.ChestIndex = chestIndex - 1;
            e.LockpickingChanceReduction = lockpickingChanceReduction;
            e.KeyIndex = keyIndex;
            e.TextIndex = textIndex;
            e.Flags = flags;
        });
    }

    public static PopupTextEvent MapText(uint textIndex, EventTrigger trigger = EventTrigger.Move | EventTrigger.Eye, uint eventImageIndex = 0xffu)
    {
        return Create<PopupTextEvent>(e =>
        {
            e.TextIndex = textIndex;
            e.PopupTrigger = trigger;
            e.EventImageIndex = eventImageIndex;
            // Setting this makes the text trigger even when the party is blind.
            e.TriggerIfBlind = true;
        });
    }

    public static ChangeTileEvent ChangeBlock(uint x, uint y, uint wallIndex = 0u, uint objectIndex = 0u, uint mapIndex = 0u)
    {
        return Create<ChangeTileEvent>(e =>
        {
            e.X = x;
            e.Y = y;
            e.MapIndex = mapIndex;
            // A nonzero wall index wins and objectIndex is ignored, so wallIndex 3 gives 103. When
            // wallIndex is 0, objectIndex is stored unchanged.
            e.FrontTileIndex = wallIndex != 0u ? (100u + wallIndex) : objectIndex;
        });
    }

    public static StartBattleEvent StartBattle(uint monsterGroupIndex)
    {
        return Create<StartBattleEvent>(e =>
        {
            e.MonsterGroupIndex = monsterGroupIndex;
        });
    }

    public static DoorEvent Door(byte doorIndex, uint lockpickingChanceReduction = 0u, uint keyIndex = 0u)
    {
        return Create<DoorEvent>(e =>
        {
            e.DoorIndex = doorIndex;
            e.LockpickingChanceReduction = lockpickingChanceReduction;
            e.KeyIndex = keyIndex;
            e.TextIndex = 0xffu;
            e.UnlockTextIndex = 0xffu;
        });
    }
}
