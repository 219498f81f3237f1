using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaVex.AIOAssembler
{
    /// <summary>Deterministic simulation of a machine running several recipe channels.</summary>
    internal sealed class AssemblyLine
    {
        /// <summary>Previous channel count, retained only for bounded save migration.</summary>
        const int LegacySlotCount = 8;
        /// <summary>Maximum recipe channels simulated by one machine at the same time.</summary>
        internal const int SlotCount = 10;
        internal const int InputSlotCount = 20;
        internal const int OutputSlotCount = 10;
        /// <summary>Number of batches of input kept in reserve by logistics.</summary>
        internal const int BufferedBatches = 9;
        /// <summary>
        /// Maps each of the ten output slots to a product; the twenty input slots allow two
        /// ingredients per channel.
        /// </summary>
        internal const int OutputSlotsPerProduct = 8;
        /// <summary>The first slot served on the next game tick, keeping fairness deterministic after saves.</summary>
        int firstSlot;
        /// <summary>
        /// Cached from the last powered update so CycleSeconds can report timing between ticks.
        /// </summary>
        float assemblyWorkPerTick;
        float smeltingWorkPerTick;
        struct Slot
        {
            public BatchRecipe Recipe; public int RecipeId, Duration, Progress, Multiplier;
            public float Speed, RemainingWork;
        }

        public int Multiplier { get; private set; }
        internal readonly IngredientBuffer Ingredients = new IngredientBuffer();
        readonly Slot[] slots = new Slot[SlotCount];
        readonly List<int> logisticsItems = new List<int>();
        bool logisticsDirty = true;

        public AssemblyLine() { Multiplier = 1; }

        /// <summary>Sets the number of crafts accumulated before a recipe starts.</summary>
        public void SetMultiplier(int multiplier)
        {
            if (multiplier < 1 || multiplier > 1000) throw new ArgumentOutOfRangeException("multiplier");
            Multiplier = multiplier;
        }

        public void SetRecipe(int index, int recipeId, BatchRecipe recipe, int duration)
        {
            if (recipeId <= 0 || recipe == null || duration <= 0) throw new ArgumentException("A slot requires a valid recipe and cycle duration.");
            slots[index] = new Slot { Recipe = recipe, RecipeId = recipeId, Duration = duration };
            logisticsDirty = true;
        }

        public void ClearRecipe(int index)
        {
            slots[index] = new Slot();
            logisticsDirty = true;
        }

        public void ClearRecipes()
        {
            Array.Clear(slots, 0, slots.Length);
            logisticsDirty = true;
        }

        internal IReadOnlyList<int> LogisticsItems()
        {
            // The item list is rebuilt only after a recipe change; callers receive the shared
            // list, which later rebuilds overwrite.
            if (!logisticsDirty) return logisticsItems;
            logisticsItems.Clear();
            foreach (Slot slot in slots)
                if (slot.Recipe != null)
                    foreach (BatchRecipe.IngredientChange change in slot.Recipe.Changes)
                        if (!logisticsItems.Contains(change.Item)) logisticsItems.Add(change.Item);
            logisticsDirty = false;
            return logisticsItems;
        }

        internal bool LogisticsRule(int item, out int reserve, out bool output)
        {
            long needed = 0; output = false;
            foreach (Slot slot in slots)
                if (slot.Recipe != null)
                    foreach (BatchRecipe.IngredientChange change in slot.Recipe.Changes)
                        if (change.Item == item)
                        {
                            // A batch already in progress keeps its start multiplier, so the
                            // reserve covers whichever is larger, that or the current setting.
                            needed += (long)change.Input * Math.Max(Multiplier,
                                slot.Progress > 0 ? slot.Multiplier : 0);
                            output |= change.Output > 0;
                        }
            // With 2 inputs per craft and multiplier 5, the reserve is 2 * 5 * 9 = 90; the result
            // is clamped to int.MaxValue.
            reserve = (int)Math.Min(needed * BufferedBatches, int.MaxValue);
            return reserve > 0 || output;
        }

        public int RecipeId(int index) { return slots[index].RecipeId; }
        internal BatchRecipe Recipe(int index) { return slots[index].Recipe; }
        internal int BatchMultiplier(int index)
        {
            return slots[index].Progress != 0 ? slots[index].Multiplier : Multiplier;
        }

        internal bool WaitingForSpace(int index)
        {
            // A slot whose progress reached its duration holds a finished batch that could not be
            // delivered.
            return slots[index].Duration > 0 && slots[index].Progress == slots[index].Duration;
        }

        internal bool HasPower { get; private set; }
        internal float PowerServed { get; set; }
        internal long WorkingMachines(Func<BatchRecipe, int, bool> hasInputs)
        {
            long total = 0;
            int multiplier;
            foreach (Slot slot in slots)
                if (slot.Recipe != null && slot.Progress != slot.Duration)
                {
                    // Idle slots are counted at the current multiplier, because that is the
                    // multiplier they would start with.
                    multiplier = slot.Progress > 0 ? slot.Multiplier : Multiplier;
                    if (hasInputs(slot.Recipe, multiplier)) total += multiplier;
                }
            return total;
        }

        internal float CycleSeconds(int index)
        {
            Slot slot = slots[index];
            if (slot.Recipe == null) return 0;
            float work = slot.Recipe.Type == ERecipeType.Smelt ? smeltingWorkPerTick : assemblyWorkPerTick;
            // Duration in ticks divided by work per second; a speed below 1 is treated as 1, and
            // zero work reports 0.
            return work <= 0 ? 0 : slot.Duration / (60f * work * Math.Max(1f, slot.Speed));
        }

        internal void AdvancePowered(float speed, Func<BatchRecipe, int, bool> hasInputs,
            Func<BatchRecipe, int, bool> completeBatch,
            Func<BatchRecipe, int, float> batchSpeed = null,
            float smeltingSpeed = -1)
        {
            HasPower = speed > 0;
            assemblyWorkPerTick = speed;
            // A negative smelting speed means smelting recipes run at the assembly speed.
            smeltingWorkPerTick = smeltingSpeed < 0 ? speed : smeltingSpeed;
            if (HasPower) Advance(speed, completeBatch, hasInputs, batchSpeed, smeltingWorkPerTick);
        }

        public int ConfiguredSlots
        {
            get
            {
                int count = 0;
                foreach (Slot slot in slots) if (slot.Recipe != null) count++;
                return count;
            }
        }

        public float Progress(int index)
        {
            Slot slot = slots[index];
            return slot.Duration == 0 ? 0 : (float)slot.Progress / slot.Duration;
        }

        public void Write(BinaryWriter writer)
        {
            // Format version 3 stores ten channels; Read also accepts versions 1 and 2, which
            // store eight.
            writer.Write(3);
            writer.Write(Multiplier); writer.Write(firstSlot);
            foreach (Slot slot in slots) { writer.Write(slot.RecipeId); writer.Write(slot.Progress); writer.Write(slot.Multiplier); }
            Ingredients.Write(writer);
        }

        public static AssemblyLine Read(BinaryReader reader,
            Func<int, BatchRecipe> resolveRecipe, Func<int, int> resolveDuration)
        {
            int version = reader.ReadInt32();
            if (version < 1 || version > 3) throw new InvalidDataException("Unsupported AIO Assembler save version.");
            // Older saves stored eight channels, so the remaining two stay empty after loading.
            int channelCount = version < 3 ? LegacySlotCount : SlotCount;
            AssemblyLine line = new AssemblyLine();
            line.SetMultiplier(reader.ReadInt32());
            line.firstSlot = reader.ReadInt32();
            // The cursor is checked against the saved channel count, so it is always a valid index
            // into the current slots.
            if (line.firstSlot < 0 || line.firstSlot >= channelCount)
                throw new InvalidDataException("Invalid saved slot cursor.");
            for (int i = 0; i < channelCount; i++)
            {
                int recipeId = reader.ReadInt32(), progress = reader.ReadInt32(), multiplier = reader.ReadInt32();
                // Channels whose recipe no longer resolves, or has no positive duration, are left
                // empty instead of failing the load.
                if (recipeId <= 0) continue;
                BatchRecipe recipe = resolveRecipe(recipeId);
                int duration = recipe == null ? 0 : resolveDuration(recipeId);
                if (duration <= 0) continue;
                line.SetRecipe(i, recipeId, recipe, duration);
                // Progress is restored only with a valid multiplier, and is capped at the current
                // duration in case the recipe became shorter.
                if (progress > 0 && multiplier >= 1 && multiplier <= 1000)
                {
                    line.slots[i].Progress = Math.Min(progress, duration);
                    line.slots[i].Multiplier = multiplier;
                }
            }
            // Version 1 saves have no ingredient buffer, so it starts empty.
            if (version >= 2) line.Ingredients.Read(reader);
            return line;
        }

        /// <summary>Advances every recipe by whole ticks, completing batches against the given stock and limits.</summary>
        public int Advance(int work, IReadOnlyDictionary<int, int> limits, Dictionary<int, int> stock)
        {
            return Advance(work, (recipe, multiplier) => recipe.TryComplete(limits, stock, multiplier), null, null, -1);
        }

        /// <summary>Advances recipes by a fractional amount of work, carrying the remainder over while retaining every channel.</summary>
        int Advance(float work, Func<BatchRecipe, int, bool> completeBatch,
            Func<BatchRecipe, int, bool> hasInputs = null,
            Func<BatchRecipe, int, float> batchSpeed = null, float smeltingWork = -1)
        {
            if (work <= 0) return 0;
            int completed = 0;
            for (int offset = 0; offset < SlotCount; offset++)
            {
                // Rotating the starting slot each call spreads first access to shared stock evenly
                // across channels.
                int index = (firstSlot + offset) % SlotCount;
                Slot slot = slots[index];
                if (slot.Recipe == null) continue;
                float recipeWork = smeltingWork >= 0 && slot.Recipe.Type == ERecipeType.Smelt
                    ? smeltingWork : work;
                float total = recipeWork + slot.RemainingWork;
                // Whole ticks are used now and the fraction is carried over, so 0.4 work per call
                // adds one tick on every third call or so.
                int ticks = (int)total;
                slot.RemainingWork = total - ticks;
                while (ticks > 0)
                {
                    // The multiplier is fixed when a batch starts, so changing it mid-batch
                    // affects only the next batch.
                    if (slot.Progress == 0) slot.Multiplier = Multiplier;
                    // Without inputs the slot stalls, and the unused ticks are dropped rather than
                    // carried over.
                    if (hasInputs != null && !hasInputs(slot.Recipe, slot.Multiplier)) break;
                    // Speed is sampled at batch start, or again if it was never set, so one batch
                    // keeps one speed.
                    if (slot.Progress == 0 || slot.Speed == 0) slot.Speed = batchSpeed?.Invoke(slot.Recipe, slot.Multiplier) ?? 1;
                    int used = Math.Min((int)(ticks * slot.Speed), slot.Duration - slot.Progress);
                    slot.Progress += used;
                    // Ticks spent are rounded up, so a partial tick at a higher speed still uses a
                    // whole tick.
                    ticks -= (int)Math.Ceiling(used / slot.Speed);
                    // When delivery fails, progress stays at the duration and the slot reports
                    // that it is waiting for space.
                    if (slot.Progress < slot.Duration || !completeBatch(slot.Recipe, slot.Multiplier)) break;
                    completed++;
                    slot.Progress = 0;
                }
                slots[index] = slot;
            }
            // The cursor advances even when no work is done, keeping the rotation tied to the call
            // count.
            firstSlot = (firstSlot + 1) % SlotCount;
            return completed;
        }

    }
}
