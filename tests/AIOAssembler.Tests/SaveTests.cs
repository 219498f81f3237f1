/*
 * Checks save and load. SaveTests round-trips an AssemblyLine through Write and Read without any
 * game. PluginSaveTests uses Host.Save and Host.Load to check the plug-in's save data as a whole,
 * older format versions, corrupt input and IntoOtherSave. Its Save helper writes save bytes by
 * hand in the layout that Load is expected to accept.
 */
using System.IO;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Gives each recipe ID a distinct BatchRecipe and serves as Read's lookup from stored IDs.
        /// </summary>
        static BatchRecipe Recipe(int id) => new BatchRecipe(new[] { 1 }, new[] { 2 }, new[] { 100 + id }, new[] { 1 });

        [Fact]
        public void ALineWrittenIsReadBackWithItsSlotsBufferAndOverrides()
        {
            // Sets a multiplier of 3, recipes on slots 0 and 9 with durations 60 and 30, an
            // override on slot 9, and 40 of item 1 with 90 points in the buffer. It then advances
            // 10 ticks with empty dictionaries.
            var line = new AssemblyLine();
            line.SetMultiplier(3);
            line.SetRecipe(0, 7, Recipe(7), 60);
            line.SetRecipe(9, 8, Recipe(8), 30);
            line.SetSlotOverride(9, 12);
            line.Ingredients.Set(1, 40, 90);
            line.Advance(10, new System.Collections.Generic.Dictionary<int, int>(), new System.Collections.Generic.Dictionary<int, int>());
            var stream = new MemoryStream();
            line.Write(new BinaryWriter(stream));
            stream.Position = 0;

            // The duration lookup returns 60 for recipe 7 and 30 otherwise, matching what was set.
            var read = AssemblyLine.Read(new BinaryReader(stream), Recipe, id => id == 7 ? 60 : 30);

            Assert.Equal(3, read.Multiplier);
            Assert.Equal(new[] { 7, 8 }, new[] { read.RecipeId(0), read.RecipeId(9) });
            // 10 of slot 0's 60 ticks read back as 1/6.
            Assert.Equal(10f / 60f, read.Progress(0), 5);
            Assert.Equal(12, read.SlotOverride(9));
            Assert.Equal(40, read.Ingredients.Read(1, out int points));
            Assert.Equal(90, points);
            // The reader must stop exactly where the writer ended.
            Assert.Equal(stream.Length, stream.Position);
        }
    }
}

namespace QuavaVex.AIOAssembler.Tests
{
    using System;
    using Example;

    /// <summary>Job 11: the save system's Export, Import and IntoOtherSave.</summary>
    public class PluginSaveTests : HostTest
    {
        int hub;
        AssemblyLine Line => Host.Plugin.Select(Host.Factory, Host.Storage(hub));
        void Start()
        {
            Host.LoadPlugins();
            hub = Host.Place(Host.HubItem.ID);
        }

        [Fact]
        public void ASaveRoundTripsEveryLineAndLoadedLinesRunOn()
        {
            // Ore, two slots, a multiplier and an override are set up and run 50 frames before
            // saving, so the save holds progress and buffer contents.
            Start();
            Host.Storage(hub).AddItem(Host.IronOre, 30, 0, out _);
            var line = Host.Plugin.Open(Host.Factory, Host.Storage(hub));
            line.SetRecipe(0, Host.SmeltIron, Plugin.ResolveRecipe(Host.SmeltIron), 60);
            line.SetRecipe(4, Host.MakeGear, Plugin.ResolveRecipe(Host.MakeGear), 60);
            line.SetMultiplier(2);
            line.SetSlotOverride(4, 5);
            Host.Frame(50);
            var save = Host.Save();

            Restart();
            Start();
            Host.Load(save);

            // Saving right after loading must give the same bytes. More ore and 60 frames must
            // then raise the output, so loaded lines keep running.
            Assert.Equal(save, Host.Save());
            int ingots = Host.Storage(hub).GetItemCount(Host.IronIngot);
            Host.Storage(hub).AddItem(Host.IronOre, 10, 0, out _);
            Host.Frame(60);
            Assert.True(Host.Storage(hub).GetItemCount(Host.Gear) + Host.Storage(hub).GetItemCount(Host.IronIngot) > ingots);
        }

        /// <summary>
        /// Writes the line count and a key with PlanetId in the high 32 bits and 1 in the low. Then
        /// come version, 1 and cursor, followed by 8 slots for versions below 3 and 10 otherwise,
        /// each as recipe, progress and 1. Only slot 0 holds iron smelting at progress 30. From
        /// version 2 on, one buffer entry of 3 iron ore with 0 points follows.
        /// </summary>
        static byte[] Save(int version, int cursor = 0, int count = 1)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(count);
            writer.Write(((long)Host.PlanetId << 32) | 1);
            writer.Write(version); writer.Write(1); writer.Write(cursor);
            for (int i = 0; i < (version < 3 ? 8 : 10); i++) { writer.Write(i == 0 ? Host.SmeltIron : 0); writer.Write(i == 0 ? 30 : 0); writer.Write(1); }
            if (version >= 2) { writer.Write(1); writer.Write(Host.IronOre); writer.Write(3); writer.Write(0); }
            return stream.ToArray();
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void OlderSaveVersionsStillLoadAndRun(int version)
        {
            Start();
            Host.Load(Save(version));
            // Progress 30 of 60 ticks reads as 0.5. Five more ore and 20 frames finish that half
            // batch at 40 ticks per batch, giving 1 ingot.
            Assert.Equal(Host.SmeltIron, Line.RecipeId(0));
            Assert.Equal(0.5f, Line.Progress(0));
            Assert.Equal(version >= 2 ? 3 : 0, Line.Ingredients.Count(Host.IronOre));
            Host.Storage(hub).AddItem(Host.IronOre, 5, 0, out _);
            Host.Frame(20);
            Assert.Equal(1, Host.Storage(hub).GetItemCount(Host.IronIngot));
        }

        [Theory]
        [InlineData("count")]
        [InlineData("version")]
        [InlineData("cursor")]
        [InlineData("truncated")]
        public void CorruptDataThrowsAndLeavesTheMachinesAsTheyWere(string fault)
        {
            Start();
            Host.Load(Save(3));
            var before = Host.Save();
            // A count of -1, an unknown version 5, a cursor of 8 in a version 2 save, or the last
            // 4 bytes cut off must each make Load throw. The saved state must stay as it was.
            var corrupt = fault == "count" ? Save(3, count: -1) : fault == "version" ? Save(5) : fault == "cursor" ? Save(2, cursor: 8) : Save(3)[..^4];
            Assert.ThrowsAny<SystemException>(() => Host.Load(corrupt));
            Assert.Equal(before, Host.Save());
        }

        [Fact]
        public void ASaveWithoutTheModsDataEmptiesTheMachines()
        {
            Start();
            Host.Load(Save(3));
            // After IntoOtherSave the save is only a zero count as four bytes: no lines remain.
            Host.Plugin.IntoOtherSave();
            Assert.Equal(BitConverter.GetBytes(0), Host.Save());
        }
    }
}
