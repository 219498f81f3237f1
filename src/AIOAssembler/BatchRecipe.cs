/*
 * Describes one recipe as a list of per-item changes, each holding the amount consumed and the
 * amount produced. The list is built from parallel id and count arrays, with repeated items
 * merged. TryComplete checks the whole recipe against a stock dictionary and per-item limits
 * before changing anything, then applies it. DurationInTicks picks the cycle length.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.AIOAssembler
{
    internal sealed class BatchRecipe
    {
        /// <summary>
        /// Divides executionTime by 10000, rounding up: 25000 gives 3 and 10000 gives 1. Zero or
        /// less falls back to recipeTime.
        /// </summary>
        internal static int DurationInTicks(int executionTime, int recipeTime)
            => executionTime <= 0 ? recipeTime : (int)((executionTime + 9999L) / 10000L);

        internal const int MaximumMultiplier = 1000;
        internal struct IngredientChange { public int Item, Input, Output; }
        internal readonly IngredientChange[] Changes;
        internal readonly bool SpeedupOnly;
        internal readonly ERecipeType Type;

        public BatchRecipe(int[] inputs, int[] inputCounts, int[] outputs, int[] outputCounts, bool speedupOnly = false,
            ERecipeType type = ERecipeType.Assemble)
        {
            SpeedupOnly = speedupOnly;
            Type = type;
            var items = new Dictionary<int, IngredientChange>();
            Add(items, inputs, inputCounts, false);
            Add(items, outputs, outputCounts, true);
            // An item listed as both input and output ends up as a single change carrying both
            // amounts.
            Changes = new List<IngredientChange>(items.Values).ToArray();
            if (!Array.Exists(Changes, change => change.Output > 0))
                throw new ArgumentException("A recipe must produce at least one item.");
        }

        private static void Add(Dictionary<int, IngredientChange> items, int[] ids, int[] counts, bool output)
        {
            if (ids == null || counts == null || ids.Length != counts.Length) throw new ArgumentException("Recipe IDs and counts must align.");
            for (int i = 0; i < ids.Length; i++)
            {
                // A zero count with a non-negative id is an unused entry and is skipped; anything
                // else needs a positive id and count. Repeated ids are summed with overflow
                // checking.
                if (counts[i] == 0 && ids[i] >= 0) continue;
                if (ids[i] <= 0 || counts[i] <= 0) throw new ArgumentException("Recipe items and quantities must be positive.");
                items.TryGetValue(ids[i], out var change);
                change.Item = ids[i];
                if (output) change.Output = checked(change.Output + counts[i]);
                else change.Input = checked(change.Input + counts[i]);
                items[change.Item] = change;
            }
        }

        /// <summary>
        /// Validates every change before applying any, so a failure leaves stock untouched. Input
        /// is taken once per batch, and Output is added times multiplier. Each produced item needs
        /// an entry in limits, and the result must not exceed it. Example: stock 3, output 2,
        /// multiplier 5, limit 12 gives 13 and fails. Items that reach zero are removed from stock.
        /// </summary>
        public bool TryComplete(IReadOnlyDictionary<int, int> limits, Dictionary<int, int> stock, int multiplier)
        {
            if (multiplier < 1 || multiplier > MaximumMultiplier) throw new ArgumentOutOfRangeException(nameof(multiplier));
            foreach (var change in Changes)
            {
                stock.TryGetValue(change.Item, out int current);
                long input = change.Input, prospective = current - input + (long)change.Output * multiplier;
                if (current < input || change.Output > 0 && (!limits.TryGetValue(change.Item, out int limit) || prospective > limit)) return false;
            }
            foreach (var change in Changes)
            {
                stock.TryGetValue(change.Item, out int current);
                long total = current - change.Input + (long)change.Output * multiplier;
                if (total == 0) stock.Remove(change.Item);
                else stock[change.Item] = (int)total;
            }
            return true;
        }
    }
}
