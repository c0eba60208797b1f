/*
 * Asset load operations that can be yielded in coroutines: the simulation variant holds an asset
 * that was already resolved and finishes at once, while the full variant waits for its bundle and
 * then runs an asynchronous asset request.
 */
using UnityEngine;

namespace GameFramework
{
    public abstract class AssetBundleLoadAssetOperation<T> : LoadOperation where T : Object
    {
        public abstract T GetAsset();
    }

    public partial class AssetBundleLoadAssetOperationSimulation<T> : AssetBundleLoadAssetOperation<T> where T : Object
    {
        private readonly Object _simulatedObject;

        public AssetBundleLoadAssetOperationSimulation(T simulatedObject)
        {
            _simulatedObject = simulatedObject;
        }

        /// <summary>
        /// False tells ABManager's Update to drop the operation, since there is nothing to step.
        /// </summary>
        public override bool Update()
        {
            return false;
        }

        protected override bool IsDone()
        {
            return true;
        }
    }

    public partial class AssetBundleLoadAssetOperationFull<T> : AssetBundleLoadAssetOperation<T> where T : Object
    {
        private readonly string _assetBundleName;
        private readonly string _assetName;
        private AssetBundleRequest _request;

        public AssetBundleLoadAssetOperationFull(string bundleName, string assetName)
        {
            _assetBundleName = bundleName;
            _assetName = assetName;
        }

        /// <summary>
        /// Returns true while the bundle or a dependency is not loaded, so the operation stays
        /// queued. Once the bundle is there it starts the request and returns false to leave the
        /// queue, and from then on IsDone follows the request.
        /// </summary>
        public override bool Update()
        {
            if (_request != null)
                return false;

            var bundle = ABManager.GetLoadedAssetBundle(_assetBundleName);
            if (bundle != null)
            {
                _request = bundle.AssetBundle.LoadAssetAsync<T>(_assetName);
                return false;
            }

            return true;
        }

        protected override bool IsDone()
        {
            return _request != null && _request.isDone;
        }
    }
}
