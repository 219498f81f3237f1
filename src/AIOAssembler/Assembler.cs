/*
 * Widens the recipe picker's filter test so one sentinel value admits both assembly and smelting
 * recipes, and stores a line's chosen recipes in a block appended to a building's parameter array.
 * The transpiler sets Installed once it patches RefreshIcons, and only then does Filter yield the
 * sentinel. Capture writes the block, and Find later locates it by its header.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuavaVex.AIOAssembler
{
    /// <summary>Lets the native recipe picker list assembly and smelting recipes together under one mixed filter.</summary>
    [HarmonyPatch(typeof(UIRecipePicker), "RefreshIcons")]
    internal static class RecipePickerFilter
    {
        private const ERecipeType Mixed = (ERecipeType)255;
        internal static bool Installed { get; private set; }
        /// <summary>
        /// Falls back to plain assembly when nothing was patched, so the picker always gets a
        /// filter it understands.
        /// </summary>
        internal static ERecipeType Filter { get { return Installed ? Mixed : ERecipeType.Assemble; } }

        private static bool Matches(ERecipeType filter, ERecipeType type)
        { return filter == Mixed ? type == ERecipeType.Assemble || type == ERecipeType.Smelt : filter == type; }

        /// <summary>
        /// Looks for the filter field loaded four instructions before the Type field, followed by a
        /// bne.un branch. It then inserts a Matches call ahead of the branch. The call consumes
        /// both values and leaves a bool, so the branch becomes brfalse and still skips recipes
        /// that do not match. Only the first such site is patched.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var filter = AccessTools.Field(typeof(UIRecipePicker), "filter");
            var type = AccessTools.Field(typeof(RecipeProto), "Type");
            for (var i = 5; i + 1 < code.Count; i++)
            {
                var branch = code[i + 1];
                if (!code[i - 4].LoadsField(filter) || !code[i].LoadsField(type)
                 || (branch.opcode != OpCodes.Bne_Un && branch.opcode != OpCodes.Bne_Un_S)) continue;
                var match = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RecipePickerFilter), "Matches"));
                // Jumps that targeted the old branch now land on the call, which still sees both
                // values on the stack.
                match.labels.AddRange(branch.labels);
                match.blocks.AddRange(branch.blocks);
                branch.labels.Clear();
                branch.blocks.Clear();
                branch.opcode = OpCodes.Brfalse;
                code.Insert(i + 1, match);
                Installed = true;
                break;
            }
            return code;
        }
    }

    internal static class RecipeSettings
    {
        private const int NativeStorageSize = 110;
        private const int Magic = 1095323474, Version = 1, HeaderSize = 3, Size = 13;
        /// <summary>
        /// Example: null parameters give a 123-slot array with the header at 110 and recipe ids at
        /// 113 to 122. A 123-slot input keeps its old block and gets a new one appended at 123. A
        /// null line leaves the ten recipe slots at zero.
        /// </summary>
        internal static int[] Capture(int[] parameters, int item, AssemblyLine line)
        {
            var previous = parameters == null ? 0 : parameters.Length;
            var overflow = Math.Max(NativeStorageSize, previous);
            var result = new int[overflow + Size];
            if (parameters != null) Array.Copy(parameters, result, parameters.Length);
            result[overflow] = Magic;
            result[overflow + 1] = Version;
            result[overflow + 2] = item;
            if (line != null) for (var i = 0; i < AssemblyLine.SlotCount; i++) result[overflow + HeaderSize + i] = line.RecipeId(i);
            return result;
        }

        /// <summary>
        /// Scans from the end so the newest block for the item wins, and returns the index of its
        /// first recipe id or -1. For a 136-slot array, a header at 123 returns 126.
        /// </summary>
        internal static int Find(int[] parameters, int item)
        {
            if (parameters == null) return -1;
            // Search the overflow header itself; native slots 0..109 never participate.
            for (var o = parameters.Length - Size; o >= NativeStorageSize; o--)
                if (parameters[o] == Magic && parameters[o + 1] == Version && parameters[o + 2] == item) return o + HeaderSize;
            return -1;
        }
    }
}
