using System;
using System.IO;
using Example;
using Xunit;

// Harmony's patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaVex.AIOAssembler.Tests
{
    /// <summary>A fresh game and config folder for each test; the plug-in is unloaded after it.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "aio-tests-" + Guid.NewGuid().ToString("N"));
        protected Host Host;
        protected HostTest() { Host = new Host(ConfigFolder); }
        /// <summary>Unloads, then boots the game again with the same config folder.</summary>
        protected void Restart() { Host.Dispose(); Host = new Host(ConfigFolder); }
        public void Dispose()
        {
            Host.Dispose();
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
