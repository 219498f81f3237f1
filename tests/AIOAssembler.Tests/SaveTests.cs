using System.IO;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    public class SaveTests
    {
        static BatchRecipe Recipe(int id) => new BatchRecipe(new[] { 1 }, new[] { 2 }, new[] { 100 + id }, new[] { 1 });

        [Fact]
        public void ALineWrittenIsReadBackWithItsSlotsBufferAndOverrides()
        {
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

            var read = AssemblyLine.Read(new BinaryReader(stream), Recipe, id => id == 7 ? 60 : 30);

            Assert.Equal(3, read.Multiplier);
            Assert.Equal(new[] { 7, 8 }, new[] { read.RecipeId(0), read.RecipeId(9) });
            Assert.Equal(10f / 60f, read.Progress(0), 5);
            Assert.Equal(12, read.SlotOverride(9));
            Assert.Equal(40, read.Ingredients.Read(1, out int points));
            Assert.Equal(90, points);
            Assert.Equal(stream.Length, stream.Position);
        }
    }
}
