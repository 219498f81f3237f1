// Stand-in for CommonAPI: the submodule attribute, ProtoRegistry adding protos to LDB inside a
// mod's load scope and raising onLoadingFinished when the host says loading is done, and
// LocalizationModule keeping the strings it is given.
using System;
using System.Collections.Generic;
using CommonAPI.Systems.ModLocalization;
using UnityEngine;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommonAPISubmoduleDependency : Attribute { public CommonAPISubmoduleDependency(params string[] modules) { } }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        public static readonly Dictionary<string, string> Translations = new Dictionary<string, string>();
        public static void RegisterTranslation(string key, string english) => Translations[key] = english;
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        static string loadingMod;
        public static event Action onLoadingFinished;
        /// <summary>The host's call once the game's protos and every mod's are loaded.</summary>
        public static void FinishLoading() => onLoadingFinished?.Invoke();

        public static IDisposable StartModLoad(string modGuid)
        {
            if (loadingMod != null) throw new InvalidOperationException(loadingMod + " is still loading.");
            loadingMod = modGuid;
            return new LoadScope();
        }
        sealed class LoadScope : IDisposable { public void Dispose() => loadingMod = null; }

        static T Add<T>(ProtoSet<T> set, T proto) where T : Proto
        {
            if (loadingMod == null) throw new InvalidOperationException("Protos are registered inside StartModLoad.");
            if (set.Select(proto.ID) != null) throw new ArgumentException($"{typeof(T).Name} ID {proto.ID} is taken.");
            LocalizationModule.Translations.TryGetValue(proto.Name ?? "", out proto.name);
            var protos = set.dataArray;
            Array.Resize(ref protos, protos.Length + 1);
            protos[protos.Length - 1] = proto;
            set.dataArray = protos;
            return proto;
        }
        /// <summary>The model gets a descriptor of its own, loaded from the prefab that another model at the path already uses.</summary>
        public static ModelProto RegisterModel(int id, string prefabPath)
        {
            var prefab = Array.Find(LDB.models.dataArray, model => model != null && model.PrefabPath == prefabPath);
            return Add(LDB.models, new ModelProto { ID = id, PrefabPath = prefabPath, prefabDesc = prefab?.prefabDesc?.Copy() });
        }
        /// <summary>
        /// Description, icon path and icon description are ignored here, so the item gets no icon.
        /// </summary>
        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex, int stackSize, EItemType type, IconDesc iconDesc)
            => Add(LDB.items, new ItemProto { ID = id, Name = name, GridIndex = gridIndex, StackSize = stackSize, Type = type });
        public static int GetGridIndex(int tab, int y, int x) => tab * 1000 + y * 100 + x;
        public static IconDesc GetDefaultIconDesc(Color32 faceColor, Color32 sideColor) => new IconDesc { faceColor = faceColor, sideColor = sideColor };
        public static void AddModelToItemProto(ModelProto model, ItemProto item, int[] descFieldsIds, int buildIndex) { item.ModelIndex = model.ID; item.BuildIndex = buildIndex; }
        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts, int[] output, int[] outCounts,
            string description, int techID, int gridIndex, string name, string iconPath)
            => Add(LDB.recipes, new RecipeProto { ID = id, Name = name, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts, Results = output, ResultCounts = outCounts });
        /// <summary>
        /// Description, prerequisite techs, costs, hash count and unlocked recipes are ignored
        /// here; only ID, name and position are stored.
        /// </summary>
        public static TechProto RegisterTech(int id, string name, string description, string conclusion, string iconPath, int[] preTechs, int[] jellos, int[] jelloRate,
            long hashNeeded, int[] unlockRecipes, Vector2 position)
            => Add(LDB.techs, new TechProto { ID = id, Name = name, Position = position });
    }
}
