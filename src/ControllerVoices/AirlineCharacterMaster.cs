/*
 * Maps each non-default character set's delimiter strings to that set and returns a random
 * character for a callsign. A callsign is looked up as a whole key; a null or empty callsign, or
 * one matching no delimiter, falls back to the default set. The map is rebuilt on Awake and
 * whenever the asset changes in the editor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices {
    [CreateAssetMenu(menuName = "TorriLio/Controller Accent Master")]
    public class AirlineCharacterMaster : ScriptableObject
    {
        [field: Space]
        [field: SerializeField] 
        public List<AirlineCharacterSet> AccentSets { get; private set; } = new List<AirlineCharacterSet>();
        [field: SerializeField] 
        public AirlineCharacterSet Defaultset { get; private set; }
        public Dictionary<string, AirlineCharacterSet> AllAccentSets { get; private set;} = new Dictionary<string, AirlineCharacterSet>();
        
        public ControllerCharacter ReturnCharacterFromCallsign(string callsign) {
            bool useDefault = false;
            if (string.IsNullOrEmpty(callsign)) { useDefault = true; }
            else if (!AllAccentSets.ContainsKey(callsign)) { useDefault = true; }

            // Defaultset must be assigned for any callsign that is empty or matches no delimiter.
            if (useDefault) { return Defaultset.ReturnRandomCharacter();}
            return AllAccentSets[callsign].ReturnRandomCharacter();
        }

        /// <summary>
        /// The first set to claim a delimiter keeps it; a later set listing the same string is
        /// logged and skipped. Sets flagged IsDefault add no keys.
        /// </summary>
        private void BuildDictionary() {
            AllAccentSets.Clear();
            foreach (var accentSet in AccentSets) {
                if (accentSet.IsDefault) { continue; }
                foreach (var delimiter in accentSet.Delimiters) {
                    if (AllAccentSets.ContainsKey(delimiter)) {
                        EventLogger.Log($"Accent set {accentSet.name} contains a duplicate name: {delimiter} from {AllAccentSets[delimiter].name}. Deleting.", debugDisplay: false);
                        continue;
                    } 
                    AllAccentSets.Add(delimiter, accentSet);                
                }
            }
        }

        private void Awake() {
            BuildDictionary();
        }

        private void OnValidate() {
            BuildDictionary();
        }
    }
}
