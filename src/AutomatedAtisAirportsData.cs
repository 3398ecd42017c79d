using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ScriptableObject containing ICAO codes for airports that have automated ATIS systems
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Automated ATIS Airports")]
public class AutomatedAtisAirportsData : ScriptableObject
{
    [field: SerializeField] public List<string> AutomatedAtisAirports { get; private set; } = new List<string>();
}
