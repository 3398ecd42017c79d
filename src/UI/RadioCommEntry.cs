/*
 * Shows one radio frequency with a child entry for each runway it serves. On click it hides the
 * radio list and plays the auto-tune sound. It then tunes the frequency through the simulator
 * connection when that is connected, and otherwise raises onTryTuneFrequency with the value.
 */
using TMPro;
using UnityEngine;

namespace UI
{
    public class RadioCommEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI radioText;
        [SerializeField] private StringEvent onTryTuneFrequency;
        [SerializeField] private AudioSFXEvent onAutoTuneRadio;
        [SerializeField] private Transform radioCommRunwayHolder;
        [SerializeField] private RadioCommRunwayEntry radioCommRunwayPrefab;

        private string commValue = string.Empty;
        private AirportRadioListPanel radioPanel;
        
        public void Sync(AirportRadioListPanel radioPanel, AirportRadioListPanel.RadioCommSetEntry commData)
        {
            this.radioPanel = radioPanel;
            commValue = commData.commValue;
            radioText.text = commData.commValue;

            // Creates one runway entry for each string in runwaysPerComm, in list order, under
            // radioCommRunwayHolder.
            commData.runwaysPerComm.ForEach(x =>
            {
                var runwayEntry = Instantiate(radioCommRunwayPrefab, radioCommRunwayHolder);
                runwayEntry.Sync(x);
            });
        }

        public void OnFrequencyButton()
        {
            // An entry that was never synced has no panel and ignores clicks; the Unity bool check
            // also treats a destroyed panel as missing.
            if (!radioPanel)
                return;
            
            radioPanel.SetInactive();
            
            onAutoTuneRadio.Invoke();
            
            // When connected, the frequency goes straight to the shared communicator and
            // onTryTuneFrequency is not raised.
            if (Singleton<SimConnectServerCommunicator>.main.IsConnected)
            {
                Singleton<SimConnectServerCommunicator>.main.SetCommFrequency(commValue);
                return;
            }
            
            onTryTuneFrequency.Invoke(commValue);
        }
    }
}
