/*
 * Rewrites the recipe picker's icon refresh so the check between the picker's filter and each
 * recipe's type calls Matches instead of testing equality. The transpiler finds a not-equal branch
 * after loads of both fields and turns it into a branch taken when Matches returns false.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace QuavaVex.AIOAssembler;

// The stock recipe list keeps one category. AIO Assembler keeps the native
// list permissive so assembler and smelter recipes are both offered.
[HarmonyPatch(typeof(UIRecipePicker), "RefreshIcons")]
internal static class RecipePickerFilter {
    /// <summary>
    /// Matches treats this unnamed value as accepting both assembler and smelter recipes.
    /// </summary>
    private const ERecipeType Mixed = (ERecipeType)255;
    internal static bool Installed { get; private set; }
    internal static ERecipeType Filter =>
        Installed ? Mixed : ERecipeType.Assemble;
    private static bool Matches(ERecipeType filter, ERecipeType type) =>
        filter == Mixed
            ? type is ERecipeType.Assemble or ERecipeType.Smelt
            : filter == type;

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) {
        var code = new List<CodeInstruction>(instructions);
        var filterField = AccessTools.Field(typeof(UIRecipePicker), "filter");
        var typeField = AccessTools.Field(typeof(RecipeProto), "Type");
        // Starting at 5 keeps index - 4 valid, since the filter load is expected four instructions
        // before the Type load.
        for (var index = 5; index + 1 < code.Count; index++) {
            var comparison = code[index + 1];
            if (code[index - 4].LoadsField(filterField) &&
                code[index].LoadsField(typeField) &&
                (comparison.opcode == OpCodes.Bne_Un ||
                 comparison.opcode == OpCodes.Bne_Un_S)) {
                var replacement = new CodeInstruction(
                    OpCodes.Call, AccessTools.Method(
                        typeof(RecipePickerFilter), nameof(Matches)));
                // Moving labels and blocks onto the inserted call makes jumps that targeted the
                // old branch run Matches first.
                replacement.labels.AddRange(comparison.labels);
                replacement.blocks.AddRange(comparison.blocks);
                comparison.labels.Clear();
                comparison.blocks.Clear();
                comparison.opcode = OpCodes.Brfalse;
                code.Insert(index + 1, replacement);
                // If no match is found, this stays false and Filter keeps returning Assemble.
                Installed = true;
                break;
            }
        }
        return code;
    }
}
