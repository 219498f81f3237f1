/*
 * Runs whole scenarios on a test host with the plug-in loaded and checks hubs from outside. The
 * tests cover the multiplier hooks registered with HoneyIShrunkTheFactory, what dismantling and
 * pasting give back to the player's package, blueprint parameters, recipe-settings blocks and the
 * logistics queries. Most tests build hubs through Hub, then read each hub's state back through
 * Line, which looks the line up again by its storage.
 */
using System;
using Example;
using QuavaVex.HoneyIShrunkTheFactory;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    /// <summary>Jobs 10, 12, 13 and 14: other mods' calls and the building's life.</summary>
    public class BuildingTests : HostTest
    {
        StorageComponent Package => GameMain.mainPlayer.package;
        AssemblyLine Line(int entity) => Host.Plugin.Select(Host.Factory, Host.Storage(entity));
        /// <summary>
        /// Loads the plug-ins on first use. A zero in recipes leaves that slot empty, so Hub(a, 0,
        /// 0, b) fills slots 0 and 3. Each recipe id is turned into its batch and duration by the
        /// plug-in's static helpers.
        /// </summary>
        int Hub(params int[] recipes)
        {
            if (Host.Plugin == null) Host.LoadPlugins();
            int hub = Host.Place(Host.HubItem.ID);
            var line = Host.Plugin.Open(Host.Factory, Host.Storage(hub));
            for (int slot = 0; slot < recipes.Length; slot++)
                if (recipes[slot] > 0) line.SetRecipe(slot, recipes[slot], Plugin.ResolveRecipe(recipes[slot]), Plugin.ResolveDuration(recipes[slot]));
            return hub;
        }

        [Fact]
        public void HoneyIShrunkTheFactoryGetsThePanelAndBuildingMultiplierHooks()
        {
            // The hook calls below only work because HoneyPlugin is among the loaded plug-ins.
            Host.LoadPlugins(typeof(HoneyPlugin));
            int hub = Host.Place(Host.HubItem.ID), box = Host.Place(Host.StorageBox);
            // A hub reads multiplier 1 before any change, and a plain storage box reads 0.
            Assert.Equal((1, 0), (HoneyPlugin.ReadBuilding(Host.Factory, hub), HoneyPlugin.ReadBuilding(Host.Factory, box)));
            HoneyPlugin.ApplyToBuilding(Host.Factory, hub, 4);
            Assert.Equal(4, HoneyPlugin.ReadBuilding(Host.Factory, hub));
            // There is no anchor until a hub's storage window is open and a frame has run.
            Assert.Null(HoneyPlugin.PanelAnchor());

            Host.OpenStorage(hub);
            Host.Frame();
            Assert.Same(Host.Panel.transform.GetChild(0), HoneyPlugin.PanelAnchor());
            Assert.Equal(4, HoneyPlugin.PanelMultiplier());
            Line(hub).SetSlotOverride(2, 9);
            HoneyPlugin.ApplyToPanel(7);
            // Applying 7 from the panel also replaces slot 2's own override of 9.
            Assert.Equal((7, 7), (HoneyPlugin.PanelMultiplier(), Line(hub).NextMultiplier(2)));
        }

        [Fact]
        public void DismantlingAHubReturnsItsBufferToThePlayerAndDropsItsLine()
        {
            int hub = Hub(Host.SmeltIron);
            Host.Storage(hub).AddItem(Host.IronOre, 30, 0, out _);
            Host.Served = 0;
            Host.Frame();
            // Of the 30 ore, the line's buffer holds 9 after one frame.
            Assert.Equal(9, Line(hub).Ingredients.Count(Host.IronOre));

            Host.Factory.RemoveEntityWithComponents(hub);

            Assert.Equal(9, Package.GetItemCount(Host.IronOre));
            Assert.Contains((Host.IronOre, 9), UIItemup.notices);
            // Dismantling sends the 9 buffered ore to the package with a pickup notice. A save
            // afterwards is just the four bytes of an int zero, so no line is left.
            Assert.Equal(BitConverter.GetBytes(0), Host.Save());
        }

        [Fact]
        public void PastingCopiedParametersOntoAHubAppliesTheRecipesAndReturnsReplacedItems()
        {
            int from = Hub(Host.SmeltIron, 0, 0, Host.MakeGear), to = Hub(Host.SmeltCopper);
            Host.Storage(to).AddItem(Host.CopperOre, 12, 0, out _);
            var parameters = new BuildingParameters();

            Assert.True(parameters.CopyFromFactoryObject(from, Host.Factory));
            Assert.True(parameters.PasteToFactoryObject(to, Host.Factory));

            Assert.Equal((Host.SmeltIron, Host.MakeGear), (Line(to).RecipeId(0), Line(to).RecipeId(3)));
            // The 12 copper ore in the target's storage end up in the package once its recipes are
            // replaced.
            Assert.Equal(12, Package.GetItemCount(Host.CopperOre));
        }

        [Fact]
        public void ABuildingMadeFromABlueprintGetsTheUnlockedRecipes()
        {
            int from = Hub(Host.SmeltIron, 0, 0, Host.MakeGear);
            var parameters = new BuildingParameters();
            parameters.CopyFromFactoryObject(from, Host.Factory);
            int[] blueprint = null; int count = 0;
            parameters.ToParamsArray(ref blueprint, ref count);
            // The gear recipe is locked after the copy, so slot 3 of the new building must come
            // out empty while slot 0 still smelts.
            GameMain.history.recipeUnlocked.Remove(Host.MakeGear);
            int built = Host.Place(Host.HubItem.ID);

            BuildingParameters.ApplyPrebuildParametersToEntity(built, blueprint, Host.Factory);

            Assert.Equal(123, count);
            Assert.Equal((Host.SmeltIron, 0), (Line(built).RecipeId(0), Line(built).RecipeId(3)));
            Host.Storage(built).AddItem(Host.IronOre, 1, 0, out _);
            Host.Frame(40);
            Assert.Equal(1, Host.Storage(built).GetItemCount(Host.IronIngot));
        }

        [Fact]
        public void RecipeSettingsFindTheNewestBlockForTheItem()
        {
            var first = new AssemblyLine(); first.SetRecipe(0, 1, new BatchRecipe(new[] { 1 }, new[] { 1 }, new[] { 2 }, new[] { 1 }), 60);
            var older = RecipeSettings.Capture(null, 2907, first);
            var newer = RecipeSettings.Capture(older, 2907, new AssemblyLine());
            // Find gives three past 110 on the first array. Once a second block is captured for
            // the same item, it gives three past 123, so the newest block wins.
            Assert.Equal((110 + 3, 123 + 3), (RecipeSettings.Find(older, 2907), RecipeSettings.Find(newer, 2907)));
            Assert.Equal(0, newer[RecipeSettings.Find(newer, 2907)]);
            Assert.Equal(-1, RecipeSettings.Find(newer, 2908));
            // An item without a block, or a bare array of 110 ints, gives -1.
            Assert.Equal(-1, RecipeSettings.Find(new int[110], 2907));
        }

        [Fact]
        public void TheLogisticsCallsAnswerForHubsWithLinesAndNothingElse()
        {
            int hub = Hub(Host.SmeltIron), box = Host.Place(Host.StorageBox);
            StorageComponent storage = Host.Storage(hub), plain = Host.Storage(box);
            storage.AddItem(Host.IronOre, 5, 0, out _);
            Host.Served = 0;
            Host.Frame();

            Assert.Equal(new[] { Host.IronOre, Host.IronIngot }, Plugin.GetLogisticsItems(Host.Factory, storage));
            Assert.True(Plugin.GetLogisticsRule(Host.Factory, storage, Host.IronOre, out int reserve, out bool output));
            // The 4 is the buffer's nine less the five ore given to the hub, and an ingredient is
            // not an output.
            Assert.Equal((9 - 5, false), (reserve, output));
            Assert.True(Plugin.GetLogisticsRule(Host.Factory, storage, Host.IronIngot, out reserve, out output));
            Assert.Equal((0, true), (reserve, output));
            Assert.True(Plugin.GetIngredientLogisticsRule(Host.Factory, storage, Host.IronOre, out reserve, out output));
            // The ingredient rule reports the whole buffer of nine, not what is still missing.
            Assert.Equal(9, reserve);
            Plugin.WriteIngredientBuffer(Host.Factory, storage, Host.IronOre, 2, 4);
            Assert.Equal(2, Plugin.ReadIngredientBuffer(Host.Factory, storage, Host.IronOre, out int points));
            Assert.Equal(4, points);

            // A box without a line answers null, false, false and zeros.
            Assert.Null(Plugin.GetLogisticsItems(Host.Factory, plain));
            Assert.False(Plugin.GetLogisticsRule(Host.Factory, plain, Host.IronOre, out reserve, out output));
            Assert.False(Plugin.GetIngredientLogisticsRule(Host.Factory, plain, Host.IronOre, out _, out _));
            Assert.Equal((0, 0), (Plugin.ReadIngredientBuffer(Host.Factory, plain, Host.IronOre, out points), points));
        }
    }
}
