/*
 * Holds per-platform settings in a config asset loaded from Resources under the name GameConfig,
 * and exposes the selected platform's values through static properties. The first read of any
 * getter loads the asset once. CurrentConfig then picks the list entry at the numeric value of the
 * selected platform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameFramework
{
    [CreateAssetMenu(fileName = "GameConfig.asset", menuName = "GameConfig", order = 2000)]
    public class GameConfig : ScriptableObject
    {
      private static bool _loaded;

        private static GameConfig _inst;

        [SerializeField] private Platform _currentPlatform;

        /// <summary>
        /// The list is indexed by the Platform value, so entry order must match the enum order; the
        /// defaults hold one entry for each of the five values in that order.
        /// </summary>
        [SerializeField] private List<PlatformConfig> _platformConfigs = new List<PlatformConfig>
        {
            new PlatformConfig(GameFramework.Platform.Official),
            new PlatformConfig(GameFramework.Platform.AppStore),
            new PlatformConfig(GameFramework.Platform.GooglePlay),
            new PlatformConfig(GameFramework.Platform.China),
            new PlatformConfig(GameFramework.Platform.Amazon)
        };

        [SerializeField] private string _symbol = "";

        public PlatformConfig CurrentConfig
        {
            // A list shorter than the selected platform's value makes this throw.
            internal get => _platformConfigs[(int)_currentPlatform];
            set => _platformConfigs[(int)_currentPlatform] = value;
        }

        // Game Symbol
        public static string GameSymbol
        {
            get
            {
                if (!_loaded) LoadConfig();
                return _inst._symbol;
            }
        }

        // Platform
        public static Platform Platform
        {
            get
            {
                if (!_loaded) LoadConfig();
                return _inst.CurrentConfig.Platform;
            }
        }


        // Channel Id
        public static string ChannelId
        {
            get
            {
                if (!_loaded) LoadConfig();
                return _inst.CurrentConfig.ChannelId;
            }
            // The setters do not load the asset, so a getter must run first or _inst is still
            // null.
            set => _inst.CurrentConfig.ChannelId = value;
        }

        // ServerRegion
        public static ServerRegion Region
        {
            get
            {
                if (!_loaded) LoadConfig();
                return _inst.CurrentConfig.Region;
            }
            set => _inst.CurrentConfig.Region = value;
        }

        // Version
        public static string Version
        {
            get
            {
                if (!_loaded)
                    LoadConfig();
                return _inst.CurrentConfig.Version;
            }
        }

        // DisplayVersion
        public static string DisplayVersion
        {
            get
            {
                if (!_loaded) LoadConfig();
                return _inst.CurrentConfig.DisplayVersion;
            }
        }

        private static void LoadConfig()
        {
            _inst = Resources.Load<GameConfig>("GameConfig");
            // _loaded is set even when no asset was found, so the load is not tried again.
            _loaded = true;
        }
    }
    
    /// <summary>
    /// Fields start with the defaults shown, and Unity serializes them into the config asset.
    /// </summary>
    [Serializable]
    public class PlatformConfig
    {
        public Platform Platform;
        public string ChannelId = "";
        public string DisplayVersion = "1.0.0";
        public ServerRegion Region = ServerRegion.Global;
        public string Version = "1.0.0";
        public PlatformConfig(Platform platform)
        {
            this.Platform = platform;
        }
    }
    
    
    public enum ServerRegion
    {
        Global,
        China
    }


    public enum Platform
    {
        Official,
        AppStore,
        GooglePlay,
        China,
        Amazon
    }
}
