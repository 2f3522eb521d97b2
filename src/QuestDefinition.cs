using Ambermoon.Data;
using System.Collections.Generic;

namespace Ambermoon.Mod
{
    /// <summary>
    /// This is the root object of a quest file. If "Quests" is absent, the list stays empty instead
    /// of null.
    /// </summary>
    public class QuestFile
    {
        public List<QuestDefinition> Quests { get; set; } = new();
    }
    /// <summary>
    /// This defines a full quest with all of its steps.
    /// Note that step IDs must be unique within the whole quest (no other quests or steps are allowed to have the same ID).
    /// <para>There is no strict order of the steps in the quest but in most cases a logical order would be used here.</para>
    /// </summary>
    public class QuestDefinition
    {
        /// <summary>
        /// This class does not check that the id is non-empty or unique. Duplicate or empty ids
        /// have to be caught wherever quests are loaded.
        /// </summary>
        public string Id { get; set; } = "";
        /// <summary>
        /// The quest name is kept per language, in the same way as the step Text and Hint
        /// dictionaries. If the property is absent, there is no name in any language.
        /// </summary>
        public Dictionary<string, string> Name { get; set; } = new();
        /// <summary>
        /// Requires and QuestTrigger.Step refer to steps by their Id. Renaming a step therefore
        /// means updating every reference to it, or the requirement can never be met. The order in
        /// this list carries no meaning; only Requires and the triggers decide the sequence.
        /// </summary>
        public List<QuestStepDefinition> Steps { get; set; } = new();
    }

    /// <summary>
    /// Each step is basically described with an <see cref="Id"/> and a dictionary of <see cref="Text"/>
    /// (text per language) and a <see cref="Step.GoalText"/> that is displayed in the quest list.
    /// <para>When a step is completed after all conditions are met, the goal text is updated
    /// to the value that is set in <see cref="Step.GoalText"/>, then <see cref="QuestStepDefinition.Text"/>
    /// is appended, and finally the text after the <see cref="Step.CompletionIndicator"/> is appended.
    /// The <see cref="QuestStepDefinition.Hint"/> updates the parent quest hints so it can give hints
    /// about what to do next.</para>
    /// </summary>
    public class QuestStepDefinition
    {
        /// <summary>
        /// An ID that MUST be unique to identify this step.
        /// </summary>
        public string Id { get; set; } = "";
        /// <summary>
        /// Optionally adds some more goal text when this step is completed.
        /// This goal text is first set to the goal that is defined by <see cref="Step.GoalText"/>.
        /// </summary>
        public Dictionary<string, string> Text { get; set; } = new();
        /// <summary>
        /// A list of step IDs (within the same quest) that are required to be completed before this step is active.
        /// </summary>
        public List<string> Requires { get; set; } = new();
        /// <summary>
        /// A list of triggers that activate this step (if it is not active yet and all <see cref="Requires"/> are done).
        /// <para>If this is empty the step will already be active when starting the game and all <see cref="Requires"/> are done.</para>
        /// </summary>
        public List<QuestTrigger> ActivateOn { get; set; } = new();
        /// <summary>
        /// A list of triggers that are monitored when this step is active to check if the step can be completed.
        /// <para>If this is empty the step will be completed immediately after all <see cref="Requires"/> and <see cref="ActivateOn"/> are done.</para>
        /// </summary>
        public List<QuestTrigger> CompleteOn { get; set; } = new();
        /// <summary>
        /// A quest can have a field where hints are displayed while navigating the quests in the quest log.
        /// This option is then used to show hints for what to do next in this quest or to clear these hints
        /// when not possible anymore.
        /// </summary>
        public Dictionary<string, string>? Hint { get; set; }
        /// <summary>
        /// Set this to "true" if this step should show up as active from the start which is independent of the conditions
        /// in this step! So setting this to "true" means that the step is already active when the save game starts
        /// (if no stored state is supplied for the save game). In that case all activation conditions are just ignored.
        /// <br />You usually want this to be just "false".
        /// </summary>
        public bool Active { get; set; } = false;
        /// <summary>
        /// When this is set the "Amount" of this quest is added to the quest. The quest log will then show this amount in
        /// front of the quest description.
        /// <para>Example: Say the quest defines a "Has to gather enough wood for the campfire"
        /// in this case the step has an amount of "50" because the player needs to gather 50 pieces of wood.
        /// So the step description would be "Gather enough wood for the campfire". The quest log will then show that step
        /// with "50 - Gather enough wood for the campfire".</para>
        /// </summary>
        public int? Amount { get; set; }
    }
    /// <summary>
    /// A quest trigger contains all information to trigger different types of events like:
    /// - Open a chest
    /// - Take some fruit from a fruit tree
    /// - Finish a dialog
    /// - Take item X from a specific chest / fruit tree / NPC
    /// - Defeat a specific monster group
    /// - Reach a specific level in a specific party member
    /// </summary>
    public class QuestTrigger
    {
        /// <summary>
        /// The type of trigger. This decides which parameters are used.
        /// </summary>
        public QuestTriggerType Type { get; set; }
        /// <summary>
        /// The target step to trigger for <see cref="QuestTriggerType.StepCompleted"/>.
        /// </summary>
        public string? Step { get; set; }
        /// <summary>
        /// The target map for <see cref="QuestTriggerType.Map"/> and <see cref="QuestTriggerType.Event"/>.
        /// </summary>
        public uint? Map { get; set; }
        /// <summary>
        /// The target X coordinate for <see cref="QuestTriggerType.Map"/> and <see cref="QuestTriggerType.Event"/>.
        /// </summary>
        public uint? X { get; set; }
        /// <summary>
        /// The target Y coordinate for <see cref="QuestTriggerType.Map"/> and <see cref="QuestTriggerType.Event"/>.
        /// </summary>
        public uint? Y { get; set; }
        /// <summary>
        /// The event type (talk, tavern, ...) to trigger <see cref="QuestTriggerType.Event"/>. Note that you usually
        /// want to include other parameters like <see cref="Map"/> and <see cref="X"/> and <see cref="Y"/>
        /// so the event is only triggered for a specific event in a specific location.
        /// </summary>
        public EventType? EventType { get; set; }
        /// <summary>
        /// The item index for <see cref="QuestTriggerType.Item"/>.
        /// </summary>
        public uint? Item { get; set; }
        /// <summary>
        /// The monster group index for <see cref="QuestTriggerType.Battle"/>.
        /// </summary>
        public uint? MonsterGroup { get; set; }
        /// <summary>
        /// The party member index for <see cref="QuestTriggerType.PartyMemberJoined"/>.
        /// </summary>
        public uint? PartyMember { get; set; }
        /// <summary>
        /// The expected level to be reached by a party member for <see cref="QuestTriggerType.Level"/>.
        /// </summary>
        public uint? Level { get; set; }
        /// <summary>
        /// Some events, like item collection, offer providing an amount to wait until it triggers.
        /// </summary>
        public int Amount { get; set; } = 1;
    }

    /// <summary>
    /// The kinds of quest triggers.
    /// </summary>
    public enum QuestTriggerType
    {
        /// <summary>Another step (<see cref="QuestTrigger.Step"/>) is completed.</summary>
        StepCompleted,
        /// <summary>The player moves onto the map or onto a tile of it.</summary>
        Map,
        /// <summary>An event of the map (or at a tile of it) runs.</summary>
        Event,
        /// <summary>The party holds an amount of an item.</summary>
        Item,
        /// <summary>A battle is won.</summary>
        Battle,
        /// <summary>A party member joins.</summary>
        PartyMemberJoined,
        /// <summary>A party member reaches a level.</summary>
        Level
    }
}
