/*
 * Per-character voice settings for speech generation: voice keys for a premium and a basic engine,
 * rate and pitch offsets, separate selection weights for each quality tier, and three 0 to 1
 * tuning values. HasBasic and HasPremium report which voice keys are filled in, and character sets
 * use them to filter candidates.
 */
using UnityEngine;

namespace ControllerVoices {
    [CreateAssetMenu(menuName = "TorriLio/Controller Character")]
    public class ControllerCharacter : ScriptableObject
    {
        [field:SerializeField] 
        public Region Region { get; private set; }
        [SerializeField]
        private string notes;        
        [field:SerializeField]
        public string ElevenLabsVoiceKey {get; private set;}   
        [field:SerializeField]
        public ElevenLabsModel ModelId {get; private set;}
        [field:SerializeField]
        public string EdgeTTSVoiceKey {get; private set;}
        [field:SerializeField]
        public string EdgeTTSNoAccentVoiceKey {get; private set;}
        [field:SerializeField]
        [field:Range(-100, 100)]
        public int Rate {get; private set;}
        [field:SerializeField]
        [field:Range(-800, 800)]
        public int Pitch {get; private set;}
        /// <summary>
        /// Relative weight when basic voices are in use; a weight of 100 is as likely as any other
        /// 100.
        /// </summary>
        [field:Range(0,2000)]
        [field:SerializeField]
        public int SelectionWeight {get; private set;} = 100;
        /// <summary>
        /// Relative weight used when the premium quality setting is active.
        /// </summary>
        [field:Range(0,2000)]
        [field:SerializeField]
        public int SelectionWeightEleven {get; private set;} = 100;

        [field:SerializeField, Range(0, 1)] 
        public float Stability { get; private set; } = 0.5f;
        [field: SerializeField, Range(0, 1)]
        public float Clarity { get; private set; } = 0.5f;
        [field: SerializeField, Range(0, 1)]
        public float Style { get; private set; } = 0.3f;

        /// <summary>
        /// A character counts as basic-capable when EdgeTTSVoiceKey is non-empty and
        /// premium-capable when ElevenLabsVoiceKey is non-empty.
        /// </summary>
        public bool HasBasic { get { return !string.IsNullOrEmpty(EdgeTTSVoiceKey);}}
        public bool HasPremium { get { return !string.IsNullOrEmpty(ElevenLabsVoiceKey);}}
        public bool HasBoth {  get { return HasBasic && HasPremium; } }  
    }
}
