/*
 * Holds the selectable auto-respond voices and returns the one at the index held in a shared
 * IntValue. Each entry pairs a character with display and promotion data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ControllerVoices {
    [CreateAssetMenu(menuName = "TorriLio/Auto Respond Charatcter Set")]
    public class AutoRespondCharacterSet : ScriptableObject
    {        
        [field: SerializeField]
        public List<AutoRespondCharacter> AutoRespondCharacters { get; private set; } = new List<AutoRespondCharacter>();
        [SerializeField]
        private IntValue autoRespondCharacterIndex;
        public ControllerCharacter CurrentAutoRespondCharacter {
            get {
                // The shared index must lie within the list; no bounds check is made here.
                return AutoRespondCharacters[autoRespondCharacterIndex.Value].character;
            }
        }   
        public AutoRespondCharacter CurrentAutoRespondCharacterData {
            get {
                return AutoRespondCharacters[autoRespondCharacterIndex.Value];
            }
        }   
        
        [System.Serializable]
        public class AutoRespondCharacter {
            public string displayTitle;
            public ControllerCharacter character;
            public Sprite promoImage;
            public AudioClip voiceSample;
            public string channelLink;
            public bool isYoutubeLink;
            
            /// <summary>
            /// True only when a promo image, a voice sample and a non-empty channel link are all
            /// set; missing Unity objects count as false.
            /// </summary>
            public bool IsGuestVoice {
                get {
                    return promoImage && voiceSample && !string.IsNullOrEmpty(channelLink);
                } 
            }
        }
    }
}
