/*
 * Base class for the engine tests: each test gets fresh temporary folders, Application paths
 * pointed at them or at the test output, and cleared Host, PlayerPrefs and bundle state. Helpers
 * run a coroutine to completion by pumping frames, create an AppUpdateMgr, capture console output,
 * and start a local update server whose address replaces the base URL in the loaded settings.
 * Because this state is static, the assembly attribute runs tests one at a time.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameFramework.Tests
{
    /// <summary>
    /// The host's part for each test: fresh folders, an empty scene, PlayerPrefs and bundle state.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        /// <summary>
        /// A new temporary folder is made per test instance, and xUnit makes one instance for each
        /// test, so no test sees another's files.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("gf").FullName;
        private HttpListener _server;

        protected EngineTest()
        {
            // Static state is reset before the paths are set, and ABManager.Unload also clears a
            // manifest left behind by an earlier test.
            Host.Reset();
            PlayerPrefs.DeleteAll();
            ABManager.Unload();
            Application.isEditor = false;
            Application.resourcesFolder = Path.Combine(AppContext.BaseDirectory, "Resources");
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Root, "persistent")).FullName;
            Application.temporaryCachePath = Directory.CreateDirectory(Path.Combine(Root, "cache")).FullName;
        }

        public void Dispose()
        {
            Host.Reset();
            _server?.Close();
        }

        protected static string Persistent(string path)
        {
            return Path.Combine(Application.persistentDataPath, path);
        }

        protected static void Run(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = owner.StartCoroutine(routine);
            // Pumps frames until the coroutine ends, and fails the test if the limit given to
            // RunUntil passes first.
            Assert.True(Host.RunUntil(() => coroutine.IsDone, 20));
        }

        protected static AppUpdateMgr NewManager()
        {
            // The component is added as the GameObject is made, so its Awake has run by the time
            // this returns.
            return new GameObject("AppUpdateMgr", typeof(AppUpdateMgr)).GetComponent<AppUpdateMgr>();
        }

        protected static string CaptureLog(Action action)
        {
            var log = new StringWriter();
            var console = Console.Out;
            // The writer is synchronized in case output arrives from another thread. The finally
            // puts the old writer back even when an assertion inside the action throws.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return log.ToString();
        }

        /// <summary>
        /// Starts the update server stand-in on a free port, serving a copy of the sample published
        /// folder with the given settings, and points the manager's settings at it.
        /// </summary>
        protected string StartServer(AppUpdateMgr manager, string settings)
        {
            var source = Path.Combine(AppContext.BaseDirectory, "Published");
            var published = Path.Combine(Root, "published");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(published, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination);
            }

            File.WriteAllText(Path.Combine(published, "settings.json"), settings);
            // Binding port 0 lets the system choose a free port; the probe is stopped at once so
            // the server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = UpdateServer.Program.Start(port, published);
            manager.SettingsLoader = name =>
            {
                var loaded = Resources.Load<AppUpdateSettings>(name);
                // FromJsonOverwrite replaces only _baseUrl, so the resource's other settings stay
                // as loaded.
                JsonUtility.FromJsonOverwrite("{\"_baseUrl\":\"http://127.0.0.1:" + port + "\"}", loaded);
                return loaded;
            };
            return published;
        }
    }
}
