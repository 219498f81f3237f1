/*
 * Registers an extra building as an item, model, recipe and tech, then turns its prefab descriptor
 * into a 10 by 10 storage that draws power. After every factory frame it drives one AssemblyLine
 * for each placed building. Lines live in a dictionary keyed by planet ID and entity ID, but only
 * keys also held in keys are advanced. Tick sets currentLine and currentStorage for the delegates
 * built in Awake and clears them when it finishes. Harmony patches carry recipe settings through
 * copy, paste and construction, return buffered items when a building is removed, and hold back
 * game input while the panel is in use. The whole dictionary is written to and read back from the
 * mod save stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using UnityEngine;
using crecheng.DSPModSave;

namespace QuavaVex.AIOAssembler
{
    /// <summary>
    /// Plugin entry point and save handler: Export, Import and IntoOtherSave from IModCanSave
    /// persist the machines dictionary.
    /// </summary>
    [BepInPlugin(Id, "AIO Assembler", "0.1.4")]
    [BepInDependency("QuavaVex.HoneyIShrunkTheFactory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("org.xcm.dsp.molecularhub")]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("QuavaVex.FastNFurious", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin, IModCanSave
    {
        public const string Id = "QuavaVex.AIOAssembler";
        /// <summary>
        /// Preferred starting IDs. RegisterBuilding and Reserve walk upward from these to the first
        /// free ID, and the config entries then keep the chosen values.
        /// </summary>
        const int ItemId = 2907, RecipeId = 1789, TechId = 1989;
        /// <summary>
        /// Storage grid size. Tick also grows any hub storage with fewer than these 100 slots back
        /// to 100.
        /// </summary>
        const int StorageColumns = 10, StorageRows = 10;
        /// <summary>
        /// Set in Awake only after registration succeeds. The static patches and logistics
        /// accessors check it for null, so they do nothing when the building was never registered.
        /// </summary>
        static Plugin instance;
        Harmony harmony;
        ItemProto item;
        ModelProto buildingModel, templateModel;
        /// <summary>
        /// One line per placed building, keyed as (planetId &lt;&lt; 32) | (uint)entityId. For
        /// planet 103 and entity 5 the key is 442381631493.
        /// </summary>
        readonly Dictionary<long, AssemblyLine> machines = new Dictionary<long, AssemblyLine>();
        /// <summary>
        /// Keys that Tick advances, in insertion order. Select can add a dictionary entry without a
        /// key here; only Open and Import add keys, and RemoveEntity removes both.
        /// </summary>
        readonly List<long> keys = new List<long>();
        readonly NativeStorage transfer = new NativeStorage();
        HubPanel panel;
        /// <summary>
        /// Set for each building inside Tick and cleared afterwards. The complete, hasInputs and
        /// batchSpeed delegates read these fields, so they only act on a real building while Tick
        /// runs.
        /// </summary>
        StorageComponent currentStorage;
        AssemblyLine currentLine;
        Func<BatchRecipe, int, bool> complete, hasInputs;
        Func<BatchRecipe, int, float> batchSpeed;
        /// <summary>
        /// Bound by reflection in Awake when the FastNFurious plugin exposes a matching static
        /// method. Null means every boost is 1.
        /// </summary>
        Func<ERecipeType, int> overclock;
        /// <summary>
        /// Derived in ConfigurePower from the prefab's assemblerSpeed and never below 1.
        /// </summary>
        float machineSpeed = 1f;

        void Awake()
        {
            // When the plugin with ID dsp.nebula-multiplayer is loaded, nothing is registered or
            // patched.
            if (Chainloader.PluginInfos.ContainsKey("dsp.nebula-multiplayer")) return;
            harmony = new Harmony(Id);
            // Registration runs inside the ProtoRegistry load scope for this ID. If it was
            // blocked, item stays null and Awake stops before any patch or panel exists.
            using (ProtoRegistry.StartModLoad(Id)) RegisterBuilding();
            if (item == null) return;
            // Power setup needs the prefab descriptors, so it is hooked to the loading-finished
            // event rather than run here.
            ProtoRegistry.onLoadingFinished += ConfigurePower;
            // These delegates are created once and capture this instance, not a line, so each call
            // acts on whichever building Tick has made current.
            complete = (recipe, multiplier) => transfer.TryComplete(currentStorage, recipe, multiplier, currentLine);
            hasInputs = (recipe, multiplier) => NativeStorage.HasInputs(currentLine.Ingredients, recipe, multiplier);
            batchSpeed = (recipe, multiplier) => NativeStorage.SpeedForBatch(currentLine.Ingredients, recipe, multiplier);
            instance = this;
            // Each patch class is applied explicitly, so a class left out of this list is never
            // patched.
            harmony.CreateClassProcessor(typeof(FactoryEnd)).Patch();
            harmony.CreateClassProcessor(typeof(RemoveEntity)).Patch();
            harmony.CreateClassProcessor(typeof(InputGuard)).Patch();
            harmony.CreateClassProcessor(typeof(RecipePickerFilter)).Patch();
            harmony.CreateClassProcessor(typeof(CopyRecipes)).Patch();
            harmony.CreateClassProcessor(typeof(SerializeRecipes)).Patch();
            harmony.CreateClassProcessor(typeof(PasteRecipes)).Patch();
            harmony.CreateClassProcessor(typeof(BuildRecipes)).Patch();
            if (!RecipePickerFilter.Installed)
                Logger.LogWarning("AIO could not extend the native recipe picker. Existing smelting recipes can still run.");
            panel = new HubPanel(this);
            // The method is accepted only if it is static, takes an ERecipeType and returns int.
            // Otherwise overclock stays null.
            if (Chainloader.PluginInfos.TryGetValue("QuavaVex.FastNFurious", out var overclockPlugin) && overclockPlugin.Instance != null)
            {
                var type = overclockPlugin.Instance.GetType().Assembly.GetType("QuavaVex.FastNFurious.PluginConfig");
                var method = type?.GetMethod("GetMultiplierByRecipe", new[] { typeof(ERecipeType) });
                if (method != null && method.IsStatic && method.ReturnType == typeof(int))
                    overclock = (Func<ERecipeType, int>)Delegate.CreateDelegate(typeof(Func<ERecipeType, int>), method);
            }
            // Both registration methods are invoked with a null target, that is, as static
            // methods. A method that cannot be found is skipped by the null-conditional call.
            if (Chainloader.PluginInfos.TryGetValue("QuavaVex.HoneyIShrunkTheFactory", out var honeyPlugin) && honeyPlugin.Instance != null)
            {
                var register = honeyPlugin.Instance.GetType().GetMethod("RegisterExternalPanel");
                // Passes the panel's anchor, the current multiplier getter, and the action that
                // applies a multiplier to every slot.
                register?.Invoke(null, new object[] { new Func<RectTransform>(() => panel.MultiplierAnchor), new Func<int>(() => panel.Multiplier), new Action<int>(panel.ApplyMultiplierToAllSlots) });
                var registerSettings = honeyPlugin.Instance.GetType().GetMethod("RegisterExternalBuildingSettings");
                // Per-building multiplier hooks. ReadBuildingMultiplier returns 0 for a non-hub
                // entity and 1 for a hub with no line yet.
                registerSettings?.Invoke(null, new object[] { new Func<PlanetFactory, int, int>(ReadBuildingMultiplier), new Action<PlanetFactory, int, int>(ApplyBuildingMultiplier) });
            }
        }

        void RegisterBuilding()
        {
            var template = LDB.models.Select(456);
            var radar = LDB.techs.Select(1124);
            // Model IDs may run 64 past the current table size; with 700 models the ceiling is
            // 764. The search climbs from 669 over taken IDs. If it reaches the ceiling, it walks
            // down from ceiling − 1 instead and stops above 52.
            int ceiling = LDB.models.dataArray.Length + 64;
            var liveModelIds = OccupiedIds(LDB.models.dataArray, typeof(ModelProto));
            int preferredModel = 669;
            for (; preferredModel < ceiling && liveModelIds.Contains(preferredModel); preferredModel++) { }
            if (preferredModel >= ceiling)
            {
                preferredModel = ceiling - 1;
                for (; preferredModel > 52 && liveModelIds.Contains(preferredModel); preferredModel--) { }
            }
            // Once saved, the config value wins over the search result, so placed buildings keep
            // their model ID. An occupied or out-of-range stored value blocks registration below
            // rather than being moved.
            int modelId = Config.Bind("Registration", "ModelId", preferredModel, "Save identity for AIO Assembler. Keep this value after placing a building.").Value;
            bool modelOccupied = liveModelIds.Contains(modelId);
            // Each ID is 0 when its stored value cannot be used, and any 0 blocks registration.
            int itemId = Reserve(ItemId, "ItemId", OccupiedIds(LDB.items.dataArray, typeof(ItemProto)), 11999);
            int recipeId = Reserve(RecipeId, "RecipeId", OccupiedIds(LDB.recipes.dataArray, typeof(RecipeProto)), 9999);
            int techId = Reserve(TechId, "TechId", OccupiedIds(LDB.techs.dataArray, typeof(TechProto)), 9999);
            // Registration is all or nothing. A missing template or prerequisite tech, or any
            // unusable ID, logs the values and returns before anything is registered.
            if (template == null || radar == null || modelId <= 52 || modelId >= ceiling || modelOccupied || itemId == 0 || recipeId == 0 || techId == 0)
            {
                Logger.LogError($"AIO registration blocked. Assembler model present={template != null}, model ID={modelId}, model limit={ceiling}, model occupied={modelOccupied}, item=" +
                    $"{itemId}, recipe={recipeId}, tech={techId}, Structure Matrix present={radar != null}."); return;
            }
            LocalizationModule.RegisterTranslation("AIOAssembler.Name", "AIO Assembler");
            LocalizationModule.RegisterTranslation("AIOAssembler.Description", "Runs up to ten recipes using shared storage.");
            LocalizationModule.RegisterTranslation("AIOAssembler.Unlock", "Unlocks the AIO Assembler.");
            // Both models are kept so ConfigurePower can check that the new model received its own
            // prefab descriptor rather than the template's.
            templateModel = template;
            // The new model reuses the template's prefab path and copies its health values,
            // renderer, object type, symmetry and order.
            var model = buildingModel = ProtoRegistry.RegisterModel(modelId, template.PrefabPath);
            model.HpMax = template.HpMax; model.HpRecover = template.HpRecover; model.HpUpgrade = template.HpUpgrade;
            model.RendererType = template.RendererType; model.ObjectType = template.ObjectType;
            model.RotSymmetry = template.RotSymmetry; model.Order = template.Order;
            item = ProtoRegistry.RegisterItem(itemId, "AIOAssembler.Name", "AIOAssembler.Description", "Icons/ItemRecipe/assembler-4",
                ProtoRegistry.GetGridIndex(2, 14, 1), 50, EItemType.Production,
                ProtoRegistry.GetDefaultIconDesc(new Color32(11, 140, 122, 255), new Color32(236, 189, 52, 255)));
            ProtoRegistry.AddModelToItemProto(model, item, new[] { 1 }, 810);
            // The building recipe is an Assemble recipe that produces one building and uses the
            // same name and description keys as the item.
            var recipe = ProtoRegistry.RegisterRecipe(recipeId, ERecipeType.Assemble, 480,
                new[] { 2304, 1303, 2013 }, new[] { 10, 20, 20 }, new[] { item.ID }, new[] { 1 },
                "AIOAssembler.Description", 0, item.GridIndex, "AIOAssembler.Name", "Icons/ItemRecipe/assembler-4");
            // The tech has the radar tech as its only prerequisite and is placed at an offset of
            // (8, −8) from it.
            ProtoRegistry.RegisterTech(techId, "AIOAssembler.Name", "AIOAssembler.Description",
                "AIOAssembler.Unlock", "Icons/ItemRecipe/assembler-4", new[] { radar.ID }, new[] { 6003 }, new[] { 1 },
                12000, new[] { recipe.ID }, radar.Position + new Vector2(8, -8));
            Logger.LogInfo($"AIO IDs: item {item.ID}, model {model.ID}, recipe {recipe.ID}, tech {techId}");
        }
        /// <summary>
        /// Walks preferred upward past occupied IDs up to limit, binds that as the default, then
        /// checks whatever value the config holds. With 2907 and 2908 taken and no stored entry,
        /// the result is 2909. A stored value that is ≤ 0, above limit or taken returns 0. A stored
        /// ItemId of exactly 12000, which is above the item limit, is rewritten to the search
        /// result when that result is within limit.
        /// </summary>
        int Reserve(int preferred, string key, HashSet<int> occupied, int limit)
        {
            while (preferred <= limit && occupied.Contains(preferred)) preferred++;
            var entry = Config.Bind("Registration", key, preferred, "Save identity for AIO Assembler. Keep this value after placing a building.");
            if (key == "ItemId" && entry.Value == 12000 && preferred <= limit) entry.Value = preferred;
            int value = entry.Value;
            return value <= 0 || value > limit || occupied.Contains(value) ? 0 : value;
        }
        /// <summary>
        /// Collects the IDs in the live table. When a type named xiaoye97.LDBTool is loaded, it
        /// also adds protos of exactly this type from that tool's static PreToAdd, PostToAdd and
        /// TotalDict collections, so IDs queued there count as taken.
        /// </summary>
        static HashSet<int> OccupiedIds(IEnumerable<Proto> current, Type type)
        {
            var ids = new HashSet<int>();
            foreach (var proto in current) if (proto != null) ids.Add(proto.ID);
            var ldb = AccessTools.TypeByName("xiaoye97.LDBTool"); if (ldb == null) return ids;
            foreach (string name in new[] { "PreToAdd", "PostToAdd", "TotalDict" }) {
                var field = AccessTools.Field(ldb, name); var value = field == null ? null : field.GetValue(null) as System.Collections.IEnumerable;
                if (value != null) foreach (System.Collections.IEnumerable collection in value) foreach (Proto proto in collection)
                    if (proto != null && proto.GetType() == type) ids.Add(proto.ID);
            }
            return ids;
        }

        /// <summary>
        /// Runs once the registry finishes loading. It edits only the new model's prefab descriptor
        /// and refuses when that descriptor is shared with the template, because the edits would
        /// then change the template building too. The building stops being an assembler and becomes
        /// a 10 by 10 storage and a power consumer with fixed work and idle draw.
        /// </summary>
        void ConfigurePower()
        {
            var desc = buildingModel.prefabDesc;
            if (desc == null || ReferenceEquals(desc, templateModel.prefabDesc)) { Logger.LogError("AIO Assembler could not initialize its independent power descriptor."); return; }
            desc.isAssembler = false;
            // Example: an assemblerSpeed of 20000 gives 2, and 7500 gives 1 because of the floor.
            machineSpeed = Mathf.Max(1f, desc.assemblerSpeed / 10000f);
            desc.isStorage = true; desc.storageCol = StorageColumns; desc.storageRow = StorageRows;
            desc.isPowerConsumer = true; desc.workEnergyPerTick = 9000L; desc.idleEnergyPerTick = 300L;
            desc.multiLevel = false;
            Logger.LogInfo("AIO Assembler registered with native storage and power.");
        }

        /// <summary>
        /// Returns null for anything that is not a hub storage. Otherwise it returns the building's
        /// line, creating an empty one on first use without scheduling it for Tick.
        /// </summary>
        internal AssemblyLine Select(PlanetFactory factory, StorageComponent storage)
        {
            if (!IsHub(factory, storage)) return null;
            long key = ((long)factory.planetId << 32) | (uint)storage.entityId;
            if (!machines.TryGetValue(key, out var line)) { line = new AssemblyLine(); machines.Add(key, line); }
            return line;
        }
        /// <summary>
        /// Resolves an entity ID to its hub storage. It checks bounds, that the pool slot still
        /// holds this entity and is of the registered item type, and that the storage slot exists.
        /// </summary>
        StorageComponent FindHubStorage(PlanetFactory factory, int entity)
        {
            if (factory == null || factory.entityPool == null || entity <= 0 || entity >= factory.entityPool.Length ||
                factory.entityPool[entity].id != entity || factory.entityPool[entity].protoId != item.ID ||
                factory.factoryStorage == null) return null;
            var pool = factory.factoryStorage.storagePool;
            int index = factory.entityPool[entity].storageId;
            var storage = pool == null || index <= 0 || index >= pool.Length ? null : pool[index];
            return IsHub(factory, storage) ? storage : null;
        }
        void ApplyRecipeSettings(PlanetFactory factory, int entity, int[] parameters)
        {
            if (parameters == null) return;
            var storage = FindHubStorage(factory, entity);
            if (storage == null) return;
            // RecipeSettings.Find locates the mod's data inside the parameter array. A negative
            // result, or missing game history, means nothing is applied.
            int start = RecipeSettings.Find(parameters, item.ID);
            var history = factory.gameData == null ? null : factory.gameData.history;
            if (start < 0 || history == null) return;
            // Uses Open rather than Select, so the line is also added to keys and runs on the next
            // tick.
            var line = Open(factory, storage);
            // A recipe is resolved only when its ID is positive and unlocked. The items
            // ApplyRecipes reports as no longer needed go back to the player.
            var unavailable = line.ApplyRecipes(parameters, start, id => id > 0 && history.RecipeUnlocked(id) ? ResolveRecipe(id) : null, ResolveDuration);
            ReturnUnusedItems(line, storage, unavailable);
        }
        /// <summary>
        /// Returns 0 when the entity is not a hub; a hub whose line has not been created yet
        /// reports 1.
        /// </summary>
        int ReadBuildingMultiplier(PlanetFactory factory, int entity) { var storage = FindHubStorage(factory, entity); if (storage == null) return 0; var line = FindLogisticsLine(factory, storage); return line == null ? 1 : line.Multiplier; }
        void ApplyBuildingMultiplier(PlanetFactory factory, int entity, int multiplier) { var storage = FindHubStorage(factory, entity); if (storage != null) Open(factory, storage).SetMultiplier(multiplier); }
        public static IReadOnlyList<int> GetLogisticsItems(PlanetFactory factory, StorageComponent storage) { var line = FindLogisticsLine(factory, storage); return line == null ? null : line.LogisticsItems(); }
        /// <summary>
        /// The reported reserve is reduced by what is already buffered as ingredients and floored
        /// at 0; a reserve of 200 with 50 buffered gives 150. Returns true only if some reserve
        /// remains or the item is an output.
        /// </summary>
        public static bool GetLogisticsRule(PlanetFactory factory, StorageComponent storage, int item, out int reserve, out bool output)
        { var line = FindLogisticsLine(factory, storage); reserve = 0; output = false; if (line == null || !line.LogisticsRule(item, out reserve, out output, false)) return false;
          reserve = Math.Max(0, reserve - line.Ingredients.Count(item)); return reserve > 0 || output; }
        /// <summary>
        /// Same lookup, but without subtracting the buffer, and with true passed as the last
        /// argument to LogisticsRule.
        /// </summary>
        public static bool GetIngredientLogisticsRule(PlanetFactory factory, StorageComponent storage, int item, out int reserve, out bool output)
        { reserve = 0; output = false; var line = FindLogisticsLine(factory, storage); return line != null && line.LogisticsRule(item, out reserve, out output, true); }
        /// <summary>
        /// Returns the buffered count and passes its points out. Both are 0 when the storage is not
        /// a hub with a line.
        /// </summary>
        public static int ReadIngredientBuffer(PlanetFactory factory, StorageComponent storage, int item, out int points)
        { var line = FindLogisticsLine(factory, storage); points = 0; return line == null ? 0 : line.Ingredients.Read(item, out points); }
        public static void WriteIngredientBuffer(PlanetFactory factory, StorageComponent storage, int item, int count, int points)
        { var line = FindLogisticsLine(factory, storage); line?.Ingredients.Set(item, count, points); }
        /// <summary>
        /// Static lookups go through instance, so they return null before registration and after
        /// OnDestroy. Unlike Select, this never creates a line.
        /// </summary>
        static AssemblyLine FindLogisticsLine(PlanetFactory factory, StorageComponent storage)
        { if (instance == null || !instance.IsHub(factory, storage)) return null; instance.machines.TryGetValue(((long)factory.planetId << 32) | (uint)storage.entityId, out var line); return line; }
        /// <summary>
        /// Rejects stale references: the entity slot must still hold the same entity, be of this
        /// building's item type, and point back to this exact storage ID.
        /// </summary>
        bool IsHub(PlanetFactory factory, StorageComponent storage)
        {
            return factory != null && storage != null && storage.entityId > 0 && storage.entityId < factory.entityPool.Length &&
                factory.entityPool[storage.entityId].id == storage.entityId && factory.entityPool[storage.entityId].protoId == item.ID &&
                factory.entityPool[storage.entityId].storageId == storage.id;
        }
        /// <summary>
        /// Only Assemble and Smelt recipes with a positive duration can run. Runtime execution
        /// data, when present for the ID, takes priority over the proto's own item lists. If
        /// building the BatchRecipe throws ArgumentException or OverflowException, the recipe is
        /// treated as unavailable.
        /// </summary>
        internal static BatchRecipe ResolveRecipe(int id)
        {
            var proto = LDB.recipes.Select(id);
            if (proto == null || (proto.Type != ERecipeType.Assemble && proto.Type != ERecipeType.Smelt) || ResolveDuration(id) <= 0) return null;
            try
            {
                if (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.TryGetValue(id, out var data) && data != null)
                    return new BatchRecipe(data.requires, data.requireCounts, data.products, data.productCounts, !data.productive, proto.Type);
                return new BatchRecipe(proto.Items, proto.ItemCounts, proto.Results, proto.ResultCounts, !proto.productive, proto.Type);
            }
            catch (ArgumentException) { return null; }
            catch (OverflowException) { return null; }
        }
        /// <summary>
        /// Returns 0 for an unknown ID, which ResolveRecipe treats as unusable. With execution
        /// data, the duration comes from BatchRecipe.DurationInTicks given both time values.
        /// </summary>
        internal static int ResolveDuration(int id)
        {
            var proto = LDB.recipes.Select(id);
            if (proto == null) return 0;
            if (RecipeProto.recipeExecuteData != null && RecipeProto.recipeExecuteData.TryGetValue(id, out var data) && data != null)
                return BatchRecipe.DurationInTicks(data.timeSpend, proto.TimeSpend);
            return proto.TimeSpend;
        }

        /// <summary>
        /// Both overclock multipliers are read once per call and clamped to 1..20. Each scheduled
        /// building is then checked again, because its planet factory may not be loaded or its
        /// entity slot may now hold something else.
        /// </summary>
        void Tick(GameData data)
        {
            if (data == null || machines.Count == 0) return;
            int craftingBoost = overclock == null ? 1 : Mathf.Clamp(overclock(ERecipeType.Assemble), 1, 20);
            int smeltingBoost = overclock == null ? 1 : Mathf.Clamp(overclock(ERecipeType.Smelt), 1, 20);
            foreach (long key in keys)
            {
                // Unpacks the key: the high 32 bits give the planet and the low 32 bits the
                // entity.
                int planet = (int)(key >> 32), entity = (int)key;
                var planetData = data.galaxy.PlanetById(planet);
                var factory = planetData == null ? null : planetData.factory;
                if (factory == null || entity <= 0 || entity >= factory.entityPool.Length) continue;
                int storageId = factory.entityPool[entity].storageId;
                var pool = factory.factoryStorage.storagePool;
                if (storageId <= 0 || storageId >= pool.Length || !IsHub(factory, pool[storageId])) continue;
                // Indexing machines directly relies on every key in keys also being in machines;
                // Open, Import and RemoveEntity keep that true.
                var line = machines[key];
                line.SetOutputMultipliers(craftingBoost, smeltingBoost);
                line.SetDeliveryRates(machineSpeed, machineSpeed);
                currentLine = line; currentStorage = pool[storageId];
                if (currentStorage.size < StorageRows * StorageColumns) currentStorage.SetSize(StorageRows * StorageColumns);
                NativeStorage.RefillFromStorage(currentStorage, line);
                // Without a valid power consumer, the line is still advanced, with served power 0
                // and rate 0, and its animation is stopped.
                int consumerId = factory.entityPool[entity].powerConId;
                if (consumerId <= 0 || consumerId >= factory.powerSystem.consumerPool.Length)
                {
                    line.PowerServed = 0; line.AdvancePowered(0, hasInputs, complete); Animate(factory, entity, 0, false); continue;
                }
                var consumer = factory.powerSystem.consumerPool[consumerId];
                // Served power is read only when at least one slot is configured and the network
                // ID is in range; otherwise it is 0.
                int configured = line.ConfiguredSlots, net = consumer.networkId;
                float served = configured > 0 && net > 0 && net < factory.powerSystem.networkServes.Length ? factory.powerSystem.networkServes[net] : 0;
                line.PowerServed = served;
                // Scale active slots from nominal rate, using the live shortfall rather than a permanent multiplier correction.
                float effective = served < 0.1f ? 0 : machineSpeed * served;
                // Served fractions below 0.1 stop the line. Otherwise the rate is machineSpeed
                // times the served fraction, so speed 2 at 0.8 served runs at 1.6.
                line.AdvancePowered(effective, hasInputs, complete, batchSpeed);
                long working = line.WorkingMachines(hasInputs);
                // Demand follows the number of working machines: idle draw when none work,
                // otherwise work draw times the count. For example, 3 working machines at 9000
                // request 27000.
                factory.powerSystem.consumerPool[consumerId].requiredEnergy = working == 0 ? consumer.idleEnergyPerTick : consumer.workEnergyPerTick * working;
                Animate(factory, entity, served, line.HasPower && working > 0);
            }
            // Cleared so the shared delegates cannot act on a building after the loop ends.
            currentStorage = null; currentLine = null;
        }

        /// <summary>
        /// Copies the animation lengths from the building's prefab descriptor each call, then steps
        /// the animation as working or idle, scaled by served power.
        /// </summary>
        void Animate(PlanetFactory factory, int entity, float power, bool working)
        {
            var anim = factory.entityAnimPool;
            if (anim == null || entity >= anim.Length) return;
            var desc = buildingModel.prefabDesc;
            anim[entity].prepare_length = desc.anim_prepare_length;
            anim[entity].working_length = desc.anim_working_length;
            anim[entity].Step((uint)(working ? 1 : 0), power / 60f);
            anim[entity].power = power;
        }
        /// <summary>
        /// For each item that is no longer used: when the first out value of the ingredient rule is
        /// 0, the buffered amount goes to the player. Unless the rule still holds for the item (some
        /// recipe still reserves or produces it), all of that item in the storage is also taken and
        /// offered to the player's package, with a pickup notice for the amount added.
        /// </summary>
        internal static void ReturnUnusedItems(AssemblyLine line, StorageComponent storage, IEnumerable<int> items)
        {
            var player = GameMain.mainPlayer; if (storage == null || player == null) return;
            foreach (int item in items)
            {
                bool used = line.LogisticsRule(item, out int reserve, out _, true);
                if (reserve == 0) ReturnBufferedItem(line, player, storage.entityId, item);
                if (used) continue;
                int inventory = storage.GetItemCount(item);
                if (inventory <= 0) continue;
                int taken = storage.TakeItem(item, inventory, out int inc);
                if (taken <= 0) continue;
                int returned = player.TryAddItemToPackage(item, taken, inc, true, storage.entityId, false);
                if (returned > 0) UIItemup.Up(item, returned);
            }
        }
        /// <summary>
        /// Offers a line's buffered ingredient, with its quality points, to the player's package,
        /// then sets the buffer entry to zero.
        /// </summary>
        static void ReturnBufferedItem(AssemblyLine line, Player player, int entity, int item)
        {
            int count = line.Ingredients.Read(item, out int points);
            if (count <= 0) return;
            int inserted = player.TryAddItemToPackage(item, count, points, true, entity, false);
            line.Ingredients.Set(item, 0, 0);
            if (inserted > 0) UIItemup.Up(item, inserted);
        }

        /// <summary>
        /// Works like Select but also schedules the line in keys. The Contains check keeps a
        /// building from being ticked twice.
        /// </summary>
        internal AssemblyLine Open(PlanetFactory factory, StorageComponent storage)
        {
            var line = Select(factory, storage);
            if (line != null)
            {
                long key = ((long)factory.planetId << 32) | (uint)storage.entityId;
                if (!keys.Contains(key)) keys.Add(key);
            }
            return line;
        }

        // Run after Core's UGUI listeners. This lets the game first consume native buttons,
        // then prevents their actions from reaching planet or storage-window handlers.
        void LateUpdate() { if (panel != null) panel.Update(); }
        /// <summary>
        /// Undoes Awake: unhooks power setup, disposes the panel, removes this Harmony ID's patches
        /// and clears instance, so the static hooks go inert.
        /// </summary>
        void OnDestroy()
        {
            ProtoRegistry.onLoadingFinished -= ConfigurePower;
            if (panel != null) panel.Dispose();
            harmony?.UnpatchSelf();
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Format: an Int32 count, then for each line its Int64 key followed by the line's own
        /// data.
        /// </summary>
        public void Export(BinaryWriter writer)
        {
            writer.Write(machines.Count);
            foreach (var pair in machines) { writer.Write(pair.Key); pair.Value.Write(writer); }
        }
        /// <summary>
        /// Reads everything into a separate dictionary before touching state, so a count outside
        /// 0..1000000 or a read error leaves the current machines unchanged. A duplicate key in the
        /// stream throws from Dictionary.Add. Every loaded line is also scheduled in keys.
        /// </summary>
        public void Import(BinaryReader reader)
        {
            var loaded = new Dictionary<long, AssemblyLine>();
            int count = reader.ReadInt32();
            if (count < 0 || count > 1000000) throw new InvalidDataException("Invalid AIO Assembler count.");
            for (int i = 0; i < count; i++) loaded.Add(reader.ReadInt64(), AssemblyLine.Read(reader, ResolveRecipe, ResolveDuration));
            IntoOtherSave();
            foreach (var pair in loaded) { machines.Add(pair.Key, pair.Value); keys.Add(pair.Key); }
        }
        /// <summary>
        /// Empties both collections; Import calls it before adding the loaded lines.
        /// </summary>
        public void IntoOtherSave() { machines.Clear(); keys.Clear(); }

        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.CopyFromFactoryObject))]
        static class CopyRecipes
        {
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            static void Postfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
            {
                // Acts only after a successful copy of a storage building. For a hub, the
                // parameters are replaced with RecipeSettings.Capture of the existing parameters,
                // the item ID and the building's line, which may be null.
                if (!__result || instance == null || __instance.type != BuildingType.Storage) return;
                var storage = instance.FindHubStorage(factory, objectId);
                if (storage != null) __instance.parameters = RecipeSettings.Capture(__instance.parameters, __instance.itemId, FindLogisticsLine(factory, storage));
            }
        }
        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.ToParamsArray))]
        static class SerializeRecipes
        {
            [HarmonyPrefix]
            static void Prefix(ref BuildingParameters __instance, ref int[] _parameters, out int __state)
            {
                __state = 0;
                // __state stays 0 unless this is the hub item and its parameters carry the mod's
                // recipe data.
                if (instance == null || __instance.type != BuildingType.Storage || __instance.itemId != instance.item.ID || RecipeSettings.Find(__instance.parameters, __instance.itemId) < 0) return;
                __state = __instance.parameters.Length;
                // _parameters is replaced with a new array of the recorded length when it is null,
                // too short, or the same array as __instance.parameters.
                if (_parameters == null || _parameters.Length < __state || ReferenceEquals(_parameters, __instance.parameters))
                    _parameters = new int[__state];
            }
            /// <summary>
            /// Raises the reported count to at least the length recorded in the prefix. For other
            /// buildings __state is 0, so their count is unchanged.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            static void Postfix(ref int _paramCount, int __state) { _paramCount = Math.Max(_paramCount, __state); }
        }
        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.PasteToFactoryObject))]
        static class PasteRecipes
        {
            [HarmonyPostfix]
            static void Postfix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, bool __result)
            {
                // Applies only after a successful paste onto a real object; ApplyRecipeSettings
                // itself rejects entities that are not hubs.
                if (__result && objectId > 0 && instance != null && __instance.type == BuildingType.Storage)
                    instance.ApplyRecipeSettings(factory, objectId, __instance.parameters);
            }
        }
        [HarmonyPatch(typeof(BuildingParameters), nameof(BuildingParameters.ApplyPrebuildParametersToEntity))]
        static class BuildRecipes
        {
            [HarmonyPostfix]
            static void Postfix(int entityId, int[] parameters, PlanetFactory factory)
            {
                // Runs for every building constructed from a prebuild. ApplyRecipeSettings returns
                // early when the parameters are null or the entity is not a hub.
                if (instance != null) instance.ApplyRecipeSettings(factory, entityId, parameters);
            }
        }

        [HarmonyPatch(typeof(GameLogic), nameof(GameLogic.OnFactoryFrameEnd))]
        static class FactoryEnd
        {
            static void Postfix(GameLogic __instance)
            {
                // Skipped during the menu demo.
                if (instance != null && __instance.main != null && !__instance.main.isMenuDemo) instance.Tick(__instance.data);
            }
        }
        [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
        static class RemoveEntity
        {
            /// <summary>
            /// __0 is the entity being removed. Buffered ingredients are returned before removal,
            /// while the entity and storage still exist to locate the line. The item list is copied
            /// first because the loop sets buffer entries.
            /// </summary>
            static void Prefix(PlanetFactory __instance, int __0)
            {
                if (instance == null || GameMain.mainPlayer == null || __0 <= 0 || __0 >= __instance.entityPool.Length) return;
                var pool = __instance.factoryStorage.storagePool;
                int storageId = __instance.entityPool[__0].storageId;
                if (storageId <= 0 || storageId >= pool.Length) return;
                var line = FindLogisticsLine(__instance, pool[storageId]);
                if (line == null) return;
                foreach (int item in new List<int>(line.Ingredients.Items)) ReturnBufferedItem(line, GameMain.mainPlayer, __0, item);
            }
            /// <summary>
            /// Drops the line and its schedule entry using the same key packing; keys is touched
            /// only when a line existed.
            /// </summary>
            static void Postfix(PlanetFactory __instance, int __0)
            {
                if (instance == null) return;
                long key = ((long)__instance.planetId << 32) | (uint)__0;
                if (instance.machines.Remove(key)) instance.keys.Remove(key);
            }
        }

        [HarmonyPatch(typeof(VFInput), nameof(VFInput.UpdateGameStates))]
        static class InputGuard
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix() {
                // Runs last so these flags override the game's own input update. While the
                // multiplier field is being edited, text input is marked as active. While the
                // panel blocks the pointer, the GUI flags make the game treat the pointer as over
                // an interface.
                if (instance == null || instance.panel == null) return;
                if (instance.panel.EditingMultiplier) VFInput.inputing = true;
                if (!instance.panel.BlocksGamePointer) return;
                VFInput.onGUI = true; VFInput.onGUIOperate = true; VFInput.inScrollView = true;
            }
        }
    }
}
