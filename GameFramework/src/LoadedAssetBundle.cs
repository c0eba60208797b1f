/*
 * Wraps a loaded bundle with the count of references held on it, starting at 1 for the load that
 * created it.
 */
using System;
using UnityEngine;

namespace GameFramework
{
    public class LoadedAssetBundle
    {
        public readonly AssetBundle AssetBundle;

        public int ReferencedCount;

        public LoadedAssetBundle(AssetBundle assetBundle)
        {
            AssetBundle = assetBundle;
            ReferencedCount = 1;
        }

        internal event Action Unload;

        /// <summary>
        /// Unloads the bundle while keeping objects already loaded from it, then notifies Unload
        /// subscribers.
        /// </summary>
        internal void OnUnload()
        {
            AssetBundle.Unload(false);
            Unload?.Invoke();
        }

        public override string ToString()
        {
            return AssetBundle.name + ":" + ReferencedCount;
        }
    }
}
