/*
 * Static helpers for the update flow: the platform's bundle folder name, an unsent JSON POST
 * request, path joining, hex SHA-1 and MD5 hashes of files, a cache of WaitForSeconds objects and
 * a device id kept in PlayerPrefs. The classes share no state with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Common
{
    public static class Utility
    {
        /// <summary>
        /// The folder and manifest name of the running platform's bundles.
        /// </summary>
        public static string GetPlatformName()
        {
            // The editor and the player of a desktop OS share one name. Any platform not listed
            // falls back to its enum name.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    return "Android";
                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "Windows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "OSX";
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                    return "Linux";
                case RuntimePlatform.WebGLPlayer:
                    return "WebGL";
                default:
                    return Application.platform.ToString();
            }
        }

        /// <summary>
        /// The request is returned unsent, and the caller must send it. The body is the UTF-8 bytes
        /// of the JSON, and the reply is buffered so its text can be read afterwards.
        /// </summary>
        public static UnityWebRequest PostJson(string url, string json)
        {
            var request = new UnityWebRequest(url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer()
            };
            request.SetRequestHeader("Content-Type", "application/json");
            return request;
        }
    }

    public static class PathUtils
    {
        public static string PathCombine(params string[] paths)
        {
            // A later rooted part replaces everything before it, so ("a", "/b") gives "/b".
            return Path.Combine(paths);
        }
    }

    public static class FileHashUtils
    {
        public static string SHA1File(string path)
        {
            // The file is hashed as a stream rather than read whole into memory, and a missing
            // file throws. The hex is lowercase: 40 characters for SHA-1, 32 for MD5.
            using (var stream = File.OpenRead(path))
                return Convert.ToHexStringLower(SHA1.HashData(stream));
        }

        public static string MD5File(string path)
        {
            using (var stream = File.OpenRead(path))
                return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }

    public static class Yielders
    {
        /// <summary>
        /// Keyed by exact float value, so 0.1f and 0.1000001f are separate entries. Entries are
        /// never removed and the dictionary is not locked.
        /// </summary>
        private static readonly Dictionary<float, WaitForSeconds> WaitForSeconds = new Dictionary<float, WaitForSeconds>();

        public static WaitForSeconds GetWaitForSeconds(float seconds)
        {
            if (!WaitForSeconds.TryGetValue(seconds, out var wait))
                WaitForSeconds[seconds] = wait = new WaitForSeconds(seconds);
            return wait;
        }
    }

    public static class Identifys
    {
        private const string DeviceIdKey = "DeviceId";

        /// <summary>
        /// Made once on this device and kept in PlayerPrefs.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                var deviceId = PlayerPrefs.GetString(DeviceIdKey);
                // An empty stored value counts as absent. A new GUID is then written as 32 hex
                // digits with no hyphens ("N" format) and saved, and later reads return it.
                if (string.IsNullOrEmpty(deviceId))
                {
                    deviceId = Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(DeviceIdKey, deviceId);
                    PlayerPrefs.Save();
                }

                return deviceId;
            }
        }
    }
}
