namespace GameFramework
{
    public partial class AssetBundleLoadAssetOperationSimulation<T>
    {
        public override T GetAsset()
        {
            return _simulatedObject as T;
        }
    }

    public partial class AssetBundleLoadAssetOperationFull<T>
    {
        /// <summary>
        /// Null until the asset request has finished.
        /// </summary>
        public override T GetAsset()
        {
            return IsDone() ? _request.asset as T : null;
        }
    }
}
