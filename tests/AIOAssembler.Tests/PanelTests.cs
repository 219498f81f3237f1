/*
 * Drives a hub's panel the way a player would: clicks on buttons found by label through
 * Host.Click, UI updates through Host.Frame, and assertions on the panel's texts, the native
 * storage window, the recipe picker and the hub's AssemblyLine. The constructor loads the plug-in,
 * places one hub, opens its storage and runs a frame, so every test starts with the panel shown.
 * Line is fetched through Host.Plugin.Select on each access, so it reads the hub's current state.
 * Most actions need a frame before their effect shows; assertions placed straight after a click
 * check what happens without one.
 */
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    /// <summary>Jobs 3 to 7 and 15: the panel over a hub's storage window, driven by clicks and frames.</summary>
    public class PanelTests : HostTest
    {
        /// <summary>
        /// The ID Host.Place returned for the hub the constructor placed.
        /// </summary>
        readonly int hub;
        StorageComponent Storage => Host.Storage(hub);
        AssemblyLine Line => Host.Plugin.Select(Host.Factory, Storage);
        /// <summary>
        /// The main player's inventory, where items taken out of a cleared or replaced slot are
        /// expected to land.
        /// </summary>
        StorageComponent Package => GameMain.mainPlayer.package;

        public PanelTests()
        {
            Host.LoadPlugins();
            hub = Host.Place(Host.HubItem.ID);
            Host.OpenStorage(hub);
            Host.Frame();
        }
        /// <summary>
        /// Turns a RectTransform into a world-space Rect. GetWorldCorners fills bottom-left,
        /// top-left, top-right and bottom-right in that order, so corner 0 gives the position and
        /// corner 2 minus corner 0 gives the size. For example, corners (10,20) and (110,70) give x
        /// 10, y 20, width 100, height 50.
        /// </summary>
        static Rect World(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return new Rect(corners[0], corners[2] - corners[0]);
        }
        /// <summary>
        /// The panel's first child is the window whose edges are measured against the storage
        /// window and the screen.
        /// </summary>
        RectTransform PanelWindow => (RectTransform)Host.Panel.transform.GetChild(0);
        RectTransform StorageWindow => Host.UI.storageWindow.windowTrans;
        /// <summary>
        /// The CanvasGroup on the native window shows whether it is hidden, through alpha and
        /// blocksRaycasts.
        /// </summary>
        CanvasGroup Native => StorageWindow.GetComponent<CanvasGroup>();
        /// <summary>
        /// Slot numbers in card texts start at one, so Card(0) is the text that begins "Slot 1\n".
        /// </summary>
        string Card(int slot) => Host.PanelTexts.First(text => text.StartsWith("Slot " + (slot + 1) + "\n"));
        /// <summary>
        /// Opens the picker from the slot's Recipe button, picks through the native picker and
        /// asserts the pick was accepted. It then runs a frame so the card shows the new recipe.
        /// </summary>
        void Choose(int slot, int recipe)
        {
            Host.Click(Host.PanelButtons("Recipe")[slot]);
            Assert.True(Host.UI.recipePicker.Pick(LDB.recipes.Select(recipe)));
            Host.Frame();
        }
        /// <summary>The card's "×": the title bar's comes first.</summary>
        void Clear(int slot) { Host.Click(Host.PanelButtons("×")[slot + 1]); Host.Frame(); }

        [Fact]
        public void OpeningAHubShowsThePanelWithTheStorageWindowDockedBesideIt()
        {
            // Ten Recipe buttons, one per slot, and thirty "Inventory slot" images are expected.
            Assert.True(Host.Panel.activeSelf);
            Assert.Equal(10, Host.PanelButtons("Recipe").Length);
            Assert.Equal(30, Host.Panel.GetComponentsInChildren<Image>().Count(image => image.name == "Inventory slot"));
            Assert.Contains(Host.PanelTexts, text => text.StartsWith("Grid power"));
            // Docking puts the storage window's right edge 6 units left of the panel's left edge,
            // with their top edges level.
            Rect panel = World(PanelWindow), window = World(StorageWindow);
            Assert.Equal(panel.xMin - 6, window.xMax);
            Assert.Equal(panel.yMax, window.yMax);

            // The Storage button toggles the native window: the first click hides it and makes it
            // ignore the pointer, and the second restores both. It stays docked throughout.
            Host.Click(Host.PanelButtons("Storage")[0]);
            Host.Frame();
            Assert.Equal((0f, false), (Native.alpha, Native.blocksRaycasts));
            Host.Click(Host.PanelButtons("Storage")[0]);
            Host.Frame();
            Assert.Equal((1f, true), (Native.alpha, Native.blocksRaycasts));
            Assert.Equal(panel.xMin - 6, World(StorageWindow).xMax);

            // Index 0 is the title bar's ×. It closes the storage window and the panel, and the
            // window goes back to (-300, 0).
            Host.Click(Host.PanelButtons("×")[0]);
            Host.Frame();
            Assert.False(Host.UI.storageWindow.active);
            Assert.False(Host.Panel.activeSelf);
            Assert.Equal(new Vector2(-300, 0), StorageWindow.anchoredPosition);
        }

        [Fact]
        public void OpeningAPlainStorageBoxHidesThePanelAndRestoresTheNativeWindow()
        {
            // The native window is hidden first, so opening a plain storage box must undo the
            // hiding as well as the docking.
            Host.Click(Host.PanelButtons("Storage")[0]);
            Host.Frame();
            Host.OpenStorage(Host.Place(Host.StorageBox));
            Host.Frame();
            Assert.False(Host.Panel.activeSelf);
            Assert.Equal(1f, Native.alpha);
            Assert.Equal(new Vector2(-300, 0), StorageWindow.anchoredPosition);
        }

        [Fact]
        public void DraggingTheTitleBarKeepsThePanelOnScreen()
        {
            // The title bar is the panel's only drag handler. A huge drag each way must still
            // leave the whole panel inside the screen.
            var title = Host.Panel.GetComponentsInChildren<IDragHandler>().Single();
            foreach (var delta in new[] { new Vector2(5000, 5000), new Vector2(-9999, -9999) })
            {
                title.OnDrag(new PointerEventData { delta = delta });
                var panel = World(PanelWindow);
                Assert.True(panel.xMin >= 0 && panel.yMin >= 0 && panel.xMax <= Screen.width && panel.yMax <= Screen.height);
            }
        }

        [Fact]
        public void PickingARecipeInTheNativePickerFillsTheSlot()
        {
            // The picker opens on the click itself. After a frame its left edge sits 6 units right
            // of the panel.
            Host.Click(Host.PanelButtons("Recipe")[0]);
            Assert.True(UIRecipePicker.isOpened);
            Host.Frame();
            Assert.Equal(World(PanelWindow).xMax + 6, World(Host.UI.recipePicker.pickerTrans).xMin);
            // Plastic is refused because it is a recipe of another kind, and smelting iron is
            // accepted into slot 0.
            Assert.False(Host.UI.recipePicker.Pick(LDB.recipes.Select(Host.MakePlastic)));
            Assert.True(Host.UI.recipePicker.Pick(LDB.recipes.Select(Host.SmeltIron)));
            Choose(1, Host.MakeGear);

            Assert.True(RecipePickerFilter.Installed);
            Assert.Equal((Host.SmeltIron, Host.MakeGear), (Line.RecipeId(0), Line.RecipeId(1)));
            Assert.StartsWith("Slot 1\nIron ingot\n", Card(0));
        }

        [Fact]
        public void ALockedPickOrARecipeOfAnotherKindChangesNothing()
        {
            // With gear locked the pick is ignored. Calling onReturn directly with Plastic skips
            // the picker's own choice, so the refusal and its message must come from the panel's
            // handler.
            GameMain.history.recipeUnlocked.Remove(Host.MakeGear);
            Host.Click(Host.PanelButtons("Recipe")[0]);
            Host.UI.recipePicker.Pick(LDB.recipes.Select(Host.MakeGear));
            Host.Click(Host.PanelButtons("Recipe")[0]);
            Host.UI.recipePicker.onReturn(LDB.recipes.Select(Host.MakePlastic));
            Host.Frame();

            Assert.Equal(0, Line.RecipeId(0));
            Assert.Contains("AIO Assembler cannot run this recipe: Plastic", Host.PanelTexts);
        }

        [Fact]
        public void APickThatComesBackAfterAnotherHubWasOpenedIsDropped()
        {
            // Captures the picker's callback while this hub's picker is open. Opening another hub
            // closes the picker, and the late call must leave slot 0 of the first line empty,
            // whether read through the earlier reference or freshly.
            var first = Line;
            Host.Click(Host.PanelButtons("Recipe")[0]);
            var pick = Host.UI.recipePicker.onReturn;
            Host.OpenStorage(Host.Place(Host.HubItem.ID));
            Host.Frame();
            Assert.False(UIRecipePicker.isOpened);

            pick(LDB.recipes.Select(Host.SmeltIron));

            Assert.Equal((0, 0), (first.RecipeId(0), Line.RecipeId(0)));
        }

        [Fact]
        public void AReplacedRecipesItemsThatNoRecipeUsesGoToThePlayer()
        {
            // Choosing iron smelting pulls 9 of the 30 ore into the buffer.
            Storage.AddItem(Host.IronOre, 30, 0, out _);
            Storage.AddItem(Host.IronIngot, 10, 0, out _);
            Choose(0, Host.SmeltIron);
            Assert.Equal(9, Line.Ingredients.Count(Host.IronOre));

            // Gear uses no ore, so all 30 ore end in the package. Ingots are a gear input and stay
            // split between storage and buffer, still 10 in all.
            Choose(0, Host.MakeGear);

            Assert.Equal(30, Package.GetItemCount(Host.IronOre));
            Assert.Equal(0, Line.Ingredients.Count(Host.IronOre) + Storage.GetItemCount(Host.IronOre));
            Assert.Equal(10, Storage.GetItemCount(Host.IronIngot) + Line.Ingredients.Count(Host.IronIngot));
        }

        [Fact]
        public void ClearingASlotReturnsItsOwnItemsAndKeepsAnInputThatAnotherSlotSharesInStorageAndInTheBuffer()
        {
            // Gear and circuit share iron ingots. Setting Served to 0 halts production, so the
            // frame only fills the buffer and the counts stay still for comparison.
            Storage.AddItem(Host.IronIngot, 50, 0, out _);
            Storage.AddItem(Host.CopperIngot, 20, 0, out _);
            Choose(0, Host.MakeGear);
            Choose(1, Host.MakeCircuit);
            Host.Served = 0;
            Host.Frame();
            int stored = Storage.GetItemCount(Host.IronIngot), buffered = Line.Ingredients.Count(Host.IronIngot);

            // Clearing the circuit slot leaves iron where it was, because gear still uses it.
            // Copper, used by nothing else, goes to the package: all 20.
            Clear(1);

            Assert.Equal((stored, buffered), (Storage.GetItemCount(Host.IronIngot), Line.Ingredients.Count(Host.IronIngot)));
            Assert.Equal(0, Package.GetItemCount(Host.IronIngot));
            Assert.Equal(20, Package.GetItemCount(Host.CopperIngot));
            Assert.Equal(0, Line.RecipeId(1));
            Assert.Contains("Recipe cleared. Items shared with other recipes stay in storage.", Host.PanelTexts);
        }

        [Fact]
        public void ClearRecipesClearsEverySlotOnTheSecondClick()
        {
            Storage.AddItem(Host.IronOre, 20, 0, out _);
            Storage.AddItem(Host.IronIngot, 10, 0, out _);
            Choose(0, Host.SmeltIron);
            Choose(1, Host.MakeGear);
            // The first click only asks for confirmation; both slots stay set.
            Host.Click(Host.PanelButtons("Clear Recipes")[0]);
            Assert.Equal(2, Line.ConfiguredSlots);
            Assert.Contains("Click Clear Recipes again to confirm.", Host.PanelTexts);

            // The second click clears both slots and returns their inputs: 20 ore and 10 ingots
            // reach the package.
            Host.Click(Host.PanelButtons("Clear Recipes")[0]);

            Assert.Equal(0, Line.ConfiguredSlots);
            Assert.Equal((20, 10), (Package.GetItemCount(Host.IronOre), Package.GetItemCount(Host.IronIngot)));
            Assert.Contains("All recipes cleared.", Host.PanelTexts);
        }

        [Fact]
        public void TheSlotMultiplierEditorSetsAndClearsTheSlotOverride()
        {
            Choose(0, Host.SmeltIron);
            var field = Host.Panel.GetComponentsInChildren<InputField>(true).Single();
            // The "1x" button opens the editor filled with the current value, 1.
            Host.Click(Host.PanelButtons("1x")[0]);
            Assert.Equal("1", field.text);
            field.text = "25";
            Host.Click(Host.PanelButtons("Apply")[0]);
            Host.Frame();
            // Applying 25 sets the slot override and relabels the button "25x".
            Assert.Equal(25, Line.SlotOverride(0));
            Assert.Equal("25x", Host.PanelButtons("1x")[0].GetComponentInChildren<Text>().text);

            Host.Click(Host.PanelButtons("1x")[0]);
            // "Use default" sets the override back to 0, meaning none, and the label returns to
            // "1x".
            Host.Click(Host.PanelButtons("Use default")[0]);
            Host.Frame();
            Assert.Equal(0, Line.SlotOverride(0));
            Assert.Equal("1x", Host.PanelButtons("1x")[0].GetComponentInChildren<Text>().text);
        }

        [Theory]
        [InlineData("1500")]
        [InlineData("0")]
        [InlineData("abc")]
        public void AMultiplierOutOfRangeShowsTheErrorAndKeepsTheEditorOpen(string typed)
        {
            // 1500 is above 1000, 0 is below 1 and "abc" is not a number; each is refused with the
            // message. The editor stays open and the override stays 0.
            Host.Click(Host.PanelButtons("1x")[0]);
            Host.Panel.GetComponentsInChildren<InputField>(true).Single().text = typed;
            Host.Click(Host.PanelButtons("Apply")[0]);
            Assert.Contains("Enter a value from 1 to 1000", Host.PanelTexts);
            Assert.True(Host.PanelButtons("Apply")[0].isActiveAndEnabled);
            Assert.Equal(0, Line.SlotOverride(0));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RightClickingACardShowsTheRecipeItsProgressAndWithPowerTheTimePerBatch(bool powered)
        {
            // Choose runs one frame, so 20 frames pass in all. That is half of the 40 ticks a
            // batch takes at full power, hence 50 % complete. 40 ticks at 60 ticks per second
            // gives the 0.67 s shown.
            Storage.AddItem(Host.IronOre, 5, 0, out _);
            Host.Served = powered ? 1 : 0;
            Choose(0, Host.SmeltIron);
            Host.Frame(19);
            Host.Click(Host.PanelButtons("Recipe")[0], PointerEventData.InputButton.Right);
            string footer = Host.PanelTexts.Single(text => text.StartsWith("Iron ingot  |  "));
            // The expected percentage uses the same "P0" format as the panel text, so culture
            // spacing matches. Without power it reads 0 % and has no time part.
            Assert.StartsWith("Iron ingot  |  " + (powered ? 0.5f : 0f).ToString("P0") + " complete", footer);
            Assert.Equal(powered, footer.EndsWith("  |  0.67 s per batch at current power"));
        }

        [Theory]
        [InlineData("No power")]
        [InlineData("Needs inputs")]
        [InlineData("Output full")]
        public void TheCardShowsWhySlotStops(string status)
        {
            // Needs inputs comes from no ore, Output full from eight stacks of ingots, and No
            // power from Served 0. After 60 frames the card's third line is the status.
            Storage.AddItem(Host.IronOre, status == "Needs inputs" ? 0 : 100, 0, out _);
            if (status == "Output full") Storage.AddItem(Host.IronIngot, 800, 0, out _);
            if (status == "No power") Host.Served = 0;
            Choose(0, Host.SmeltIron);
            Host.Frame(60);
            Assert.Equal("Slot 1\nIron ingot\n" + status, Card(0));
        }

        [Fact]
        public void ThePanelUnderThePointerOrAFocusedMultiplierFieldHoldsBackGameInput()
        {
            var panel = World(PanelWindow);
            // A pointer inside the panel's top-left corner is expected to set the three GUI flags
            // after two frames, and a pointer just outside it to clear onGUI.
            Input.mousePosition = new Vector3(panel.xMin + 10, panel.yMax - 10);
            Host.Frame(2);
            Assert.True(VFInput.onGUI && VFInput.onGUIOperate && VFInput.inScrollView);
            Assert.False(VFInput.inputing);
            Input.mousePosition = new Vector3(panel.xMin - 10, panel.yMax - 10);
            Host.Frame();
            Assert.False(VFInput.onGUI);

            // Opening the multiplier editor focuses its field, which is expected to set inputing.
            Host.Click(Host.PanelButtons("1x")[0]);
            Host.Frame();
            Assert.True(VFInput.inputing);
        }
    }
}
