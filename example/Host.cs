// The host's part: what the game and its mod loader do around the plug-in. It boots a small game
// (items, recipes of both kinds, template model 456 and tech 1124, the interface windows), loads
// plug-ins as BepInEx does, lets CommonAPI finish loading, builds one planet whose factory takes
// placed buildings, and plays frames. The stand-ins in stubs/ do the work behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using QuavaVex.AIOAssembler;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Host implements ILogListener so that every line any ManualLogSource logs lands in Log while
    /// it is registered. The game tables it fills (LDB, GameMain, UIRoot, the static registries)
    /// are global, so a second Host replaces the first one's world rather than running beside it.
    /// </summary>
    public sealed class Host : IDisposable, ILogListener
    {
        /// <summary>
        /// Item IDs as they appear in LDB.items; only StorageBox is given a building model (51).
        /// </summary>
        public const int IronOre = 1001, CopperOre = 1002, IronIngot = 1101, CopperIngot = 1104, Plastic = 1115, Gear = 1201, Circuit = 1301, StorageBox = 2101;
        public const int SmeltIron = 1, SmeltCopper = 2, MakeGear = 5, MakePlastic = 23, MakeCircuit = 50;
        /// <summary>
        /// PlanetId is used both as the factory's planetId and as the PlanetData id, so
        /// GalaxyData.PlanetById(103) returns this Factory.
        /// </summary>
        public const int PlanetId = 103, TemplateModel = 456, RadarTech = 1124;
        /// <summary>
        /// Filled by LogEvent, one formatted line per event, for as long as the Host is a listener.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Optional second sink for log lines; null skips it.
        /// </summary>
        public TextWriter Echo;
        public readonly PlanetFactory Factory;
        public readonly GameLogic Logic;
        public readonly UIGame UI;
        public GameObject Loader { get; private set; }
        public Plugin Plugin { get; private set; }
        /// <summary>
        /// Parent of every widget built by Widget; Dispose destroys it and them with it.
        /// </summary>
        readonly GameObject canvas;
        /// <summary>
        /// Entity counter: the first Place returns 1, so ID 0 is never used and can mean "none", as
        /// powerConId does. The pools hold 16 slots, so entities 1 to 15 fit.
        /// </summary>
        int placed;

        /// <summary>Boots the game with the plug-ins' config files in configFolder.</summary>
        public Host(string configFolder)
        {
            // Set before any plug-in is created, because each plug-in's constructor opens GUID.cfg
            // under this folder.
            Paths.ConfigPath = configFolder;
            // Clears the static tables a previous Host filled, so each Host starts from an empty
            // registry.
            Chainloader.PluginInfos.Clear();
            LocalizationModule.Translations.Clear();
            UIItemup.notices.Clear();
            BepInEx.Logging.Logger.Listeners.Add(this);
            // Models 1 to 650 all exist, empty, so a model ID in that range is already taken and
            // cannot be registered again.
            LDB.models = new ProtoSet<ModelProto> { dataArray = Enumerable.Range(1, 650).Select(id => new ModelProto { ID = id }).ToArray() };
            // Model 456 gets the assembler's prefab path and descriptor; a model registered later
            // with the same path copies this descriptor.
            var assembler = LDB.models.Select(TemplateModel);
            assembler.PrefabPath = "Entities/Prefabs/assembler-mk-3"; assembler.HpMax = 300;
            assembler.prefabDesc = new PrefabDesc { isAssembler = true, assemblerSpeed = 15000, isPowerConsumer = true, workEnergyPerTick = 3000, idleEnergyPerTick = 100, anim_prepare_length = 1, anim_working_length = 2 };
            // Model 51 is a 10 by 3 storage, so a placed storage box has 30 grids.
            var box = LDB.models.Select(51);
            box.PrefabPath = "Entities/Prefabs/storage-mk-1";
            box.prefabDesc = new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 3 };
            LDB.items = new ProtoSet<ItemProto> { dataArray = new[] {
                Item(IronOre, "Iron ore"), Item(CopperOre, "Copper ore"), Item(IronIngot, "Iron ingot"), Item(CopperIngot, "Copper ingot"),
                Item(Plastic, "Plastic"), Item(Gear, "Gear"), Item(Circuit, "Circuit board"), Item(StorageBox, "Storage box", 51) } };
            LDB.recipes = new ProtoSet<RecipeProto> { dataArray = new[] {
                Recipe(SmeltIron, "Iron ingot", ERecipeType.Smelt, 60, new[] { IronOre }, new[] { 1 }, new[] { IronIngot }, new[] { 1 }),
                Recipe(SmeltCopper, "Copper ingot", ERecipeType.Smelt, 60, new[] { CopperOre }, new[] { 1 }, new[] { CopperIngot }, new[] { 1 }),
                Recipe(MakeGear, "Gear", ERecipeType.Assemble, 60, new[] { IronIngot }, new[] { 1 }, new[] { Gear }, new[] { 1 }),
                Recipe(MakePlastic, "Plastic", ERecipeType.Chemical, 120, new[] { CopperIngot }, new[] { 2 }, new[] { Plastic }, new[] { 1 }),
                // Not productive: proliferated inputs speed it up instead.
                Recipe(MakeCircuit, "Circuit board", ERecipeType.Assemble, 60, new[] { IronIngot, CopperIngot }, new[] { 2, 1 }, new[] { Circuit }, new[] { 2 }, false) } };
            // The only tech; its Position is (21, 5).
            LDB.techs = new ProtoSet<TechProto> { dataArray = new[] { new TechProto { ID = RadarTech, name = "Structure Matrix", Position = new Vector2(21, 5) } } };
            RecipeProto.recipeExecuteData = null;
            // Speed-up indexed by average proliferation points per unit: 0 points adds nothing, 2
            // adds half, 4 doubles the rate.
            Cargo.accTableMilli = new[] { 0, .25, .5, .75, 1 };

            // Every pool has 16 slots, indexed directly by entity ID.
            Factory = new PlanetFactory
            {
                planetId = PlanetId, entityPool = new EntityData[16], entityAnimPool = new AnimData[16],
                factoryStorage = new FactoryStorage { storagePool = new StorageComponent[16] },
                powerSystem = new PowerSystem { consumerPool = new PowerConsumerComponent[16], networkServes = new[] { 0f, 1f } },
            };
            // GameMain.data and Factory.gameData are the same object, and planet 103 leads back to
            // Factory.
            GameMain.data = Factory.gameData = new GameData { galaxy = new GalaxyData { planets = new[] { new PlanetData { id = PlanetId, factory = Factory } } }, history = new GameHistoryData() };
            // Runs before LoadPlugins, so only the five recipes here are unlocked; recipes that
            // plug-ins register later are not in this set.
            foreach (var recipe in LDB.recipes.dataArray) GameMain.history.recipeUnlocked.Add(recipe.ID);
            // The player's package has 40 grids.
            GameMain.mainPlayer = new Player { package = new StorageComponent(40) };
            Logic = new GameLogic { main = new GameMain(), data = GameMain.data };

            canvas = new GameObject("UI Root", typeof(RectTransform), typeof(Canvas));
            // Interface parts the plug-in reaches through UIGame; each one is an Image under the
            // canvas.
            var combo = Widget("Sort filter", new Vector2(), new Vector2(120, 24)).gameObject.AddComponent<UIComboBox>();
            var arrow = Widget("Proliferation arrow", new Vector2(), new Vector2(23, 13)).gameObject.AddComponent<UIIncArrow>();
            arrow.arrowImage = arrow.GetComponent<Image>();
            // Eleven sprites, one for each arrow level from 0 to 10.
            arrow.arrowArray = Enumerable.Range(0, 11).Select(level => new Sprite { name = "arrow " + level }).ToArray();
            var copy = Widget("Copy button", new Vector2(), new Vector2(60, 24)).gameObject.AddComponent<UIButton>();
            // The UIButton wraps a real Button whose target graphic is its own Image.
            copy.button = copy.gameObject.AddComponent<Button>();
            copy.button.targetGraphic = copy.GetComponent<Image>();
            var station = Widget("Station window", new Vector2(), new Vector2(600, 500)).gameObject.AddComponent<UIStationWindow>();
            // The slider sits inside the station window, and its handle inside the slider.
            var slider = Widget("Slider", new Vector2(), new Vector2(200, 20)).gameObject.AddComponent<Slider>();
            slider.transform.SetParent(station.transform, false);
            slider.handleRect = Widget("Handle", new Vector2(), new Vector2(20, 20));
            slider.handleRect.SetParent(slider.transform, false);
            UI = new UIGame
            {
                controlPanelWindow = new UIControlPanelWindow { FONT_SAIRASB = new Font(), filterPanel = new UIControlPanelFilterPanel { sortFilterBox = combo } },
                storageWindow = new UIStorageWindow { windowTrans = Widget("Storage window", new Vector2(-300, 0), new Vector2(420, 560)) },
                recipePicker = new UIRecipePicker { pickerTrans = Widget("Recipe picker", new Vector2(300, 0), new Vector2(360, 420)) },
                assemblerWindow = new UIAssemblerWindow { copyButton = copy },
                stationWindow = station,
            };
            UIRoot.instance = new UIRoot { uiGame = UI };
        }
        /// <summary>
        /// Every item stacks to 100 and builds nothing unless a model index is given.
        /// </summary>
        static ItemProto Item(int id, string name, int model = 0) => new ItemProto { ID = id, name = name, StackSize = 100, ModelIndex = model, Type = EItemType.Material };
        /// <summary>
        /// Recipes are productive unless the last argument says otherwise.
        /// </summary>
        static RecipeProto Recipe(int id, string name, ERecipeType type, int time, int[] items, int[] itemCounts, int[] results, int[] resultCounts, bool productive = true)
            => new RecipeProto { ID = id, name = name, Type = type, TimeSpend = time, Items = items, ItemCounts = itemCounts, Results = results, ResultCounts = resultCounts, productive = productive };
        /// <summary>An image under the interface root, centred on the screen and offset by position.</summary>
        RectTransform Widget(string name, Vector2 position, Vector2 size)
        {
            // Anchored position and size are set after parenting with worldPositionStays false, so
            // they are relative to the canvas.
            var widget = new GameObject(name, typeof(RectTransform), typeof(Image));
            widget.transform.SetParent(canvas.transform, false);
            var rect = (RectTransform)widget.transform;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// The loader: creates each plug-in on its manager object, the given ones first as their
        /// soft dependents need, and records it; then CommonAPI finishes loading and the game reads
        /// the stack sizes of every item.
        /// </summary>
        public Plugin LoadPlugins(params Type[] others)
        {
            // A new manager object per call; Dispose destroys it together with every plug-in
            // component on it.
            Loader = new GameObject("BepInEx_Manager");
            // The plug-in's own type goes last, so each type in others is created, and recorded in
            // PluginInfos, before it.
            foreach (var type in others.Append(typeof(Plugin)))
            {
                // Each type must carry BepInPlugin; without it Metadata is null and the next line
                // throws.
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                // The entry is recorded before AddComponent, so while a plug-in is being created
                // its own entry exists but Instance is still null.
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)Loader.AddComponent(type);
            }
            Plugin = Loader.GetComponent<Plugin>();
            // Raised only after every plug-in has been created.
            ProtoRegistry.FinishLoading();
            // Filled after FinishLoading, so items the plug-ins register count too; an ID of 12000
            // or more gets stack 0 in AddItem, so none of it can be added.
            StorageComponent.itemStackCount = new int[12000];
            foreach (var item in LDB.items.dataArray) StorageComponent.itemStackCount[item.ID] = item.StackSize;
            return Plugin;
        }
        /// <summary>
        /// Matches on Name, which holds the translation key; name holds the text. Null before
        /// LoadPlugins registers the item.
        /// </summary>
        public ItemProto HubItem => LDB.items.dataArray.FirstOrDefault(item => item.Name == "AIOAssembler.Name");

        /// <summary>Builds the item's building: an entity with the storage and power consumer that its model describes.</summary>
        public int Place(int itemId)
        {
            // The building comes from the item's model descriptor. Example: StorageBox leads to
            // model 51, whose 10 by 3 grid gives a 30-grid storage.
            var desc = LDB.models.Select(LDB.items.Select(itemId).ModelIndex).prefabDesc;
            int entity = ++placed;
            // The storage ID equals the entity ID. A storage is made even when the descriptor is
            // not a storage: with no columns and rows it has 0 grids.
            Factory.factoryStorage.storagePool[entity] = new StorageComponent(desc.storageCol * desc.storageRow) { id = entity, entityId = entity };
            // Every consumer joins network 1, the network whose share Served sets.
            if (desc.isPowerConsumer)
                Factory.powerSystem.consumerPool[entity] = new PowerConsumerComponent { networkId = 1, workEnergyPerTick = desc.workEnergyPerTick, idleEnergyPerTick = desc.idleEnergyPerTick };
            // powerConId 0 marks "no consumer", which entity removal checks before clearing the
            // pool.
            Factory.entityPool[entity] = new EntityData { id = entity, protoId = itemId, storageId = entity, powerConId = desc.isPowerConsumer ? entity : 0 };
            return entity;
        }
        public StorageComponent Storage(int entity) => Factory.factoryStorage.storagePool[Factory.entityPool[entity].storageId];
        /// <summary>
        /// Place leaves requiredEnergy at 0; it changes only when other code writes the consumer.
        /// An entity without a consumer reads slot 0, which stays empty.
        /// </summary>
        public long PowerDemand(int entity) => Factory.powerSystem.consumerPool[Factory.entityPool[entity].powerConId].requiredEnergy;
        /// <summary>The fraction of demand that the hubs' power network serves.</summary>
        public float Served { set => Factory.powerSystem.networkServes[1] = value; }

        /// <summary>One frame: the input update, the factories' frame and its end, then every behaviour's LateUpdate.</summary>
        public void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                // Each frame advances unscaled time by one sixtieth of a second.
                Time.unscaledTime += 1f / 60f;
                VFInput.UpdateGameStates();
                Logic.OnFactoryFrameEnd();
                // Runs after the factory frame end and the input pass, so plug-ins see that
                // frame's state. SendMessage reaches every component on the manager object.
                Loader.SendMessage("LateUpdate");
            }
        }
        /// <summary>The player opens the building's storage window.</summary>
        public void OpenStorage(int entity)
        {
            // The factory and storage ID are set before active, so the window has its target when
            // it opens.
            UI.storageWindow.factory = Factory;
            UI.storageWindow.storageId = Factory.entityPool[entity].storageId;
            UI.storageWindow.active = true;
        }
        /// <summary>The event system delivers a click to every handler on the target's object.</summary>
        public void Click(Component target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            // Only handlers on the target's own object are called, each with a fresh event;
            // parents and children are not searched.
            foreach (var handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(new PointerEventData { button = button });
        }
        /// <summary>
        /// Searches every canvas, including inactive ones; null until the plug-in builds a canvas
        /// named "AIO Assembler".
        /// </summary>
        public GameObject Panel => Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(canvas => canvas.name == "AIO Assembler")?.gameObject;
        /// <summary>The panel's buttons of that name, in the order they were built.</summary>
        public Button[] PanelButtons(string name) => Panel.GetComponentsInChildren<Button>(true).Where(button => button.name == name).ToArray();
        /// <summary>
        /// Unlike PanelButtons, this skips inactive Text components.
        /// </summary>
        public string[] PanelTexts => Panel.GetComponentsInChildren<Text>().Select(text => text.text).ToArray();

        /// <summary>The save system: Export on saving, Import on loading.</summary>
        public byte[] Save()
        {
            var stream = new MemoryStream();
            // Disposing the writer closes the stream, but MemoryStream.ToArray still returns its
            // bytes.
            using (var writer = new BinaryWriter(stream)) Plugin.Export(writer);
            return stream.ToArray();
        }
        public void Load(byte[] save)
        {
            using (var reader = new BinaryReader(new MemoryStream(save))) Plugin.Import(reader);
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Log.Add(eventArgs.ToString());
            Echo?.WriteLine(eventArgs);
        }
        /// <summary>The loader's manager object goes with its plug-ins, then the interface.</summary>
        public void Dispose()
        {
            // Loader is null when LoadPlugins was never called.
            if (Loader != null) Object.Destroy(Loader);
            Object.Destroy(canvas);
            // Once removed, later log events no longer reach Log or Echo.
            BepInEx.Logging.Logger.Listeners.Remove(this);
        }
    }
}
