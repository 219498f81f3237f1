using System;
using System.Collections.Generic;

namespace QuavaVex.AIOAssembler
{
    /// <summary>
    /// Represents the simultaneous effect of one recipe cycle: the items it
    /// consumes and the items it produces.
    /// </summary>
    internal sealed class BatchRecipe
    {
        internal const int MaximumMultiplier = 1000;
        internal readonly IngredientChange[] Changes;
        internal readonly bool SpeedupOnly;
        internal readonly ERecipeType Type;

        internal static int DurationInTicks(int executionTime, int recipeTime)
        {
            // A positive execution time is in ten-thousandths of a tick and is rounded up, so
            // 15000 gives 2 ticks; zero or negative falls back to the recipe time.
            return executionTime <= 0 ? recipeTime : (int)((executionTime + 9999L) / 10000L);
        }

        public BatchRecipe(int[] inputs, int[] inputCounts, int[] outputs, int[] outputCounts, bool speedupOnly = false,
            ERecipeType type = ERecipeType.Assemble)
        {
            SpeedupOnly = speedupOnly;
            Type = type;
            var data = new Dictionary<int, IngredientChange>();
            Add(data, inputs, inputCounts, false);
            Add(data, outputs, outputCounts, true);
            Changes = new List<IngredientChange>(data.Values).ToArray();
            if (Array.Exists(Changes, change => change.Output > 0) == false)
                throw new ArgumentException("A recipe must produce at least one item.");
        }

        private static void Add(Dictionary<int, IngredientChange> items, int[] ids, int[] counts, bool output)
        {
            if (ids == null || counts == null || ids.Length != counts.Length)
                throw new ArgumentException("Recipe IDs and counts must align.");
            for (int i = 0; i < ids.Length; i++)
            {
                // Zero-count entries with a non-negative ID are skipped as padding; any other
                // non-positive ID or count is rejected.
                if (counts[i] == 0 && ids[i] >= 0) continue;
                if (ids[i] <= 0 || counts[i] <= 0) throw new ArgumentException("Recipe items and quantities must be positive.");
                // A missing item yields a zeroed change, so repeated IDs and items that are both
                // input and output merge into one entry.
                IngredientChange change; items.TryGetValue(ids[i], out change);
                change.Item = ids[i];
                if (output) change.Output = checked(change.Output + counts[i]);
                else change.Input = checked(change.Input + counts[i]);
                items[change.Item] = change;
            }
        }

        public bool TryComplete(IReadOnlyDictionary<int, int> limits, Dictionary<int, int> stock, int multiplier)
        {
            if (multiplier < 1 || multiplier > MaximumMultiplier) throw new ArgumentOutOfRangeException("multiplier");
            foreach (IngredientChange change in Changes)
            {
                int current; stock.TryGetValue(change.Item, out current);
                // Products are multiplied in long arithmetic, so a multiplier of 1000 cannot
                // overflow before the limit check.
                long removed = (long)change.Input * multiplier, resulting = current - removed + (long)change.Output * multiplier;
                int limit;
                // Every change is validated before any stock is touched, so a failed batch leaves
                // the stock unchanged; a product with no limit entry blocks completion.
                if (current < removed || (change.Output > 0 && (!limits.TryGetValue(change.Item, out limit) || resulting > limit))) return false;
            }
            foreach (IngredientChange change in Changes)
            {
                int current; stock.TryGetValue(change.Item, out current);
                int result = (int)(current + ((long)change.Output - change.Input) * multiplier);
                // Zero counts are removed rather than stored, keeping the stock free of empty
                // entries.
                if (result == 0) stock.Remove(change.Item); else stock[change.Item] = result;
            }
            return true;
        }

        internal struct IngredientChange { public int Item, Input, Output; }
    }
}
