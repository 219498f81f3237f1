/*
 * Tests loading the plug-in into a fresh Host. They cover registering the hub item, model, recipe,
 * tech and strings at free IDs, keeping those IDs across a Restart through the config folder, the
 * refusals that leave nothing patched, the storage descriptor built once loading finishes, and
 * unloading. Each test first changes the game's tables, the Chainloader plug-in list or the config
 * file, and only then calls Host.LoadPlugins, because registration reads that state while loading
 * runs. Whether Harmony holds patches under Plugin.Id is the shared check that the plug-in did or
 * did not hook in.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using Example;
using HarmonyLib;
using Xunit;

namespace QuavaVex.AIOAssembler.Tests
{
    /// <summary>Jobs 1, 2 and 16: load and register, the building descriptor, unload.</summary>
    public class LoadTests : HostTest
    {
        /// <summary>
        /// Marks an item ID as taken by appending a bare ItemProto with that ID. The array is
        /// rebuilt with Append and ToArray and assigned back to dataArray, so the table grows by
        /// one entry.
        /// </summary>
        static void TakeItem(int id) => LDB.items.dataArray = LDB.items.dataArray.Append(new ItemProto { ID = id }).ToArray();

        [Fact]
        public void LoadingRegistersTheBuildingAtFreeIdsThatTheConfigKeepsAcrossStarts()
        {
            // With 2907 taken before loading, the hub item is expected at 2908, the next ID up.
            TakeItem(2907);
            Host.LoadPlugins();

            Assert.Equal(2908, Host.HubItem.ID);
            Assert.Equal(669, Host.HubItem.ModelIndex);
            Assert.Equal(Host.HubItem.ID, LDB.recipes.Select(1789).Results.Single());
            Assert.NotNull(LDB.techs.Select(1989));
            Assert.Equal("AIO Assembler", LocalizationModule.Translations["AIOAssembler.Name"]);
            Assert.Contains("up to ten recipes", LocalizationModule.Translations["AIOAssembler.Description"]);
            // One log line pins all four chosen IDs in the "[Info: AIO Assembler]" format.
            Assert.Contains("[Info: AIO Assembler] AIO IDs: item 2908, model 669, recipe 1789, tech 1989", Host.Log);
            Assert.True(Harmony.HasAnyPatches(Plugin.Id));

            // Restart boots a fresh game, so 2907 is free again. Getting 2908 anyway shows that
            // the ID stored in the config folder is reused rather than searched for anew.
            Restart();
            Host.LoadPlugins();
            Assert.Equal(2908, Host.HubItem.ID);
        }

        [Theory]
        [InlineData("stored item ID taken")]
        [InlineData("stored model ID out of range")]
        [InlineData("no template model")]
        [InlineData("no radar tech")]
        public void AnUnusableIdOrAMissingTemplateBlocksRegistrationAndPatchesNothing(string cause)
        {
            // The first load on an untouched game stores its IDs in the config. After the restart
            // each case breaks one thing that the second load depends on; in the first case the
            // stored item ID 2907 is taken.
            Host.LoadPlugins();
            Restart();
            if (cause == "stored item ID taken") TakeItem(2907);
            // Appends a Registration section with ModelId = 52 to the plug-in's config file, which
            // this case treats as out of range.
            if (cause == "stored model ID out of range") File.AppendAllText(Path.Combine(ConfigFolder, Plugin.Id + ".cfg"), "[Registration]\nModelId = 52\n");
            // Giving model 456 another ID means it is no longer found at 456, which this case
            // treats as the template model.
            if (cause == "no template model") LDB.models.Select(456).ID = 9456;
            if (cause == "no radar tech") LDB.techs.dataArray = new TechProto[0];

            Host.LoadPlugins();

            // Every cause must log the block and leave no item and no patches, so a half-finished
            // registration fails this test.
            Assert.Contains(Host.Log, line => line.Contains("AIO registration blocked"));
            Assert.Null(Host.HubItem);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        }

        [Fact]
        public void TheModelIdSearchWalksDownWhenThePreferredIdIsPastTheCeiling()
        {
            // Cutting the model table to 600 entries puts the usual 669 past the ceiling; 663 is
            // what the downward walk is expected to reach.
            LDB.models.dataArray = LDB.models.dataArray.Take(600).ToArray();
            Host.LoadPlugins();
            Assert.Equal(663, Host.HubItem.ModelIndex);
        }

        [Fact]
        public void WithTheMultiplayerPluginLoadedNothingHappens()
        {
            // Listing a PluginInfo under the multiplayer GUID before loading must make the plug-in
            // do nothing at all, down to an empty log.
            Chainloader.PluginInfos["dsp.nebula-multiplayer"] = new PluginInfo();
            Host.LoadPlugins();
            Assert.Null(Host.HubItem);
            Assert.Empty(Host.Log);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        }

        [Fact]
        public void LoadingFinishedMakesTheModelsOwnDescriptorAPoweredTenByTenStorage()
        {
            Host.LoadPlugins();
            // The descriptor is read from the hub's own model. The template model's descriptor
            // must still be an assembler, so the two are separate objects.
            var desc = LDB.models.Select(Host.HubItem.ModelIndex).prefabDesc;
            Assert.True(desc.isStorage && desc.isPowerConsumer && !desc.isAssembler && !desc.multiLevel);
            // Ten columns by ten rows match the size of 100 on a placed hub checked below; 9000 is
            // the work draw per tick and 300 the idle draw.
            Assert.Equal((10, 10, 9000L, 300L), (desc.storageCol, desc.storageRow, desc.workEnergyPerTick, desc.idleEnergyPerTick));
            Assert.True(LDB.models.Select(Host.TemplateModel).prefabDesc.isAssembler);
            Assert.Equal(100, Host.Storage(Host.Place(Host.HubItem.ID)).size);
        }

        [Fact]
        public void ADescriptorSharedWithTheTemplateIsRefused()
        {
            // Share runs on onLoadingFinished and makes model 669 use the template's descriptor
            // object. It is removed in finally because the event is static and would otherwise
            // fire in later tests.
            void Share() => LDB.models.Select(669).prefabDesc = LDB.models.Select(Host.TemplateModel).prefabDesc;
            ProtoRegistry.onLoadingFinished += Share;
            try { Host.LoadPlugins(); } finally { ProtoRegistry.onLoadingFinished -= Share; }

            // The error is logged and the template stays an assembler that is not storage, so no
            // storage or power settings were written into the shared descriptor.
            Assert.Contains("[Error: AIO Assembler] AIO Assembler could not initialize its independent power descriptor.", Host.Log);
            Assert.True(LDB.models.Select(Host.TemplateModel).prefabDesc.isAssembler);
            Assert.False(LDB.models.Select(Host.TemplateModel).prefabDesc.isStorage);
        }

        [Fact]
        public void UnloadingRemovesTheHookRestoresTheWindowAndTheStaticCallsGoInert()
        {
            // Sets up the loaded state: a hub's storage is open, its native window is hidden
            // through the panel's Storage button, and GetLogisticsItems returns a value.
            Host.LoadPlugins();
            int hub = Host.Place(Host.HubItem.ID);
            Host.OpenStorage(hub);
            Host.Frame();
            Host.Click(Host.PanelButtons("Storage")[0]);
            Host.Frame();
            var window = Host.UI.storageWindow.windowTrans.GetComponent<UnityEngine.CanvasGroup>();
            Assert.Equal(0f, window.alpha);
            Assert.NotNull(Plugin.GetLogisticsItems(Host.Factory, Host.Storage(hub)));

            // Destroying the loader object is how this test unloads the plug-in.
            UnityEngine.Object.Destroy(Host.Loader);

            // After the unload the native window is visible again, the panel is gone, patches are
            // removed and the static call returns null.
            Assert.Equal(1f, window.alpha);
            Assert.Null(Host.Panel);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
            Assert.Null(Plugin.GetLogisticsItems(Host.Factory, Host.Storage(hub)));
            // Running FinishLoading again must add no log line, so nothing from the plug-in still
            // reacts to loading finishing.
            int logged = Host.Log.Count;
            ProtoRegistry.FinishLoading();
            Assert.Equal(logged, Host.Log.Count);
        }
    }
}
