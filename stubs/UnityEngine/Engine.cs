// Stand-in for the Unity engine (the host program, not rebuilt): Application, Resources, PlayerPrefs,
// Debug, Time, Mathf and the attributes the project's files carry; only the members they call.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        IPhonePlayer,
        Android,
        LinuxPlayer,
        LinuxEditor,
        WebGLPlayer
    }

    /// <summary>
    /// The folders are set by the host's part; resourcesFolder is the stand-in's Resources folder.
    /// </summary>
    public static class Application
    {
        public static string persistentDataPath { get; set; }

        public static string streamingAssetsPath { get; set; }

        public static string temporaryCachePath { get; set; }

        public static string resourcesFolder { get; set; }

        public static bool isEditor { get; set; }

        /// <summary>
        /// Always a desktop player value taken from the host OS here, never an editor, mobile or
        /// WebGL value as Unity can report.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    /// <summary>
    /// A ScriptableObject is read from &lt;path&gt;.json, a Texture or Sprite from &lt;path&gt;.png (its
    /// size from the PNG header).
    /// </summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(Application.resourcesFolder, path);
            Object asset = null;
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) && File.Exists(file + ".json"))
            {
                asset = ScriptableObject.CreateInstance(typeof(T));
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".json"), asset);
            }
            else if (File.Exists(file + ".png"))
            {
                var header = new byte[24];
                using (var stream = File.OpenRead(file + ".png"))
                    stream.ReadExactly(header);
                var width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
                var height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
                if (typeof(T) == typeof(Sprite))
                    asset = new Sprite { rect = new Rect(0, 0, width, height) };
                else
                    asset = new Texture2D(width, height);
            }

            if (asset != null) asset.name = Path.GetFileName(path);
            return asset as T;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unloads nothing here, while Unity frees assets no longer referenced.
            return new AsyncOperation();
        }
    }

    /// <summary>
    /// Kept in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out var value) && value is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
        }

        public static string GetString(string key)
        {
            return Values.TryGetValue(key, out var value) && value is string s ? s : "";
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
        }

        public static void DeleteAll()
        {
            Values.Clear();
        }

        /// <summary>
        /// Writes nothing here, so values are lost when the process exits; Unity writes PlayerPrefs
        /// to disk.
        /// </summary>
        public static void Save()
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            LogError(exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            LogError(context.name + ": " + exception);
        }
    }

    public static class Time
    {
        private static readonly DateTime StartTime = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - StartTime).TotalSeconds;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is ignored here; in Unity it sets the script's execution order.
        /// </summary>
        public DefaultExecutionOrder(int order)
        {
        }
    }
}
