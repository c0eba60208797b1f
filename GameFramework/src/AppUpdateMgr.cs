/*
 * Runs the app's start-up and update pipeline in Unity. On a new build, Awake resets the
 * PlayerPrefs flags that mark one-time steps as done. SyncAssetManifest then copies the files
 * listed in the StreamingAssets manifest into persistentDataPath, unpacks the Compressed* archives
 * on worker threads and loads every asset bundle. CheckAppState, CheckVersionUpdate and
 * CheckAssetUpdate each post JSON to endpoints taken from AppUpdateSettings; CheckAppState must
 * run first, since it is where the settings get loaded. An accepted asset update is downloaded to
 * temporaryCachePath, checked by MD5, patched or moved into an Output folder, copied into
 * persistentDataPath, then unpacked and reloaded. Progress and outcomes are reported through the
 * public events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using LM;
using MiniJSON;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace GameFramework
{
    /// <summary>
    /// Load Bootstrap First
    /// Project Settings -> Script Execution Order
    /// </summary>
    [DefaultExecutionOrder(int.MinValue)]
    public class AppUpdateMgr : MonoBehaviour
    {
        /// <summary>
        /// Gates most diagnostic logging; the Awake log and the error logs in the download and
        /// patch paths print regardless.
        /// </summary>
        public bool ShowLog;

        #region definition

        /// <summary>
        /// Target of JsonUtility for the app state reply; Available starts true, so a reply without
        /// that field does not block the app.
        /// </summary>
        [Serializable]
        private class AppState
        {
            public bool Available = true;
            public string Reason;
        }

        /// <summary>
        /// Target of JsonUtility for the version check reply; Upgrade set to true makes
        /// CheckVersionUpdate raise OnAppVersionUpdate with Url.
        /// </summary>
        [Serializable]
        public class VersionInfo
        {
            public bool Upgrade;
            public string Url;
        }

        /// <summary>
        /// Counters shared between the merge coroutine and the patch worker threads, changed with
        /// Interlocked: processCount is the number of files still being handled, failedCount the
        /// number of patches that failed.
        /// </summary>
        private sealed class ProcessStatus
        {
            public int failedCount;
            public int processCount;
        }

        #endregion

        /// <summary>
        /// Raised at the end of LoadAssetbundle, so it fires after the first sync and again after
        /// each applied asset update.
        /// </summary>
        public event Action OnAllBundleLoaded;
        /// <summary>
        /// Receives the Reason string from the server; the check coroutine then never finishes.
        /// </summary>
        public event Action<string> OnAppUnavailable;
        /// <summary>
        /// Receives the Url from the server; the check coroutine then never finishes.
        /// </summary>
        public event Action<string> OnAppVersionUpdate;
        /// <summary>
        /// Receives the formatted download size; a handler must at some point set
        /// DecidToDownloadAssetUpdate to true, or CheckAssetUpdate waits forever.
        /// </summary>
        public event Action<string> OnAssetUpdate;
        /// <summary>
        /// Raised once all stage-one downloads have finished, before any patch or merge work.
        /// </summary>
        public event Action OnDownloadCompleted;

        /// <summary>
        /// Arguments are the fraction received, the received size, the total size and the speed
        /// text ending in "/s".
        /// </summary>
        public event Action<float, string, string, string> OnDownloadProgress;

        /// <summary>
        /// Matched only against top-level files of persistentDataPath, such as the CompressedAssets
        /// and CompressedTextures archives.
        /// </summary>
        private const string CompressedPattern = "Compressed*";
        /// <summary>
        /// Set in Awake when the bundled version code differs from the stored one; it is static so
        /// other code can read it, and nothing here resets it to false.
        /// </summary>
        public static bool IsFirstLaunchApp;

        /// <summary>
        /// Holds the cached JSON body of the asset check, reused until a download begins or a new
        /// build clears it.
        /// </summary>
        private const string AssetsUpdateCheckPostDataKey = "AssetsUpdateCheckPostData";
        /// <summary>
        /// Set to 1 once the StreamingAssets copy has run; a missing key reads as 0, which makes
        /// the copy run again.
        /// </summary>
        private const string StreamingAssetsSyncedKey = "StreamingAssetsSynced";
        /// <summary>
        /// Set to 1 once every archive has unpacked without failure.
        /// </summary>
        private const string StreamingAssetsUncompressedKey = "StreamingAssetsUncompressed";
        private const string VersionCodeKey = "VersionCode";
        private const string AboutKey = "About";
        /// <summary>
        /// Server keys flatten paths with this char and the code reverses it, e.g.
        /// "Android_ui_main" becomes Android/ui/main under persistentDataPath.
        /// </summary>
        public const char DirectorySeparatorCharReplace = '_';
        private const string CompressedAssets = "CompressedAssets";
        private const string CompressedTextures = "CompressedTextures";

        #region private

        // Downloaders
        private readonly List<UDownloader> _downloaders = new List<UDownloader>();

        /// <summary>
        /// Latest speed reported for each URL; DownloadSpeed adds them up.
        /// </summary>
        private readonly Dictionary<string, float> _downloadSpeed = new Dictionary<string, float>();

        // Download Progress Properties
        private readonly Dictionary<string, long> _receiveSize = new Dictionary<string, long>();
        /// <summary>
        /// Total size of each URL is kept from its first progress report only; _receiveSize holds
        /// the latest received count.
        /// </summary>
        private readonly Dictionary<string, long> _totalSize = new Dictionary<string, long>();
        /// <summary>
        /// Expected MD5 for each download URL, checked by DownloadCompleted against the saved file.
        /// </summary>
        private readonly Dictionary<string, string> _urlMd5Maps = new Dictionary<string, string>();
        private AppUpdateSettings _appUpdateSettings;
        private string _aboutText = string.Empty;

        /// <summary>
        /// Server download list keyed by flattened relative path; each value is a dictionary with
        /// url, md5, size and optionally patch and newSha1. It is assigned only after the user
        /// accepts the update.
        /// </summary>
        private Dictionary<string, object> _downloadList;

        /// <summary>
        /// Downloads not yet finished; ExecDownload keeps pumping until it reaches zero, and a
        /// corrupted or failed file is fetched again without lowering it.
        /// </summary>
        private int _totalDownloadCount;
        /// <summary>
        /// Sums only the URLs that have reported progress so far, so the total can grow while
        /// downloads start.
        /// </summary>
        private long TotalSize
        {
            get
            {
                long ret = 0;
                foreach (var value in _totalSize.Values) ret += value;
                return ret;
            }
        }

        private long ReceiveSize
        {
            get
            {
                long ret = 0;
                foreach (var value in _receiveSize.Values) ret += value;
                return ret;
            }
        }

        private float DownloadSpeed
        {
            get
            {
                float ret = 0;
                foreach (var value in _downloadSpeed.Values) ret += value;
                return ret;
            }
        }

        #endregion


        /// <summary>
        /// Called with "AppUpdateSettings" by CheckAppState when no settings are loaded yet.
        /// </summary>
        public Func<string, AppUpdateSettings> SettingsLoader;

        /// <summary>
        /// CheckAssetUpdate sets this to false before raising OnAssetUpdate and waits until the UI
        /// sets it to true.
        /// </summary>
        [InspectorReadOnly] public bool DecidToDownloadAssetUpdate;

        /// <summary>
        /// Runs before other scripts because of the execution order attribute. A version code that
        /// differs from the stored one, including a first install where the stored value reads as
        /// 0, clears the sync and unpack flags and the cached check body, so the new build's files
        /// are copied and hashed again. Without an About resource nothing is reset.
        /// </summary>
        private void Awake()
        {
            var about = Resources.Load<About>(AboutKey);
            if (about != null)
            {
                _aboutText = about.ToString();
                if (about.VersionCode != PlayerPrefs.GetInt(VersionCodeKey))
                {
                    IsFirstLaunchApp = true;
                    PlayerPrefs.SetInt(StreamingAssetsSyncedKey, 0);
                    PlayerPrefs.SetInt(StreamingAssetsUncompressedKey, 0);
                    PlayerPrefs.SetInt(VersionCodeKey, about.VersionCode);
                    // Stores a readable label, e.g. version "1.2" with code 35 gives "1.2(35)".
                    PlayerPrefs.SetString(AboutKey, GameConfig.Version + "(" + about.VersionCode + ")");
                    PlayerPrefs.DeleteKey(AssetsUpdateCheckPostDataKey);
                    PlayerPrefs.Save();
                }
            }

            Debug.Log("IsFirstLaunchApp : " + IsFirstLaunchApp);
        }

        /// <summary>
        /// Deleting the key makes the next SyncAssetManifest copy StreamingAssets again; the two
        /// methods below do the same for the cached check body and the unpack step.
        /// </summary>
        public static void DeleteStreamingAssetsSyncedKey()
        {
            PlayerPrefs.DeleteKey(StreamingAssetsSyncedKey);
        }

        public static void DeleteAssetsUpdateCheckPostDataKey()
        {
            PlayerPrefs.DeleteKey(AssetsUpdateCheckPostDataKey);
        }

        public static void DeleteStreamingAssetsUncompressedKey()
        {
            PlayerPrefs.DeleteKey(StreamingAssetsUncompressedKey);
        }

        /// <summary>
        /// Removes the CompressedAssets archive and the whole platform folder so that a fresh copy
        /// leaves no stale bundles; the CompressedTextures archive is not removed here.
        /// </summary>
        private static void ClearPersistentDataPath()
        {
            var compressedAssetsPath = PathUtils.PathCombine(Application.persistentDataPath, CompressedAssets);
            if (File.Exists(compressedAssetsPath)) File.Delete(compressedAssetsPath);

            var playFormRootPath = PathUtils.PathCombine(Application.persistentDataPath, Utility.GetPlatformName());
            if (Directory.Exists(playFormRootPath)) Directory.Delete(playFormRootPath, true);
        }

        // 同步 StreamingAssets 到 persistentDataPath
        public IEnumerator SyncAssetManifest()
        {
            // 仅在没有将 StreamingAssets 同步到 persistentDataPath 时执行
            if (PlayerPrefs.GetInt(StreamingAssetsSyncedKey) == 0)
            {
                // Everything under this flag, from clearing the folder to the copy, runs only once
                // per build.
                if (ShowLog)
                    Debug.Log("SyncAssetManifest");
                // The old data goes first, then the manifest's relative paths are copied over it.
                ClearPersistentDataPath();
                var manifest = Resources.Load<StreamingAssetsManifest>("StreamingAssetsManifest");
                if (manifest != null)
                {
                    // The Windows player copies synchronously with File.Copy, since its
                    // StreamingAssets is a plain folder.
                    if (Application.platform == RuntimePlatform.WindowsPlayer)
                    {
                        // 在这个模式下无法使用www.LoadFromCacheOrDownload，直接使用File.Copy
                        foreach (var path in manifest.Paths)
                        {
                            var filePath = PathUtils.PathCombine(Application.streamingAssetsPath, path);
                            var destPath = PathUtils.PathCombine(Application.persistentDataPath, path);
                            var directory = Path.GetDirectoryName(destPath);
                            if (directory != null && !Directory.Exists(directory))
                                Directory.CreateDirectory(directory);
                            File.Copy(filePath, destPath, true);
                        }
                    }
                    else
                    {
                        // Other platforms read through web requests, because streamingAssetsPath
                        // may not be a plain folder, e.g. inside an Android package.
                        // uncompleteCount is lowered by each callback and polled below once per
                        // frame.
                        var wwwPool = new WWWPool(2);
                        var uncompleteCount = manifest.Paths.Length;
                        foreach (var path in manifest.Paths)
                        {
                            var realyPath = path;
                            // Backslashes in manifest paths become forward slashes outside Windows
                            // so the path forms a valid URL.
                            if (Application.platform != RuntimePlatform.WindowsEditor &&
                                Application.platform != RuntimePlatform.WindowsPlayer)
                                realyPath = path.Replace('\\', '/');
                            var filePath = PathUtils.PathCombine(Application.streamingAssetsPath, realyPath);
                            // In the editor a missing file is counted as done and skipped.
                            if (Application.isEditor && !File.Exists(filePath))
                            {
                                uncompleteCount -= 1;
                                continue;
                            }

                            if (!filePath.Contains("://"))
                                filePath = "file://" + filePath;
                            var destPath = PathUtils.PathCombine(Application.persistentDataPath, realyPath);
                            wwwPool.Spawn().Communicate(filePath, null, (success, error, bytes) =>
                            {
                                // A file that can't be read is skipped, as a missing one is in the
                                // editor.
                                if (success)
                                {
                                    var directory = Path.GetDirectoryName(destPath);
                                    if (directory != null && !Directory.Exists(directory))
                                        Directory.CreateDirectory(directory);
                                    File.WriteAllBytes(destPath, bytes);
                                }

                                uncompleteCount -= 1;
                            });
                        }

                        while (uncompleteCount > 0)
                            yield return null;
                        wwwPool.Destroy();
                    }
                }

                // The flag is set even when files were skipped, so those files are not tried
                // again.
                PlayerPrefs.SetInt(StreamingAssetsSyncedKey, 1);
                PlayerPrefs.Save();
            }

            // Unpacking and loading run on every call, each with its own guard, whether or not the
            // copy ran.
            yield return StartCoroutine(UncompressAssets());

            yield return StartCoroutine(LoadAssetbundle());
        }

        /// <summary>
        ///     解压AB包
        /// </summary>
        private IEnumerator UncompressAssets()
        {
            // 仅在没有解压 persistentDataPath CompressedAssets 时执行
            if (PlayerPrefs.GetInt(StreamingAssetsUncompressedKey) == 0)
            {
                if (ShowLog)
                    Debug.Log("UncompressAssets");
                // Only top-level files are searched, so archives in subfolders are ignored.
                var compressPaths = Directory.GetFiles(Application.persistentDataPath, CompressedPattern,
                    SearchOption.TopDirectoryOnly);
                var count = compressPaths.Length;
                var failed = false;
                if (count > 0)
                {
                    foreach (var path in compressPaths)
                    {
                        var outputPath = Application.persistentDataPath;
                        // An archive whose name ends in "Textures" unpacks into a Textures
                        // subfolder; any other unpacks into the root.
                        if (path.EndsWith("Textures"))
                            outputPath = PathUtils.PathCombine(outputPath, "Textures");
                        // Each archive unpacks on its own thread; count is lowered with
                        // Interlocked and the coroutine polls it each frame.
                        Loom.StartSingleThread(delegate
                        {
                            if (!SharpZip.DecomparessFile(path, outputPath))
                            {
                                failed = true;
                            }

                            Interlocked.Decrement(ref count);
                        });
                    }

                    while (count > 0)
                        yield return null;
                }

                // A failed archive is tried again on the next run.
                if (!failed)
                {
                    // With no archives at all the step still counts as done.
                    PlayerPrefs.SetInt(StreamingAssetsUncompressedKey, 1);
                    PlayerPrefs.Save();
                }
            }
        }

        // Load AssetBundle
        private IEnumerator LoadAssetbundle()
        {
            if (ShowLog)
                Debug.Log("LoadAssetbundle");
            // Initialize is called before FindObjectOfType looks up the ABManager whose
            // LoadAllAssetbundles coroutine is awaited.
            ABManager.Initialize();

            var ab = FindObjectOfType<ABManager>();

            yield return StartCoroutine(ab.LoadAllAssetbundles());

            OnAllBundleLoaded?.Invoke();
        }

        public IEnumerator CheckAppState()
        {
            // Settings load lazily here; the other two checks read _appUpdateSettings without a
            // null check, so this method must run first.
            if (_appUpdateSettings == null)
                if (SettingsLoader != null)
                    _appUpdateSettings = SettingsLoader("AppUpdateSettings");
            if (_appUpdateSettings == null)
                throw new Exception("_appUpdateSettings not Loaded");
            // The body is {"region":…,"app":…}, with values inserted as they are and not escaped.
            var postData = $"{{\"region\":\"{GameConfig.Region.ToString()}\",\"app\":\"{GameConfig.GameSymbol}\"}}";
            var www = Utility.PostJson(_appUpdateSettings.AppState, postData);
            www.timeout = _appUpdateSettings.Timeout;
            yield return www.Send();
            // A network error or a reply that can't be parsed lets start-up continue.
            if (www.isError)
            {
                if (ShowLog)
                    Debug.Log("CheckAppState\n" + www.error);
            }
            else
            {
                if (ShowLog)
                    Debug.Log("CheckAppState\n" + www.downloadHandler.text);
                AppState appState = null;
                try
                {
                    appState = JsonUtility.FromJson<AppState>(www.downloadHandler.text);
                }
                catch (Exception)
                {
                }

                if (appState != null && !appState.Available)
                {
                    OnAppUnavailable?.Invoke(appState.Reason);
                    // Waiting float.MaxValue seconds means this coroutine never ends, so a caller
                    // yielding on it stops here while the UI from OnAppUnavailable takes over.
                    yield return Yielders.GetWaitForSeconds(float.MaxValue);
                }
            }
        }

        public IEnumerator CheckVersionUpdate()
        {
            // The body carries version, channel, platform, app and deviceId; a failed request or
            // parse again lets start-up continue.
            var postData =
                $"{{\"version\":\"{GameConfig.Version}\",\"channel\":\"{GameConfig.ChannelId}\",\"platform\":\"{GameConfig.Platform}\",\"app\":\"{GameConfig.GameSymbol}\",\"deviceId\":\"{Identifys.DeviceId}\"}}";
            if (ShowLog)
                Debug.Log(postData);
            var www = Utility.PostJson(_appUpdateSettings.VersionUpdate, postData);
            www.timeout = _appUpdateSettings.Timeout;
            yield return www.Send();
            if (www.isError)
            {
                if (ShowLog)
                    Debug.Log("CheckVersionUpdate\n" + www.error);
            }
            else
            {
                if (ShowLog)
                    Debug.Log("CheckVersionUpdate\n" + www.downloadHandler.text);
                VersionInfo versionInfo = null;
                try
                {
                    versionInfo = JsonUtility.FromJson<VersionInfo>(www.downloadHandler.text);
                }
                catch (Exception)
                {
                }

                if (versionInfo != null && versionInfo.Upgrade)
                {
                    OnAppVersionUpdate?.Invoke(versionInfo.Url);
                    // Like CheckAppState, this stalls the caller for good once an upgrade is
                    // required.
                    yield return Yielders.GetWaitForSeconds(float.MaxValue);
                }
            }
        }

        public IEnumerator CheckAssetUpdate()
        {
            // A cached body skips rehashing every file; it is cleared by a new build, by
            // DownloadAssets or by the static delete method.
            var postData = PlayerPrefs.GetString(AssetsUpdateCheckPostDataKey);
            if (string.IsNullOrEmpty(postData))
            {
                // Maps each flattened relative path to its SHA-1, and the server compares this map
                // with its own.
                var fileMaps = new Dictionary<string, string>();
                var path = PathUtils.PathCombine(Application.persistentDataPath, CompressedAssets);

                if (File.Exists(path))
                {
                    var sha1 = FileHashUtils.SHA1File(path);
                    fileMaps[CompressedAssets] = sha1;
                }

                var compressedTexturePath = PathUtils.PathCombine(Application.persistentDataPath, CompressedTextures);


                if (File.Exists(compressedTexturePath))
                {
                    var sha1 = FileHashUtils.SHA1File(compressedTexturePath);
                    fileMaps[CompressedTextures] = sha1;
                }

                // The platform folder is walked recursively; any hash the bundle manifest holds is
                // used in place of hashing the file.
                var directory = PathUtils.PathCombine(Application.persistentDataPath, Utility.GetPlatformName());
                if (Directory.Exists(directory))
                {
                    var files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
                    var assetBundleSha1s = new Dictionary<string, string>();

                    var platformName = Utility.GetPlatformName();
                    // The manifest sits at persistentDataPath/<platform>/<platform> and is read as
                    // JSON holding a Builds list.
                    var manifestPath = PathUtils.PathCombine(Application.persistentDataPath, platformName, platformName);
                    if (File.Exists(manifestPath))
                    {
                        var json = File.ReadAllText(manifestPath);
                        var assetBundleManifest = JsonUtility.FromJson<AssetBundleManifest>(json);
                        foreach (var build in assetBundleManifest.Builds)
                        {
                            // E.g. platform "Android" and bundle "ui/main" give "Android_ui_main"
                            // where '/' is the separator, matching the keys made from file paths
                            // below.
                            var key = platformName + "_" +
                                      build.AssetBundleName.Replace(Path.DirectorySeparatorChar, '_');
                            assetBundleSha1s.Add(key, build.Sha1);
                        }
                    }

                    foreach (var file in files)
                    {
                        var fileName = Path.GetFileName(file);
                        // Hidden files starting with "." are left out of the map.
                        if (fileName != null && !fileName.StartsWith("."))
                        {
                            // Removes the persistentDataPath prefix and flattens the rest, so a
                            // file's key matches its manifest key.
                            var processedPath = file.Replace(Application.persistentDataPath + Path.DirectorySeparatorChar,
                                string.Empty);
                            processedPath = processedPath.Replace(Path.DirectorySeparatorChar, '_');
                            if (assetBundleSha1s.ContainsKey(processedPath))
                            {
                                fileMaps[processedPath] = assetBundleSha1s[processedPath];
                            }
                            else
                            {
                                var sha1 = FileHashUtils.SHA1File(file);
                                fileMaps[processedPath] = sha1;
                            }
                        }
                    }
                }

                var data = new Dictionary<string, object>();
                data.Add("app", GameConfig.GameSymbol);
                data.Add("version", GameConfig.Version);
                data.Add("deviceId", Identifys.DeviceId);
                data.Add("platform", GameConfig.Platform);
                data.Add("OS", Utility.GetPlatformName());
                data.Add("channel", GameConfig.ChannelId);

                // int.MaxValue is sent when no bundle manifest is loaded.
                data.Add("versionCode",
                    ABManager.AssetBundleManifest != null
                        ? ABManager.AssetBundleManifest.VersionCode
                        : int.MaxValue);

                data.Add("fileMaps", fileMaps);

                // The body is saved before the request, so a retry after a failed request sends
                // the same data.
                postData = Json.Serialize(data);
                PlayerPrefs.SetString(AssetsUpdateCheckPostDataKey, postData);
                PlayerPrefs.Save();
            }

            if (ShowLog)
                Debug.Log(postData);
            var www = Utility.PostJson(_appUpdateSettings.AssetUpdate, postData);
            www.timeout = _appUpdateSettings.Timeout;
            yield return www.Send();
            if (www.isError)
            {
                if (ShowLog)
                    Debug.LogError("CheckAssetUpdate\n" + www.error);
            }
            else
            {
                if (ShowLog)
                    Debug.Log("CheckAssetUpdate\n" + www.downloadHandler.text);
                if (!string.IsNullOrEmpty(www.downloadHandler.text))
                {
                    // The reply is expected to hold totalSize and a downloadList dictionary;
                    // MiniJSON returns integers as long, hence the cast.
                    if (Json.Deserialize(www.downloadHandler.text) is Dictionary<string, object> downloadDict)
                    {
                        var downloadSize = (long) downloadDict["totalSize"];
                        var downloadList = downloadDict["downloadList"] as Dictionary<string, object>;
                        // Files already in the cache with a matching MD5 are removed from the size
                        // and will not be fetched again.
                        PreProcessDownloadList(downloadList, ref downloadSize);
                        // At zero or less _downloadList is not assigned, so DownloadAssets acts on
                        // an earlier list or does nothing if none was set.
                        if (downloadSize > 0)
                        {
                            DecidToDownloadAssetUpdate = false;
                            OnAssetUpdate?.Invoke(UDownloader.GetShownSize(downloadSize));
                            while (!DecidToDownloadAssetUpdate)
                                yield return null; // 等待界面关闭 交给UI去控制 关闭界面之后 DecidToDownloadAssetUpdate = true
                            _downloadList = downloadList;
                        }
                    }
                }
            }

            // Runs on every path, including after a network error.
            yield return StartCoroutine(DownloadAssets());
        }

        /// <summary>
        /// For each path that stays inside the allowed folders and already exists in
        /// temporaryCachePath with the expected MD5, removes "url" so no download starts and
        /// subtracts its size. E.g. totalSize 300 with a valid cached 100-byte file shows 200. The
        /// cached file is still merged later.
        /// </summary>
        private void PreProcessDownloadList(Dictionary<string, object> downloadList, ref long downloadSize)
        {
            foreach (var path in downloadList.Keys)
            {
                if (!IsDownloadPathInside(path))
                    continue;
                var tempPath = PathUtils.PathCombine(Application.temporaryCachePath, path);
                if (File.Exists(tempPath))
                {
                    var downloadInfo = downloadList[path] as Dictionary<string, object>;
                    if (downloadInfo != null &&
                        string.Equals(downloadInfo["md5"].ToString(), FileHashUtils.MD5File(tempPath),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (ShowLog)
                            Debug.Log("file already download : " + path);
                        downloadInfo.Remove("url");
                        downloadSize -= (long) downloadInfo["size"];
                    }
                }
            }
        }

        /// <summary>
        /// On an MD5 mismatch the file is deleted and fetched again without lowering the pending
        /// count, so ExecDownload keeps running; a URL with no recorded MD5 is counted done
        /// unchecked.
        /// </summary>
        private void DownloadCompleted(string url, string savePath, float time)
        {
            if (_urlMd5Maps.ContainsKey(url))
            {
                if (!string.Equals(_urlMd5Maps[url], FileHashUtils.MD5File(savePath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError("file corrupted " + url + "\n" + savePath);
                    File.Delete(savePath);
                    ReDownloadAsset(url, savePath);
                    return;
                }

                _totalDownloadCount -= 1;
            }
            else
            {
                Debug.LogError("urlMd5Maps dont Contains : " + url + "\n" + savePath);
                _totalDownloadCount -= 1;
            }
        }

        private void DownloadProgress(string url, long receiveSize, long totalSize, float speed)
        {
            if (!_totalSize.ContainsKey(url)) _totalSize.Add(url, totalSize);
            _receiveSize[url] = receiveSize;
            _downloadSpeed[url] = speed;
            // Adding 0f forces float division, e.g. 512 received of 2048 known gives 0.25.
            OnDownloadProgress?.Invoke(ReceiveSize / (TotalSize + 0f),
                UDownloader.GetShownSize(ReceiveSize),
                UDownloader.GetShownSize(TotalSize),
                UDownloader.GetShownSize(DownloadSpeed) + "/s");
        }

        private IEnumerator DownloadAssets()
        {
            // All stages below run only when a non-empty list was accepted.
            if (_downloadList != null && _downloadList.Count > 0)
            {
                var processStatus = new ProcessStatus();

                // The cached check body is dropped because local files are about to change, so the
                // next check hashes them again.
                PlayerPrefs.DeleteKey(AssetsUpdateCheckPostDataKey);
                PlayerPrefs.Save();

                // Keys that would resolve outside the cache, Output or persistentDataPath folders
                // are dropped for every stage.
                var downloadListKeys = _downloadList.Keys.Where(IsDownloadPathInside).ToArray();
                // Stage 1 Download
                _totalDownloadCount = 0;
                // Progress maps are cleared so totals reflect only this run.
                _totalSize.Clear();
                _receiveSize.Clear();
                _downloadSpeed.Clear();
                foreach (var path in downloadListKeys)
                {
                    var downloadInfo = _downloadList[path] as Dictionary<string, object>;
                    if (downloadInfo != null)
                    {
                        // Entries without "url" were found valid in the cache and are not
                        // downloaded, but they still take part in the merge.
                        if (downloadInfo.ContainsKey("url"))
                        {
                            _totalDownloadCount += 1;
                            var url = downloadInfo["url"].ToString();
                            _urlMd5Maps[url] = downloadInfo["md5"].ToString();
                            DownloadAsset(url, path);
                        }
                    }
                }

                yield return StartCoroutine(ExecDownload());

                OnDownloadCompleted?.Invoke();

                // Stage 2 Merge
                processStatus.processCount = 0;
                // Stage two stages every file in a freshly emptied Output folder before anything
                // in persistentDataPath is touched.
                processStatus.failedCount = 0;
                var outputPath = PathUtils.PathCombine(Application.temporaryCachePath, "Output");
                if (Directory.Exists(outputPath))
                    Directory.Delete(outputPath, true);
                Directory.CreateDirectory(outputPath);
                foreach (var path in downloadListKeys)
                {
                    var sourcePath = PathUtils.PathCombine(Application.temporaryCachePath, path);
                    // Only files actually present in the cache are merged.
                    if (File.Exists(sourcePath))
                    {
                        if (path.Contains(CompressedAssets) || path.Contains(CompressedTextures))
                        {
                            // An updated archive clears the unpack flag so UncompressAssets runs
                            // again below.
                            PlayerPrefs.DeleteKey(StreamingAssetsUncompressedKey);
                            PlayerPrefs.Save();
                        }

                        // The unflattened path locates the old file that a patch applies to.
                        var realyPath = path.Replace(DirectorySeparatorCharReplace, Path.DirectorySeparatorChar);
                        // Counted before either branch; it is lowered in the worker's finally
                        // block or right after the move.
                        Interlocked.Increment(ref processStatus.processCount);
                        var patch = false;
                        string newSha1 = null;
                        // Patch entries carry newSha1, the expected hash of the patched output.
                        if (_downloadList[path] is Dictionary<string, object> downloadInfo &&
                            downloadInfo.ContainsKey("patch"))
                        {
                            newSha1 = downloadInfo["newSha1"].ToString();
                            patch = (bool) downloadInfo["patch"];
                        }

                        // DiffPatch
                        if (patch)
                        {
                            // On a worker thread the old file is read, the downloaded bsdiff patch
                            // applied and the result written into Output; a hash mismatch or an
                            // exception counts as a failure, and the patch file is deleted in all
                            // cases.
                            var oldFile = PathUtils.PathCombine(Application.persistentDataPath, realyPath);
                            var newFile = PathUtils.PathCombine(outputPath, path);
                            Loom.StartSingleThread(delegate
                            {
                                try
                                {
                                    using (FileStream input = new FileStream(oldFile, FileMode.Open, FileAccess.Read,
                                        FileShare.Read),
                                        output = new FileStream(newFile, FileMode.Create))
                                    {
                                        BsDiff.BinaryPatchUtility.Apply(input, () => new FileStream(sourcePath,
                                            FileMode.Open, FileAccess.Read, FileShare.Read), output);
                                    }

                                    var patchedSha1 = FileHashUtils.SHA1File(newFile);
                                    if (!string.Equals(newSha1, patchedSha1,
                                        StringComparison.OrdinalIgnoreCase))
                                    {
                                        Debug.LogErrorFormat(
                                            "pathed result dont match the orginal, patchedSha1 : {0}, newSha1 : {1}, oldSha1 : {2}, sourceSha1: {3}",
                                            patchedSha1, newSha1,
                                            FileHashUtils.SHA1File(oldFile), FileHashUtils.SHA1File(sourcePath));
                                        Interlocked.Increment(ref processStatus.failedCount);
                                    }
                                }
                                catch (Exception)
                                {
                                    Interlocked.Increment(ref processStatus.failedCount);
                                }
                                finally
                                {
                                    Interlocked.Decrement(ref processStatus.processCount);
                                    File.Delete(sourcePath);
                                }
                            });
                        }
                        else
                        {
                            // Whole files move into Output under their flattened name.
                            File.Move(sourcePath, PathUtils.PathCombine(outputPath, path));
                            Interlocked.Decrement(ref processStatus.processCount);
                        }
                    }
                }

                while (processStatus.processCount > 0)
                    yield return null;

                // Any failure starts a fresh CheckAssetUpdate, which rehashes since the cache was
                // cleared, and ends this run before anything is copied.
                if (processStatus.failedCount > 0)
                {
                    Debug.LogError("Diff Patch Has Some Failed CheckAssetUpdate Again");
                    StartCoroutine(CheckAssetUpdate());
                    yield break;
                }

                // Stage 3 Copy to persistentDataPath
                var files = Directory.GetFiles(outputPath, "*.*", SearchOption.TopDirectoryOnly);
                // Each top-level Output file is unflattened into persistentDataPath, replacing any
                // existing file; targets resolving outside it are skipped.
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    
                    if (fileName != null && !fileName.StartsWith("."))
                    {
                        var filePath = PathUtils.PathCombine(Application.persistentDataPath,
                            fileName.Replace(DirectorySeparatorCharReplace, Path.DirectorySeparatorChar));
                        if (!IsPathInside(Application.persistentDataPath, filePath))
                            continue;
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                        File.Move(file, filePath);
                    }
                }

                // Unpacks only if an archive update cleared the flag.
                yield return StartCoroutine(UncompressAssets());

                OnProcessAssetCompleted?.Invoke();

                // Loaded bundles are unloaded first so that the reload picks up the new files and
                // raises OnAllBundleLoaded again.
                yield return ABManager.Unload();
                yield return StartCoroutine(LoadAssetbundle());
            }
        }

        /// <summary>
        /// Raised after files are copied and unpacked, before the bundles reload.
        /// </summary>
        public event Action OnProcessAssetCompleted;

        /// <summary>
        /// A server key is used under three roots: as is in the cache, as is in Output and
        /// unflattened in persistentDataPath. It passes only if all three stay inside, so a key
        /// such as "../x" is rejected.
        /// </summary>
        private static bool IsDownloadPathInside(string path)
        {
            var cachePath = Application.temporaryCachePath;
            var outputPath = PathUtils.PathCombine(cachePath, "Output");
            var realyPath = path.Replace(DirectorySeparatorCharReplace, Path.DirectorySeparatorChar);
            return IsPathInside(cachePath, PathUtils.PathCombine(cachePath, path)) &&
                   IsPathInside(outputPath, PathUtils.PathCombine(outputPath, path)) &&
                   IsPathInside(Application.persistentDataPath,
                       PathUtils.PathCombine(Application.persistentDataPath, realyPath));
        }

        /// <summary>
        /// Both paths are made absolute and the base gets one trailing separator, so base
        /// "/a/cache" does not match "/a/cache2/f"; the comparison ignores case.
        /// </summary>
        private static bool IsPathInside(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        #region 资源下载

        // 单个资源下载
        private void DownloadAsset(string url, string path)
        {
            // Each file gets its own downloader, saving under its flattened name in
            // temporaryCachePath; ExecDownload drives it and a failure logs and starts it again.
            if (ShowLog)
                Debug.Log("DownloadAsset : " + url + "\n" + path);
            var downloader = new UDownloader();
            downloader.DownloadAsync(url, PathUtils.PathCombine(Application.temporaryCachePath, path), false);
            downloader.OnDownloadCompleted += DownloadCompleted;
            downloader.OnDownloadProgress += DownloadProgress;
            downloader.OnDownloadFailed += (s, savePath, e) =>
            {
                Debug.LogException(e);
                ReDownloadAsset(s, savePath);
            };
            _downloaders.Add(downloader);
        }

        /// <summary>
        /// Drops the first downloader with this URL from the list without releasing it, then starts
        /// a new one.
        /// </summary>
        private void ReDownloadAsset(string url, string path)
        {
            for (var i = 0; i < _downloaders.Count; i++)
                if (_downloaders[i] != null && _downloaders[i].Url == url)
                {
                    _downloaders.RemoveAt(i);
                    break;
                }

            DownloadAsset(url, path);
        }

        /// <summary>
        /// Calls Update on every listed downloader once per frame until the pending count reaches
        /// zero.
        /// </summary>
        private IEnumerator ExecDownload()
        {
            while (_totalDownloadCount > 0)
            {
                for (var i = 0; i < _downloaders.Count; i++)
                    if (_downloaders[i] != null)
                        _downloaders[i].Update();
                yield return null;
            }
        }

        /// <summary>
        /// Releases every downloader still in the list when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var downloader in _downloaders)
                downloader?.Release();
        }

        #endregion
    }
}
