/*
 * Reserves room in a StorageComponent for a batch's outputs, and only if every output fits does it
 * consume the batch inputs from an assembly line's ingredient buffer. TryComplete first adds the
 * outputs to a reusable scratch copy of the storage grids. It rejects the batch if any add comes
 * up short or any output item ends up in more than eight stacks. Only after the inputs are
 * consumed does it copy the scratch grids back. Static helpers count stock, top up the line's
 * buffer from storage, check inputs and pick a speed factor from Cargo.accTableMilli.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuavaVex.AIOAssembler
{
    // Native StorageComponent reservation with all-or-nothing rollback.
    internal sealed class NativeStorage
    {
        /// <summary>
        /// Trial copy kept between calls and rebuilt only when the storage size changes, so the
        /// real storage stays untouched until a batch is certain to succeed.
        /// </summary>
        private StorageComponent scratch;

        /// <summary>
        /// Adds up count and inc over every grid holding the item with a positive count. The count
        /// is summed in a long and clamped to int.MaxValue on return, while points are not clamped.
        /// </summary>
        internal static int OutputStock(StorageComponent storage, int item,
            out long points)
        {
            long count = 0;
            points = 0;
            for (int index = 0; index < storage.size; index++)
            {
                StorageComponent.GRID grid = storage.grids[index];
                if (grid.itemId == item && grid.count > 0)
                {
                    count += grid.count;
                    points += grid.inc;
                }
            }
            return (int)Math.Min(int.MaxValue, count);
        }

        internal static void RefillFromStorage(StorageComponent storage,
            AssemblyLine line)
        {
            IReadOnlyList<int> logistics = line.LogisticsItems();
            for (int logisticsIndex = 0;
                 logisticsIndex < logistics.Count;
                 logisticsIndex++)
            {
                int item = logistics[logisticsIndex];
                int max;
                bool output;
                line.LogisticsRule(item, out max, out output);
                if (max <= 0)
                {
                    continue;
                }

                int bufferPoints;
                int bufferCount = line.Ingredients.Read(item, out bufferPoints);
                // If the buffer already holds more than max, need is negative, amount is not
                // positive, and the item is skipped.
                int need = max - bufferCount;
                // Dividing the remaining int headroom of bufferPoints by ten keeps bufferPoints +
                // inc within int when each unit carries at most ten points.
                int amount = Math.Min(need, Math.Min(storage.GetItemCount(item),
                    (int.MaxValue - bufferPoints) / 10));
                if (amount > 0)
                {
                    int inc;
                    int moved = storage.TakeItem(item, amount, out inc);
                    if (moved > 0)
                    {
                        line.Ingredients.Set(item, bufferCount + moved,
                            bufferPoints + inc);
                    }
                }
            }
        }

        internal static float SpeedForBatch(IngredientBuffer buffer,
            BatchRecipe recipe, int multiplier)
        {
            if (!recipe.SpeedupOnly || Cargo.accTableMilli == null ||
                Cargo.accTableMilli.Length == 0)
            {
                return 1.0f;
            }
            // Starting at the lower of 10 and the table's last index keeps every later level a
            // valid index.
            int level = Math.Min(10, Cargo.accTableMilli.Length - 1);
            bool measured = false;
            foreach (BatchRecipe.IngredientChange change in recipe.Changes)
            {
                if (change.Input <= 0)
                {
                    continue;
                }
                long required = (long)change.Input * multiplier;
                if (required > buffer.Count(change.Item))
                {
                    return 1.0f;
                }
                measured = true;
                // The level becomes the lowest floored average of points per required unit across
                // all inputs; for example, 10 points over 4 required units gives level 2, so the
                // speed is 1 + table[2].
                level = Math.Min(level,
                    buffer.PointsFor(change.Item, (int)required) /
                    (int)required);
                if (level <= 0)
                {
                    return 1.0f;
                }
            }
            return measured ? 1.0f + (float)Cargo.accTableMilli[level] : 1.0f;
        }

        internal static bool HasInputs(IngredientBuffer buffer,
            BatchRecipe recipe, int multiplier)
        {
            foreach (BatchRecipe.IngredientChange change in recipe.Changes)
            {
                if (change.Input > 0 && buffer.Count(change.Item) <
                    (long)change.Input * multiplier)
                {
                    return false;
                }
            }
            return true;
        }

        public bool TryComplete(StorageComponent storage, BatchRecipe recipe,
            int multiplier, AssemblyLine line)
        {
            // Keeping multiplier between 1 and 1000 bounds the products checked next.
            if (multiplier < 1 || multiplier > 1000)
            {
                throw new ArgumentOutOfRangeException("multiplier");
            }
            if (storage == null || storage.size <= 0 ||
                storage.grids == null || storage.grids.Length < storage.size)
            {
                return false;
            }

            IngredientBuffer ingredients = line.Ingredients;
            foreach (BatchRecipe.IngredientChange change in recipe.Changes)
            {
                // The long overflow checks come before the int product change.Input * multiplier
                // in this short-circuit chain, so that product is only computed once it is known
                // to fit.
                if (StorageComponent.itemStackCount == null ||
                    change.Item >= StorageComponent.itemStackCount.Length ||
                    (long)change.Input * multiplier > int.MaxValue ||
                    (long)change.Output * multiplier > int.MaxValue ||
                    change.Input > 0 &&
                    ingredients.Count(change.Item) <
                    change.Input * multiplier)
                {
                    return false;
                }
            }

            // The grid types and bans are copied as well, so AddItem on the scratch behaves as it
            // would on the real storage.
            if (scratch == null || scratch.size != storage.size)
            {
                scratch = new StorageComponent(storage.size);
            }
            scratch.type = storage.type;
            scratch.bans = storage.bans;
            Array.Copy(storage.grids, scratch.grids, storage.size);
            foreach (BatchRecipe.IngredientChange change in recipe.Changes)
            {
                int output = change.Output * multiplier;
                if (output <= 0)
                {
                    continue;
                }
                int inc;
                if (scratch.AddItem(change.Item, output, 0, out inc, false) !=
                    output)
                {
                    return false;
                }
                int stacks = 0;
                // Counts the stacks holding the item after the add; a ninth stack rejects the
                // batch even though AddItem placed everything.
                for (int s = 0; s < scratch.size; s++)
                {
                    if (scratch.grids[s].itemId == change.Item &&
                        scratch.grids[s].count > 0 && ++stacks > 8)
                    {
                        return false;
                    }
                }
            }

            // No step after this point can fail, so the inputs are consumed only once all outputs
            // are known to fit, keeping the batch all-or-nothing.
            foreach (BatchRecipe.IngredientChange change in recipe.Changes)
            {
                if (change.Input > 0)
                {
                    ingredients.Consume(change.Item,
                        change.Input * multiplier);
                }
            }
            Array.Copy(scratch.grids, storage.grids, storage.size);
            // Because the whole grid array was replaced, the search start and the last empty and
            // full markers are reset before listeners are notified.
            storage.searchStart = 0;
            storage.lastEmptyItem = storage.lastFullItem = -1;
            storage.NotifyStorageChange();
            return true;
        }
    }
}
