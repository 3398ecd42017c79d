/*
 * Sets the header title to the upper-cased ICAO code and airport name, so ksea and seattle show as
 * "KSEA - SEATTLE".
 */
using TMPro;
using UnityEngine;

namespace UI{
    public class AirportRadioCommHeader : MonoBehaviour{
        [SerializeField]
        private TextMeshProUGUI titleText;

        public void Sync(string icao, string airportName){
            icao = icao.ToUpper();
            airportName = airportName.ToUpper();

            titleText.text = icao + " - " + airportName;
        }
    }
}
