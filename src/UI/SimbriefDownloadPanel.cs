/*
 * Drives the flight plan download panel from shared value assets. The button raises
 * onLoadSimbriefDownloader and swaps in a loading bar. Once the application is ready, each frame
 * the bar follows the progress value and the title follows the task title. The animator's IsDown
 * flag lowers the panel while no plan is downloaded; once a plan is downloaded with the panel
 * down, a coroutine raises it after 1.5 seconds and stops it blocking clicks. OnInitializePanel
 * resets the animator, the button and all three flags for a new run.
 */
using System.Collections;
using              Michsky.MUIP;
using              TMPro;
using              UnityEngine;
using              UnityEngine.Serialization;
using              UnityEngine.UI;

namespace   UI
{
    public class SimbriefDownloadPanel : MonoBehaviour
    {
        [SerializeField] private                Animator simbriefDownloadAnimator;
        [SerializeField] private                GameObject downloadButtonPanel;
        [SerializeField] private                GameObject loadingBarPanel;
        [SerializeField] private                ProgressBar loadingBar;
        [SerializeField] private                TextMeshProUGUI loadingTitle;
        [SerializeField] private                CanvasGroup panelCanvasGroup;
        
        [Space]
        [SerializeField] private StringValue    simbriefDownloadTaskTitle;
        [SerializeField] private IntValue       simbriefDownloadProgress;
        [SerializeField] private                BoolValue isApplicationReady;
        [SerializeField] private BoolValue      isFlightplanDownloaded;
        [SerializeField] private BoolValue      isFlightplanDownloading;
        [SerializeField] private VoidEvent      onLoadSimbriefDownloader;
        
        private                                 const   string isDownKey = "IsDown";
        private                                 float   loadingBarProgressAt;
        private                                 bool    isDownloading;
        private                                 bool    isPanelDown;
        private                                 bool    sequenceComplete;

        public void OnDownloadSimbriefButton()
        {
            onLoadSimbriefDownloader.Invoke();
            // Progress and the displayed bar both restart from zero, so the bar does not ease down
            // from a previous run.
            simbriefDownloadProgress.SetValue(0);
            loadingBarProgressAt = 0f;
            SetButtonState(false);
        }

        public void OnInitializePanel()
        {
            simbriefDownloadAnimator.SetBool(isDownKey, false);
            SetButtonState(true);
            panelCanvasGroup.blocksRaycasts = true;
            
            isPanelDown = false;
            sequenceComplete = false;
            isDownloading = false;
        }

        private void SetButtonState(bool state)
        {
            downloadButtonPanel.SetActive(state);
            loadingBarPanel.SetActive(!state);
        }

        private IEnumerator SequenceCompleteAsync()
        {
            // Waits 1.5 seconds, then raises the panel and lets clicks pass through it.
            yield return new WaitForSeconds(1.5f);
            isPanelDown = false;
            panelCanvasGroup.blocksRaycasts = false;
            simbriefDownloadAnimator.SetBool(isDownKey, false);
        }

        private void Update()
        {
            if (!isApplicationReady.Value)
                return;

            // Also catches downloads started elsewhere, switching to the loading bar once per
            // download.
            if (isFlightplanDownloading.Value && !isDownloading)
            {
                isDownloading = true;
                SetButtonState(false);
            }
            
            var targetLoadingBarPercent = simbriefDownloadProgress.Value;
            // Eases toward the target instead of jumping. At 60 fps t is about 0.05, so moving
            // from 0 toward 100 the first frame reaches about 5.
            loadingBarProgressAt = Mathf.Lerp(loadingBarProgressAt, targetLoadingBarPercent, Time.deltaTime * 3f);
            loadingBar.SetPercent(loadingBarProgressAt);
            loadingTitle.text = simbriefDownloadTaskTitle.Value;
            
            // After completion the bar and title keep updating, but the panel state no longer
            // changes.
            if (sequenceComplete)
                return;
            
            if (isFlightplanDownloaded.Value)
            {
                // Completion waits for the panel to be down; until it is, nothing else runs this
                // frame.
                if (isPanelDown)
                {
                    sequenceComplete = true;
                    StartCoroutine(SequenceCompleteAsync());
                }
                
                return;
            }
            
            // A download that stopped without producing a plan brings back the button.
            if (!isFlightplanDownloading.Value && isDownloading)
            {
                SetButtonState(true);
            }
            
            if (!isPanelDown)
            {
                isPanelDown = true;
                simbriefDownloadAnimator.SetBool(isDownKey, true);
            }
        }
    }
}
