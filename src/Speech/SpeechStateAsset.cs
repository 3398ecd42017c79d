/*
 * Shared ScriptableObject that holds the current speech input state and notifies listeners when it
 * changes.
 */
using UnityEngine;

namespace Speech
{
    [CreateAssetMenu(menuName = "TorriLio/Data/Speech State Asset")]
    public class SpeechStateAsset : ScriptableObject
    {
        public delegate void SpeechStateChangeHandler(SpeechInputState state);

        public event SpeechStateChangeHandler OnSpeechStateChange;

        [field: SerializeField] public SpeechInputState State { get; private set; }

        /// <summary>
        /// State is always stored, but the event fires only on a real change. Setting MicReady
        /// twice in a row raises it once.
        /// </summary>
        public void SetValue(SpeechInputState state)
        {
            var changed = State != state;

            State = state;

            if (changed)
            {
                OnSpeechStateChange?.Invoke(State);
            }
        }
    }
}
