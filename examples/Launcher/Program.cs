// The start of the program. It does the host's part of the Unity engine stand-in and no more: it sets
// the folders, creates the AppUpdateMgr GameObject and a loading screen made of the UIBinding bindings,
// and runs frames while the boot and update flow runs. The update server stand-in must be listening
// where Resources/AppUpdateSettings.json points (README).
using System;
using System.Collections;
using System.IO;
using GameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Launcher
{
    public static class Program
    {
        public static int Main()
        {
            // Each run starts from an empty temp tree, so persistent data and cache from an
            // earlier run do not carry over.
            var root = Path.Combine(Path.GetTempPath(), "GameFrameworkLauncher");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            // The stub's Application folders must be set before anything reads them;
            // Resources.Load builds its file paths on resourcesFolder.
            Application.resourcesFolder = Path.Combine(AppContext.BaseDirectory, "Resources");
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(root, "persistent")).FullName;
            Application.temporaryCachePath = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;

            var manager = new GameObject("AppUpdateMgr", typeof(AppUpdateMgr)).GetComponent<AppUpdateMgr>();
            // The method group becomes the manager's settings loader, and Resources.Load reads
            // <path>.json into the ScriptableObject.
            manager.SettingsLoader = Resources.Load<AppUpdateSettings>;

            // The loading screen: a status line, a progress bar and the prompt's download button.
            var status = new GameObject("Status", typeof(Text), typeof(UGUITextBinding)).GetComponent<UGUITextBinding>();
            var progress = new GameObject("Progress", typeof(Slider), typeof(UGUISliderBinding)).GetComponent<UGUISliderBinding>();
            var button = new GameObject("Download", typeof(Button), typeof(UGUIOnClickBinding)).GetComponent<Button>();
            // prompted links the asset-update prompt to a simulated click. OnAssetUpdate sets it,
            // the per-frame predicate below invokes the button, and the click clears it, so there
            // is one click per prompt.
            var prompted = false;
            button.GetComponent<UGUIOnClickBinding>().Action = () =>
            {
                prompted = false;
                // This flag is the click's only effect on the manager.
                manager.DecidToDownloadAssetUpdate = true;
                Show("Download clicked");
            };

            void Show(string line)
            {
                // The console line shows the Text component's text after the binding is set, not
                // the string passed in.
                status.Value = line;
                Console.WriteLine("[screen] " + status.GetComponent<Text>().text);
            }

            // Set when the app is unavailable or a new app version exists; either one ends the
            // flow.
            var stopped = false;
            manager.OnAllBundleLoaded += () => Show("All bundles loaded");
            manager.OnAppUnavailable += reason => { Show("App unavailable: " + reason); stopped = true; };
            manager.OnAppVersionUpdate += url => { Show("New version: " + url); stopped = true; };
            manager.OnAssetUpdate += size => { Show("Update of " + size + " available, download?"); prompted = true; };
            manager.OnDownloadProgress += (value, received, total, speed) =>
            {
                // As with the status line, the slider's value is printed back from the component.
                progress.Value = value;
                Show("Downloading " + received + " / " + total + " at " + speed + ", progress bar at " +
                     progress.GetComponent<Slider>().value);
            };
            manager.OnDownloadCompleted += () => Show("Download completed");
            manager.OnProcessAssetCompleted += () => Show("Assets updated");

            // The four steps run in this order, and each coroutine must finish before the next one
            // starts.
            foreach (var step in new Func<IEnumerator>[]
                         { manager.SyncAssetManifest, manager.CheckAppState, manager.CheckVersionUpdate, manager.CheckAssetUpdate })
            {
                var coroutine = manager.StartCoroutine(step());
                // RunUntil runs frames until the predicate holds. A false result is reported below
                // as a timeout.
                var ended = Host.RunUntil(() =>
                {
                    if (prompted)
                        button.onClick.Invoke();
                    // Checked every frame, so a stop event ends the wait even while the coroutine
                    // is still running.
                    return coroutine.IsDone || stopped;
                });
                // A stop event or a timeout returns exit code 1 and skips the remaining steps.
                if (!ended || stopped)
                {
                    Console.WriteLine(stopped ? "Stopped." : "Timed out.");
                    return 1;
                }
            }

            // Once every step has finished, loading ui/title checks that the bundles can be used.
            // The exit code is 0 only when the asset was found.
            var title = ABManager.LoadAsset<TextAsset>("ui", "title");
            Console.WriteLine("ui/title: " + (title != null ? title.text : "(missing)"));
            return title != null ? 0 : 1;
        }
    }
}
