/*
 * Buttons that request a radio tune by raising the try-tune event with a frequency string. Manual
 * entry sends the trimmed input text. The ATIS, clearance, ground, tower and approach/departure
 * buttons look up that frequency type at the nearest player airport. The center button asks the
 * center lookup event for the controller covering the player aircraft and tunes its comm value.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using FrequencyManagement;
using static StringUtilities;
using AICommunicationSystem;

namespace UI
{
    public class TuneFrequencyButton : MonoBehaviour
    {
        [SerializeField] private TMP_InputField frequencyInput;
        [SerializeField] private StringEvent onTryTuneFrequency;
        [SerializeField] private ReturnCenterByCoordEvent onReturnCenterByCoord;
        [SerializeField] private CommonData commonData;

        public void OnTuneFrequencyButton()
        {
            onTryTuneFrequency.Invoke(TrimFrequency(frequencyInput.text));
        }

        public void OnTuneAtisButton()
        {
            TryTuneFrequencyClosestAirport(Frequency.ATIS);
        }

        public void OnTuneClearanceButton()
        {
            TryTuneFrequencyClosestAirport(Frequency.Clearance);
        }

        public void OnTuneGroundButton()
        {
            TryTuneFrequencyClosestAirport(Frequency.Ground);
        }

        public void OnTuneTowerButton()
        {
            TryTuneFrequencyClosestAirport(Frequency.Tower);
        }

        public void OnTuneApproachDepartureButton()
        {
            TryTuneFrequencyClosestAirport(Frequency.ApproachDeparture);
        }

        public void OnTuneCenterButton()
        {
            WorldCoordinate playerCoord = commonData.PlayerData.PlayerWorldCoord;
            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            // With no player aircraft, nothing is tuned.
            if (playerAircraft == null)
                return;

            // The lookup event supplies the controller, and its comm value is sent unchanged.
            ControllerAI centerSystem = onReturnCenterByCoord.Invoke(playerAircraft, playerCoord);
            onTryTuneFrequency.Invoke(centerSystem.CommDetails.commValue);
        }

        private void TryTuneFrequencyClosestAirport(Frequency frequency)
        {
            // Returns the closest airport that matches the frequency and tries to tune it
            float closestDistanceMiles = 99999;
            Airport closestAirport = null;
            // Only airports flagged as player airports are candidates.
            List<Airport> aoAirports = commonData.AirportData.Airports.FindAll(anAirport => anAirport.isPlayerAirport == true);
            foreach (Airport airport in aoAirports)
            {
                float distanceFromPlayerMiles = TransformUtilities.WorldCoordDistanceMilesFloat(airport.WorldCoord, commonData.PlayerData.PlayerWorldCoord);
                // Distances above 99999 miles are never chosen. Because of <=, a tie goes to the
                // later airport in the list; for example, two airports both 12.5 miles away leave
                // the second one selected.
                if (distanceFromPlayerMiles <= closestDistanceMiles)
                {
                    closestDistanceMiles = distanceFromPlayerMiles;
                    closestAirport = airport;
                }
            }
            // With no candidate, no tune request is raised.
            if (closestAirport == null)
                return;

            string result = closestAirport.ReturnFrequencyByType(frequency, commonData, "");
            onTryTuneFrequency.Invoke(result);
        }
    }

}
