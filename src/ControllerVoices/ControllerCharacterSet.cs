/*
 * A pool of controller characters for one accent, keyed by area codes and an accent index, that
 * picks a weighted random character. The shared voice quality setting decides whether
 * premium-capable characters are preferred, falling back to basic ones when none exist. The last
 * pick is remembered and skipped on the next call.
 */
using System.Collections.Generic;
using System.Linq;
using SpeechEngine;
using UnityEngine;

namespace ControllerVoices {
    [CreateAssetMenu(menuName = "TorriLio/Controller Character Set")]
    public class ControllerCharacterSet : ScriptableObject
    {
        [field: SerializeField]
        public List<string> AccentAreaCodes { get; private set;} = new List<string>();
        [field: Space]
        [field: SerializeField]
        public List<ControllerCharacter> Controllers { get; private set; } = new List<ControllerCharacter>();
        [field: SerializeField]
        public int AccentIndex {get; private set;}
        [Space]
        [SerializeField]
        private VoiceQualityValue applicationVoiceQualitySetting;

        /// <summary>
        /// Remembers the previous pick so the same character is skipped in the next draw.
        /// </summary>
        private ControllerCharacter lastCharacterSelection;

        public ControllerCharacter ReturnRandomControllerCharacter() {

            // The weight property used follows this flag even when the premium list was empty and
            // basic characters were used instead.
            bool usePremium = applicationVoiceQualitySetting.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium;

            var useControllers = new List<ControllerCharacter>();
            if (usePremium) {
                useControllers = ReturnAllPremiumControllers();
                if (useControllers.Count == 0) {
                    useControllers = ReturnAllBasicControllers();
                }
            } else if (!usePremium) {
                useControllers = ReturnAllBasicControllers();
            }

            // Example with weights A=100 and B=50: the total is 150 and the draw lands in 0 to
            // 149. A draw of 120 fails A (100 < 120), leaves 20, and B (50 >= 20) is returned.
            var cumulativeWeight = usePremium ? useControllers.Sum(c => c.SelectionWeightEleven) : useControllers.Sum(c => c.SelectionWeight);
            // Controllers[0] is the result whenever no candidate takes the draw, for instance when
            // the skipped last pick held the part it fell in; Controllers must not be empty.
            var returnCharacter = Controllers[0];
            // The integer Random.Range excludes its upper bound, so the draw stays below the
            // total.
            var randomValue = Random.Range(0, cumulativeWeight);
            foreach (var character in useControllers) {
                if (character == lastCharacterSelection) { continue; }
                var currentValue = usePremium ? character.SelectionWeightEleven : character.SelectionWeight;
                if (currentValue >= randomValue) {
                    returnCharacter = character;
                    break;
                }  
                randomValue -= currentValue;
            } 
            lastCharacterSelection = returnCharacter;
            return returnCharacter;
        }

        private List<ControllerCharacter> ReturnAllPremiumControllers() {
            var returnList = new List<ControllerCharacter>();
            foreach (var character in Controllers) {
                if (!character.HasPremium) { continue; }
                returnList.Add(character);      
            }
            return returnList;
        }

        private List<ControllerCharacter> ReturnAllBasicControllers() {
            var returnList = new List<ControllerCharacter>();
            foreach (var character in Controllers) {
                if (!character.HasBasic) { continue; }
                returnList.Add(character);      
            }
            return returnList;
        }

        

        private void DebugReturnRandom() {
            Debug.Log(ReturnRandomControllerCharacter().name);
        }

        private void ClearSet() {
            Controllers.Clear();
        }
    }
}
