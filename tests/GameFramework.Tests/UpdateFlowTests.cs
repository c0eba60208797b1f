/*
 * Tests AppUpdateMgr's launch and update flow through its coroutines and events, observing the
 * results in PlayerPrefs keys, persistentDataPath and a local server. A test creates the manager
 * and, where needed, points it at the server with StartServer. It then runs SyncAssetManifest,
 * CheckAppState and CheckAssetUpdate in that order. Events carry the outcomes: an unavailability
 * reason, an upgrade URL, the size of an asset update, download progress and completion. The asset
 * update pauses until DecidToDownloadAssetUpdate is set, and a failed patch leaves the old file in
 * place and is reported on the console.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Xunit;

namespace GameFramework.Tests
{
    public class UpdateFlowTests : EngineTest
    {
        /// <summary>
        /// These settings let the app go on: the latest version equals GameConfig.Version, and no
        /// region has an unavailability reason.
        /// </summary>
        private const string Available = "{\"LatestVersion\":\"1.0.0\",\"UpgradeUrl\":\"market://details?id=demo\",\"Unavailable\":{}}";

        [Fact]
        public void GameConfigReadsItsResourceAndTakesChannelAndRegion()
        {
            // The resource's list replaces the default one, so the Official entry is the resource's.
            Assert.Equal("demo", GameConfig.GameSymbol);
            Assert.Equal(Platform.Official, GameConfig.Platform);
            Assert.Equal("1.0.0", GameConfig.Version);
            Assert.Equal("official", GameConfig.ChannelId);
            // ChannelId and Region are static, so the finally restores the defaults for the tests
            // that follow.
            try
            {
                GameConfig.ChannelId = "store";
                GameConfig.Region = ServerRegion.China;
                Assert.Equal("store", GameConfig.ChannelId);
                Assert.Equal(ServerRegion.China, GameConfig.Region);
            }
            finally
            {
                GameConfig.ChannelId = "official";
                GameConfig.Region = ServerRegion.Global;
            }
        }

        [Fact]
        public void AwakeResetsTheSyncKeysOnlyWhenTheVersionCodeChanged()
        {
            AppUpdateMgr.IsFirstLaunchApp = false;
            // A stored VersionCode equal to the app's, 1, counts as no change, so Awake leaves
            // IsFirstLaunchApp false and keeps the synced flag.
            PlayerPrefs.SetInt("VersionCode", 1);
            PlayerPrefs.SetInt("StreamingAssetsSynced", 1);
            NewManager();
            Assert.False(AppUpdateMgr.IsFirstLaunchApp);
            Assert.Equal(1, PlayerPrefs.GetInt("StreamingAssetsSynced"));

            // A stored 0 differs, so Awake marks a first launch, clears the synced flag and the
            // saved post data, stores 1, and writes About as version and code, 1.0.0(1).
            PlayerPrefs.SetInt("VersionCode", 0);
            PlayerPrefs.SetString("AssetsUpdateCheckPostData", "{}");
            NewManager();
            Assert.True(AppUpdateMgr.IsFirstLaunchApp);
            Assert.Equal(0, PlayerPrefs.GetInt("StreamingAssetsSynced"));
            Assert.Equal(1, PlayerPrefs.GetInt("VersionCode"));
            Assert.Equal("1.0.0(1)", PlayerPrefs.GetString("About"));
            Assert.Equal("", PlayerPrefs.GetString("AssetsUpdateCheckPostData"));
        }

        [Fact]
        public void SyncCopiesAndUncompressesOnceThenLoadsEveryBundle()
        {
            var manager = NewManager();
            var loaded = 0;
            manager.OnAllBundleLoaded += () => loaded++;
            // The first sync copies the streaming assets, uncompresses the archive into Textures
            // and loads every bundle, raising OnAllBundleLoaded once.
            Run(manager, manager.SyncAssetManifest());
            Assert.Equal(1, loaded);
            Assert.Equal(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Linux", "ui")),
                File.ReadAllText(Persistent("Linux/ui")));
            Assert.True(File.Exists(Persistent("Textures/placeholder.png")));
            Assert.NotNull(ABManager.GetLoadedAssetBundle("ui"));

            // With both flags now set, the second sync copies and uncompresses nothing: the
            // deleted texture stays gone and the edited base is kept. The bundles still load again
            // and the event fires.
            File.Delete(Persistent("Textures/placeholder.png"));
            File.WriteAllText(Persistent("Linux/base"), "{\"greeting\":\"kept\"}");
            Run(manager, manager.SyncAssetManifest());
            Assert.Equal(2, loaded);
            Assert.False(File.Exists(Persistent("Textures/placeholder.png")));
            Assert.Equal("{\"greeting\":\"kept\"}", File.ReadAllText(Persistent("Linux/base")));

            // A streaming asset that can't be read and an archive that can't be uncompressed end
            // the sync; the archives are tried again later.
            Application.resourcesFolder = Directory.CreateDirectory(Path.Combine(Root, "resources")).FullName;
            // The replacement resources folder lists one path that does not exist, and
            // CompressedJunk is the archive that fails. Deleting both keys makes the next sync run
            // again.
            File.WriteAllText(Path.Combine(Root, "resources", "StreamingAssetsManifest.json"),
                "{\"Paths\":[\"Linux/Linux\",\"Linux/base\",\"Linux/ui\",\"CompressedTextures\",\"Missing\"]}");
            File.WriteAllText(Persistent("CompressedJunk"), "not a zip");
            AppUpdateMgr.DeleteStreamingAssetsSyncedKey();
            AppUpdateMgr.DeleteStreamingAssetsUncompressedKey();
            Run(manager, manager.SyncAssetManifest());
            Assert.Equal(3, loaded);
            Assert.True(File.Exists(Persistent("Textures/placeholder.png")));
            // The failed archive leaves the uncompressed key at 0, while the bundles still load
            // and the good archive is still unpacked.
            Assert.Equal(0, PlayerPrefs.GetInt("StreamingAssetsUncompressed"));
        }

        [Fact]
        public void AnUnavailableAppRaisesTheReasonAndAnAvailableOneGoesOn()
        {
            var manager = NewManager();
            StartServer(manager, "{\"Unavailable\":{\"Global\":\"Down for maintenance\"}}");
            string reason = null;
            manager.OnAppUnavailable += r => reason = r;
            var check = manager.StartCoroutine(manager.CheckAppState());
            // The reason arrives, but the check has not finished, so the flow stops at that point.
            Assert.True(Host.RunUntil(() => reason != null, 20));
            Assert.Equal("Down for maintenance", reason);
            Assert.False(check.IsDone);

            // The next check gets the rewritten settings from the server and ends without raising
            // the event.
            File.WriteAllText(Path.Combine(Root, "published", "settings.json"), Available);
            reason = null;
            Run(manager, manager.CheckAppState());
            Assert.Null(reason);
        }

        [Fact]
        public void AnOlderVersionRaisesTheUpgradeUrl()
        {
            var manager = NewManager();
            StartServer(manager, "{\"LatestVersion\":\"2.0.0\",\"UpgradeUrl\":\"market://details?id=demo\"}");
            string url = null;
            manager.OnAppVersionUpdate += u => url = u;
            // The latest version 2.0.0 is above GameConfig.Version 1.0.0, so the version check
            // raises the upgrade URL. The test waits on the event, not on the check ending.
            Run(manager, manager.CheckAppState());
            manager.StartCoroutine(manager.CheckVersionUpdate());
            Assert.True(Host.RunUntil(() => url != null, 20));
            Assert.Equal("market://details?id=demo", url);
        }

        [Fact]
        public void AssetUpdateWaitsForTheDecisionThenDownloadsPatchesAndReloads()
        {
            var manager = NewManager();
            var published = StartServer(manager, Available);
            // A new CompressedTextures is published too, and is uncompressed again.
            using (var zip = ZipFile.Open(Path.Combine(published, "files", "CompressedTextures"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("placeholder.png").Open()))
                writer.Write("new");
            string size = null;
            float progress = 0;
            var processed = false;
            manager.OnAssetUpdate += s => size = s;
            manager.OnDownloadProgress += (p, received, total, speed) => progress = p;
            manager.OnProcessAssetCompleted += () => processed = true;
            Run(manager, manager.SyncAssetManifest());
            Run(manager, manager.CheckAppState());
            // The check raises OnAssetUpdate with the download size as text, then waits.
            var update = manager.StartCoroutine(manager.CheckAssetUpdate());
            Assert.True(Host.RunUntil(() => size != null, 20));
            Assert.Equal("840 B", size);
            // Progress still at 0 after ten frames shows that nothing downloads until
            // DecidToDownloadAssetUpdate is set.
            for (var i = 0; i < 10; i++)
                Host.RunFrame();
            Assert.Equal(0f, progress);

            // Once the flag is set, the patches and the whole manifest download, progress reaches
            // 1, OnProcessAssetCompleted fires and the coroutine ends.
            manager.DecidToDownloadAssetUpdate = true;
            Assert.True(Host.RunUntil(() => update.IsDone, 20));
            Assert.Equal(1f, progress);
            Assert.True(processed);
            // ui came as a patch, the manifest whole.
            Assert.Equal(File.ReadAllText(Path.Combine(Root, "published", "files", "Linux_ui")),
                File.ReadAllText(Persistent("Linux/ui")));
            // The stored manifest is the published one, judged by the Sha1 of its second build.
            Assert.Equal("118772b7dc44470225546d445539b8cf02126c58",
                JsonUtility.FromJson<AssetBundleManifest>(File.ReadAllText(Persistent("Linux/Linux"))).Builds[1].Sha1);
            // The bundles reload, so the patched ui serves its new title, and the newly published
            // archive is unpacked over the old texture.
            Assert.Contains("updated", ABManager.LoadAsset<TextAsset>("ui", "title").text);
            Assert.Equal("new", File.ReadAllText(Persistent("Textures/placeholder.png")));
        }

        [Fact]
        public void APatchWhoseResultHasAnotherSha1IsNotMovedIn()
        {
            var manager = NewManager();
            var published = StartServer(manager, Available);
            // One extra character in the patch makes the patched ui differ from the Sha1 the
            // manifest expects.
            File.AppendAllText(Path.Combine(published, "files", "Linux_ui"), " ");
            Run(manager, manager.SyncAssetManifest());
            Run(manager, manager.CheckAppState());
            var before = File.ReadAllText(Persistent("Linux/ui"));
            // Deciding inside the handler lets the download start without the test stepping in.
            manager.OnAssetUpdate += s => manager.DecidToDownloadAssetUpdate = true;
            var log = CaptureLog(() =>
            {
                // The failed update ends and starts the check again.
                var update = manager.StartCoroutine(manager.CheckAssetUpdate());
                Assert.True(Host.RunUntil(() => update.IsDone, 20));
            });
            Assert.Contains("pathed result dont match", log);
            Assert.Contains("Diff Patch Has Some Failed", log);
            // The mismatched result is not moved in, so the old ui file stays as it was.
            Assert.Equal(before, File.ReadAllText(Persistent("Linux/ui")));
        }
    }
}
