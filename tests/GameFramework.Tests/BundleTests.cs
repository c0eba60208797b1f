/*
 * Tests the bundle manager's static API, using sample bundles copied into persistentDataPath or a
 * manifest and encrypted bundle the test writes itself. Loads are coroutines: a test either pumps
 * frames with Host.RunFrame or hands the enumerator to Run on the manager component found after
 * Initialize. Reference counts are checked through ToString, which reads as name:count. The tests
 * also cover synchronous and async asset loads, decryption through a key and callback, editor
 * simulation through two callbacks, and the manifest's dependency queries and JSON round trip.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace GameFramework.Tests
{
    public class BundleTests : EngineTest
    {
        /// <summary>
        /// Every build gets the same short hash, and GetAssetBundleHash pads it to 32 hex digits
        /// with trailing zeros, as the check on bundle a shows.
        /// </summary>
        private static AssetBundleManifest.AssetBundleBuild Build(string name, params string[] dependencies)
        {
            return new AssetBundleManifest.AssetBundleBuild
                { AssetBundleName = name, Dependency = dependencies, Hash = "00ff", Sha1 = "" };
        }

        /// <summary>
        /// The sample bundles (ui depends on base) in persistentDataPath, and the manager initialized.
        /// </summary>
        private static ABManager InitializeSample()
        {
            // The manifest file, also named Linux, is copied along with the two bundles. File.Copy
            // throws if the target exists, so this runs once per test on the fresh folder the base
            // class makes.
            foreach (var file in new[] { "Linux", "base", "ui" })
            {
                Directory.CreateDirectory(Persistent("Linux"));
                File.Copy(Path.Combine(Application.streamingAssetsPath, "Linux", file), Persistent("Linux/" + file));
            }

            // Initialize is called only once the files are in place, and the component found
            // afterwards is what Run starts the load coroutines on.
            ABManager.Initialize();
            return UnityEngine.Object.FindObjectOfType<ABManager>();
        }

        [Fact]
        public void ABundleIsReadyOnlyWithItsDependenciesAndTheLastUnloadReleasesThem()
        {
            var manager = InitializeSample();
            ABManager.LoadAssetBundle("ui");
            ABManager.LoadAssetBundle("ui");
            // One frame is not enough: GetLoadedAssetBundle stays null for ui until both ui and
            // its dependency base have loaded, here after a second frame.
            Host.RunFrame();
            Assert.Null(ABManager.GetLoadedAssetBundle("ui"));
            Host.RunFrame();
            Assert.NotNull(ABManager.GetLoadedAssetBundle("ui"));
            Assert.NotNull(ABManager.GetLoadedAssetBundle("base"));

            // Two requests in flight and one after the load: dependencies go with the last release.
            Run(manager, ABManager.LoadAssetBundle("ui"));
            ABManager.UnloadAssetBundle("ui");
            ABManager.UnloadAssetBundle("ui");
            // Three requests for ui less two releases leave a count of 1. base shows 1 because it
            // is held once for ui, not once per request.
            Assert.Equal("ui:1", ABManager.GetLoadedAssetBundle("ui").ToString());
            Assert.Equal("base:1", ABManager.GetLoadedAssetBundle("base").ToString());

            Run(manager, ABManager.LoadAssetBundle("base"));
            // base now also holds a direct request, so releasing ui's last count drops ui and ui's
            // hold on base, leaving base:1.
            ABManager.UnloadAssetBundle("ui");
            Assert.Null(ABManager.GetLoadedAssetBundle("ui"));
            Assert.Equal("base:1", ABManager.GetLoadedAssetBundle("base").ToString());
            ABManager.UnloadAssetBundle("base");
            Assert.Null(ABManager.GetLoadedAssetBundle("base"));

            Run(manager, ABManager.LoadAssetBundle("base"));
            // A bundle whose file is missing is not stored as loaded.
            ABManager.LoadAssetBundle("missing");
            Host.RunFrame();
            Assert.Null(ABManager.LoadAsset<TextAsset>("missing", "title"));
            // Unload drops every loaded bundle and the manifest; the base class constructor calls
            // it too, so each test starts empty.
            ABManager.Unload();
            Assert.Null(ABManager.GetLoadedAssetBundle("base"));
            Assert.Null(ABManager.AssetBundleManifest);
        }

        [Fact]
        public void AssetsLoadFromLoadedBundlesAndAsync()
        {
            var manager = InitializeSample();
            // LoadAsset does not load a bundle itself, so before any load base gives null.
            Assert.Null(ABManager.LoadAsset<TextAsset>("base", "greeting"));

            var operation = ABManager.LoadAssetAsync<TextAsset>("ui", "title");
            Assert.Null(operation.GetAsset());
            // Running the operation loads ui together with its dependency base, which is why base
            // answers synchronously afterwards.
            Run(manager, operation);
            Assert.Equal("Loading screen, first release", operation.GetAsset().text);
            Assert.Equal("Hello from the base bundle", ABManager.LoadAsset<TextAsset>("base", "greeting").text);
            // The asset exists, but the requested type must match, so asking for a Texture gives
            // null.
            Assert.Null(ABManager.LoadAsset<Texture>("ui", "title"));
        }

        [Fact]
        public void AnEncryptedBundleIsDecryptedWithTheKey()
        {
            // XOR with the key's first character is its own inverse, so the same function encrypts
            // the file here and decrypts it in the manager.
            Func<byte[], string, byte[]> xor = (bytes, key) => bytes.Select(b => (byte)(b ^ key[0])).ToArray();
            Directory.CreateDirectory(Persistent("Linux"));
            File.WriteAllText(Persistent("Linux/Linux"), new AssetBundleManifest { Builds = new[] { Build("encrypted") } }.ToJson());
            File.WriteAllBytes(Persistent("Linux/encrypted"), xor(Encoding.UTF8.GetBytes("{\"secret\":\"plain\"}"), "k"));
            // The key and callback are set before Initialize.
            ABManager.InitializeEncryption("k", xor);
            ABManager.Initialize();

            Run(UnityEngine.Object.FindObjectOfType<ABManager>(), ABManager.LoadAssetBundle("encrypted"));
            Assert.Equal("plain", ABManager.LoadAsset<TextAsset>("encrypted", "secret").text);
        }

        [Fact]
        public void EditorSimulationLoadsThroughTheCallbacks()
        {
            // Simulation needs both the editor flag and SimulateAssetBundleInEditor. The first
            // callback maps a bundle and asset to paths, and only ui gets any; the second makes a
            // TextAsset whose text is the path.
            Application.isEditor = true;
            ABManager.SimulateAssetBundleInEditor = true;
            ABManager.InitializeEditorSimulate(
                (bundle, asset) => bundle == "ui" ? new[] { "Assets/UI/" + asset + ".txt" } : new string[0],
                (path, type) => new TextAsset(path));
            ABManager.Initialize();

            // In simulation no manifest is read and LoadAssetBundle returns null instead of a
            // coroutine, yet assets load at once, the async one included.
            Assert.Null(ABManager.AssetBundleManifest);
            Assert.Null(ABManager.LoadAssetBundle("ui"));
            Assert.Equal("Assets/UI/title.txt", ABManager.LoadAsset<TextAsset>("ui", "title").text);
            Assert.Equal("Assets/UI/hint.txt", ABManager.LoadAssetAsync<TextAsset>("ui", "hint").GetAsset().text);
            // An empty path list from the callback gives null.
            Assert.Null(ABManager.LoadAsset<TextAsset>("base", "greeting"));
        }

        [Fact]
        public void TheManifestListsBundlesSortedTransitiveDependenciesAndHashesAndRoundTrips()
        {
            var manifest = new AssetBundleManifest
            {
                Builds = new[] { Build("a", "c", "b"), Build("b", "d"), Build("c", "d"), Build("d") }, VersionCode = 7
            };
            // Both b and c lead to d. GetAllDependencies of a lists d once, in sorted order, while
            // GetDirectDependencies later keeps the declared order c, b.
            Assert.Equal(new[] { "a", "b", "c", "d" }, manifest.GetAllAssetBundles());
            Assert.Equal(new[] { "b", "c", "d" }, manifest.GetAllDependencies("a"));
            Assert.Empty(manifest.GetAllDependencies("unknown"));
            Assert.Equal("00ff" + new string('0', 28), manifest.GetAssetBundleHash("a").ToString());
            Assert.Equal(Hash128.Parse("").ToString(), manifest.GetAssetBundleHash("unknown").ToString());

            var copy = new AssetBundleManifest();
            copy.FromJson(manifest.ToJson());
            // FromJson overwrites only the fields present in the given JSON, so the second call
            // sets Platform and keeps VersionCode 7 and the builds.
            copy.FromJson("{\"Platform\":\"Linux\"}");
            Assert.Equal(7, copy.VersionCode);
            Assert.Equal("Linux", copy.Platform);
            Assert.Equal(new[] { "c", "b" }, copy.GetDirectDependencies("a"));
        }
    }
}
