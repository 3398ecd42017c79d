/*
 * Checks for and installs a new build when the main interface opens this panel. Opening starts a
 * coroutine chain that shows the checking subpanel and fetches the version list for the chosen
 * version class. It then compares the first entry's version with the running build. It either
 * continues to the main interface or downloads the zip, checks its MD5 against the listed
 * signature, extracts it, launches the extracted updater and quits. Every exit path calls
 * StopUpdaterSequence, which clears the running flag so that OnPanelOpened or the retry button can
 * start again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Text;

namespace UI
{
    
    public class UpdaterPanel : MonoBehaviour, IMainUIPanel
    {
        /// <summary>
        /// Each state maps to one subpanel through the updaterPanels list.
        /// </summary>
        enum UpdaterPanelTypes {
            CheckingForUpdates,
            DownloadingUpdates,
            DownloadComplete,
            HasLatestVersion,
            UpdateError,
            UpdateFatalError,
        }

        [SerializeField] private TextMeshProUGUI downloadProgress = null;
        [SerializeField] private Image downloadProgressBar = null;
        [SerializeField] private MainInterface mainInterface = null;
        [SerializeField] private SessionInformationAsset sessionAsset = null;
        [Space]
        [SerializeField] private List<UpdaterPanels> updaterPanels = new List<UpdaterPanels>();
        [Space]
        [SerializeField] private CommonData commonData;
        /// <summary>
        /// Set while the coroutine chain runs; OnPanelOpened returns early while it is true.
        /// </summary>
        private bool isRunningUpdater = false;
        /// <summary>
        /// The version class sent with the signature query, chosen each time the panel opens.
        /// </summary>
        private string useVersionClass = string.Empty;

        /// <summary>
        /// This is what the JSON signature check looks like from the web page
        /// </summary>
        private class SignatureResult
        {
            /// <summary>
            /// Field names match the JSON keys of each version entry.
            /// </summary>
            public string version;
            public string signature;
            public string download_url;
            public string version_class;
        }

        /// <summary>
        /// This is wraps it because Unity's JSON parser doesn't handle root-level JSON arrays
        /// </summary>
        private class SignatureArrayResponse
        {
            public SignatureResult[] versions;
        }

        /// <summary>
        /// Records the updater panel for each state of the updater steps
        /// </summary>
        [Serializable]
        private class UpdaterPanels
        {
            public UpdaterPanelTypes panelType;
            public GameObject target;
        }

        #region Interface Methods

        public void OnPanelOpened()
        {
            // Block if we are actively running the updater
            if (isRunningUpdater) return;
            // Skip this check if we are running in the Editor
            if (Application.isEditor || commonData.VersionMaster.InternalBuild)
            {
                // Editor and internal builds skip the check and continue straight away.
                mainInterface.TryContinueFromUpdaterPanel();
                return;
            }

            // A pending switch to a new version takes its class from the session asset instead of
            // from the running build.
            if (sessionAsset.InvokeSwitchToNewVersion)
            {
                useVersionClass = sessionAsset.ConsumeAndClearSessionVersionClass();
            }
            else
            {
                useVersionClass = commonData.VersionMaster.BuildVersion.VersionClass;
            }

            // The flag is set and any old coroutine is stopped before the chain starts, so only
            // one chain runs.
            isRunningUpdater = true;
            StopAllCoroutines();
            StartCoroutine(UpdaterSequence());
        }

        public void OnRetryButton()
        {
            // Retry reruns the full open path, including the running-flag guard.
            OnPanelOpened();
        }

        #endregion //Interface Methods

        /// <summary>
        /// Main flow for running the updater, toggling UI elements as it goes
        /// </summary>
        /// <returns></returns>
        private IEnumerator UpdaterSequence()
        {
            OpenSubpanel(UpdaterPanelTypes.CheckingForUpdates);
            // The checking subpanel stays up for at least 1.5 seconds before the request is sent.
            yield return new WaitForSeconds(1.5f);
            yield return ObtainVersionsFromDatabaseAsync();
        }

        /// <summary>
        /// Turns the appropriate UI panel on for each of the updater's states
        /// </summary>
        /// <param name="panelType"></param>
        private void OpenSubpanel(UpdaterPanelTypes panelType)
        {
            foreach (UpdaterPanels updater in updaterPanels)
            {
                // Only the matching subpanel is active; all the others are turned off.
                updater.target.SetActive(panelType == updater.panelType);
            }
        }

        /// <summary>
        /// Generates the MD5 signature for a downloaded file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string CalculateMD5Signature(string file)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(file))
                {
                    // The hash bytes become lowercase hex with the dashes removed, so bytes 0A-FF
                    // become "0aff". This is the form compared with the listed signature.
                    return BitConverter.ToString(md5.ComputeHash(stream)).ToLowerInvariant().Replace("-", string.Empty);
                }
            }
        }
        
        /// <summary>
        /// Makes a web call to see what the latest version is
        /// </summary>
        /// <returns></returns>
        private IEnumerator ObtainVersionsFromDatabaseAsync()
        {
            // The version class is inserted into the query string as given.
            string url = $"https://lm.store-backend.example/lm/api/v1/signatures_by_class?version_class={useVersionClass}";
            UnityWebRequest webRequest = UnityWebRequest.Get(url: url);
            // The timeout is 30 seconds; a timeout counts as a failed result and shows the error
            // subpanel.
            webRequest.timeout = 30;
            yield return webRequest.SendWebRequest();
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                OpenSubpanel(UpdaterPanelTypes.UpdateError);
                StopUpdaterSequence();
                yield break;
            }
            byte[] data = webRequest.downloadHandler.data;
            var jsonString = Encoding.Default.GetString(data);
            webRequest.Dispose();

            List<SignatureResult> results = new List<SignatureResult>();
            var deserialisedJson = JsonConvert.DeserializeObject<SignatureArrayResponse>(jsonString);
            // A null body, a missing array and an empty array all end in the error subpanel.
            if (deserialisedJson?.versions == null || deserialisedJson.versions.Length == 0)
            {
                OpenSubpanel(UpdaterPanelTypes.UpdateError);
                StopUpdaterSequence();
                yield break;
            }
            foreach (var obj in deserialisedJson.versions)
            {
                results.Add(obj);
            }

            // Only the first entry is used. Any difference from the build version string, newer or
            // older, triggers a download.
            SignatureResult sigResult = results[0];
            if (commonData.VersionMaster.BuildVersion.Version != sigResult.version)
            {
                // The bar is reset before the downloading subpanel appears.
                SetProgressBar(0f);
                OpenSubpanel(UpdaterPanelTypes.DownloadingUpdates);
                yield return DownloadVersionFromWebPageAsync(sigResult);
            }
            else
            {
                // When the build is already up to date, the panel confirms for one second and then
                // continues.
                OpenSubpanel(UpdaterPanelTypes.HasLatestVersion);
                yield return new WaitForSeconds(1f);
                mainInterface.TryContinueFromUpdaterPanel();
                StopUpdaterSequence();
                yield break;
            }
        }

        /// <summary>
        /// Downloads the updater zip from the provided download_url
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private IEnumerator DownloadVersionFromWebPageAsync(SignatureResult result)
        {
            // The download starts only after a two-second pause.
            yield return new WaitForSeconds(2f);

            // Downloads go to a per-user folder under the temporary cache, and extraction later
            // targets the same folder.
            string destinationPath = Application.temporaryCachePath;
            destinationPath = System.IO.Path.Combine(destinationPath, System.Environment.UserName);
            string zipFilePath = System.IO.Path.Combine(destinationPath, "tmp.zip");

            string url = result.download_url;
            UnityWebRequest uwr = new UnityWebRequest(url);
            uwr.method = "GET";
            var dh = new DownloadHandlerFile(zipFilePath);
            // An aborted download deletes its partial file.
            dh.removeFileOnAbort = true;
            uwr.downloadHandler = dh;
            uwr.SendWebRequest();
            // Progress is polled every frame while the request runs.
            while (!uwr.isDone)
            {
                SetProgressBar(uwr.downloadProgress);
                yield return null;
            }
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                EventLogger.Log($"Web call was not successful, got: {uwr.responseCode}\n", true);
                OpenSubpanel(UpdaterPanelTypes.UpdateError);
                StopUpdaterSequence();
                yield break;
            }

            // File was download, compare with API response MD5 to ensure integrity
            if (CalculateMD5Signature(zipFilePath) != result.signature)
            {
                EventLogger.Log("MD5 signatures don't match, the download file may be corrupted", true);
                OpenSubpanel(UpdaterPanelTypes.UpdateError);
                StopUpdaterSequence();
                yield break;
            }
            
            // Extract downloaded file to the same directory

            // First, clean up any previous installer
            string extractDirectory = Application.temporaryCachePath;
            extractDirectory = System.IO.Path.Combine(extractDirectory, System.Environment.UserName);
            string installerPath = Path.Combine(extractDirectory, Constants.updaterName);

            // Extraction fails on a file that already exists, so the previous installer is removed
            // first.
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }

            // Run the extraction
            ZipFile.ExtractToDirectory(zipFilePath, extractDirectory);
            
            OpenSubpanel(UpdaterPanelTypes.DownloadComplete);
            // The complete subpanel is shown for three seconds before the updater starts.
            yield return new WaitForSeconds(3f);
            
            // Start the updater application
            if (!Application.isEditor)
            {
                // The updater runs without shell execute, with the extract folder as its working
                // directory.
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = false,
                    WorkingDirectory = extractDirectory,
                    FileName = installerPath
                };
                process.StartInfo = startInfo;
                process.Start();

                // Close TorriLio
                Application.Quit();
            }
            // Clears the running flag once the chain reaches its end.
            StopUpdaterSequence();
        }

        /// <summary>
        /// Stops the updater operation when something unexpected happens
        /// </summary>
        private void StopUpdaterSequence()
        {
            // Called from inside the chain. Each caller ends with yield break or reaches the
            // method's end right after, so no further step runs once stopped.
            StopAllCoroutines();
            isRunningUpdater = false;
        }

        private void SetProgressBar(float percentNormalized)
        {
            // Takes a fraction from 0 to 1; for example, 0.426 shows "43%" and fills the bar to
            // 0.426.
            downloadProgress.text = $"{Mathf.RoundToInt(percentNormalized * 100)}%";
            downloadProgressBar.fillAmount = percentNormalized;
        }
    }

}
