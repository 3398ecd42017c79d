/*
 * A group of controller characters chosen by delimiter strings, with an IsDefault flag that keeps
 * the master lookup from indexing it. Picking a character is left to its ControllersSet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices {
    [CreateAssetMenu(menuName = "TorriLio/Controller Accent Set")]
    public class AirlineCharacterSet : ScriptableObject
    {
        [field: SerializeField]
        public List<string> Delimiters { get; private set; } = new List<string>();
        [SerializeField]
        public bool IsDefault;

        [field:SerializeField] 
        public ControllerCharacterSet ControllersSet { get; private set;}

        public ControllerCharacter ReturnRandomCharacter() {
            return ControllersSet.ReturnRandomControllerCharacter();
        }
    }
}
