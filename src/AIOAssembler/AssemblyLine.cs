/*
 * Runs up to ten recipe slots in a rotating order. Each call advances every slot's progress with
 * the work supplied and completes batches through callbacks from the caller that check inputs and
 * deposit results. Each batch locks in its output multiplier when it starts. That value comes from
 * a per-slot override or the line-wide value, and it is never below the current output multiplier
 * for the recipe type. The same slot data drive a reserve calculation that tells logistics how
 * much of each item to keep. A versioned binary format saves and restores the slots, the rotation
 * cursor, the ingredient buffer and the overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaVex.AIOAssembler
{
    internal sealed class AssemblyLine
    {
        /// <summary>
        /// Slot count written by save versions 1 and 2; Read uses it so older saves are read with
        /// their shorter layout.
        /// </summary>
        private const int LegacySlotCount = 8;
        internal const int SlotCount = 10;
        internal const int InputSlotCount = 20, OutputSlotCount = 10;
        /// <summary>
        /// Baseline number of batches' worth of each input that LogisticsRule reserves, and the
        /// floor when the refill window is counted.
        /// </summary>
        internal const int BufferedBatches = 9;
        /// <summary>
        /// Length of the window, in ticks, that LogisticsRule uses to scale a reserve to the
        /// delivery rate.
        /// </summary>
        private const int RefillWindowTicks = 120;
        internal const int OutputSlotsPerProduct = 8;
        /// <summary>
        /// Slot is a struct, so reading slots[i] into a local gives a copy; any change must be
        /// written back, as Advance does at the end of each slot.
        /// </summary>
        private struct Slot
        {
            public BatchRecipe Recipe;
            /// <summary>
            /// Progress runs from 0 to Duration, and Progress equal to Duration means the batch
            /// finished but was not completed. An OverrideMultiplier of 0 means the slot uses the
            /// line-wide Multiplier.
            /// </summary>
            public int RecipeId, Duration, Progress, Multiplier, OverrideMultiplier;
            /// <summary>
            /// RemainingWork holds fractional work left over when a batch has not finished, so it
            /// is spent on the next Advance call.
            /// </summary>
            public float Speed, RemainingWork;
        }
        /// <summary>
        /// Rotation cursor naming the slot Advance visits first; it moves by one each call, so the
        /// slot served first changes every call.
        /// </summary>
        private int firstSlot;
        private float assemblyDeliveryRate, smeltingDeliveryRate;
        private float assemblyWorkPerTick, smeltingWorkPerTick;
        public int Multiplier { get; private set; }
        internal readonly IngredientBuffer Ingredients = new IngredientBuffer();
        private readonly Slot[] slots = new Slot[SlotCount];
        private readonly List<int> logisticsItems = new List<int>();
        /// <summary>
        /// Starts dirty so the first LogisticsItems call builds the list.
        /// </summary>
        private bool logisticsDirty = true;
        private int assemblyOutput = 1, smeltingOutput = 1;
        public AssemblyLine() { Multiplier = 1; }

        public void SetMultiplier(int multiplier)
        {
            if (multiplier < 1 || multiplier > BatchRecipe.MaximumMultiplier) throw new ArgumentOutOfRangeException(nameof(multiplier));
            Multiplier = multiplier;
        }

        /// <summary>
        /// Clearing every override makes all slots follow the new line-wide value; batches already
        /// in progress keep their locked multiplier.
        /// </summary>
        internal void ApplyMultiplierToAllSlots(int multiplier)
        {
            SetMultiplier(multiplier);
            for (int i = 0; i < slots.Length; i++) slots[i].OverrideMultiplier = 0;
        }
        internal int SlotOverride(int index) => slots[index].OverrideMultiplier;
        internal void SetSlotOverride(int index, int multiplier)
        {
            if (multiplier < 0 || multiplier > BatchRecipe.MaximumMultiplier) throw new ArgumentOutOfRangeException(nameof(multiplier));
            slots[index].OverrideMultiplier = multiplier;
        }
        /// <summary>
        /// Example: Multiplier 5, no override, assembling with assemblyOutput 8 gives 8; an
        /// override of 20 gives 20. An empty slot compares against assemblyOutput.
        /// </summary>
        private int NextMultiplier(Slot slot)
        {
            int configured = slot.OverrideMultiplier == 0 ? Multiplier : slot.OverrideMultiplier;
            int output = slot.Recipe != null && slot.Recipe.Type == ERecipeType.Smelt ? smeltingOutput : assemblyOutput;
            return Math.Max(configured, output);
        }
        internal void SetOutputMultipliers(int assembly, int smelting)
        {
            assemblyOutput = assembly;
            smeltingOutput = smelting;
        }
        internal int NextMultiplier(int index) => NextMultiplier(slots[index]);
        public void SetRecipe(int index, int recipeId, BatchRecipe recipe, int duration)
        {
            if (recipeId <= 0 || recipe == null || duration <= 0)
                throw new ArgumentException("A slot requires a valid recipe and cycle duration.");
            // Replacing the slot resets progress, locked multiplier, speed and carried work, so a
            // half-done batch is discarded; only the override survives.
            slots[index] = new Slot { Recipe = recipe, RecipeId = recipeId, Duration = duration, OverrideMultiplier = slots[index].OverrideMultiplier };
            logisticsDirty = true;
        }
        public void ClearRecipe(int index)
        {
            slots[index] = new Slot { OverrideMultiplier = slots[index].OverrideMultiplier };
            logisticsDirty = true;
        }
        public void ClearRecipes()
        {
            for (int i = 0; i < slots.Length; i++) ClearRecipe(i);
        }

        /// <summary>
        /// Reads SlotCount recipe ids from parameters starting at offset. Unchanged ids are skipped
        /// and 0 clears the slot. An id whose recipe cannot be resolved, or has no positive
        /// duration, leaves the slot untouched. The result holds every item the replaced recipes
        /// used, so callers can revisit those items.
        /// </summary>
        internal HashSet<int> ApplyRecipes(int[] parameters, int offset, Func<int, BatchRecipe> resolve, Func<int, int> duration)
        {
            var changed = new HashSet<int>();
            for (int i = 0; i < slots.Length; i++)
            {
                int id = parameters[offset + i];
                if (id == slots[i].RecipeId) continue;
                var old = slots[i].Recipe;
                if (id == 0)
                {
                    ClearRecipe(i);
                }
                else
                {
                    var recipe = resolve(id);
                    int time = recipe == null ? 0 : duration(id);
                    // Skipping here also keeps the old recipe's items out of the result, since the
                    // slot is unchanged.
                    if (time <= 0) continue;
                    SetRecipe(i, id, recipe, time);
                }
                if (old != null) foreach (var change in old.Changes) changed.Add(change.Item);
            }
            return changed;
        }

        /// <summary>
        /// Returns the cached list itself, which is cleared and refilled on the next rebuild; each
        /// item appears once even if several slots use it.
        /// </summary>
        internal IReadOnlyList<int> LogisticsItems()
        {
            if (!logisticsDirty) return logisticsItems;
            logisticsItems.Clear();
            foreach (var slot in slots) if (slot.Recipe != null)
                foreach (var change in slot.Recipe.Changes)
                    if (!logisticsItems.Contains(change.Item)) logisticsItems.Add(change.Item);
            logisticsDirty = false;
            return logisticsItems;
        }

        internal void SetDeliveryRates(float assembly, float smelting)
        {
            assemblyDeliveryRate = assembly;
            smeltingDeliveryRate = smelting;
        }

        /// <summary>
        /// Sums Input times a batch count over every slot that uses the item. The count is
        /// BufferedBatches; for inputs with the refill window it is ceil(rate × max(1, Speed) × 120
        /// / Duration) when that is larger. Example: rate 10, speed 1, duration 60 gives 20
        /// batches, so an input of 3 reserves 60. Rate 2 gives 4, which is raised to 9 and reserves
        /// 27. Returns true if anything is reserved or some slot produces the item.
        /// </summary>
        internal bool LogisticsRule(int item, out int reserve, out bool output, bool includeRefillWindow = true)
        {
            long total = 0;
            output = false;
            foreach (var slot in slots) if (slot.Recipe != null)
                foreach (var change in slot.Recipe.Changes)
                    if (change.Item == item)
                    {
                        int batches = BufferedBatches;
                        if (includeRefillWindow && change.Input > 0)
                        {
                            float rate = slot.Recipe.Type == ERecipeType.Smelt ? smeltingDeliveryRate : assemblyDeliveryRate;
                            double raw = Math.Ceiling(rate * Math.Max(1f, slot.Speed) * RefillWindowTicks / slot.Duration);
                            batches = (int)Math.Min(int.MaxValue, Math.Max(BufferedBatches, raw));
                        }
                        long amount = change.Input;
                        // Both the per-change amount and the running total are clamped to
                        // int.MaxValue so the cast below cannot overflow.
                        total = Math.Min(int.MaxValue, total + Math.Min(int.MaxValue, amount) * batches);
                        output |= change.Output > 0;
                    }
            reserve = (int)total;
            return reserve > 0 || output;
        }
        public int RecipeId(int index) => slots[index].RecipeId;
        internal BatchRecipe Recipe(int index) => slots[index].Recipe;
        internal int BatchMultiplier(int index)
        {
            var slot = slots[index];
            // Before a batch starts this previews the multiplier it would lock in; once started it
            // reports the locked value.
            return slot.Progress == 0 ? NextMultiplier(slot) : slot.Multiplier;
        }
        internal bool WaitingForSpace(int index)
        {
            var slot = slots[index];
            // True when a batch has reached its duration but completion was refused, so the slot
            // is stalled until a completion succeeds.
            return slot.Duration > 0 && slot.Progress == slot.Duration;
        }
        internal bool HasPower { get; private set; }
        internal float PowerServed { get; set; }
        /// <summary>
        /// Counts slots that have a recipe, are not stalled at full progress, and have inputs
        /// available for their current or next multiplier; empty slots never count.
        /// </summary>
        internal long WorkingMachines(Func<BatchRecipe, int, bool> hasInputs)
        {
            long n = 0;
            foreach (var slot in slots)
                if (slot.Recipe != null && slot.Progress != slot.Duration)
                {
                    int multiplier = slot.Progress > 0 ? slot.Multiplier : NextMultiplier(slot);
                    if (hasInputs(slot.Recipe, multiplier)) n++;
                }
            return n;
        }
        internal float CycleSeconds(int index)
        {
            var slot = slots[index];
            if (slot.Recipe == null) return 0f;
            float workPerTick = slot.Recipe.Type == ERecipeType.Smelt ? smeltingWorkPerTick : assemblyWorkPerTick;
            // Duration divided by the progress gained per tick times 60. Example: Duration 120,
            // work per tick 1, multiplier 2, speed 1 gives 120 / 120 = 1. Returns 0 with no recipe
            // or no positive work rate.
            return !(workPerTick > 0f) ? 0f
                : slot.Duration / (60f * workPerTick * BatchMultiplier(index) * Math.Max(1f, slot.Speed));
        }
        internal void AdvancePowered(float speed, Func<BatchRecipe, int, bool> hasInputs,
            Func<BatchRecipe, int, bool> completeBatch, Func<BatchRecipe, int, float> batchSpeed = null, float smeltingSpeed = -1f)
        {
            // Rates are stored even when unpowered, so CycleSeconds reports 0 while speed is 0. A
            // negative smeltingSpeed makes smelting slots use the same speed.
            HasPower = speed > 0f;
            assemblyWorkPerTick = speed;
            smeltingWorkPerTick = smeltingSpeed < 0f ? speed : smeltingSpeed;
            if (!HasPower) return;
            // accelerate is passed as true, so each batch's progress rate is scaled by its
            // multiplier.
            Advance(speed, completeBatch, hasInputs, batchSpeed, smeltingWorkPerTick, true);
        }
        public int ConfiguredSlots { get {
            int n = 0;
            foreach (var slot in slots) if (slot.Recipe != null) n++;
            return n;
        } }
        public float Progress(int index) { var s = slots[index]; return s.Duration == 0 ? 0f : (float)s.Progress / s.Duration; }

        public void Write(BinaryWriter writer)
        {
            // Format version. Read accepts 1 through 4, and this writes the version 4 layout:
            // multiplier, cursor, three ints per slot, the ingredient buffer, then the overrides.
            writer.Write(4);
            writer.Write(Multiplier); writer.Write(firstSlot);
            foreach (var slot in slots) { writer.Write(slot.RecipeId); writer.Write(slot.Progress); writer.Write(slot.Multiplier); }
            Ingredients.Write(writer);
            foreach (var slot in slots) writer.Write(slot.OverrideMultiplier);
        }

        public static AssemblyLine Read(BinaryReader reader, Func<int, BatchRecipe> resolveRecipe, Func<int, int> resolveDuration)
        {
            int version = reader.ReadInt32();
            if (version < 1 || version > 4) throw new InvalidDataException("Unsupported AIO Assembler save version.");
            // Versions 1 and 2 stored eight slots; the remaining slots stay empty.
            int slotCount = version < 3 ? LegacySlotCount : SlotCount;
            var line = new AssemblyLine();
            line.SetMultiplier(reader.ReadInt32());
            line.firstSlot = reader.ReadInt32();
            // The cursor must fall within the slots this version stored.
            if (line.firstSlot < 0 || line.firstSlot >= slotCount) throw new InvalidDataException("Invalid saved slot cursor.");
            for (int i = 0; i < slotCount; i++)
            {
                int id = reader.ReadInt32(), progress = reader.ReadInt32(), multiplier = reader.ReadInt32();
                // Slots whose recipe is gone or has no positive duration load empty, and their
                // saved progress is dropped.
                if (id <= 0) continue;
                var recipe = resolveRecipe(id);
                int time = recipe == null ? 0 : resolveDuration(id);
                if (time <= 0) continue;
                line.SetRecipe(i, id, recipe, time);
                // Progress is restored only with a saved multiplier in range and is clamped to the
                // current duration; otherwise the batch restarts from zero.
                if (progress > 0 && multiplier >= 1 && multiplier <= BatchRecipe.MaximumMultiplier) { line.slots[i].Progress = Math.Min(progress, time); line.slots[i].Multiplier = multiplier; }
            }
            if (version >= 2) line.Ingredients.Read(reader);
            if (version >= 4) for (int i = 0; i < SlotCount; i++) line.SetSlotOverride(i, reader.ReadInt32());
            return line;
        }

        /// <summary>
        /// Integer-work entry point: completion goes straight to TryComplete against the given
        /// limits and stock, with no input check, speed callback or acceleration.
        /// </summary>
        public int Advance(int work, IReadOnlyDictionary<int, int> limits, Dictionary<int, int> stock)
            => Advance(work, (recipe, multiplier) => recipe.TryComplete(limits, stock, multiplier));
        private int Advance(float work, Func<BatchRecipe, int, bool> completeBatch,
            Func<BatchRecipe, int, bool> hasInputs = null, Func<BatchRecipe, int, float> batchSpeed = null,
            float smeltingWork = -1f, bool accelerate = false)
        {
            // Zero or negative work does nothing, and the cursor is not advanced.
            if (work <= 0f) return 0;
            int completed = 0;
            for (int step = 0; step < SlotCount; step++)
            {
                int index = (firstSlot + step) % SlotCount;
                var slot = slots[index];
                if (slot.Recipe == null) continue;
                float slotWork = smeltingWork >= 0f && slot.Recipe.Type == ERecipeType.Smelt ? smeltingWork : work;
                // Work left from the previous call is added in double precision; it is zeroed now
                // and saved again only if the batch stays unfinished.
                double availableWork = (double)slotWork + slot.RemainingWork;
                slot.RemainingWork = 0f;
                while (availableWork > 0)
                {
                    // The output size is fixed when a batch starts. Increasing
                    // it afterward would consume a batch's resources too early.
                    if (slot.Progress == 0) slot.Multiplier = NextMultiplier(slot);
                    // Missing inputs stop this slot for the call, and the unused work is not
                    // carried over.
                    if (hasInputs != null && !hasInputs(slot.Recipe, slot.Multiplier)) break;
                    // Speed is sampled at batch start, or sampled again if it was still zero.
                    if (slot.Progress == 0 || slot.Speed == 0f) slot.Speed = batchSpeed == null ? 1f : batchSpeed(slot.Recipe, slot.Multiplier);
                    double speed = slot.Speed * (accelerate ? slot.Multiplier : 1);
                    // Progress moves in whole units, and only the work actually used is
                    // subtracted. Example: Duration 60, 1 work plus 0.4 carried, speed 1: progress
                    // rises by 1 and 0.4 is carried to the next call.
                    int remaining = slot.Duration - slot.Progress, gained = (int)Math.Min(remaining, availableWork * speed);
                    slot.Progress += gained;
                    availableWork -= gained / speed;
                    if (slot.Progress < slot.Duration)
                    {
                        slot.RemainingWork = (float)Math.Max(0d, availableWork);
                        break;
                    }
                    // A refused completion leaves Progress equal to Duration so the slot waits.
                    // Otherwise progress resets and any leftover work starts the next batch in the
                    // same call.
                    if (!completeBatch(slot.Recipe, slot.Multiplier)) break;
                    completed++;
                    slot.Progress = 0;
                }
                slots[index] = slot;
            }
            // Rotating the cursor changes which slot is served first on the next call.
            firstSlot = (firstSlot + 1) % SlotCount;
            return completed;
        }
    }
}
