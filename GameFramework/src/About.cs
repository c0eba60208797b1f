/*
 * Holds build metadata as a Unity asset made from the About menu entry, with fields locked in the
 * inspector and a multi-line text summary.
 */
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace GameFramework
{
    [CreateAssetMenu(fileName = "About.asset", menuName = "About", order = 1000)]
    public sealed class About : ScriptableObject
    {
        [InspectorReadOnly] public string Builder;

        [InspectorReadOnly] public string BuildTime;

        [InspectorReadOnly] public string CommitId;

        [InspectorReadOnly] public string UnityVersion;

        [InspectorReadOnly] public int VersionCode;

        public override string ToString()
        {
            // Gives four labeled lines for Builder, Time, VersionCode and CommitId; UnityVersion
            // is left out.
            return string.Format("Builder:{0}\nTime:{1}\nVersionCode:{2}\nCommitId:{3}", Builder, BuildTime,
                VersionCode, CommitId);
        }
    }
}
