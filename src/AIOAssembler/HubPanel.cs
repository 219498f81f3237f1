/*
 * Builds and drives an overlay window for a storage box that the plugin opens as an assembly line.
 * Update runs every frame and asks the plugin for the line behind the open storage window. It
 * builds the UI once, then either docks the game's storage window to the left of the panel or
 * hides it, and docks a recipe picker it opened on the right. Buttons call into the line and zero
 * nextRefresh so the next Update repaints at once. Otherwise Refresh repaints the ten recipe cards
 * and thirty item tiles at most every 0.12 seconds. Dispose undoes the native window changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QuavaVex.HoneyIShrunkTheFactory;

namespace QuavaVex.AIOAssembler {
  /// <summary>
  /// Sends right clicks on a recipe card to Inspect; left clicks reach the card's Button instead,
  /// and a null callback makes the click do nothing.
  /// </summary>
  internal sealed class RecipeInspect : MonoBehaviour, IPointerClickHandler {
    internal Action Inspect;
    public void OnPointerClick(PointerEventData e) {
      if (e.button == PointerEventData.InputButton.Right && Inspect != null) Inspect();
    }
  }

  internal sealed class HubPanel : IDisposable {
    /// <summary>
    /// Five cards per row, so the ten slots fill two rows.
    /// </summary>
    private const int RecipeColumns = 5;
    /// <summary>
    /// Tiles 0–19 show inputs and 20–29 show outputs; Create derives ten tiles per row from this as
    /// 30 / 3.
    /// </summary>
    private const int InventorySlots = 30;
    private const int Width = 985;
    private const int Height = 506;
    /// <summary>
    /// Upper bound for the slot editor; the field's character limit of 4 is just enough to type
    /// 1000.
    /// </summary>
    private const int MaxMultiplier = BatchRecipe.MaximumMultiplier;
    private readonly Plugin plugin;
    private GameObject root;
    private RectTransform panel, dockedStorage;
    private CanvasGroup native;
    private NativeSkin skin;
    private Font font;
    private Text footer, powerLabel, multiplierTitle;
    private GameObject multiplierEditor;
    private InputField multiplierInput;
    /// <summary>
    /// These arrays are indexed by slot, 0 to 9, and stay parallel.
    /// </summary>
    private readonly Text[] recipeLabels = new Text[AssemblyLine.SlotCount], multiplierLabels = new Text[AssemblyLine.SlotCount];
    private readonly Image[] recipeIcons = new Image[AssemblyLine.SlotCount], progress = new Image[AssemblyLine.SlotCount], items = new Image[InventorySlots];
    private readonly Button[] clear = new Button[AssemblyLine.SlotCount];
    private readonly Text[] counts = new Text[InventorySlots];
    private readonly UIIncArrow[] arrows = new UIIncArrow[InventorySlots];
    /// <summary>
    /// Both lists are cleared and refilled on every Refresh; their capacities match the twenty
    /// input tiles and ten output tiles.
    /// </summary>
    private readonly List<int> inputs = new List<int>(AssemblyLine.InputSlotCount), outputs = new List<int>(AssemblyLine.OutputSlotCount);
    private AssemblyLine line;
    private StorageComponent selectedStorage;
    private bool showStorage, confirmClear;
    /// <summary>
    /// nextRefresh is a Time.unscaledTime deadline, and 0 forces a repaint on the next Update.
    /// savedAlpha and savedRaycasts hold the native window's CanvasGroup state from before it was
    /// hidden.
    /// </summary>
    private float nextRefresh, savedAlpha;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, reused by Dock on every frame.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    /// <summary>
    /// anchoredPosition of the docked storage window before docking, written back when docking
    /// ends.
    /// </summary>
    private Vector2 storagePosition;
    /// <summary>
    /// -1 means the multiplier editor is closed.
    /// </summary>
    private int editingSlot = -1;
    private bool savedRaycasts;
    /// <summary>
    /// Its reference identity marks the recipe picker this panel opened; OwnsRecipePicker compares
    /// it to the picker's onReturn.
    /// </summary>
    private Action<RecipeProto> recipePickerCallback;

    internal HubPanel(Plugin plugin) { this.plugin = plugin; }
    /// <summary>
    /// Null while the overlay is hidden or any recipe picker is open.
    /// </summary>
    internal RectTransform MultiplierAnchor => root != null && root.activeSelf &&
      !UIRecipePicker.isOpened ? panel : null;

    /// <summary>
    /// True while the mouse is over the visible panel; a null camera fits the overlay canvas.
    /// </summary>
    internal bool BlocksGamePointer {
      get {
        RectTransform window = root != null && root.activeSelf ? panel : null;
        return window != null && RectTransformUtility.RectangleContainsScreenPoint(
          window, Input.mousePosition, null);
      }
    }

    /// <summary>
    /// Every element is an Image anchored at its parent's top-left corner; callers override the
    /// default colour.
    /// </summary>
    private Image Surface(Transform parent, string name, float x, float y, float w, float h) {
      GameObject g = new GameObject(name, typeof(RectTransform), typeof(Image));
      g.transform.SetParent(parent, false);
      Place(g.GetComponent<RectTransform>(), x, y, w, h);
      Image i = g.GetComponent<Image>(); i.color = new Color(.12f, .22f, .27f, .98f); return i;
    }
    /// <summary>
    /// Anchors and pivot sit at the top-left, so y counts downward: x 35, y 81 gives
    /// anchoredPosition (35, -81).
    /// </summary>
    private static void Place(RectTransform rect, float x, float y, float w, float h) {
      rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
      rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
    }
    /// <summary>
    /// Labels are not raycast targets, so clicks on text fall through to the button or card
    /// underneath.
    /// </summary>
    private Text Label(Transform parent, string value, float x, float y, float w, float h, int size) {
      GameObject g = new GameObject("Label", typeof(RectTransform), typeof(Text));
      g.transform.SetParent(parent, false); Place(g.GetComponent<RectTransform>(), x, y, w, h);
      Text t = g.GetComponent<Text>(); t.font = font; t.text = value; t.fontSize = size;
      t.alignment = TextAnchor.MiddleLeft; t.color = Color.white; t.raycastTarget = false; return t;
    }
    /// <summary>
    /// The label doubles as the GameObject name. "×" gets 12 pt, and overflow stops short sizes
    /// from clipping the text.
    /// </summary>
    private Button Button(Transform parent, string label, float x, float y, float w, float h, Action action) {
      Image image = Surface(parent, label, x, y, w, h);
      Button button = image.gameObject.AddComponent<Button>(); button.targetGraphic = image; skin.Button(button);
      button.onClick.AddListener(() => action());
      Text t = Label(image.transform, label, 0f, 0f, w, h, label == "×" ? 12 : 15);
      t.alignment = TextAnchor.MiddleCenter; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
      return button;
    }

    /// <summary>
    /// Runs once, from Update, when root is still null; it needs the live UIGame for its font and
    /// the storage window frame.
    /// </summary>
    private void Create(UIGame game) {
      font = game.controlPanelWindow.FONT_SAIRASB; skin = new NativeSkin();
      root = new GameObject("AIO Assembler", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
      // The high sorting order draws this overlay above canvases with lower orders.
      Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32740;
      // Centres the panel horizontally, clamped to 0 on narrow screens: a 1920-wide screen gives
      // (1920 - 985) / 2 = 467.5.
      panel = Surface(root.transform, "Window", Mathf.Max(0f, (Screen.width - Width) / 2f), 88f, Width, Height).rectTransform;
      Image windowImage = panel.GetComponent<Image>(); windowImage.color = Color.clear;
      // Counting children before and after skin.Frame shows whether a frame was added; if none
      // was, the window gets an opaque fallback colour.
      int nativeFrame = panel.childCount;
      skin.Frame(game.storageWindow.windowTrans, panel);
      if (panel.childCount == nativeFrame) windowImage.color = new Color(.045f, .075f, .105f, .98f);
      Image titleBar = Surface(panel, "Title bar", 25f, 27f, 935f, 35f); titleBar.color = new Color(.041f, .084f, .11f, .96f);
      titleBar.gameObject.AddComponent<WindowDrag>().Window = panel;
      Label(titleBar.transform, "AIO Assembler", 12f, 0f, 180f, 35f, 19);
      Button(titleBar.transform, "Storage", 667f, 4f, 90f, 27f, () => { showStorage = !showStorage; });
      Button(titleBar.transform, "Clear Recipes", 767f, 4f, 122f, 27f, ClearAll);
      // This only shuts the game's storage window; the overlay is hidden by Update once the plugin
      // stops returning a line.
      Button(titleBar.transform, "×", 898f, 4f, 30f, 27f, () => game.ShutStorageWindow());

      Image inventory = Surface(panel, "Inventory backing", 25f, 71f, 935f, 371f);
      inventory.color = new Color(.32f, .58f, .65f, .32f); inventory.raycastTarget = false;
      Image inventoryInset = Surface(panel, "Inventory inset", 26f, 72f, 933f, 369f);
      inventoryInset.color = new Color(.038f, .078f, .1f, .91f); inventoryInset.raycastTarget = false;
      for (int i = 0; i < recipeLabels.Length; i++) {
        int slot = i;
        // Slot 7 lands in column 2, row 1, at x = 35 + 370 = 405 and y = 81 + 97 = 178.
        Image card = Surface(panel, "Recipe", 35 + 185 * (i % RecipeColumns), 81 + 97 * (i / RecipeColumns), 175f, 87f); card.color = new Color(.13f, .25f, .29f, .82f);
        Button button = card.gameObject.AddComponent<Button>(); button.targetGraphic = card;
        // Each lambda captures the per-iteration slot copy; capturing i would make every card see
        // its final value of 10.
        button.onClick.AddListener(() => Choose(slot));
        card.gameObject.AddComponent<RecipeInspect>().Inspect = () => Inspect(slot);
        recipeLabels[i] = Label(card.transform, "", 51f, 7f, 96f, 68f, 13); recipeIcons[i] = Surface(card.transform, "Recipe icon", 8f, 20f, 32f, 32f); recipeIcons[i].raycastTarget = false;
        progress[i] = Surface(card.transform, "Progress", 8f, 75f, 159f, 4f); progress[i].color = new Color(.32f, .8f, .87f); progress[i].raycastTarget = false;
        clear[i] = Button(card.transform, "×", 148f, 6f, 21f, 21f, () => ClearSlot(slot));
        Button multiplier = Button(card.transform, "1x", 6f, 53f, 42f, 20f, () => EditMultiplier(slot));
        // Refresh rewrites this child text with the next batch multiplier.
        multiplierLabels[i] = multiplier.GetComponentInChildren<Text>();
        multiplierLabels[i].fontSize = 12;
      }
      Label(panel, "Inputs", 42f, 285f, 90f, 65f, 17); Label(panel, "Outputs", 42f, 386f, 90f, 45f, 17);
      // Without a template, tiles get no arrows, arrows[i] stays null and SetArrows skips them.
      UIIncArrow template = FindArrowTemplate();
      for (int i = 0; i < items.Length; i++) {
        // Input tiles 0–9 sit at y 276 and 10–19 at y 327, outputs at 385. x = 137 + 82 * (i %
        // 10), so tile 13 is at (383, 327).
        int row = i < AssemblyLine.InputSlotCount ? 276 + 51 * (i / 10) : 385, count = InventorySlots / 3; Image tile = Surface(panel, "Inventory slot", 137 + 82 * (i % count), row, 63f, 45f);
        items[i] = Surface(tile.transform, "Item icon", 4f, 2f, 31f, 31f); items[i].raycastTarget = false;
        if (template != null) {
          Image arrow = Surface(tile.transform, "Proliferation arrows", 58f, 3f, 23f, 13f);
          NativeSkin.Copy(arrow, template.arrowImage); arrow.preserveAspect = true;
          arrow.rectTransform.pivot = new Vector2(1f, 1f); arrow.raycastTarget = false;
          UIIncArrow control = arrows[i] = arrow.gameObject.AddComponent<UIIncArrow>();
          // Each arrow shares the template's sprite array and starts at level 0 with its image
          // disabled.
          control.arrowImage = arrow; control.arrowArray = template.arrowArray; control.incLevel = 0; arrow.enabled = false;
        }
        counts[i] = Label(tile.transform, "", 3f, 27f, 54f, 14f, 12); counts[i].alignment = TextAnchor.MiddleRight; counts[i].color = new Color(.5f, .95f, 1f);
        counts[i].resizeTextForBestFit = true; counts[i].resizeTextMinSize = 8; counts[i].resizeTextMaxSize = 12;
      }
      footer = Label(panel, "Click a recipe slot to choose a recipe. Right-click for details.", 29f, 448f, 624f, 37f, 15);
      powerLabel = Label(panel, "", 840f, 448f, 117f, 37f, 15); powerLabel.alignment = TextAnchor.MiddleRight;
      // The editor occupies the footer's exact rectangle. It is created later, so when active it
      // draws over the footer text.
      Image editorBackground = Surface(panel, "Slot multiplier editor", 29f, 448f, 624f, 37f);
      editorBackground.color = new Color(.038f, .078f, .1f, .98f);
      multiplierEditor = editorBackground.gameObject;
      multiplierTitle = Label(editorBackground.transform, "", 8f, 0f, 232f, 37f, 15);
      Image inputField = Surface(editorBackground.transform, "Slot multiplier", 240f, 5f, 65f, 27f);
      multiplierInput = inputField.gameObject.AddComponent<InputField>();
      multiplierInput.targetGraphic = inputField;
      multiplierInput.textComponent = Label(inputField.transform, "", 6f, 0f, 53f, 27f, 15);
      multiplierInput.contentType = InputField.ContentType.IntegerNumber;
      multiplierInput.characterLimit = 4;
      Button(editorBackground.transform, "Apply", 315f, 5f, 62f, 27f, () => ApplyMultiplier(false));
      Button(editorBackground.transform, "Use default", 387f, 5f, 103f, 27f, () => ApplyMultiplier(true));
      Button(editorBackground.transform, "×", 500f, 5f, 27f, 27f, CloseMultiplier);
      multiplierEditor.SetActive(false);
    }
    /// <summary>
    /// Clicking the same slot's button again closes the editor. The field is prefilled with the
    /// slot override, or with the machine default when the override is 0.
    /// </summary>
    private void EditMultiplier(int slot) {
      if (line == null) return;
      if (editingSlot == slot) { CloseMultiplier(); return; }
      editingSlot = slot;
      multiplierTitle.text = "Slot " + (slot + 1) + " multiplier (1–" + MaxMultiplier + "x)";
      int value = line.SlotOverride(slot);
      multiplierEditor.SetActive(true);
      multiplierInput.text = (value == 0 ? line.Multiplier : value).ToString();
      multiplierInput.ActivateInputField();
    }
    /// <summary>
    /// "Use default" passes 0 to SetSlotOverride, which reads back as no override. Text such as
    /// "0", "-5" or "1500" fails the range check and leaves the editor open with the error shown in
    /// its title.
    /// </summary>
    private void ApplyMultiplier(bool useDefault) {
      if (line == null || editingSlot < 0) return;
      int value = 0;
      if (!useDefault && (!int.TryParse(multiplierInput.text, out value) || value < 1 ||
        value > MaxMultiplier)) {
        multiplierTitle.text = "Enter a value from 1 to " + MaxMultiplier;
        return;
      }
      line.SetSlotOverride(editingSlot, value); string slot = "Slot " + (editingSlot + 1);
      footer.text = useDefault ? slot + " uses the machine default." : slot + " set to " + value + "x for its next batch.";
      nextRefresh = 0f; CloseMultiplier();
    }
    /// <summary>
    /// Does nothing when the editor is already closed.
    /// </summary>
    private void CloseMultiplier() {
      if (editingSlot < 0) return;
      editingSlot = -1; multiplierEditor.SetActive(false);
    }
    internal int Multiplier => line == null ? 1 : line.Multiplier;
    /// <summary>
    /// Requires both an open editor and keyboard focus in its input field.
    /// </summary>
    internal bool EditingMultiplier => editingSlot >= 0 && multiplierInput.isFocused;
    internal void ApplyMultiplierToAllSlots(int value) {
      if (line == null) return;
      // The editor is closed so its stale per-slot value cannot be applied after the bulk change.
      line.ApplyMultiplierToAllSlots(value); CloseMultiplier();
      footer.text = "All slots set to " + value + "x for their next batch.";
      nextRefresh = 0f;
    }
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects. A candidate needs a sprite at index 1,
    /// beyond the first entry.
    /// </summary>
    private static UIIncArrow FindArrowTemplate() {
      foreach (UIIncArrow arrow in Resources.FindObjectsOfTypeAll<UIIncArrow>())
        if (arrow.arrowImage != null && arrow.arrowArray != null && arrow.arrowArray.Length > 1 &&
          arrow.arrowArray[1] != null) return arrow;
      return null;
    }
    /// <summary>
    /// Ignored while any recipe picker is open. The open line is captured in selected, so a pick
    /// that arrives after the panel moved to another line is dropped.
    /// </summary>
    private void Choose(int slot) {
      if (UIRecipePicker.isOpened) return;
      CloseMultiplier(); AssemblyLine selected = line;
      recipePickerCallback = recipe => {
        // Forgotten first, so OwnsRecipePicker stops matching once the picker has answered.
        recipePickerCallback = null;
        // Null picks and recipes the player has not unlocked change nothing.
        if (recipe == null || selected != line || !GameMain.history.RecipeUnlocked(recipe.ID)) return;
        BatchRecipe resolved = Plugin.ResolveRecipe(recipe.ID);
        if (resolved != null) {
          BatchRecipe previous = selected.Recipe(slot);
          // Picking the recipe the slot already runs leaves the slot untouched.
          if (selected.RecipeId(slot) != recipe.ID) {
            selected.SetRecipe(slot, recipe.ID, resolved, Plugin.ResolveDuration(recipe.ID));
            // Runs after SetRecipe, so the line already holds the new recipe when the old recipe's
            // items go to ReturnUnusedItems.
            ReturnSlotItems(previous);
          }
          footer.text = "Inputs show stock / delivery target. Faster recipes request larger buffers.";
          nextRefresh = 0f;
        } else footer.text = "AIO Assembler cannot run this recipe: " + recipe.name;
      };
      // The callback sits in the field before Popup, so Update can recognise this picker by its
      // onReturn and dock it.
      UIRecipePicker.Popup(new Vector2(), recipePickerCallback, RecipePickerFilter.Filter);
    }
    private bool OwnsRecipePicker(UIRecipePicker picker) {
      return recipePickerCallback != null && picker != null && picker.active &&
        ReferenceEquals(picker.onReturn, recipePickerCallback);
    }
    /// <summary>
    /// Only a picker opened by this panel is closed, but the stored callback is always forgotten.
    /// </summary>
    private void CloseOwnedRecipePicker(UIRecipePicker picker) {
      if (OwnsRecipePicker(picker)) { picker.onReturn = null; UIRecipePicker.Close(); }
      recipePickerCallback = null;
    }
    private void Inspect(int slot) {
      RecipeProto recipe = LDB.recipes.Select(line.RecipeId(slot));
      // Shows name, progress as a whole percentage and, only with power, seconds per batch.
      footer.text = recipe == null ? "This slot is empty." : recipe.name + "  |  " + line.Progress(slot).ToString("P0") + " complete" + (line.HasPower ? "  |  " + line.CycleSeconds(slot).ToString("0.##") + " s per batch at current power" : "");
    }
    /// <summary>
    /// Needs two clicks: the first arms confirmClear, the second clears. The item set is collected
    /// before ClearRecipes so the cleared recipes' ingredients can still be passed on.
    /// </summary>
    private void ClearAll() {
      if (confirmClear && line != null) {
        HashSet<int> returnable = new HashSet<int>(line.LogisticsItems()); returnable.UnionWith(line.Ingredients.Items);
        line.ClearRecipes(); Plugin.ReturnUnusedItems(line, selectedStorage, returnable); nextRefresh = 0f;
      }
      // The flag flips on every click, even when line is null, so a third click arms the clear
      // again.
      confirmClear = !confirmClear; footer.text = confirmClear ? "Click Clear Recipes again to confirm." : "All recipes cleared.";
    }
    private void ClearSlot(int slot) {
      if (line == null || line.Recipe(slot) == null) return;
      BatchRecipe previous = line.Recipe(slot);
      line.ClearRecipe(slot); ReturnSlotItems(previous);
      footer.text = "Recipe cleared. Items shared with other recipes stay in storage."; nextRefresh = 0f;
    }
    private void ReturnSlotItems(BatchRecipe recipe) {
      if (recipe == null) return;
      // Every item the recipe changed, input or output, is offered for return.
      List<int> previousItems = new List<int>(recipe.Changes.Length);
      foreach (BatchRecipe.IngredientChange change in recipe.Changes) previousItems.Add(change.Item);
      Plugin.ReturnUnusedItems(line, selectedStorage, previousItems);
    }

    internal void Update() {
      UIRoot ui = UIRoot.instance; UIGame game = ui == null ? null : ui.uiGame;
      UIRecipePicker picker = game == null ? null : game.recipePicker;
      UIStorageWindow storageWindow = game == null ? null : game.storageWindow;
      PlanetFactory factory = storageWindow == null ? null : storageWindow.factory;
      StorageComponent[] storages = factory == null ? null : factory.factoryStorage.storagePool;
      // A storage is chosen only while the window is active and its storageId is from 1 to
      // storagePool.Length - 1; otherwise it stays null.
      StorageComponent storage = storageWindow != null && storageWindow.active && storages != null && storageWindow.storageId > 0 && storageWindow.storageId < storages.Length ? storages[storageWindow.storageId] : null;
      AssemblyLine candidate = plugin.Open(factory, storage);
      // With no line, every native change is undone and the overlay is hidden; the same path runs
      // for closed windows and plain storage boxes.
      if (candidate == null) {
        CloseMultiplier();
        RestoreNative(); RestoreStoragePosition(); CloseOwnedRecipePicker(picker);
        if (root != null) root.SetActive(false);
        line = null; selectedStorage = null; return;
      }
      if (root == null) Create(game);
      selectedStorage = storage;
      // A different line resets per-line UI state, shows storage again and forces a repaint.
      if (!ReferenceEquals(line, candidate)) {
        CloseMultiplier();
        CloseOwnedRecipePicker(picker);
        line = candidate; showStorage = true; confirmClear = false; nextRefresh = 0f;
      }
      root.SetActive(true);
      if (showStorage) {
        RestoreNative();
        // The position is captured only when a new window is docked, so the restore writes back
        // its pre-dock spot rather than a docked one.
        if (!ReferenceEquals(dockedStorage, storageWindow.windowTrans)) {
          RestoreStoragePosition(); dockedStorage = storageWindow.windowTrans;
          storagePosition = dockedStorage.anchoredPosition;
        }
        Dock(dockedStorage, false);
      } else { RestoreStoragePosition(); HideNative(storageWindow.windowTrans); }
      if (OwnsRecipePicker(picker)) Dock(picker.pickerTrans, true);
      else recipePickerCallback = null;
      if (Time.unscaledTime < nextRefresh) return;
      nextRefresh = Time.unscaledTime + .12f; Refresh(storage);
    }
    /// <summary>
    /// World corners run bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private void Dock(RectTransform window, bool right) {
      if (window == null) return;
      RectTransform parent = window.parent as RectTransform; if (parent == null) return;
      Canvas canvas = window.GetComponentInParent<Canvas>();
      Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
        ? canvas.worldCamera : null;
      panel.GetWorldCorners(corners);
      Vector2 edge = RectTransformUtility.WorldToScreenPoint(null,
        corners[right ? 2 : 1]);
      window.GetWorldCorners(corners);
      Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[1]);
      Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
      Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
      float width = Mathf.Abs(topRight.x - topLeft.x), height = Mathf.Abs(topLeft.y - bottomLeft.y);
      // The window's top-left goes 6 px beside the panel: with panel x 467.5 and window width 400,
      // left docking gives 61.5.
      float x = right ? edge.x + 6f : edge.x - 6f - width;
      // x stays within the screen width; y stays between the window's height and the screen top,
      // so the whole window stays visible.
      Vector2 requested = new Vector2(Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width)),
        Mathf.Clamp(edge.y, Mathf.Min(height, Screen.height), Screen.height));
      Vector2 current, target;
      // Both points go into parent-local space and only their difference is added, so the window's
      // pivot and anchors don't matter.
      if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, topLeft, camera, out current) &&
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, requested, camera, out target))
        window.anchoredPosition += target - current;
    }
    private void RestoreStoragePosition() {
      if (dockedStorage == null) return;
      dockedStorage.anchoredPosition = storagePosition; dockedStorage = null;
    }
    /// <summary>
    /// Only the first call saves state, so repeated calls cannot record the hidden alpha of 0. The
    /// window stays active but becomes invisible and ignores clicks.
    /// </summary>
    private void HideNative(RectTransform window) {
      if (native != null) return; native = window.GetComponent<CanvasGroup>();
      if (native == null) native = window.gameObject.AddComponent<CanvasGroup>();
      savedAlpha = native.alpha; savedRaycasts = native.blocksRaycasts;
      native.alpha = 0f; native.blocksRaycasts = false;
    }
    private void RestoreNative() {
      if (native == null) return; native.alpha = savedAlpha; native.blocksRaycasts = savedRaycasts; native = null;
    }
    /// <summary>
    /// The input and output lists keep the order items are first met across slots 0–9, with
    /// duplicates dropped. Only the first twenty inputs and ten outputs get tiles.
    /// </summary>
    private void Refresh(StorageComponent storage) {
      powerLabel.text = "Grid power " + line.PowerServed.ToString("P0");
      inputs.Clear(); outputs.Clear();
      for (int slot = 0; slot < recipeLabels.Length; slot++) {
        RecipeProto recipe = LDB.recipes.Select(line.RecipeId(slot));
        // multiplier is used for the current batch's status, while the card's button label shows
        // next.
        BatchRecipe batchRecipe = line.Recipe(slot); int multiplier = line.BatchMultiplier(slot), next = line.NextMultiplier(slot);
        multiplierLabels[slot].text = next + "x"; multiplierLabels[slot].color = line.SlotOverride(slot) == 0 ? Color.white : new Color(.5f, .95f, 1f);
        // Status precedence: empty slot, no power, missing inputs, output full, then progress with
        // the multiplier.
        string status = batchRecipe == null ? "" : !line.HasPower ? "No power" :
          NativeStorage.HasInputs(line.Ingredients, batchRecipe, multiplier) ? (!line.WaitingForSpace(slot) ?
          line.Progress(slot).ToString("P0") + " · " + multiplier + "x" : "Output full") : "Needs inputs";
        recipeLabels[slot].text = "Slot " + (slot + 1) + "\n" + (recipe == null ? "Empty" : recipe.name + "\n" + status);
        recipeIcons[slot].sprite = recipe == null ? null : recipe.iconSprite; recipeIcons[slot].enabled = recipe != null; recipeIcons[slot].color = Color.white;
        clear[slot].interactable = recipe != null;
        // The bar scales the full 159 px width by progress: 0.5 gives 79.5 px.
        progress[slot].rectTransform.sizeDelta = new Vector2(159f * line.Progress(slot), 4f);
        if (batchRecipe != null) foreach (BatchRecipe.IngredientChange change in batchRecipe.Changes) {
          if (change.Input > 0 && !inputs.Contains(change.Item)) inputs.Add(change.Item);
          if (change.Output > 0 && !outputs.Contains(change.Item)) outputs.Add(change.Item);
        }
      }
      for (int i = 0; i < items.Length; i++) {
        bool input = i < AssemblyLine.InputSlotCount; List<int> list = input ? inputs : outputs; int pos = input ? i : i - AssemblyLine.InputSlotCount;
        ItemProto item = pos < list.Count ? LDB.items.Select(list[pos]) : null;
        items[i].sprite = item == null ? null : item.iconSprite; items[i].enabled = item != null; items[i].color = Color.white;
        if (item == null) { counts[i].text = ""; SetArrows(i, 0); }
        else {
          int count; long points;
          if (input) { count = line.Ingredients.Read(item.ID, out int bufferedPoints); points = bufferedPoints; }
          else { count = NativeStorage.OutputStock(storage, item.ID, out points); }
          // The arrow level is points / count clamped to 0–10: 45 over 20 gives 2. A count of
          // 0 gives level 0 and avoids dividing by zero.
          SetArrows(i, count > 0 ? (int)Math.Max(0L, Math.Min(10L, points / count)) : 0);
          // Input tiles read "stock/target"; output tiles show only the stock.
          line.LogisticsRule(item.ID, out int target, out _, true);
          counts[i].text = input ? count + "/" + target : count.ToString();
        }
      }
    }
    /// <summary>
    /// Skips tiles without arrows and unchanged levels. Level 0 also disables the arrow image.
    /// </summary>
    private void SetArrows(int index, int level) {
      UIIncArrow arrow = arrows[index]; if (arrow == null || arrow.incLevel == level) return;
      arrow.incLevel = level; if (level == 0) arrow.arrowImage.enabled = false;
    }
    /// <summary>
    /// Native window state is restored before the overlay is destroyed.
    /// </summary>
    public void Dispose() { RestoreNative(); RestoreStoragePosition(); if (root != null) UnityEngine.Object.Destroy(root); }
  }
}
