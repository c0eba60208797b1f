/*
 * Waits for one bundle and its recorded dependencies to be loaded, as GetLoadedAssetBundle
 * reports.
 */
using UnityEngine;

namespace GameFramework
{
    public class AssetBundleLoadOperation : LoadOperation
    {
        private readonly string _assetBundleName;

        public AssetBundleLoadOperation(string bundleName)
        {
            _assetBundleName = bundleName;
        }

        /// <summary>
        /// True while not loaded keeps it in ABManager's queue; false removes it.
        /// </summary>
        public override bool Update()
        {
            var bundle = ABManager.GetLoadedAssetBundle(_assetBundleName);
            return bundle == null;
        }

        protected override bool IsDone()
        {
            var bundle = ABManager.GetLoadedAssetBundle(_assetBundleName);
            return bundle != null;
        }
    }
}
