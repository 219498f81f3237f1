/*
 * Draws an in-game overlay panel for an assembly line that is linked to the storage box whose
 * window is open, and keeps it in step with that line every frame. Update resolves the open
 * storage, asks the plugin for the matching line, builds the UI on first use and either hides or
 * docks the native storage window. It also docks the recipe picker and redraws labels and stock
 * counts at most every 0.12 s. Button callbacks change the line's recipes and hand removed
 * ingredients back through the plugin. Two small behaviours handle right-click inspection and
 * title-bar dragging, and IngredientBuffer keeps per-item counts and points with a binary save
 * format.
 */
using System;
using System.Collections.Generic;
using QuavaVex.HoneyIShrunkTheFactory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuavaVex.AIOAssembler
{
    /// <summary>
    /// Owns one lazily built canvas and the native windows it hides or moves. Whatever Update
    /// changes, RestoreNative and RestoreStoragePosition undo, both when no line is found and in
    /// Dispose.
    /// </summary>
    internal sealed class HubPanel : IDisposable
    {
        private const int RecipeColumns = 5;
        private const int InventorySlots = 30;
        private const int Width = 985;
        private const int Height = 506;
        private readonly Plugin plugin;
        private RectTransform dockedStorage;
        private Vector2 storagePosition;
        private bool pickingRecipe;
        private float nextRefresh;
        private GameObject root;
        private RectTransform panel;
        private CanvasGroup native;
        private NativeSkin skin;
        private Font font;
        private Text footer;
        private Text powerLabel;
        private AssemblyLine line;
        private StorageComponent selectedStorage;
        private bool showStorage;
        private bool confirmClear;
        private float savedAlpha;
        private bool savedRaycasts;
        /// <summary>
        /// Ten recipe slots laid out as two rows of RecipeColumns.
        /// </summary>
        private readonly Text[] recipeLabels = new Text[2 * RecipeColumns];
        private readonly Image[] recipeIcons = new Image[2 * RecipeColumns];
        private readonly Image[] progress = new Image[2 * RecipeColumns];
        private readonly Button[] clear = new Button[2 * RecipeColumns];
        /// <summary>
        /// The first 20 slots show input items in two rows of ten, and the last 10 show outputs in
        /// one row.
        /// </summary>
        private readonly Image[] items = new Image[InventorySlots];
        private readonly Text[] counts = new Text[InventorySlots];
        private readonly UIIncArrow[] arrows = new UIIncArrow[InventorySlots];
        private readonly List<int> inputs = new List<int>(20);
        private readonly List<int> outputs = new List<int>(10);
        private readonly Vector3[] corners = new Vector3[4];
        internal HubPanel(Plugin plugin) { this.plugin = plugin; }
        /// <summary>
        /// Only non-null while the panel is visible and the recipe picker is closed.
        /// </summary>
        internal RectTransform MultiplierAnchor => root != null && root.activeSelf && !UIRecipePicker.isOpened ? panel : null;
        internal bool BlocksGamePointer
        {
            get
            {
                RectTransform rt = root != null && root.activeSelf ? panel : null;
                // The null camera matches the ScreenSpaceOverlay canvas built in Create.
                return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);
            }
        }
        internal int Multiplier { get { return line != null ? line.Multiplier : 1; } }
        internal void SetMultiplier(int value) { if (line != null) line.SetMultiplier(value); }

        private Image Surface(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Place(go.GetComponent<RectTransform>(), x, y, w, h);
            Image image = go.GetComponent<Image>();
            image.color = new Color(0.12f, 0.22f, 0.27f, 0.98f);
            return image;
        }
        /// <summary>
        /// Anchors and pivot are set to the top-left, so y counts downward from the parent's top
        /// edge: y = 27 gives anchoredPosition (x, -27).
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }
        private Text Label(Transform parent, string value, float x, float y, float w, float h, int size)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Place(go.GetComponent<RectTransform>(), x, y, w, h);
            Text t = go.GetComponent<Text>();
            t.font = font; t.text = value; t.fontSize = size; t.alignment = TextAnchor.MiddleLeft; t.color = Color.white; t.raycastTarget = false;
            return t;
        }
        private Button Button(Transform parent, string label, float x, float y, float w, float h, Action action)
        {
            Image image = Surface(parent, label, x, y, w, h);
            Button b = image.gameObject.AddComponent<Button>();
            b.targetGraphic = image;
            skin.Button(b);
            b.onClick.AddListener(() => action());
            // The close glyph gets a smaller font than text buttons.
            Text t = Label(image.transform, label, 0, 0, w, h, label == "×" ? 12 : 15);
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return b;
        }
        /// <summary>
        /// Runs once, from Update, the first time a line is found. All later code depends on the
        /// arrays and labels filled here.
        /// </summary>
        private void Create(UIGame game)
        {
            font = game.controlPanelWindow.FONT_SAIRASB;
            skin = new NativeSkin();
            root = new GameObject("AIO Assembler", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32740;
            // Centres the window horizontally. On a 1920-wide screen x = (1920 - 985) / 2 = 467.5,
            // and Max keeps it at 0 when the screen is narrower than the window.
            panel = Surface(root.transform, "Window", Mathf.Max(0f, (Screen.width - Width) / 2f), 88f, Width, Height).rectTransform;
            Image image = panel.GetComponent<Image>();
            image.color = Color.clear;
            // If the native frame adds no children, the clear background is swapped for a dark
            // solid colour so the window is still visible.
            int frameSlots = panel.childCount;
            skin.Frame(game.storageWindow.windowTrans, panel);
            if (panel.childCount == frameSlots) image.color = new Color(0.045f, 0.075f, 0.105f, 0.98f);
            Image titleBar = Surface(panel, "Title bar", 25f, 27f, Width - 50f, 35f);
            titleBar.color = new Color(0.041f, 0.084f, 0.11f, 0.96f);
            titleBar.gameObject.AddComponent<WindowDrag>().Window = panel;
            Label(titleBar.transform, "AIO Assembler", 12, 0, 180, 35, 19);
            Button(titleBar.transform, "Storage", 667, 4, 90, 27, () => { showStorage = !showStorage; });
            Button(titleBar.transform, "Clear Recipes", 767, 4, 122, 27, ClearAll);
            Button(titleBar.transform, "×", 898, 4, 30, 27, () => game.ShutStorageWindow());
            Image inventoryFrame = Surface(panel, "Inventory backing", 25f, 71f, Width - 50f, 371f);
            inventoryFrame.color = new Color(0.32f, 0.58f, 0.65f, 0.32f);
            inventoryFrame.raycastTarget = false;
            Image inventory = Surface(panel, "Inventory inset", 26f, 72f, Width - 52f, 369f);
            inventory.color = new Color(0.038f, 0.078f, 0.1f, 0.91f);
            inventory.raycastTarget = false;
            for (int i = 0; i < recipeLabels.Length; i++)
            {
                // For slot i = 7: row 1, column 2, placed at x = 35 + 370 = 405 and y = 81 + 97 =
                // 178.
                int slot = i; int row = i / RecipeColumns; int column = i % RecipeColumns;
                Image recipe = Surface(panel, "Recipe", 35 + 185 * column, 81 + 97 * row, 175f, 87f);
                recipe.color = new Color(0.13f, 0.25f, 0.29f, 0.82f);
                Button selectRecipe = recipe.gameObject.AddComponent<Button>(); selectRecipe.targetGraphic = recipe; selectRecipe.onClick.AddListener(() => Choose(slot));
                // A left click opens the picker and a right click writes details to the footer.
                recipe.gameObject.AddComponent<RecipeInspect>().Inspect = () => Inspect(slot);
                recipeLabels[i] = Label(recipe.transform, "", 47, 7, 100, 68, 13);
                recipeIcons[i] = Surface(recipe.transform, "Recipe icon", 8f, 20f, 32, 32); recipeIcons[i].raycastTarget = false;
                progress[i] = Surface(recipe.transform, "Progress", 8f, 75f, 159f, 4f); progress[i].color = new Color(0.32f, 0.8f, 0.87f); progress[i].raycastTarget = false;
                clear[i] = Button(recipe.transform, "×", 148f, 6, 21, 21, () => ClearSlot(slot));
            }
            Label(panel, "Inputs", 42f, 285f, 90f, 65f, 17);
            Label(panel, "Outputs", 42f, 386f, 90f, 45f, 17);
            UIIncArrow template = FindArrowTemplate();
            for (int i = 0; i < items.Length; i++)
            {
                // For i = 13: column 3, top 276 + 51 = 327. For i = 25: an output at column 5 on
                // the single row at 385.
                int column = i < 20 ? i % 10 : i - 20; float top = i < 20 ? 276 + 51 * (i / 10) : 385;
                Image slot = Surface(panel, "Inventory slot", 137 + 82 * column, top, 63f, 45f);
                items[i] = Surface(slot.transform, "Item icon", 4, 2, 31, 31);
                items[i].raycastTarget = false;
                // Without a template, arrows[i] stays null and SetArrows ignores that slot.
                if (template != null)
                {
                    Image arrowImage = Surface(slot.transform, "Proliferation arrows", 58f, 3f, 23f, 13f);
                    NativeSkin.Copy(arrowImage, template.arrowImage); arrowImage.preserveAspect = true; arrowImage.rectTransform.pivot = new Vector2(1f, 1f);
                    arrowImage.raycastTarget = false;
                    UIIncArrow arrow = arrows[i] = arrowImage.gameObject.AddComponent<UIIncArrow>();
                    arrow.arrowImage = arrowImage; arrow.arrowArray = template.arrowArray; arrow.incLevel = 0;
                    arrowImage.enabled = false;
                }
                counts[i] = Label(slot.transform, "", 3, 27, 54, 14, 12); counts[i].alignment = TextAnchor.MiddleRight; counts[i].color = new Color(0.5f, 0.95f, 1); counts[i].resizeTextForBestFit = true; counts[i].resizeTextMinSize = 8; counts[i].resizeTextMaxSize = 12;
            }
            footer = Label(panel, "Click a recipe slot to choose a recipe. Right-click for details.", 29f, 448f, 624f, 37f, 15);
            powerLabel = Label(panel, "", 840f, 448f, 117f, 37f, 15); powerLabel.alignment = TextAnchor.MiddleRight;
        }
        /// <summary>
        /// Uses any loaded arrow whose sprite array has a non-null second entry, because level 1 is
        /// the first one drawn.
        /// </summary>
        private static UIIncArrow FindArrowTemplate()
        {
            foreach (UIIncArrow arrow in Resources.FindObjectsOfTypeAll<UIIncArrow>())
                if (arrow.arrowImage != null && arrow.arrowArray != null && arrow.arrowArray.Length > 1 && arrow.arrowArray[1] != null) return arrow;
            return null;
        }
        /// <summary>
        /// Captures the current line, so a picker result that arrives after the panel has switched
        /// lines is dropped. Locked recipes and a cancelled pick (null) are dropped too.
        /// </summary>
        private void Choose(int slot)
        {
            AssemblyLine selected = line;
            pickingRecipe = true;
            UIRecipePicker.Popup(new Vector2(0f, 0f), delegate(RecipeProto recipe)
            {
                pickingRecipe = false;
                if (recipe == null || selected != line || !GameMain.history.RecipeUnlocked(recipe.ID)) return;
                BatchRecipe r = Plugin.ResolveRecipe(recipe.ID);
                // Re-picking the recipe a slot already holds changes nothing. Otherwise the new
                // recipe is set first and only then are the previous recipe's ingredients handed
                // back.
                if (r != null) { BatchRecipe previous = selected.Recipe(slot); if (selected.RecipeId(slot) != recipe.ID) { selected.SetRecipe(slot, recipe.ID, r, Plugin.ResolveDuration(recipe.ID)); ReturnSlotItems(previous); } footer.text = "Inputs show stock / delivery target (" + 9 + " batches per recipe)."; nextRefresh = 0f; }
                else footer.text = "AIO Assembler cannot run this recipe: " + recipe.name;
            }, RecipePickerFilter.Filter);
        }
        /// <summary>
        /// Power-dependent cycle time is added to the footer only while the line has power.
        /// </summary>
        private void Inspect(int slot)
        {
            RecipeProto recipe = LDB.recipes.Select(line.RecipeId(slot));
            footer.text = recipe == null ? "This slot is empty." : recipe.name + "  |  " + line.Progress(slot).ToString("P0") + " complete" + (line.HasPower ? "  |  " + line.CycleSeconds(slot).ToString("0.##") + " s per batch at current power" : "");
        }
        /// <summary>
        /// Works as a two-click confirm. The first click only arms confirmClear, and the second
        /// clears and disarms it. Item ids from logistics and from the buffer are gathered before
        /// ClearRecipes so the plugin can decide what to return.
        /// </summary>
        private void ClearAll()
        {
            if (confirmClear && line != null)
            {
                HashSet<int> owned = new HashSet<int>(line.LogisticsItems());
                owned.UnionWith(line.Ingredients.Items);
                line.ClearRecipes();
                Plugin.ReturnUnusedItems(line, selectedStorage, owned);
                nextRefresh = 0;
            }
            confirmClear = !confirmClear;
            footer.text = confirmClear ? "Click Clear Recipes again to confirm." : "All recipes cleared.";
        }
        private void ClearSlot(int slot)
        {
            // An empty slot is a no-op and does not touch the footer.
            if (line == null || line.Recipe(slot) == null) return;
            BatchRecipe recipe = line.Recipe(slot);
            line.ClearRecipe(slot);
            ReturnSlotItems(recipe);
            footer.text = "Recipe cleared. Items shared with other recipes stay in storage.";
            nextRefresh = 0;
        }
        /// <summary>
        /// Passes every item the recipe touches, inputs and outputs alike; ReturnUnusedItems
        /// decides what actually moves.
        /// </summary>
        private void ReturnSlotItems(BatchRecipe recipe)
        {
            if (recipe == null) return;
            List<int> items = new List<int>(recipe.Changes.Length);
            foreach (BatchRecipe.IngredientChange change in recipe.Changes) items.Add(change.Item);
            Plugin.ReturnUnusedItems(line, selectedStorage, items);
        }
        /// <summary>
        /// Called every frame. When plugin.Open finds no line it undoes every change to the native
        /// windows, closes a picker this panel opened, hides the root and forgets the line.
        /// </summary>
        internal void Update()
        {
            UIRoot ui = UIRoot.instance;
            UIGame game = ui == null ? null : ui.uiGame;
            UIStorageWindow storageWindow = game == null ? null : game.storageWindow;
            PlanetFactory linkedFactory = storageWindow == null ? null : storageWindow.factory;
            StorageComponent[] storages = linkedFactory == null ? null : linkedFactory.factoryStorage.storagePool;
            // Storage id 0 and ids outside the pool count as no storage, as does an inactive
            // window.
            StorageComponent storage = storageWindow != null && storageWindow.active && storages != null && storageWindow.storageId > 0 && storageWindow.storageId < storages.Length ? storages[storageWindow.storageId] : null;
            AssemblyLine found = plugin.Open(linkedFactory, storage);
            if (found == null) { RestoreNative(); RestoreStoragePosition(); if (pickingRecipe) UIRecipePicker.Close(); if (root != null) root.SetActive(false); line = null; selectedStorage = null; return; }
            if (root == null) Create(game);
            selectedStorage = storage;
            // Switching to another line resets the storage toggle and the clear confirmation, and
            // forces an immediate redraw.
            if (line != found) { line = found; showStorage = false; confirmClear = false; nextRefresh = 0; }
            root.SetActive(true);
            if (showStorage)
            {
                RestoreNative();
                // The window's original position is recorded only when a new window is first
                // docked, so repeated docking each frame never overwrites it and restore returns
                // it to where the player left it.
                if (dockedStorage != storageWindow.windowTrans) { RestoreStoragePosition(); dockedStorage = storageWindow.windowTrans; storagePosition = dockedStorage.anchoredPosition; }
                Dock(dockedStorage, false);
            }
            else { RestoreStoragePosition(); HideNative(storageWindow.windowTrans); }
            // While this panel's picker is open it is held against the panel's right edge.
            if (pickingRecipe && UIRecipePicker.isOpened) Dock(game.recipePicker.pickerTrans, true);
            // Limits redraws to about eight a second. Setting nextRefresh to 0 elsewhere forces
            // the next frame to redraw.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.12f;
            Refresh(storage);
        }
        /// <summary>
        /// Moves a window beside the panel in screen space: to the left of the panel's top-left
        /// corner, or, if right is set, to the right of its top-right corner, with a 6-pixel gap.
        /// The shift is computed as the difference of two points in the parent's local space, so it
        /// works whatever anchors or pivot the window has. Example: panel left edge at 467.5 and
        /// window width 400 give a target left edge of 61.5.
        /// </summary>
        private void Dock(RectTransform window, bool right)
        {
            if (window == null) return;
            RectTransform parent = window.parent as RectTransform;
            if (parent == null) return;
            Canvas canvas = window.GetComponentInParent<Canvas>();
            // Native windows may sit on a camera-rendered canvas, so their corners are projected
            // with that canvas's camera, while the panel always uses null.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            panel.GetWorldCorners(corners);
            Vector2 anchor = RectTransformUtility.WorldToScreenPoint(null, corners[right ? 2 : 1]);
            window.GetWorldCorners(corners);
            Vector2 current = RectTransformUtility.WorldToScreenPoint(camera, corners[1]);
            Vector2 currentRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            Vector2 currentLower = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            float width = Mathf.Abs(currentRight.x - current.x);
            float height = Mathf.Abs(current.y - currentLower.y);
            float left = right ? anchor.x + 6f : anchor.x - 6f - width;
            // x keeps the whole width on screen, and y keeps the top edge high enough for the full
            // height to fit above the screen bottom.
            Vector2 target = new Vector2(Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - width)), Mathf.Clamp(anchor.y, Mathf.Min(height, Screen.height), Screen.height));
            Vector2 a, b;
            // If either point cannot be mapped onto the parent plane, the window is left where it
            // is.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, current, camera, out a) && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, target, camera, out b))
                window.anchoredPosition += b - a;
        }
        private void RestoreStoragePosition()
        {
            if (dockedStorage == null) { return; }
            dockedStorage.anchoredPosition = storagePosition;
            dockedStorage = null;
        }
        /// <summary>
        /// Does nothing while a window is already hidden, so the saved alpha and raycast flag are
        /// the ones from before hiding. A CanvasGroup is added if the window has none.
        /// </summary>
        private void HideNative(RectTransform window)
        {
            if (native != null) { return; }
            native = window.GetComponent<CanvasGroup>();
            if (native == null) { native = window.gameObject.AddComponent<CanvasGroup>(); }
            savedAlpha = native.alpha;
            savedRaycasts = native.blocksRaycasts;
            native.alpha = 0f;
            native.blocksRaycasts = false;
        }
        private void RestoreNative()
        {
            if (native == null) { return; }
            native.alpha = savedAlpha;
            native.blocksRaycasts = savedRaycasts;
            native = null;
        }
        /// <summary>
        /// A slot's status shows the first case that applies: empty, no power, missing inputs,
        /// output full, then progress with the active batch multiplier.
        /// </summary>
        private void Refresh(StorageComponent storage)
        {
            powerLabel.text = "Grid power " + line.PowerServed.ToString("P0");
            inputs.Clear(); outputs.Clear();
            for (int i = 0; i < recipeLabels.Length; i++)
            {
                RecipeProto recipe = LDB.recipes.Select(line.RecipeId(i)); BatchRecipe prototype = line.Recipe(i);int activeBatchMultiplier = line.BatchMultiplier(i);
                string state = prototype == null ? "" : !line.HasPower ? "No power" : NativeStorage.HasInputs(line.Ingredients, prototype, activeBatchMultiplier) ? !line.WaitingForSpace(i) ? line.Progress(i).ToString("P0") + " · " + activeBatchMultiplier + "x" : "Output full" : "Needs inputs";
                recipeLabels[i].text = "Slot " + (i + 1) + "\n" + (recipe == null ? "Empty" : recipe.name + "\n" + state);
                recipeIcons[i].sprite = recipe == null ? null : recipe.iconSprite; recipeIcons[i].enabled = recipe != null; recipeIcons[i].color = Color.white;
                clear[i].interactable = recipe != null;
                // The bar scales with progress: 0.5 gives a width of 79.5 out of 159.
                progress[i].rectTransform.sizeDelta = new Vector2(159f * line.Progress(i), 4f);
                // Collects distinct item ids in slot order. Only the first 20 inputs and 10
                // outputs have a display slot.
                if (prototype != null) foreach (BatchRecipe.IngredientChange change in prototype.Changes)
                    {
                        if (change.Input > 0 && !inputs.Contains(change.Item)) inputs.Add(change.Item);
                        if (change.Output > 0 && !outputs.Contains(change.Item)) outputs.Add(change.Item);
                    }
            }
            for (int i = 0; i < items.Length; i++)
            {
                bool input = i < 20; List<int> ids = input ? inputs : outputs; int index = input ? i : i - 20;
                ItemProto item = index < ids.Count ? LDB.items.Select(ids[index]) : null;
                items[i].sprite = item == null ? null : item.iconSprite; items[i].enabled = item != null; items[i].color = Color.white;
                if (item == null) { counts[i].text = ""; SetArrows(i, 0); continue; }
                int count; long points;
                // Inputs are read from the line's buffer, and outputs from the linked storage.
                if (input) { count = line.Ingredients.Read(item.ID, out int readPoints); points = readPoints; } else count = NativeStorage.OutputStock(storage, item.ID, out points);
                // The arrow level is the average points per item, cut to 0–10 by integer division:
                // 25 points over 10 items gives level 2.
                SetArrows(i, count > 0 ? (int)Math.Max(0L, Math.Min(10L, points / count)) : 0); line.LogisticsRule(item.ID, out int capacity, out bool keep);
                counts[i].text = input ? count + "/" + capacity : count.ToString();
            }
        }
        /// <summary>
        /// Writes only when the level changes. Level 0 hides the image, and other levels only set
        /// incLevel here.
        /// </summary>
        private void SetArrows(int index, int level)
        {
            UIIncArrow arrow = arrows[index];
            if (arrow == null || arrow.incLevel == level) { return; }
            arrow.incLevel = level;
            if (level == 0) { arrow.arrowImage.enabled = false; }
        }
        /// <summary>
        /// Puts the native windows back before destroying the canvas.
        /// </summary>
        public void Dispose() { RestoreNative(); RestoreStoragePosition(); if (root != null) UnityEngine.Object.Destroy(root); }
    }
    /// <summary>
    /// Forwards right clicks only; left clicks go to the slot's Button.
    /// </summary>
    internal sealed class RecipeInspect : MonoBehaviour, IPointerClickHandler
    {
        internal Action Inspect;
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Right && Inspect != null) Inspect(); }
    }
    /// <summary>
    /// Window is anchored at its top-left (see Place), so x runs from 0 to screen width minus
    /// window width and y from 0 down to window height minus screen height: for a 1080-high screen
    /// and a 506-high window that is -574 to 0.
    /// </summary>
    internal sealed class WindowDrag : MonoBehaviour, IDragHandler
    {
        internal RectTransform Window;
        public void OnDrag(PointerEventData e)
        {
            Vector2 position = Window.anchoredPosition + e.delta;
            position.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, Screen.width - Window.rect.width));
            position.y = Mathf.Clamp(position.y, Mathf.Min(0f, Window.rect.height - Screen.height), 0f);
            Window.anchoredPosition = position;
        }
    }
    /// <summary>
    /// Maps item ids to a count and a points total. Entries that reach zero are removed, so Items
    /// lists only stocked items.
    /// </summary>
    internal sealed class IngredientBuffer
    {
        private readonly Dictionary<int, Stack> items = new Dictionary<int, Stack>();
        internal IEnumerable<int> Items { get { return items.Keys; } }
        /// <summary>
        /// An item not in the map reads as the default Stack, giving count 0 and points 0.
        /// </summary>
        internal int Read(int item, out int points) { items.TryGetValue(item, out Stack stack); points = stack.Points; return stack.Count; }
        internal int Count(int item) { return Read(item, out int _); }
        internal void Set(int item, int count, int points)
        {
            if (count == 0) items.Remove(item);
            else items[item] = new Stack { Count = count, Points = points };
        }
        /// <summary>
        /// Splits points evenly and gives the remainder to the last items taken, so taking
        /// everything returns all the points. Example: 10 items with 25 points; taking 4 gives 2 *
        /// 4 + max(0, 5 - 6) = 8, and taking 8 gives 16 + max(0, 5 - 2) = 19.
        /// </summary>
        internal int PointsFor(int item, int count)
        {
            int total = Read(item, out int points);
            return total == 0 ? 0 : points / total * count + Math.Max(0, points % total - (total - count));
        }
        /// <summary>
        /// The item must be present, or the dictionary indexer throws. Consume does not check count
        /// against the stock.
        /// </summary>
        internal void Consume(int item, int count) { Stack stack = items[item]; Set(item, stack.Count - count, stack.Points - PointsFor(item, count)); }
        /// <summary>
        /// Layout is the entry count followed by one item, count and points triple per entry, which
        /// is what Read(BinaryReader) expects.
        /// </summary>
        internal void Write(System.IO.BinaryWriter writer)
        {
            writer.Write(items.Count);
            foreach (KeyValuePair<int, Stack> pair in items) { writer.Write(pair.Key); writer.Write(pair.Value.Count); writer.Write(pair.Value.Points); }
        }
        /// <summary>
        /// Adds entries to what is already held. Sizes above 65536, non-positive ids or counts,
        /// negative points and ids that already exist all throw InvalidDataException.
        /// </summary>
        internal void Read(System.IO.BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > 65536) throw new System.IO.InvalidDataException("Invalid AIO ingredient buffer size.");
            for (int i = 0; i < count; i++)
            {
                int item = reader.ReadInt32(), count2 = reader.ReadInt32(), points = reader.ReadInt32();
                if (item <= 0 || count2 <= 0 || points < 0 || items.ContainsKey(item)) throw new System.IO.InvalidDataException("Invalid AIO ingredient buffer entry.");
                Set(item, count2, points);
            }
        }
        private struct Stack { public int Count; public int Points; }
    }
}
