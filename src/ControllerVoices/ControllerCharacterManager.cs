/*
 * Chooses a controller voice character for a location, answering requests raised through a voice
 * request event while enabled. ReturnCharacterByCodePosition tries an exact airport match first,
 * then a one- or two-character area code prefix, and finally an accent index looked up from the
 * world coordinate. Awake builds the index and area code maps from the character sets; those maps
 * must be filled before any request is answered.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using SpeechEngine;
using TMPro;
using UnityEngine;

namespace ControllerVoices {
    
    public class ControllerCharacterManager : MonoBehaviour
    {

        /// <summary>
        /// Per-airport override that beats both the area code and coordinate lookups.
        /// </summary>
        [System.Serializable]
        private struct ControllerSetByAirport {
            public string airportIcao;
            public ControllerCharacterSet controllerSet;
        }
        [Space]
        [SerializeField]
        private List<ControllerSetByAirport> characterSetsByAirport = new List<ControllerSetByAirport>();
        [SerializeField]
        private List<ControllerCharacterSet> characterSets = new List<ControllerCharacterSet>();

        [SerializeField]
        private AccentLookup accentLookup;
        [SerializeField]
        private ControllerVoiceRequestEvent onControllerVoiceRequest;

        private Dictionary<int, ControllerCharacterSet> setsByIndex = new Dictionary<int, ControllerCharacterSet>();        
        private Dictionary<string, ControllerCharacterSet> setsByAreaCode = new Dictionary<string, ControllerCharacterSet>();

        [SerializeField]
        private string testAirportIcao;
        [SerializeField]
        private string testAreaCode;
        [SerializeField]
        private WorldCoordinate testCoord;

        /// <summary>
        /// Returns the first airport match in list order; an empty airportIcao skips straight to
        /// the area code step.
        /// </summary>
        public ControllerCharacter ReturnCharacterByCodePosition(string areaCode, WorldCoordinate lookupCoord, string airportIcao) {
            ControllerCharacter character;
            if (!string.IsNullOrEmpty(airportIcao)) {
                foreach (var setByAirport in characterSetsByAirport) {
                    if (setByAirport.airportIcao != airportIcao) { continue; }
                    character = setByAirport.controllerSet.ReturnRandomControllerCharacter();
                    EventLogger.Log($"Returned character via Airport: {character.name}", debugDisplay: false);
                    return character;
                }
            }
            
            

            if (!string.IsNullOrEmpty(areaCode)) {
                // Codes starting with C, K, Y, T, U or Z are keyed on their first character, all
                // others on two; for example "KJFK" becomes "K" and "EGLL" becomes "EG".
                int sliceLength = 2;        
                if (areaCode.StartsWith('C') || areaCode.StartsWith('K') || 
                    areaCode.StartsWith('Y') || areaCode.StartsWith('T') ||
                    areaCode.StartsWith('U') || areaCode.StartsWith('Z')) {
                    sliceLength = 1;
                }

                var correctedAreaCode = areaCode.Substring(0, sliceLength);
                if (setsByAreaCode.ContainsKey(correctedAreaCode)) {
                    character = setsByAreaCode[correctedAreaCode].ReturnRandomControllerCharacter();
                    EventLogger.Log($"Returned character via Area Code: {character.name}", debugDisplay: false);
                    return character;
                }      
            }
       
            // Last resort: the coordinate gives an accent index; an index with no registered set
            // is logged and null is returned, so callers must allow for null.
            var accentIndex = accentLookup.ReturnAccentIndexFromCoord(lookupCoord);
            if (!setsByIndex.ContainsKey(accentIndex)) {
                EventLogger.LogError($"Accent index {accentIndex} not found!");
                return null;
            }
            character = setsByIndex[accentIndex].ReturnRandomControllerCharacter();
            EventLogger.Log($"Returned character via Accent Map: {character.name}", debugDisplay: false);
            return character;
        }

        private void Awake() {
            CreateDictionary();
        }

        /// <summary>
        /// Subscribing here means requests go unanswered while the component is disabled.
        /// </summary>
        private void OnEnable()
        {
            onControllerVoiceRequest.OnEvent += ReturnCharacterByCodePosition;
        }

        private void OnDisable()
        {
            onControllerVoiceRequest.OnEvent -= ReturnCharacterByCodePosition;
        }




        /// <summary>
        /// A null set in the list logs an error and stops the build, so sets after it get no
        /// entries. A repeated accent index skips that whole set, including its area codes. A
        /// repeated area code keeps the first set that registered it.
        /// </summary>
        private void CreateDictionary() {
            setsByIndex.Clear();
            EventLogger.Log("BUILDING CHARACTER DICTIONARY", debugDisplay: false);
            foreach (var characterSet in characterSets) {
                if (characterSet == null) {
                    EventLogger.LogError($"NULL CHARACTER  SET FOUND");
                    return;
                }
                if (setsByIndex.ContainsKey(characterSet.AccentIndex)) {
                    EventLogger.LogError($"DUPLICATE ACCENT INDEX FOUND! Area code: {characterSet.AccentIndex} for Character Set: {characterSet.name}");
                    continue;
                } 
                setsByIndex.Add(characterSet.AccentIndex, characterSet);

                foreach (var areaCode in characterSet.AccentAreaCodes) {
                    if (setsByAreaCode.ContainsKey(areaCode)) {
                        EventLogger.LogError($"DUPLICATE AREA CODE FOUND! Area code: {areaCode} for Character Set: {characterSet.name}");
                        continue;
                    } 
                    setsByAreaCode.Add(areaCode, characterSet);
                }  
            }
        }

        /// <summary>
        /// Runs the full lookup with the inspector's test airport, area code and coordinate.
        /// </summary>
        private void TestReturnController() {
            ReturnCharacterByCodePosition(testAreaCode, testCoord, testAirportIcao);
        }
    }
}
