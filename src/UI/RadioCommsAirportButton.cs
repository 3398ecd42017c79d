/*
 * A button for one airport in the radio list. Sync stores the airport's index and shows its ICAO
 * code, and a click passes that index back to the panel.
 */
using Michsky.MUIP;
using UnityEngine;

namespace UI
{
    public class RadioCommsAirportButton : MonoBehaviour
    {
        [SerializeField] private ButtonManager buttonManager;

        private AirportRadioListPanel radioPanel;
        private int airportIndex;

        /// <summary>
        /// Sync must run first, because radioPanel is unset until then.
        /// </summary>
        public void OnClick()
        {
            radioPanel.OnAirportButtonClicked(airportIndex);
        }

        public void Sync(AirportRadioListPanel radioPanel, int airportIndex, string airportIcao)
        {
            this.radioPanel = radioPanel;
            this.airportIndex = airportIndex;
            buttonManager.buttonText = airportIcao;
            buttonManager.UpdateUI();
        }
    }
}
