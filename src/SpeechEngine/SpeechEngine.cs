/*
 * Common contract for speech backends: SelectVoice stores a character's voice settings, and
 * ConvertTextToSpeechAsync, run as a coroutine, then uses them to produce speech at a file path.
 */
using System.Collections;
using UnityEngine;

namespace SpeechEngine
{
    public abstract class SpeechEngine
    {
        public abstract void SelectVoice(ControllerVoices.ControllerCharacter character, CommonData commonData);

        public abstract IEnumerator ConvertTextToSpeechAsync(string inputSpeech, string filePath, ErrorEvent onDisplayError, BoolValue speechError, BoolValue lockSpeechFile);
    }
}
