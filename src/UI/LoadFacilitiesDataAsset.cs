using System.Collections.Generic;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// The airports whose facility data is pulled from the simulator when the facilities download
    /// is switched on. With SimConnectServerCommunicator.loadRawfileOnly set, each load only writes
    /// the airport's facility file.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Load Facilities Data Asset")]
    public class LoadFacilitiesDataAsset : ScriptableObject
    {
        [SerializeField] private List<string> facilityIcaos = new List<string>();
        [SerializeField] private LoadAirportEvent onLoadAirport;
        [SerializeField] private VoidEvent onApplicationStart;

        /// <summary>
        /// The requests wait for the application start, when the simulator link is up; requests
        /// sent before then would be dropped.
        /// </summary>
        public void StartLoadFacilityData()
        {
            onApplicationStart.OnEvent -= LoadFacilityData;
            onApplicationStart.OnEvent += LoadFacilityData;
        }

        private void LoadFacilityData()
        {
            onApplicationStart.OnEvent -= LoadFacilityData;

            foreach (string icao in facilityIcaos)
            {
                EventLogger.Log("Loading facility data for " + icao, false);
                onLoadAirport.Invoke(icao, false, string.Empty, false);
            }
        }
    }
}
