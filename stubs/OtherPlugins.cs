// Stand-ins for the two optional plug-ins that the plug-in binds when they are loaded:
// FastNFurious, which keeps an overclock multiplier per recipe type, and HoneyIShrunkTheFactory,
// which keeps the multiplier hooks that other mods register with it.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace QuavaVex.FastNFurious
{
    [BepInPlugin("QuavaVex.FastNFurious", "FastNFurious", "1.0.0")]
    public sealed class FastNFuriousPlugin : BaseUnityPlugin { }
    public static class PluginConfig
    {
        public static readonly Dictionary<ERecipeType, int> Multipliers = new Dictionary<ERecipeType, int>();
        public static int GetMultiplierByRecipe(ERecipeType type) => Multipliers.TryGetValue(type, out var multiplier) ? multiplier : 1;
    }
}

namespace QuavaVex.HoneyIShrunkTheFactory
{
    [BepInPlugin("QuavaVex.HoneyIShrunkTheFactory", "HoneyIShrunkTheFactory", "1.0.0")]
    public sealed class HoneyPlugin : BaseUnityPlugin
    {
        public static Func<RectTransform> PanelAnchor;
        public static Func<int> PanelMultiplier;
        public static Action<int> ApplyToPanel;
        public static Func<PlanetFactory, int, int> ReadBuilding;
        public static Action<PlanetFactory, int, int> ApplyToBuilding;

        public static void RegisterExternalPanel(Func<RectTransform> anchor, Func<int> multiplier, Action<int> apply)
        { PanelAnchor = anchor; PanelMultiplier = multiplier; ApplyToPanel = apply; }
        public static void RegisterExternalBuildingSettings(Func<PlanetFactory, int, int> read, Action<PlanetFactory, int, int> apply)
        { ReadBuilding = read; ApplyToBuilding = apply; }
    }
}
