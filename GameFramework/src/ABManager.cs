/*
 * Loads Unity asset bundles from a platform folder under the persistent data path and counts
 * references to them, so a bundle is unloaded only when its last user releases it. Initialize sets
 * the folder, creates the host object and reads the manifest. LoadAssetBundle starts asynchronous
 * creates and takes references on the manifest's dependencies. The host's per-frame Update moves
 * finished creates into the loaded table and steps queued operations. All state is static and
 * shared by every caller; Unload clears it so Initialize can run again. In editor simulation mode
 * no bundles are touched, and assets come through the callbacks given to InitializeEditorSimulate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Common;
using UnityEngine;

namespace GameFramework
{
    public class ABManager : MonoBehaviour
    {
        /// <summary>
        /// Bundles whose create request finished with a bundle, keyed by name; each entry's
        /// ReferencedCount is the number of loads not yet released.
        /// </summary>
        private static readonly Dictionary<string, LoadedAssetBundle> LoadedAssetBundles =
            new Dictionary<string, LoadedAssetBundle>();

        /// <summary>
        /// Operations stepped by Update each frame; an operation leaves the list when its Update
        /// returns false.
        /// </summary>
        private static readonly List<LoadOperation> AssetBundleLoadersInProgress = new List<LoadOperation>();
        /// <summary>
        /// A name stays here from the start of its load until Update handles the finished request,
        /// so another load of it in the meantime only takes a pending reference.
        /// </summary>
        private static readonly Dictionary<string, AssetBundleCreateRequest> AssetBundleCreatesInProgress = new Dictionary<string, AssetBundleCreateRequest>();
        /// <summary>
        /// References taken on a bundle while its create request was in progress, beyond the one of
        /// the call that started it; the loaded entry starts with them added.
        /// </summary>
        private static readonly Dictionary<string, int> PendingReferences = new Dictionary<string, int>();

        /// <summary>
        /// Manifest dependency lists, stored only for bundles that have any and whose load was
        /// started here; they gate GetLoadedAssetBundle and say which references to release on
        /// unload.
        /// </summary>
        private static readonly Dictionary<string, string[]> Dependencies =
            new Dictionary<string, string[]>();

        private const string SimulateAssetBundleKey = "SimulateAssetBundles";
        /// <summary>
        /// -1 means not read yet; otherwise 0 or 1 as stored in PlayerPrefs.
        /// </summary>
        private static int _simulateAssetBundleInEditor = -1;

        /// <summary>
        /// Set by LoadAllAssetbundles once it has gone through the manifest, and back to false by
        /// Unload.
        /// </summary>
        public static bool Loaded { get; private set; }

        public static bool SimulateAssetBundleInEditor
        {
            get
            {
                if (!Application.isEditor) return false;
                // Outside the editor this is always false. The first read caches the PlayerPrefs
                // value, which defaults to 1, so simulation is on until it is turned off.
                if (_simulateAssetBundleInEditor == -1)
                    _simulateAssetBundleInEditor =
                        PlayerPrefs.GetInt(SimulateAssetBundleKey, 1);
                return _simulateAssetBundleInEditor != 0;
            }
            set
            {
                var newValue = value ? 1 : 0;
                // PlayerPrefs is written and saved only on a change. The setter does not check for
                // the editor, so outside it the stored value changes while the getter still
                // returns false.
                if (newValue == _simulateAssetBundleInEditor) return;
                _simulateAssetBundleInEditor = newValue;
                PlayerPrefs.SetInt(SimulateAssetBundleKey, _simulateAssetBundleInEditor);
                PlayerPrefs.Save();
            }
        }

        public static void Initialize()
        {
            Initialize(Utility.GetPlatformName());
        }

        private static string _basePath;

        public static AssetBundleManifest AssetBundleManifest;

        private static bool _inited;

        /// <summary>
        /// Runs once until Unload clears _inited. A platform name P gives the folder
        /// persistentDataPath/P, and the manifest file persistentDataPath/P/P.
        /// </summary>
        private static void Initialize(string platformName)
        {
            if (_inited) return;

            _inited = true;

            Debug.Log("Simulation Mode: " + (SimulateAssetBundleInEditor ? "Enabled" : "Disabled"));

            _basePath = System.IO.Path.Combine(Application.persistentDataPath, platformName);
            // The host object drives Update, which finishes pending loads; DontDestroyOnLoad keeps
            // it across scene changes, and a second Initialize after Unload reuses it.
            if (FindObjectOfType<ABManager>() == null)
            {
                var manager = new GameObject("ABManager", typeof(ABManager));
                DontDestroyOnLoad(manager);
            }
            // In simulation no manifest is read, so AssetBundleManifest stays null.
            if (SimulateAssetBundleInEditor) return;
            LoadManifest(platformName);

        }

        private static void LoadManifest(string manifestName)
        {
            // The manifest is a JSON text file inside the base folder; a missing file makes
            // ReadAllText throw.
            var content = System.IO.File.ReadAllText(System.IO.Path.Combine(_basePath, manifestName));
            AssetBundleManifest = JsonUtility.FromJson<AssetBundleManifest>(content);
        }

        /// <summary>
        /// Coroutine run on the host instance that loads each bundle the manifest lists, one at a
        /// time, because each yield waits until the operation's MoveNext reports the bundle and its
        /// dependencies loaded. Without a manifest it sets Loaded at once.
        /// </summary>
        public IEnumerator LoadAllAssetbundles()
        {
            if (AssetBundleManifest != null)
            {
                foreach (var assetBundleName in AssetBundleManifest.GetAllAssetBundles())
                {
                    var operation = LoadAssetBundle(assetBundleName);
                    // A null operation comes from simulation or a missing manifest and is skipped.
                    if (operation != null)
                        yield return StartCoroutine(operation);
                }
            }

            Loaded = true;
        }

        /// <summary>
        /// Unloads each loaded bundle together with the objects loaded from it, empties all tables,
        /// resets the flags and returns Unity's operation for unloading unused assets.
        /// </summary>
        public static AsyncOperation Unload()
        {
            _inited = false;
            Loaded = false;
            AssetBundleManifest = null;
            foreach (var bundle in LoadedAssetBundles.Values)
            {
                bundle.AssetBundle.Unload(true);
            }

            // A pending request still loads its bundle, so it is unloaded too.
            foreach (var request in AssetBundleCreatesInProgress.Values)
                request.assetBundle?.Unload(true);

            LoadedAssetBundles.Clear();
            PendingReferences.Clear();
            AssetBundleLoadersInProgress.Clear();
            AssetBundleCreatesInProgress.Clear();
            Dependencies.Clear();
            return Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Null unless the bundle and each dependency recorded for it are in the loaded table; a
        /// bundle with no recorded list only needs its own entry.
        /// </summary>
        public static LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName)
        {
            LoadedAssetBundles.TryGetValue(assetBundleName, out var loadedAssetBundle);
            if (loadedAssetBundle == null) return null;
            if (!Dependencies.TryGetValue(assetBundleName, out var dependencies)) return loadedAssetBundle;
            foreach (var dependencyName in dependencies)
            {
                LoadedAssetBundles.TryGetValue(dependencyName, out var dependency);
                if (dependency == null)
                    return null;
            }

            return loadedAssetBundle;
        }

        /// <summary>
        /// Returns null in simulation or without a manifest. Dependencies are walked only when this
        /// call started the bundle's load.
        /// </summary>
        public static AssetBundleLoadOperation LoadAssetBundle(string assetBundleName)
        {
            if (SimulateAssetBundleInEditor) return null;
            if (AssetBundleManifest == null)
            {
                Debug.LogError("AssetBundleManifest  is null");
                return null;
            }

            // Example: the first request for A starts its create and references A's dependencies;
            // a second request while A is in flight only adds a pending reference, so the
            // dependencies are not referenced twice.
            var isAlreadyProcessed = LoadAssetBundleInternal(assetBundleName);
            if (!isAlreadyProcessed)
                LoadDependencies(assetBundleName);

            // The returned operation is also stepped by Update and completes once
            // GetLoadedAssetBundle returns the bundle.
            var operation = new AssetBundleLoadOperation(assetBundleName);
            AssetBundleLoadersInProgress.Add(operation);

            return operation;
        }

        /// <summary>
        /// Releases one reference on the bundle; once the bundle is unloaded, one on each recorded
        /// dependency.
        /// </summary>
        public static void UnloadAssetBundle(string assetBundleName)
        {
            if (SimulateAssetBundleInEditor) return;

            UnloadAssetBundleInternal(assetBundleName);
            // Dependencies are released only when this call brought the bundle's count to zero and
            // removed it.
            if (!LoadedAssetBundles.ContainsKey(assetBundleName))
                UnloadDependencies(assetBundleName);
        }

        private static void UnloadDependencies(string assetBundleName)
        {
            if (!Dependencies.TryGetValue(assetBundleName, out var dependencies)) return;
            foreach (var dependency in dependencies)
                UnloadAssetBundleInternal(dependency);
            // The list is dropped with the bundle, whose load took its references.
            Dependencies.Remove(assetBundleName);
        }

        private static void UnloadAssetBundleInternal(string assetBundleName)
        {
            var bundle = GetLoadedAssetBundle(assetBundleName);
            if (bundle == null) return;
            // Returns while references remain, so a bundle loaded by two callers needs two
            // releases.
            if (--bundle.ReferencedCount != 0) return;
            // OnUnload unloads the bundle but keeps objects already loaded from it.
            bundle.OnUnload();
            LoadedAssetBundles.Remove(assetBundleName);
            Debug.Log(assetBundleName + " has been unloaded successfully");
        }

        private static string _secretKey = null;

        private static Func<byte[], string, byte[]> _decrypt = null;

        /// <summary>
        /// Bundles whose name contains "encrypted" are then read through decrypt with this key; it
        /// must be set before such a bundle's load starts.
        /// </summary>
        public static void InitializeEncryption(string secretKey, Func<byte[], string, byte[]> decrypt)
        {
            _secretKey = secretKey;
            _decrypt = decrypt;
        }

        /// <summary>
        /// Returns true when the bundle was already loaded or in flight and a reference was taken;
        /// returns false when a load has just been started.
        /// </summary>
        private static bool LoadAssetBundleInternal(string assetBundleName)
        {
            LoadedAssetBundles.TryGetValue(assetBundleName, out var bundle);
            if (bundle != null)
            {
                bundle.ReferencedCount++;
                return true;
            }

            if (AssetBundleCreatesInProgress.ContainsKey(assetBundleName))
            {
                // pending is 0 when the name has no entry yet.
                PendingReferences.TryGetValue(assetBundleName, out var pending);
                PendingReferences[assetBundleName] = pending + 1;
                return true;
            }

            // decrypt encrypted assetbundle in memory
            if (assetBundleName.Contains("encrypted") && _decrypt != null)
            {
                // The whole file is read synchronously and decrypted in memory before the async
                // create starts; without a decrypt function such names load from file like any
                // other.
                var bytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(_basePath, assetBundleName));
                bytes = _decrypt.Invoke(bytes, _secretKey);
                AssetBundleCreatesInProgress.Add(assetBundleName,
                    AssetBundle.LoadFromMemoryAsync(bytes));
            }
            else
            {
                AssetBundleCreatesInProgress.Add(assetBundleName,
                    AssetBundle.LoadFromFileAsync(System.IO.Path.Combine(_basePath, assetBundleName)));
            }

            return false;
        }

        private static void LoadDependencies(string assetBundleName)
        {
            if (AssetBundleManifest == null)
            {
                Debug.LogError("AssetBundleManifest is null");
                return;
            }

            // Each dependency gets one reference here; the dependencies of those dependencies are
            // not looked up by this method.
            var dependencies = AssetBundleManifest.GetAllDependencies(assetBundleName);
            // An empty list stores nothing, so GetLoadedAssetBundle and UnloadDependencies treat
            // the bundle as having none.
            if (dependencies.Length == 0) return;
            Dependencies[assetBundleName] = dependencies;
            foreach (var dependency in dependencies)
                LoadAssetBundleInternal(dependency);
        }

        /// <summary>
        /// Handles at most one finished create per frame: the loop breaks right after removing from
        /// the dictionary it enumerates, and other finished requests wait for later frames.
        /// </summary>
        void Update()
        {
            foreach (var operation in AssetBundleCreatesInProgress)
            {
                if (!operation.Value.isDone)
                    continue;
                ProcessFinishedOperation(operation);
                AssetBundleCreatesInProgress.Remove(operation.Key);
                break;
            }

            // Operations return true from Update while they still need stepping. The first to
            // return false is removed and the method returns, so the rest are not stepped until
            // the next frame.
            for (var i = 0; i < AssetBundleLoadersInProgress.Count; i++)
            {
                var operation = AssetBundleLoadersInProgress[i];
                if (!operation.Update())
                {
                    AssetBundleLoadersInProgress.RemoveAt(i);
                    return;
                }
            }
        }

        private static void ProcessFinishedOperation(KeyValuePair<string, AssetBundleCreateRequest> operation)
        {
            // The pending count is taken out first so it is cleared whether or not the bundle
            // loaded; pending is 0 when none was recorded.
            PendingReferences.Remove(operation.Key, out var pending);
            // A missing or corrupt file gives no bundle; nothing is stored for it.
            if (operation.Value.assetBundle == null)
            {
                Debug.LogError(operation.Key + " failed to load");
                return;
            }

            Debug.Log(operation.Key + " has been loaded successfully");
            // The new entry's count of 1 stands for the reference taken by the call that started
            // the load, plus those taken while it was in progress.
            var loadedAssetBundle = new LoadedAssetBundle(operation.Value.assetBundle);
            // Example: A started once and requested twice more while in flight has pending 2, so
            // its count becomes 3 and three UnloadAssetBundle calls release it.
            loadedAssetBundle.ReferencedCount += pending;
            LoadedAssetBundles.Add(operation.Key, loadedAssetBundle);
        }

        /// <summary>
        /// In simulation the asset is resolved at once through the editor callbacks, using the
        /// first matching path. Otherwise the bundle load takes a reference the caller releases
        /// with UnloadAssetBundle, and a queued operation starts the asset request once the bundle
        /// and its dependencies are loaded.
        /// </summary>
        public static AssetBundleLoadAssetOperation<T> LoadAssetAsync<T>(string assetBundleName, string assetName)
            where T : UnityEngine.Object
        {
            AssetBundleLoadAssetOperation<T> operation;
            if (SimulateAssetBundleInEditor)
            {
                var assetPaths = GetAssetPathsFromAssetBundleAndAssetName(assetBundleName, assetName);
                // An empty array also comes back when InitializeEditorSimulate has not set the
                // path callback.
                if (assetPaths.Length == 0)
                {
                    Debug.LogError("There is no asset with name \"" + assetName + "\" in " + assetBundleName);
                    return null;
                }

                var target = LoadAssetAtPath<T>(assetPaths[0]);
                operation = new AssetBundleLoadAssetOperationSimulation<T>(target);
            }
            else
            {
                LoadAssetBundle(assetBundleName);
                operation = new AssetBundleLoadAssetOperationFull<T>(assetBundleName, assetName);
                AssetBundleLoadersInProgress.Add(operation);
            }

            return operation;
        }

     

        /// <summary>
        /// Synchronous and takes no reference; outside simulation the bundle must already be loaded
        /// along with its dependencies.
        /// </summary>
        public static T LoadAsset<T>(string assetBundleName, string assetName)
            where T : UnityEngine.Object
        {
            // 编辑器模式下执行的操作
            if (SimulateAssetBundleInEditor)
            {
                var assetPaths = GetAssetPathsFromAssetBundleAndAssetName(assetBundleName, assetName);
                if (assetPaths.Length == 0)
                {
                    Debug.LogError("There is no asset with name \"" + assetName + "\" in " + assetBundleName);
                    return null;
                }
                return LoadAssetAtPath<T>(assetPaths[0]);
            }

            // 非编辑器模式，通过ABBundle加载Asset
            var bundle = GetLoadedAssetBundle(assetBundleName);
            if (bundle == null)
            {
                Debug.LogError(assetBundleName + " not loaded");
                return null;
            }

            return bundle.AssetBundle.LoadAsset<T>(assetName);
        }

        private static Func<string, string, string[]> _onGetAssetPathsFromAssetBundleAndAssetName;

        private static string[] GetAssetPathsFromAssetBundleAndAssetName( string assetBundleName, string assetName)
        {
            return _onGetAssetPathsFromAssetBundleAndAssetName != null ? _onGetAssetPathsFromAssetBundleAndAssetName(assetBundleName, assetName) : new  string[0];
        }
        
        private static Func<string, Type, UnityEngine.Object> _onLoadAssetAtPath;
        
        private static T LoadAssetAtPath<T>(string assetPath) where T : UnityEngine.Object
        {
            // Without a callback the invocation gives null, and casting null to T gives null.
            return (T)_onLoadAssetAtPath?.Invoke(assetPath, typeof(T));
        }

        /// <summary>
        /// Callbacks used only in simulation: one maps a bundle and asset name to asset paths, the
        /// other loads the asset at a path as the given type.
        /// </summary>
        public static void InitializeEditorSimulate(Func<string, string, string[]> getAssetPaths, Func<string, Type, UnityEngine.Object> loadAsset)
        {
            _onGetAssetPathsFromAssetBundleAndAssetName = getAssetPaths;
            _onLoadAssetAtPath = loadAsset;

        }
        
    }
}
