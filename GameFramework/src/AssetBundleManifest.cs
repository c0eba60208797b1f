/*
 * Describes a set of built asset bundles as a record Unity's JsonUtility can serialize, and
 * answers bundle lookups by scanning the Builds array by bundle name. The dependency queries build
 * on GetDirectDependencies, while ToJson and FromJson move the whole record to and from JSON.
 */
using System;
using UnityEngine;

// ReSharper disable once CheckNamespace
[Serializable]
public class AssetBundleManifest
{
    public string Builder;
    public AssetBundleBuild[] Builds;
    public string BuildTime;
    public string Platform;
    public string UnityVersion;
    public string Version;
    public int VersionCode;

    public string[] GetAllAssetBundles()
    {
        var retval = new string[Builds.Length];
        for (var i = 0; i < Builds.Length; i++)
            retval[i] = Builds[i].AssetBundleName;

        return retval;
    }

    public string[] GetAllAssetBundlesWithVariant()
    {
        return new string[0];
    }

    /// <summary>
    /// Follows dependencies transitively by recursing on each direct one and merging the results
    /// into a set, so shared ones appear once; for example, A needs B and B needs C gives the
    /// sorted array B, C.
    /// </summary>
    public string[] GetAllDependencies(string assetBundleName)
    {
        var all = new System.Collections.Generic.HashSet<string>();
        var direct = GetDirectDependencies(assetBundleName);
        all.UnionWith(direct);

        foreach (var dep in direct)
            all.UnionWith(GetAllDependencies(dep));

        var list = new System.Collections.Generic.List<string>(all);
        list.Sort();
        return list.ToArray();
    }

    public Hash128 GetAssetBundleHash(string assetBundleName)
    {
        foreach (var build in Builds)
            if (build.AssetBundleName == assetBundleName)
                return Hash128.Parse(build.Hash);

        return Hash128.Parse("");
    }

    /// <summary>
    /// The first build whose name matches wins, and an unknown name yields an empty array.
    /// </summary>
    public string[] GetDirectDependencies(string assetBundleName)
    {
        foreach (var build in Builds)
            if (build.AssetBundleName == assetBundleName)
                return build.Dependency;

        return new string[0];
    }

    public string ToJson()
    {
        return JsonUtility.ToJson(this, true);
    }

    /// <summary>
    /// Overwrites only the fields present in the JSON and keeps the rest.
    /// </summary>
    public void FromJson(string json)
    {
        JsonUtility.FromJsonOverwrite(json, this);
    }

    [Serializable]
    public class AssetBundleBuild
    {
        public string AssetBundleName;
        public string[] Dependency;
        public string Hash;
        public string Sha1;
    }
}
