/*
 * Tracks progress through mod-defined quest steps loaded from a JSON file in the mod source, and
 * turns game events into step activations, count-ups and completions. Parse validates the file
 * before construction, and the constructor indexes every step by id and seeds the progress table
 * through Reset. The game's notifications (movement, map events, battles, joins, periodic updates)
 * all funnel into Fire or CheckStateTriggers, which call Activate, Complete and SetAmount.
 * Complete cascades into steps that react to the completed step and raises StepCompleted. Progress
 * is kept per step id and written to or restored from the savegame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ambermoon.Data;
using Ambermoon.Mod.Packaging;
using Ambermoon.UI;
using Newtonsoft.Json;

namespace Ambermoon.Mod
{
    /// <summary>
    /// A mod quest line. A step becomes active when any of its 'ActivateOn' triggers
    /// fires, additionally and independently of whether it requires other steps to be done. A step is completed
    /// when one of its 'CompleteOn' triggers fires while it is active and when all of its 'Requires' are done.
    /// </summary>
    public class ModQuests : IQuestLogSource
    {
        public const string FileName = "quests.json";
        /// <summary>
        /// Key under which the progress table is stored in the mod's save data.
        /// </summary>
        const string SaveKey = "$quests";

        public event Action<string>? StepCompleted;

        readonly ModApi api;
        readonly List<QuestDefinition> quests;
        readonly Dictionary<string, QuestStepDefinition> steps = new();
        /// <summary>
        /// Not readonly because Reset and Load replace the whole table; every step id in steps has
        /// an entry here.
        /// </summary>
        Dictionary<string, StepProgress> progress = new();

        internal ModQuests(ModApi api, QuestFile file)
        {
            this.api = api;
            quests = file.Quests;

            // Step ids share one namespace across all quests; Add throws on a duplicate id, which
            // Validate already rejects for parsed files.
            foreach (var step in quests.SelectMany(q => q.Steps))
                steps.Add(step.Id, step);

            Reset();
        }

        class StepProgress
        {
            public QuestState State { get; set; }
            public int Amount { get; set; }
        }

        public bool HasQuests => quests.Count > 0;
        public IReadOnlyList<QuestDefinition> Definitions => quests;

        public static QuestFile Parse(string json)
        {
            // JSON that deserializes to null, such as the literal null, yields an empty quest file
            // instead of failing.
            var file = JsonConvert.DeserializeObject<QuestFile>(json, ModJson.Settings) ?? new QuestFile();
            Validate(file);
            return file;
        }

        internal static ModQuests Load(ModApi api, IModSource source) =>
            new(api, source.Exists(FileName) ? Parse(source.ReadAllText(FileName)) : new QuestFile());

        static void Validate(QuestFile file)
        {
            void Require(bool condition, string message)
            {
                if (!condition)
                    throw new InvalidDataException("quests.json: " + message);
            }

            var questIds = new HashSet<string>();
            var stepIds = new HashSet<string>();

            foreach (var quest in file.Quests)
            {
                // The id is only added to the set when it is not blank, so a blank id fails the
                // check without being recorded.
                Require(!string.IsNullOrWhiteSpace(quest.Id) && questIds.Add(quest.Id),
                    "Quest ids must be unique and not empty.");
                Require(quest.Name.Count > 0, $"Quest '{quest.Id}' needs a name.");
                Require(quest.Steps.Count > 0, $"Quest '{quest.Id}' needs at least one step.");

                foreach (var step in quest.Steps)
                {
                    Require(!string.IsNullOrWhiteSpace(step.Id) && stepIds.Add(step.Id),
                        "Step ids must be unique (in all quests) and not empty.");
                    Require(step.Text.Count > 0, $"Step '{step.Id}' needs a text.");
                    Require(step.Amount == null || step.Amount > 0,
                        $"The amount of step '{step.Id}' must be positive.");
                }
            }

            // References are checked in a second pass because a step may require or point at a
            // step that is declared later, even in another quest.
            foreach (var step in file.Quests.SelectMany(q => q.Steps))
            {
                foreach (var required in step.Requires)
                    Require(stepIds.Contains(required), $"Step '{step.Id}' requires the unknown step '{required}'.");

                foreach (var trigger in step.ActivateOn.Concat(step.CompleteOn))
                {
                    var context = $"Trigger {trigger.Type} of step '{step.Id}'";

                    // Battle and PartyMemberJoined triggers need no fields, since their filters
                    // treat a missing value as matching anything.
                    switch (trigger.Type)
                    {
                        case QuestTriggerType.StepCompleted:
                            Require(trigger.Step != null && stepIds.Contains(trigger.Step),
                                $"{context} needs a known 'Step'.");
                            break;
                        case QuestTriggerType.Map:
                        case QuestTriggerType.Event:
                            Require(trigger.Map != null, $"{context} needs a 'Map'.");
                            Require((trigger.X == null) == (trigger.Y == null),
                                $"{context} needs both 'X' and 'Y' or none of them.");
                            break;
                        case QuestTriggerType.Item:
                            Require(trigger.Item != null && trigger.Amount > 0,
                                $"{context} needs an 'Item' and a positive 'Amount'.");
                            break;
                        case QuestTriggerType.Level:
                            Require(trigger.Level != null, $"{context} needs a 'Level'.");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Throws for ids that are not quest steps; public callers go through here so a typo in mod
        /// code fails loudly.
        /// </summary>
        StepProgress Progress(string stepId)
        {
            if (!steps.ContainsKey(stepId))
                throw new KeyNotFoundException("There is no quest step '" + stepId + "'.");

            return progress[stepId];
        }

        public QuestState GetState(string stepId) => Progress(stepId).State;
        public int GetAmount(string stepId) => Progress(stepId).Amount;

        bool IsBlocked(QuestStepDefinition step) =>
            step.Requires.Any(required => progress[required].State != QuestState.Done);

        /// <summary>
        /// Activates the step. When the step's amount was already reached before activation and there are
        /// no unfulfilled dependencies it is completed right away.
        /// </summary>
        public void Activate(string stepId)
        {
            var state = Progress(stepId);

            if (state.State != QuestState.Undone)
                return;

            state.State = QuestState.Active;

            var step = steps[stepId];

            // An undone step can already have counted up, e.g. Amount 5 with 5 recorded before
            // activation, so it finishes at once unless a required step is still open.
            if (step.Amount != null && state.Amount >= step.Amount.Value && !IsBlocked(step))
            {
                Complete(stepId);
                return;
            }

            // Activation may itself satisfy nothing new, but item and level conditions are
            // re-evaluated so a step whose items are already carried completes without waiting for
            // the next update.
            CheckStateTriggers();
        }

        /// <summary>
        /// Completes the step and in turn activates or completes any step that depends on it.
        /// </summary>
        public void Complete(string stepId)
        {
            var state = Progress(stepId);

            // Completion works from Undone as well as Active, so mod code can finish a step that
            // was never activated.
            if (state.State == QuestState.Done)
                return;

            var step = steps[stepId];
            state.State = QuestState.Done;

            if (step.Amount != null)
                state.Amount = Math.Max(state.Amount, step.Amount.Value);

            StepCompleted?.Invoke(stepId);

            // Dependants are handled after the event and the state change, so a recursive Complete
            // or Activate from here sees this step as Done and it is not processed twice.
            foreach (var other in steps.Values.Where(s => progress[s.Id].State == QuestState.Undone))
            {
                if (other.ActivateOn.Any(t => t.Type == QuestTriggerType.StepCompleted && t.Step == stepId))
                    Activate(other.Id);
            }

            // This query is evaluated after the activation loop, so a step just activated by this
            // completion can also be counted up by it.
            foreach (var other in steps.Values.Where(s => progress[s.Id].State == QuestState.Active))
            {
                if (other.CompleteOn.Any(t => t.Type == QuestTriggerType.StepCompleted && t.Step == stepId))
                    CompleteOrProgress(other, 1);
            }

            CheckStateTriggers();
        }

        public void SetAmount(string stepId, int amount)
        {
            var state = Progress(stepId);

            if (state.State == QuestState.Done)
                return;

            var step = steps[stepId];
            // Negative amounts are clamped to zero; the value overwrites rather than adds, so it
            // can also go down.
            state.Amount = Math.Max(0, amount);

            // Counting is kept for undone steps but only an active, unblocked step completes here,
            // e.g. 3 plus 2 of 5 finishes an active step.
            if (step.Amount != null && state.Amount >= step.Amount.Value &&
                state.State == QuestState.Active && !IsBlocked(step))
            {
                Complete(stepId);
            }
        }

        public void AddAmount(string stepId, int amount = 1) => SetAmount(stepId, GetAmount(stepId) + amount);

        public void Reset()
        {
            // Steps flagged as initially active start Active and all others Undone, each with an
            // amount of zero.
            progress = steps.Values.ToDictionary(s => s.Id,
                s => new StepProgress { State = s.Active ? QuestState.Active : QuestState.Undone });
        }

        /// <summary>
        /// As everything else the mod holds the progress is saved inside the savegame.
        /// </summary>
        internal void Save(ModSaveData data)
        {
            if (HasQuests)
                data.SetObject(SaveKey, progress);
        }

        internal void Load(ModSaveData data)
        {
            // Resetting first gives steps missing from the save their default state.
            Reset();
            var saved = data.GetObject<Dictionary<string, StepProgress>>(SaveKey);

            if (saved == null)
                return;

            // Entries of quest steps that no longer exist are simply ignored.
            foreach (var entry in saved.Where(s => progress.ContainsKey(s.Key)))
                progress[entry.Key] = entry.Value;
        }

        /// <summary>
        /// Steps with an amount are counted up, all others are completed right away.
        /// </summary>
        void CompleteOrProgress(QuestStepDefinition step, int amount)
        {
            // While a required step is open, events are dropped rather than counted, so nothing
            // accumulates for a blocked step.
            if (IsBlocked(step))
                return;

            if (step.Amount == null)
                Complete(step.Id);
            else
                AddAmount(step.Id, amount);
        }

        /// <summary>
        /// Goes through all quest steps that may fire on the given kind of event and activates or counts
        /// them up as needed.
        /// </summary>
        void Fire(Func<QuestTrigger, bool> matches)
        {
            // The lists are materialized so each loop works on the states as they were before it
            // began, since Activate and Complete change them.
            foreach (var step in steps.Values.Where(s => progress[s.Id].State == QuestState.Undone).ToList())
            {
                // StepCompleted triggers are excluded because Complete handles them directly.
                if (step.ActivateOn.Any(t => t.Type != QuestTriggerType.StepCompleted && matches(t)))
                    Activate(step.Id);
            }

            foreach (var step in steps.Values.Where(s => progress[s.Id].State == QuestState.Active).ToList())
            {
                // A step might be completed by more than one trigger, in that case it is only counted
                // up once for the event at hand.
                if (step.CompleteOn.Count(t => t.Type != QuestTriggerType.StepCompleted && matches(t)) > 0)
                    CompleteOrProgress(step, 1);
            }
        }

        static bool MatchesPosition(QuestTrigger trigger, uint mapIndex, uint x, uint y) =>
            trigger.Map == mapIndex && (trigger.X == null || (trigger.X == x && trigger.Y == y));

        internal void OnPlayerMoved(Map map, uint x, uint y) =>
            Fire(t => t.Type == QuestTriggerType.Map && MatchesPosition(t, map.Index, x, y));

        internal void OnEvent(Map map, Event @event, uint x, uint y) =>
            Fire(t => t.Type == QuestTriggerType.Event && MatchesPosition(t, map.Index, x, y) &&
                (t.EventType == null || t.EventType == @event.Type));

        internal void OnBattleEnded(uint monsterGroupIndex, bool monstersDefeated)
        {
            if (monstersDefeated)
                Fire(t => t.Type == QuestTriggerType.Battle &&
                    (t.MonsterGroup == null || t.MonsterGroup == monsterGroupIndex));
        }

        internal void OnPartyMemberJoined(PartyMember partyMember) =>
            Fire(t => t.Type == QuestTriggerType.PartyMemberJoined &&
                (t.PartyMember == null || t.PartyMember == partyMember.Index));

        double itemCheckTime;

        /// <summary>
        /// Item and level triggers are evaluated twice per second.
        /// </summary>
        internal void OnUpdate(double deltaTime)
        {
            itemCheckTime += deltaTime;

            // The timer is reset to zero rather than reduced, so time past the threshold is not
            // carried into the next interval.
            if (itemCheckTime < 0.5)
                return;

            itemCheckTime = 0;
            CheckStateTriggers();
        }

        internal void OnGameStarted() => CheckStateTriggers();

        void CheckStateTriggers()
        {
            // Without an attached API or party members there is nothing to measure, so no state
            // triggers fire.
            var party = api?.PartyMembers.ToList() ?? new List<PartyMember>();

            if (party.Count == 0)
                return;

            // Counts the item across all members, adding inventory and equipment slots.
            int GetItemCount(uint itemIndex) => party.Sum(p =>
                p.Inventory.Slots.Where(s => s.ItemIndex == itemIndex).Sum(s => s.Amount) +
                p.Equipment.Slots.Values.Where(s => s.ItemIndex == itemIndex).Sum(s => s.Amount));

            // Only item and level triggers describe a lasting condition; every other type is
            // event-based and never fulfilled here.
            bool IsFulfilled(QuestTrigger trigger) => trigger.Type switch
            {
                QuestTriggerType.Item => GetItemCount(trigger.Item!.Value) >= trigger.Amount,
                QuestTriggerType.Level => party.Any(p => p.Level >= trigger.Level),
                _ => false
            };

            foreach (var step in steps.Values.Where(s => progress[s.Id].State == QuestState.Undone).ToList())
            {
                if (step.ActivateOn.Any(IsFulfilled))
                    Activate(step.Id);
            }

            foreach (var step in steps.Values.Where(s => progress[s.Id].State == QuestState.Active).ToList())
            {
                if (IsBlocked(step))
                    continue;

                foreach (var trigger in step.CompleteOn)
                {
                    // For a counted step the carried amount becomes its progress, e.g. holding 3
                    // of 5 shows 3/5 and dropping an item lowers it again.
                    if (trigger.Type == QuestTriggerType.Item && step.Amount != null)
                        SetAmount(step.Id, GetItemCount(trigger.Item!.Value));
                    else if (IsFulfilled(trigger))
                        Complete(step.Id);

                    // Once the step is done the remaining triggers don't matter.
                    if (progress[step.Id].State == QuestState.Done)
                        break;
                }
            }
        }

        public IReadOnlyList<QuestLogEntry> GetEntries(GameLanguage language)
        {
            return quests.Select(quest => new QuestLogEntry(quest.Id, ModText.Get(quest.Name, language),
                new List<QuestLogSubEntry>(quest.Steps.Select(step =>
                {
                    var state = progress[step.Id];
                    // An active step still waiting on required steps is shown as Blocked; its
                    // stored state stays Active.
                    var questState = state.State == QuestState.Active && IsBlocked(step) ? QuestState.Blocked : state.State;
                    var text = ModText.Get(step.Text, language);

                    if (step.Amount != null)
                        text += $" ({Math.Min(state.Amount, step.Amount.Value)}/{step.Amount.Value})";

                    return new QuestLogSubEntry(text, questState,
                        step.Hint == null ? null : ModText.Get(step.Hint, language));
                })))).ToList();
        }
    }
}
