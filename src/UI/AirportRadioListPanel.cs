using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// A modal list of the player's loaded airports and their frequencies: one button per airport,
    /// and for the chosen airport one titled set per facility, each frequency showing the active
    /// runways it serves.
    /// </summary>
    public class AirportRadioListPanel : MonoBehaviour, IModalPanel
    {
        /// <summary>
        /// One frequency of a set and the runways it serves, in the comm's runway order.
        /// </summary>
        public class RadioCommSetEntry
        {
            public string commValue;
            public List<string> runwaysPerComm = new List<string>();
        }

        [Header("Main References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private CommonData commonData;

        [Header("Airports")]
        [SerializeField] private Transform airportButtonHolder;
        [SerializeField] private RadioCommsAirportButton airportButtonPrefab;

        [Header("Comms")]
        [SerializeField] private AirportRadioCommHeader airportHeader;
        [SerializeField] private Transform commSetHolder;
        [SerializeField] private RadioCommSet commSetPrefab;

        private bool isActive;
        private List<Airport> airports = new List<Airport>();

        public void TogglePanelState()
        {
            isActive = !isActive;

            if (isActive)
                SetActive();
            else
                SetInactive();
        }

        /// <summary>
        /// Rebuilds the airport buttons from the airports loaded now, so a new flight plan's
        /// airports show on the next opening, and shows the first of them.
        /// </summary>
        public void SetActive()
        {
            isActive = true;
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;

            foreach (Transform child in airportButtonHolder)
                Destroy(child.gameObject);

            airports = commonData.AirportData.Airports.FindAll(anAirport => anAirport.isPlayerAirport);
            for (var i = 0; i < airports.Count; i++)
            {
                var airportButton = Instantiate(airportButtonPrefab, airportButtonHolder);
                airportButton.Sync(this, i, airports[i].icaoId);
            }

            if (airports.Count > 0)
                OnAirportButtonClicked(0);
        }

        public void SetInactive()
        {
            isActive = false;
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        /// <summary>
        /// Shows the airport's comms grouped by facility title, in frequency order (ATIS,
        /// clearance, ground, tower, ...).
        /// </summary>
        public void OnAirportButtonClicked(int airportIndex)
        {
            foreach (Transform child in commSetHolder)
                Destroy(child.gameObject);

            var airport = airports[airportIndex];
            airportHeader.Sync(airport.icaoId, airport.name);

            var commSets = airport.comms.OrderBy(aComm => aComm.frequency).GroupBy(aComm =>
            {
                var title = WordConverter.ConvertFrequencyName(aComm.commName, airport, aComm, airport.region, true);
                // Types without a spoken facility name (UNICOM) are titled by their type.
                return string.IsNullOrEmpty(title) ? aComm.frequency.ToString() : title;
            });

            foreach (var commSet in commSets)
            {
                var commList = commSet.Select(aComm => new RadioCommSetEntry
                {
                    commValue = aComm.commValue,
                    runwaysPerComm = airport.GetActiveRunwaysStringList(aComm)
                }).ToList();

                var commSetInstance = Instantiate(commSetPrefab, commSetHolder);
                commSetInstance.Sync(this, commSet.Key, commList);
            }
        }

        private void Start()
        {
            SetInactive();
        }
    }
}
