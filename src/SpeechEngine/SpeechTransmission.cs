/*
 * Carries one speech request to the speech generator. It holds the phrase, the speaking character,
 * the log category, the transmitter position and range, and the radio effects to apply.
 */
using AICommunicationSystem;
using UI;
using UnityEngine;

namespace SpeechEngine
{
    public class SpeechTransmission
    {
        public enum TransmissionType {ATIS,Player,ATC,Traffic}

        public TextSpeakPhrase textSpeakPhrase;
        public TransmissionType transmissionType;
        public ControllerVoices.ControllerCharacter character;
        public TransmissionLogType logType;

        public bool postAsTranscription;
        /// <summary>
        /// Empty means the audio is generated to the default path and played. A path means it is
        /// only written there.
        /// </summary>
        public string outputFileToPath;

        /// <summary>
        /// Zero means no static. Any other value indexes the generator's static clips.
        /// </summary>
        public int staticIntensityIndex;

        public WorldCoordinate worldCoord;
        /// <summary>
        /// Distance at which static reaches full volume; closer transmitters get a proportional
        /// share.
        /// </summary>
        public float radioStrengthMiles;
        public bool speaksTree;
        public bool useAudioTone; //toggle for the outgoing radio tone
        public int snapshotIndex;
        /// <summary>
        /// For traffic calls, this selects background engine noise. It is also compared with the
        /// player's aircraft when logging.
        /// </summary>
        public Aircraft targetAircraft;
        /// <summary>
        /// Selects the chatter source, and is used only for ATC transmissions.
        /// </summary>
        public int backgroundChatterIndex;
        
        /// <summary>
        /// By default a transcript is posted, the audio is played rather than saved, and there is
        /// no static or tone.
        /// </summary>
        public SpeechTransmission(TextSpeakPhrase textSpeakPhrase, TransmissionType transmissionType,
            ControllerVoices.ControllerCharacter character, TransmissionLogType logType, int snapshotIndex, WorldCoordinate worldCoord,
            float radioStrengthMiles, bool speaksTree, Aircraft targetAircraft = null, bool postAsTranscription = true, string outputFileToPath = "", int staticIntensityIndex = 0,
            bool useAudioTone = false, int backgroundChatterIndex = 0)
        {
            this.textSpeakPhrase = textSpeakPhrase;
            this.character = character;
            this.transmissionType = transmissionType;
            this.logType = logType;
            this.snapshotIndex = snapshotIndex;
            this.worldCoord = worldCoord;
            this.radioStrengthMiles = radioStrengthMiles;
            this.speaksTree = speaksTree;
            this.targetAircraft = targetAircraft;
            this.postAsTranscription = postAsTranscription;
            this.outputFileToPath = outputFileToPath;
            this.staticIntensityIndex = staticIntensityIndex;
            this.useAudioTone = useAudioTone;
            this.backgroundChatterIndex = backgroundChatterIndex;
        }
    }
}
