using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using crecheng.DSPModSave;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.AIOAssembler
{
    [BepInPlugin(Id, "AIO Assembler", "0.1.0")]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("QuavaVex.FastNFurious", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("QuavaVex.HoneyIShrunkTheFactory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("org.xcm.dsp.molecularhub")]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    public sealed class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Id = "QuavaVex.AIOAssembler";
        private static Plugin instance;
        private Harmony harmony;
        private ItemProto item;
        private ModelProto buildingModel, templateModel;
        private HubPanel panel;
        private StorageComponent currentStorage;
        private AssemblyLine currentLine;
        private Func<BatchRecipe, int, bool> complete, hasInputs;
        private Func<BatchRecipe, int, float> batchSpeed;
        private Func<ERecipeType, int> overclock;
        private const int ItemId = 2907, RecipeId = 1789, TechId = 1989;
        private const int StorageColumns = 10, StorageRows = 10;
        private readonly Dictionary<long, AssemblyLine> machines =
            new Dictionary<long, AssemblyLine>();
        private readonly List<long> keys = new List<long>();
        private readonly NativeStorage transfer = new NativeStorage();
        private float machineSpeed = 1f;

        /// <summary>
        /// Runs every machine once per factory frame, after the game's own factory update, and
        /// skips the menu demo.
        /// </summary>
        [HarmonyPatch(typeof(GameLogic), "OnFactoryFrameEnd")]
        private static class FactoryEnd
        {
            private static void Postfix(GameLogic __instance)
            {
                if (instance != null && __instance.main != null &&
                    !__instance.main.isMenuDemo)
                {
                    instance.Tick(__instance.data);
                }
            }
        }

        [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
        private static class RemoveEntity
        {
            /// <summary>
            /// Before the entity is destroyed, every buffered ingredient of a matching machine goes
            /// to the player. The buffers live outside the StorageComponent and would otherwise be
            /// lost.
            /// </summary>
            private static void Prefix(PlanetFactory __instance, int __0)
            {
                if (instance == null || GameMain.mainPlayer == null ||
                    __0 <= 0 || __0 >= __instance.entityPool.Length)
                {
                    return;
                }
                StorageComponent[] storages =
                    __instance.factoryStorage.storagePool;
                int storageId = __instance.entityPool[__0].storageId;
                if (storageId <= 0 || storageId >= storages.Length)
                {
                    return;
                }
                AssemblyLine line = FindLogisticsLine(__instance,
                    storages[storageId]);
                if (line == null)
                {
                    return;
                }
                // The item list is copied first because ReturnBufferedItem writes to the buffer
                // while the loop runs.
                foreach (int item in new List<int>(line.Ingredients.Items))
                {
                    ReturnBufferedItem(line, GameMain.mainPlayer, __0, item);
                }
            }

            private static void Postfix(PlanetFactory __instance, int __0)
            {
                if (instance == null)
                {
                    return;
                }
                // A machine's key packs the planet ID into the high 32 bits and the entity ID into
                // the low 32 bits. For example, planet 103 and entity 5 give 442381631493.
                long key = (long)__instance.planetId << 32 | (uint)__0;
                if (instance.machines.Remove(key))
                {
                    instance.keys.Remove(key);
                }
            }
        }

        [HarmonyPatch(typeof(VFInput), "UpdateGameStates")]
        private static class InputGuard
        {
            /// <summary>
            /// Runs with the lowest priority so it comes after other postfixes. While the panel
            /// holds the pointer, the game treats input as UI input.
            /// </summary>
            [HarmonyPriority(0), HarmonyPostfix]
            private static void Postfix()
            {
                if (instance == null || instance.panel == null ||
                    !instance.panel.BlocksGamePointer)
                {
                    return;
                }
                VFInput.onGUI = VFInput.onGUIOperate =
                    VFInput.inScrollView = true;
            }
        }

        private void Awake()
        {
            // The mod does nothing at all when the multiplayer mod is loaded.
            if (Chainloader.PluginInfos.ContainsKey(
                "dsp.nebula-multiplayer"))
            {
                return;
            }
            harmony = new Harmony(Id);
            using (ProtoRegistry.StartModLoad(Id)) { RegisterBuilding(); }
            // Registration can stop early, leaving item null. Nothing is patched in that case, and
            // IsHub is never reached with a null item.
            if (item == null) { return; }
            ProtoRegistry.onLoadingFinished += ConfigurePower;
            // These delegates read currentStorage and currentLine, which Tick sets for the machine
            // it is processing. They are valid only inside that loop.
            complete = (recipe, multiplier) => transfer.TryComplete(
                currentStorage, recipe, multiplier, currentLine);
            hasInputs = (recipe, multiplier) => NativeStorage.HasInputs(
                currentLine.Ingredients, recipe, multiplier);
            batchSpeed = (recipe, multiplier) => NativeStorage.SpeedForBatch(
                currentLine.Ingredients, recipe, multiplier);
            instance = this;
            harmony.CreateClassProcessor(typeof(FactoryEnd)).Patch();
            harmony.CreateClassProcessor(typeof(RemoveEntity)).Patch();
            harmony.CreateClassProcessor(typeof(InputGuard)).Patch();
            harmony.CreateClassProcessor(typeof(RecipePickerFilter)).Patch();
            if (!RecipePickerFilter.Installed)
            {
                Logger.LogWarning("AIO could not extend the native recipe " +
                    "picker. Existing smelting recipes can still run.");
            }
            panel = new HubPanel(this);
            // Optional reuse of FastNFurious. Reflection avoids a
            // version-coupled dependency.
            PluginInfo overclockPlugin;
            if (Chainloader.PluginInfos.TryGetValue("QuavaVex." +
                "FastNFurious", out overclockPlugin) &&
                overclockPlugin.Instance != null)
            {
                Type configType = overclockPlugin.Instance.GetType().Assembly
                    .GetType("QuavaVex.FastNFurious.PluginConfig");
                MethodInfo method = configType == null ? null :
                    configType.GetMethod("GetMultiplierByRecipe",
                        new Type[] { typeof(ERecipeType) });
                if (method != null && method.IsStatic &&
                    method.ReturnType == typeof(int))
                {
                    overclock = (Func<ERecipeType, int>)Delegate
                        .CreateDelegate(typeof(Func<ERecipeType, int>), method);
                }
            }

            // Optional multiplier control exposed by Honey.
            PluginInfo honey;
            if (Chainloader.PluginInfos.TryGetValue("QuavaVex." +
                "HoneyIShrunkTheFactory", out honey) &&
                honey.Instance != null)
            {
                MethodInfo register = honey.Instance.GetType()
                    .GetMethod("RegisterExternalPanel");
                // The method is invoked as static, and its three arguments must match this order:
                // anchor, getter, setter.
                if (register != null) register.Invoke(null,
                    new object[] { (Func<RectTransform>)(() =>
                        panel.MultiplierAnchor),
                        (Func<int>)(() => panel.Multiplier),
                        new Action<int>(panel.SetMultiplier) });
            }
        }
        private void RegisterBuilding()
        {
            // The new model copies this existing model's prefab path and stats.
            ModelProto assembler = LDB.models.Select(456);
            TechProto structure = LDB.techs.Select(1124);
            // Looks upward from 669 for a free model ID, below the proto count plus 64. If none is
            // free, it searches downward, staying above 52.
            int limit = LDB.models.dataArray.Length + 64;
            HashSet<int> occupiedModels = OccupiedIds(
                LDB.models.dataArray, typeof(ModelProto));
            int modelId = 669;
            while (modelId < limit && occupiedModels.Contains(modelId))
            { modelId++; }
            if (modelId >= limit)
            {
                modelId = limit - 1;
                while (modelId > 52 && occupiedModels.Contains(modelId))
                { modelId--; }
            }
            // A configured ID overrides the searched one and is saved with the game. Changing it
            // after buildings are placed breaks their identity.
            modelId = Config.Bind("Registration", "ModelId", modelId,
                "Save identity for AIO Assembler. Keep this value after " +
                "placing a building.").Value;
            bool modelPresent = occupiedModels.Contains(modelId);
            int itemId = Reserve(ItemId, "ItemId", OccupiedIds(
                LDB.items.dataArray, typeof(ItemProto)), 11999);
            int recipeId = Reserve(RecipeId, "RecipeId", OccupiedIds(
                LDB.recipes.dataArray, typeof(RecipeProto)), 9999);
            int techId = Reserve(TechId, "TechId", OccupiedIds(
                LDB.techs.dataArray, typeof(TechProto)), 9999);
            // Any unavailable ID or missing template stops registration completely, so the game
            // never gets a partial building.
            if (assembler == null || structure == null || modelId <= 52 ||
                modelId >= limit || modelPresent || itemId == 0 ||
                recipeId == 0 || techId == 0)
            {
                Logger.LogError("AIO registration blocked. Assembler model " +
                    "present=" + (assembler != null) + ", model ID=" +
                    modelId + ", model limit=" + limit + ", model occupied=" +
                    modelPresent + ", item=" + itemId + ", recipe=" + recipeId +
                    ", tech=" + techId + ", Structure Matrix present=" +
                    (structure != null) + ".");
                return;
            }

            LocalizationModule.RegisterTranslation("AIOAssembler.Name",
                "AIO Assembler");
            LocalizationModule.RegisterTranslation("AIOAssembler.Description",
                "Runs up to eight recipes using shared storage.");
            LocalizationModule.RegisterTranslation("AIOAssembler.Unlock",
                "Unlocks the AIO Assembler.");
            templateModel = assembler;
            buildingModel = ProtoRegistry.RegisterModel(modelId,
                assembler.PrefabPath, null, 0);
            buildingModel.HpMax = assembler.HpMax;
            buildingModel.HpRecover = assembler.HpRecover;
            buildingModel.HpUpgrade = assembler.HpUpgrade;
            buildingModel.RendererType = assembler.RendererType;
            buildingModel.ObjectType = assembler.ObjectType;
            buildingModel.RotSymmetry = assembler.RotSymmetry;
            buildingModel.Order = assembler.Order;

            item = ProtoRegistry.RegisterItem(itemId, "AIOAssembler.Name",
                "AIOAssembler.Description", "Icons/ItemRecipe/assembler-4",
                ProtoRegistry.GetGridIndex(2, 14, 1),
                50, EItemType.Production,
                ProtoRegistry.GetDefaultIconDesc(
                    new Color32(11, 140, 122, 255),
                    new Color32(236, 189, 52, 255)));
            ProtoRegistry.AddModelToItemProto(buildingModel, item,
                new[] { 1 }, 810);

            RecipeProto recipe = ProtoRegistry.RegisterRecipe(recipeId,
                ERecipeType.Assemble, 480, new[] { 2304, 1303, 2013 },
                new[] { 8, 16, 20 }, new[] { item.ID }, new[] { 1 },
                "AIOAssembler.Description", 0, item.GridIndex,
                "AIOAssembler.Name", "Icons/ItemRecipe/assembler-4");
            ProtoRegistry.RegisterTech(techId, "AIOAssembler.Name",
                "AIOAssembler.Description", "AIOAssembler.Unlock",
                "Icons/ItemRecipe/assembler-4", new[] { structure.ID },
                new[] { 6003 }, new[] { 1 }, 12000,
                new[] { recipe.ID }, structure.Position + new Vector2(8, -8));
            Logger.LogInfo("AIO IDs: item " + item.ID + ", model " +
                buildingModel.ID + ", recipe " + recipe.ID + ", tech " +
                techId);
        }
        private int Reserve(int preferred, string key, HashSet<int> occupied,
            int limit)
        {
            while (preferred <= limit && occupied.Contains(preferred))
            { preferred++; }
            ConfigEntry<int> entry = Config.Bind("Registration", key,
                preferred, "Save identity for AIO Assembler. Keep this value " +
                "after placing a building.");
            // A stored item ID of exactly 12000 lies outside the limit, so it is replaced with the
            // free preferred ID.
            if (key == "ItemId" && entry.Value == 12000 && preferred <= limit)
            { entry.Value = preferred; }
            int value = entry.Value;
            // Returns 0 when the configured value is out of range or already taken. The caller
            // treats 0 as a blocked registration.
            return value <= 0 || value > limit || occupied.Contains(value) ?
                0 : value;
        }

        // Read the live proto array first, then the prototypes still staged
        // in LDBTool.
        private static HashSet<int> OccupiedIds(IEnumerable<Proto> current,
            Type type)
        {
            HashSet<int> result = new HashSet<int>();
            foreach (Proto proto in current)
            {
                if (proto != null) result.Add(proto.ID);
            }
            Type tool = AccessTools.TypeByName("xiaoye97.LDBTool");
            if (tool == null) return result;
            // Prototypes staged in LDBTool are matched by exact type so IDs of other proto kinds
            // are not counted.
            foreach (string name in new[] { "PreToAdd", "PostToAdd",
                "TotalDict" })
            {
                FieldInfo field = AccessTools.Field(tool, name);
                IEnumerable groups = field == null ? null :
                    field.GetValue(null) as IEnumerable;
                if (groups == null) continue;
                foreach (IEnumerable list in groups)
                {
                    foreach (Proto proto in list)
                    {
                        if (proto != null && proto.GetType() == type)
                        { result.Add(proto.ID); }
                    }
                }
            }
            return result;
        }

        private void ConfigurePower()
        {
            PrefabDesc desc = buildingModel.prefabDesc;
            // If the model still shares the template's descriptor, editing it would change the
            // stock building too, so setup stops.
            if (desc == null || ReferenceEquals(desc, templateModel.prefabDesc))
            {
                Logger.LogError("AIO Assembler could not initialize its " +
                    "independent power descriptor.");
                return;
            }
            // Turns off the built-in assembler behaviour; this mod's Tick drives production
            // instead. The template's assembler speed is read as a multiplier, with 10000 meaning
            // 1x, and it is never below 1.
            desc.isAssembler = false;
            machineSpeed = Mathf.Max(1f, desc.assemblerSpeed / 10000f);
            desc.isStorage = true;
            desc.storageCol = StorageColumns;
            desc.storageRow = StorageRows;
            desc.isPowerConsumer = true;
            desc.workEnergyPerTick = 9000;
            desc.idleEnergyPerTick = 300;
            desc.multiLevel = false;
            Logger.LogInfo("AIO Assembler registered with native storage " +
                "and power.");
        }

        /// <summary>
        /// Creates a line on first access only for entities that pass IsHub.
        /// </summary>
        internal AssemblyLine Select(PlanetFactory factory,
            StorageComponent storage)
        {
            if (!IsHub(factory, storage)) { return null; }
            long key = (long)factory.planetId << 32 | (uint)storage.entityId;
            AssemblyLine line;
            if (!machines.TryGetValue(key, out line))
            {
                line = new AssemblyLine();
                machines.Add(key, line);
            }
            return line;
        }

        public static IReadOnlyList<int> GetLogisticsItems(PlanetFactory factory,
            StorageComponent storage)
        {
            AssemblyLine line = FindLogisticsLine(factory, storage);
            return line == null ? null : line.LogisticsItems();
        }

        public static bool GetLogisticsRule(PlanetFactory factory,
            StorageComponent storage, int item, out int reserve, out bool output)
        {
            if (!GetIngredientLogisticsRule(factory, storage, item,
                out reserve, out output)) { return false; }

            // The configured amount includes what is already sitting in the
            // dedicated assembler, not only newly supplied buffer space.
            int points;
            reserve = Math.Max(0, reserve - ReadIngredientBuffer(
                factory, storage, item, out points));
            return reserve > 0 || output;
        }

        public static bool GetIngredientLogisticsRule(PlanetFactory factory,
            StorageComponent storage, int item, out int reserve, out bool output)
        {
            reserve = 0;
            output = false;
            AssemblyLine line = FindLogisticsLine(factory, storage);
            return line != null && line.LogisticsRule(item, out reserve, out output);
        }

        public static int ReadIngredientBuffer(PlanetFactory factory,
            StorageComponent storage, int item, out int points)
        {
            AssemblyLine line = FindLogisticsLine(factory, storage);
            points = 0;
            return line == null ? 0 : line.Ingredients.Read(item, out points);
        }

        public static void WriteIngredientBuffer(PlanetFactory factory,
            StorageComponent storage, int item, int count, int points)
        {
            AssemblyLine line = FindLogisticsLine(factory, storage);
            if (line != null) { line.Ingredients.Set(item, count, points); }
        }

        private static AssemblyLine FindLogisticsLine(PlanetFactory factory,
            StorageComponent storage)
        {
            if (instance == null || !instance.IsHub(factory, storage))
            { return null; }
            AssemblyLine line;
            instance.machines.TryGetValue((long)factory.planetId << 32 |
                (uint)storage.entityId, out line);
            return line;
        }

        /// <summary>
        /// Rejects stale storage by checking that the entity slot is live, uses this item's proto
        /// and points back at the same storage.
        /// </summary>
        private bool IsHub(PlanetFactory factory, StorageComponent storage)
        {
            return factory != null && storage != null &&
                storage.entityId > 0 && storage.entityId <
                    factory.entityPool.Length &&
                factory.entityPool[storage.entityId].id == storage.entityId &&
                factory.entityPool[storage.entityId].protoId == item.ID &&
                factory.entityPool[storage.entityId].storageId == storage.id;
        }

        internal static BatchRecipe ResolveRecipe(int id)
        {
            RecipeProto recipe = LDB.recipes.Select(id);
            // Accepts only assemble and smelt recipes with a positive duration. The BatchRecipe
            // constructor's argument and overflow errors also lead to null.
            if (recipe == null || (recipe.Type != ERecipeType.Assemble &&
                recipe.Type != ERecipeType.Smelt) ||
                ResolveDuration(id) <= 0)
            {
                return null;
            }
            try
            {
                RecipeExecuteData execute;
                // Execute data is preferred over the proto fields when it exists.
                if (RecipeProto.recipeExecuteData != null &&
                    RecipeProto.recipeExecuteData.TryGetValue(id, out execute)
                        && execute != null)
                {
                    return new BatchRecipe(execute.requires,
                        execute.requireCounts, execute.products,
                        execute.productCounts, !execute.productive,
                        recipe.Type);
                }
                return new BatchRecipe(recipe.Items, recipe.ItemCounts,
                    recipe.Results, recipe.ResultCounts, !recipe.productive,
                    recipe.Type);
            }
            catch (ArgumentException) { return null; }
            catch (OverflowException) { return null; }
        }

        internal static int ResolveDuration(int id)
        {
            RecipeProto recipe = LDB.recipes.Select(id);
            if (recipe == null) { return 0; }
            RecipeExecuteData execute;
            if (RecipeProto.recipeExecuteData != null &&
                RecipeProto.recipeExecuteData.TryGetValue(id, out execute)
                    && execute != null)
            {
                return BatchRecipe.DurationInTicks(execute.timeSpend,
                    recipe.TimeSpend);
            }
            return recipe.TimeSpend;
        }
        private void Tick(GameData data)
        {
            if (data == null || machines.Count == 0) { return; }
            // The external multiplier is clamped to the range 1 to 20, for each recipe type.
            int assembleSpeed = overclock == null ? 1 : Mathf.Clamp(
                overclock.Invoke(ERecipeType.Assemble), 1, 20);
            int smeltSpeed = overclock == null ? 1 : Mathf.Clamp(
                overclock.Invoke(ERecipeType.Smelt), 1, 20);
            // Only keys added by Open or by a load are ticked. A line created by Select alone
            // never runs.
            foreach (long key in keys)
            {
                int planet = (int)(key >> 32), entity = (int)key;
                PlanetData loadedPlanet = data.galaxy.PlanetById(planet);
                PlanetFactory factory = loadedPlanet == null ?
                    null : loadedPlanet.factory;
                if (factory == null || entity <= 0 ||
                    entity >= factory.entityPool.Length) { continue; }
                int storageId = factory.entityPool[entity].storageId;
                StorageComponent[] storages =
                    factory.factoryStorage.storagePool;
                if (storageId <= 0 || storageId >= storages.Length ||
                    !IsHub(factory, storages[storageId])) { continue; }

                AssemblyLine line = machines[key];
                currentLine = line;
                currentStorage = storages[storageId];
                // Forces the 10x10 storage, since the descriptor sets that size only for newly
                // built entities.
                if (currentStorage.size < 100) { currentStorage.SetSize(100); }
                NativeStorage.RefillFromStorage(currentStorage, line);

                int powerId = factory.entityPool[entity].powerConId;
                PowerSystem powerSystem = factory.powerSystem;
                if (powerId <= 0 || powerId >= powerSystem.consumerPool.Length)
                {
                    line.PowerServed = 0;
                    // Without a power connection the line is still advanced, but at zero speed.
                    line.AdvancePowered(0, hasInputs, complete, null, -1f);
                    Animate(factory, entity, 0, false);
                    continue;
                }
                PowerConsumerComponent consumer = powerSystem.consumerPool[powerId];
                int configuredSlots = line.ConfiguredSlots;
                int powerNetwork = consumer.networkId;
                float powerServed = configuredSlots > 0 && powerNetwork > 0 &&
                    powerNetwork < powerSystem.networkServes.Length ?
                    powerSystem.networkServes[powerNetwork] : 0f;
                line.PowerServed = powerServed;
                // Below 10% satisfaction, nothing runs at all.
                float power = powerServed < 0.1f ? 0f :
                    machineSpeed * powerServed;
                line.AdvancePowered(power * assembleSpeed, hasInputs, complete,
                    batchSpeed, power * smeltSpeed);
                long working = line.WorkingMachines(hasInputs);
                // Demand scales with the number of working sub-machines. For example, 3 working
                // sub-machines draw 27000 per tick, and an idle machine draws 300.
                powerSystem.consumerPool[powerId].requiredEnergy = working == 0 ?
                    consumer.idleEnergyPerTick : consumer.workEnergyPerTick *
                        working;
                Animate(factory, entity, powerServed, line.HasPower && working > 0);
            }
            currentStorage = null;
            currentLine = null;
        }
        private void Animate(PlanetFactory factory, int entity, float power,
            bool working)
        {
            AnimData[] pool = factory.entityAnimPool;
            if (pool == null || entity >= pool.Length) { return; }
            PrefabDesc desc = buildingModel.prefabDesc;
            pool[entity].prepare_length = desc.anim_prepare_length;
            pool[entity].working_length = desc.anim_working_length;
            // The animation advances by the power fraction divided by 60 each tick.
            pool[entity].Step((uint)(working ? 1 : 0), power / 60f);
            pool[entity].power = power;
        }

        // All inputs, including ones not configured for auto-logistics, belong
        // to this dedicated machine. Return them before destroying its storage,
        // or the items can disappear even though the buffer survived.
        internal static void ReturnUnusedItems(AssemblyLine line,
            StorageComponent storage, IEnumerable<int> items)
        {
            Player player = GameMain.mainPlayer;
            if (storage == null || player == null) { return; }
            foreach (int item in items)
            {
                int reserve;
                bool output;
                bool configured = line.LogisticsRule(item, out reserve, out output);
                // Inputs with a zero reserve have their buffers emptied here. Those with a
                // positive reserve keep theirs.
                if (reserve == 0)
                {
                    // A demand-only (+ output) input never auto-pulls from the
                    // storage above, so anything already in its dedicated buffer
                    // is not refilled on its own. Return that cached quantity
                    // here or it can be destroyed with the machine.
                    ReturnBufferedItem(line, player, storage.entityId, item);
                }
                // Unconfigured items are also taken out of storage and given to the player.
                if (configured) { continue; }
                int count = storage.GetItemCount(item);
                if (count <= 0) { continue; }
                int inc;
                int took = storage.TakeItem(item, count, out inc);
                if (took <= 0) { continue; }
                int remainder = player.TryAddItemToPackage(item, took, inc,
                    true, storage.entityId, false);
                // Anything the player's inventory cannot take is shown through UIItemup.
                if (remainder > 0) { UIItemup.Up(item, remainder); }
            }
        }

        // The ingredient buffer lives on the dedicated machine, not in its
        // StorageComponent. Return those cached items before destroying that
        // storage.
        private static void ReturnBufferedItem(AssemblyLine line, Player player,
            int entity, int item)
        {
            int points;
            int count = line.Ingredients.Read(item, out points);
            if (count <= 0) { return; }
            int remainder = player.TryAddItemToPackage(item, count, points, true,
                entity, false);
            // The buffer is cleared even when part of the stack did not fit.
            line.Ingredients.Set(item, 0, 0);
            if (remainder > 0) { UIItemup.Up(item, remainder); }
        }
        internal AssemblyLine Open(PlanetFactory factory, StorageComponent storage)
        {
            AssemblyLine line = Select(factory, storage);
            if (line != null)
            {
                long key = (long)factory.planetId << 32 | (uint)storage.entityId;
                if (!keys.Contains(key)) { keys.Add(key); }
            }
            return line;
        }
        private void LateUpdate() { if (panel != null) { panel.Update(); } }
        private void OnDestroy()
        {
            ProtoRegistry.onLoadingFinished -= ConfigurePower;
            if (panel != null) { panel.Dispose(); }
            if (harmony != null) { harmony.UnpatchSelf(); }
            if (instance == this) { instance = null; }
        }
        public void Export(BinaryWriter writer)
        {
            writer.Write(machines.Count);
            foreach (KeyValuePair<long, AssemblyLine> pair in machines)
            {
                writer.Write(pair.Key);
                pair.Value.Write(writer);
            }
        }
        /// <summary>
        /// Builds into a temporary dictionary first, so a corrupt save throws before the current
        /// machines are cleared.
        /// </summary>
        public void Import(BinaryReader reader)
        {
            Dictionary<long, AssemblyLine> restored =
                new Dictionary<long, AssemblyLine>();
            int count = reader.ReadInt32();
            // The count bounds guard against corrupt data before anything is allocated.
            if (count < 0 || count > 1000000)
            { throw new InvalidDataException("Invalid AIO Assembler count."); }
            for (int index = 0; index < count; index++)
            {
                restored.Add(reader.ReadInt64(), AssemblyLine.Read(reader,
                    ResolveRecipe, ResolveDuration));
            }
            IntoOtherSave();
            foreach (KeyValuePair<long, AssemblyLine> pair in restored)
            {
                machines.Add(pair.Key, pair.Value);
                keys.Add(pair.Key);
            }
        }
        public void IntoOtherSave() { machines.Clear(); keys.Clear(); }
    }
}
