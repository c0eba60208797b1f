// Stand-in for the Unity engine's AssetBundle. A stand-in bundle file is a JSON object that maps each
// asset's name to its text; its assets load as TextAssets. Requests finish on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private Dictionary<string, string> _assets;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(Read(File.Exists(path) ? File.ReadAllBytes(path) : null,
                Path.GetFileName(path)));
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(Read(binary, ""));
        }

        private static AssetBundle Read(byte[] bytes, string name)
        {
            try
            {
                var assets = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes));
                if (assets != null)
                    return new AssetBundle { name = name, _assets = assets };
            }
            catch (Exception)
            {
            }

            Debug.LogError("Failed to read data for the AssetBundle '" + name + "'");
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (_assets == null || !_assets.TryGetValue(name, out var text)) return null;
            // Any T gets a TextAsset or null here, unlike Unity, which loads the stored asset's
            // own type.
            return new TextAsset(text) { name = name } as T;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return new AssetBundleRequest(LoadAsset<T>(name));
        }

        /// <summary>
        /// The argument is ignored: only the name-to-text map is dropped, while Unity with true
        /// also destroys objects already loaded.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _assets = null;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle assetBundle)
        {
            this.assetBundle = assetBundle;
        }

        public AssetBundle assetBundle { get; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; }
    }
}
