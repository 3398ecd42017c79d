/*
 * Asset wrapper holding one AircraftData for debug use.
 */
using UnityEngine;

namespace Debugging {
    [CreateAssetMenu(menuName = "TorriLio/Debugging/Debug Aircraft Data")]
    public class DebugAircraftData : ScriptableObject {
        [field: SerializeField]
        public AircraftData AircraftData { get; private set; }        
    }
}
