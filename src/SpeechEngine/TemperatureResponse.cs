/*
 * Plain data holder for a recognition result: status, offset, duration and display text.
 */
using UnityEngine;

namespace SpeechEngine
{
    public class TemperatureResponse
    {
        public string RecognitionStatus;
        public long Offset;
        public long Duration;
        public string DisplayText;
    }
}
