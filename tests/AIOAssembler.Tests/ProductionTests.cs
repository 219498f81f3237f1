/*
 * Runs hubs through factory frames and checks their output, ingredient buffer and power demand.
 * Start loads the plug-in only if it is not yet loaded, so a test may call it twice; it places a
 * new hub each time and sets slot 0 through the same resolve calls the panel uses. Host.Served
 * sets the share of power the hub receives, and Host.PowerDemand reads what it asks for.
 */
using System.Linq;
using Example;
using QuavaVex.FastNFurious;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    /// <summary>Jobs 8 and 9: production every factory frame, and the overclock.</summary>
    public class ProductionTests : HostTest
    {
        /// <summary>
        /// Holds the hub placed by the latest Start call; earlier hubs must be saved separately, as
        /// hub1 is.
        /// </summary>
        int hub;
        StorageComponent Storage => Host.Storage(hub);

        /// <summary>Places a hub holding the items and sets the recipe on slot 0 the way the panel does.</summary>
        AssemblyLine Start(int recipe, params (int item, int count, int points)[] items)
        {
            if (Host.Plugin == null) Host.LoadPlugins();
            hub = Host.Place(Host.HubItem.ID);
            foreach (var (item, count, points) in items) Storage.AddItem(item, count, points, out _);
            var line = Host.Plugin.Open(Host.Factory, Storage);
            line.SetRecipe(0, recipe, Plugin.ResolveRecipe(recipe), Plugin.ResolveDuration(recipe));
            return line;
        }

        [Fact]
        public void FactoryFramesMoveIngredientsIntoTheBufferAndFinishedBatchesIntoStorage()
        {
            var line = Start(Host.SmeltIron, (Host.IronOre, 60, 0));
            // 600 ticks at 40 ticks per batch give 15 batches.
            Host.Frame(600);
            // A 60-tick recipe at the template's assemblerSpeed 15000 takes 40 ticks: 15 batches.
            Assert.Equal(15, Storage.GetItemCount(Host.IronIngot));
            // The buffer is refilled to nine batches' worth before each frame's work.
            Assert.Equal(8, line.Ingredients.Count(Host.IronOre));
            // 60 ore less 15 used and 8 in the buffer leaves 37 in storage. The demand of 9000 is
            // the work draw of one working slot.
            Assert.Equal(60 - 15 - 8, Storage.GetItemCount(Host.IronOre));
            Assert.Equal(9000, Host.PowerDemand(hub));
        }

        [Theory]
        [InlineData(0.5f, 7)]
        [InlineData(0.05f, 0)]
        public void ProgressFollowsTheServedPowerAndStopsBelowATenth(float served, int ingots)
        {
            Start(Host.SmeltIron, (Host.IronOre, 60, 0));
            Host.Served = served;
            Host.Frame(600);
            Assert.Equal(ingots, Storage.GetItemCount(Host.IronIngot));
        }

        [Fact]
        public void AHubWithoutAPowerConsumerDoesNotRun()
        {
            var line = Start(Host.SmeltIron, (Host.IronOre, 60, 0));
            // A powerConId of 0 leaves the hub with no power consumer, so HasPower is false and
            // nothing is made.
            Host.Factory.entityPool[hub].powerConId = 0;
            Host.Frame(120);
            Assert.Equal(0, Storage.GetItemCount(Host.IronIngot));
            Assert.False(line.HasPower);
        }

        [Fact]
        public void DemandIsTheIdleDrawWhileNoSlotCanWorkAndWorkDrawPerWorkingSlot()
        {
            // Slot 0 smelts iron but only copper ore is stored, so no slot can work and demand is
            // the idle 300.
            var line = Start(Host.SmeltIron, (Host.CopperOre, 10, 0));
            Host.Frame();
            Assert.Equal(300, Host.PowerDemand(hub));
            // Copper smelting on slot 1 plus iron ore lets both slots work: 2 × 9000 = 18000.
            line.SetRecipe(1, Host.SmeltCopper, Plugin.ResolveRecipe(Host.SmeltCopper), Plugin.ResolveDuration(Host.SmeltCopper));
            Storage.AddItem(Host.IronOre, 10, 0, out _);
            Host.Frame();
            Assert.Equal(18000, Host.PowerDemand(hub));
        }

        [Theory]
        [InlineData("eight stacks of the output")]
        [InlineData("no room")]
        public void ABatchWhoseOutputDoesNotFitWaitsAndConsumesNothing(string fill)
        {
            var line = Start(Host.SmeltIron, (Host.IronOre, 100, 0));
            // The "no room" case fills storage with copper ore, and the other case adds 800
            // ingots. Either way the buffer stays at its full 9 ore, nothing is consumed, and slot
            // 0 waits for space.
            Storage.AddItem(fill == "no room" ? Host.CopperOre : Host.IronIngot, fill == "no room" ? 9900 : 800, 0, out _);
            int ingots = Storage.GetItemCount(Host.IronIngot);
            Host.Frame(120);
            Assert.Equal(ingots, Storage.GetItemCount(Host.IronIngot));
            Assert.Equal(9, line.Ingredients.Count(Host.IronOre));
            Assert.True(line.WaitingForSpace(0));
        }

        [Fact]
        public void ProliferatedInputsSpeedUpASpeedUpRecipe()
        {
            // The first hub gets plain inputs. The second gets 800 points over 200 iron and 400
            // over 100 copper, four points per unit each, and makes 40 circuits to the first's 20
            // in 400 frames.
            Start(Host.MakeCircuit, (Host.IronIngot, 200, 0), (Host.CopperIngot, 100, 0));
            int hub1 = hub;
            // Four points per unit: level 4 doubles the speed.
            Start(Host.MakeCircuit, (Host.IronIngot, 200, 800), (Host.CopperIngot, 100, 400));
            Host.Frame(400);
            Assert.Equal(20, Host.Storage(hub1).GetItemCount(Host.Circuit));
            Assert.Equal(40, Storage.GetItemCount(Host.Circuit));
        }

        [Theory]
        [InlineData(3, 3)]
        [InlineData(50, 20)]
        public void TheOverclockOfFastNFuriousClampedToTwentyIsTheLeastBatchMultiplier(int overclock, int perBatch)
        {
            // The smelting multiplier is set before FastNFurious loads. 3 is used as is, and 50 is
            // clamped to 20.
            PluginConfig.Multipliers[ERecipeType.Smelt] = overclock;
            try
            {
                Host.LoadPlugins(typeof(FastNFuriousPlugin));
                var line = Start(Host.SmeltIron, (Host.IronOre, 4, 0));
                Host.Frame(60);
                // Four ore make four batches, so 12 ingots at 3 and 80 at the clamp. Clearing
                // Multipliers in finally keeps the static setting out of later tests.
                Assert.Equal(4 * perBatch, Storage.GetItemCount(Host.IronIngot));
                Assert.Equal(perBatch, line.NextMultiplier(0));
            }
            finally { PluginConfig.Multipliers.Clear(); }
        }
    }
}
