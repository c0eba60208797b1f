/*
 * Asset holding a list of path strings, created from the editor's asset menu.
 */
using UnityEngine;

namespace GameFramework
{
    [CreateAssetMenu(fileName = "StreamingAssetsManifest.asset", menuName = "StreamingAssetsManifest", order = 1100)]
    public sealed class StreamingAssetsManifest : ScriptableObject
    {
        public string[] Paths;
    }
}
