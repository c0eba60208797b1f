/*
 * Editor-created asset holding the update server base address, the three endpoint paths appended
 * to it, and the request timeout AppUpdateMgr uses.
 */
using UnityEngine;

namespace GameFramework
{
    [CreateAssetMenu(fileName = "AppUpdateSettings.asset", menuName = "AppUpdateSettings", order = 2100)]
    public class AppUpdateSettings : ScriptableObject
    {
        [SerializeField] private string _baseUrl = "http://update-backend.example";
        [SerializeField] private string _appState = "/state/checkappstate";
        [SerializeField] private string _versionUpdate = "/update/versionupdate";
        [SerializeField] private string _assetUpdate = "/update/assetupdate";
        /// <summary>
        /// Seconds, set as each request's timeout.
        /// </summary>
        public int Timeout = 20;

        public string AppState => _baseUrl + _appState;
        public string VersionUpdate => _baseUrl + _versionUpdate;
        public string AssetUpdate => _baseUrl + _assetUpdate;
    }
}
