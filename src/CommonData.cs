/*
 * Bundles, in one editor-created asset, the references to shared data assets, state value assets
 * and event assets that other components use, so a component needs only one serialized reference
 * to reach all of them. Each member is an auto-property whose compiler-generated backing field is
 * serialized through the "field:" attribute target, so values are assigned in the Inspector while
 * the private setters stop other code from replacing them. DebugData holds a CommonData reference
 * of its own, so the two assets point at each other.
 */
using UnityEngine;

/// <summary>
/// Adds a "Common Data" entry under the TorriLio create-asset menu; the wiring lives in each
/// created asset instance, so two instances can point at different data.
/// </summary>
[CreateAssetMenu(menuName ="TorriLio/Common Data")]
public class CommonData : ScriptableObject
{
    /// <summary>
    /// Header and SerializeField use the "field:" target because Unity's serializer only sees
    /// fields, not auto-properties; without it these members would neither save nor appear in the
    /// Inspector.
    /// </summary>
    [field: Header("References")]
    [field: SerializeField] public VersionMasterAsset VersionMaster {  get; private set; }
    [field: SerializeField] public PlayerData PlayerData { get; private set; }
    [field: SerializeField] public AirportData AirportData { get; private set; }
    [field: SerializeField] public PhoneticAlphabet PhoneticAlphabet { get; private set; }
    [field: SerializeField] public SpeechTranscription SpeechTranscription { get; private set; }
    [field: SerializeField] public PlayerActionStack ActionStack { get; private set; }
    [field: SerializeField] public AirlineCodes AirlineCodes { get; private set; }
    [field: SerializeField] public AirlineOperators AirlineOperators { get; private set; }
    [field: SerializeField] public AirportOps AirportOps { get; private set; }
    [field: SerializeField] public AirportParking AirportParking { get; private set; }
    [field: SerializeField] public AirportTransLevels AirportTransLevels { get; private set; }
    [field: SerializeField] public AircraftTypes AircraftTypes { get; private set; }
    [field: SerializeField] public AircraftPerformance AircraftPerformance { get; private set; }
    [field: SerializeField] public ControllerVoices.ControllerCharacter ApplicationCharacter { get; private set; }
    [field: SerializeField] public ControllerVoices.AirlineCharacterMaster AirlineCharacterMaster { get; private set; }
    [field: SerializeField] public ControllerVoices.AutoRespondCharacterSet AutoRespondCharacterSet { get; private set; }
    [field: SerializeField] public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }
    [field: SerializeField] public FrequencyManagement.ReturnControllerByCommEvent OnFrequencyRequestByComm { get; private set; }
    [field: SerializeField] public FrequencyManagement.ReturnCenterByCoordEvent OnReturnCenterByCoord { get; private set; }
    [field: SerializeField] public CustomUserDataAsset CustomUserDataAsset { get; private set; }
    [field: SerializeField] public StringEvent OnTryTuneRadio { get; private set; }
    [field: SerializeField] public ErrorEvent OnDisplayError { get; private set; }
    [field: SerializeField] public StringEvent OnDisplayWarning { get; private set; }
    [field: SerializeField] public PathGenerationEvent OnReturnVectorPath { get; private set; }
    /// <summary>
    /// Debug settings are reached through this reference, and DebugData uses its own CommonData
    /// reference to reach the player and airport data.
    /// </summary>
    [field: SerializeField] public DebugData DebugData { get; private set; }

    [field: Header("States")]
    [field: SerializeField] public BoolValue AutoRespond { get; private set; }
    [field: SerializeField] public BoolValue AutoTuneRadio { get; private set; }
    [field: SerializeField] public BoolValue SpeechPlaying { get; private set; }
    [field: SerializeField] public BoolValue AwaitingSpeech { get; private set; }
    [field: SerializeField] public BoolValue IsPlayerAnnounce { get; private set; }
    [field: SerializeField] public BoolValue PushToTalkDown { get; private set; }
    [field: SerializeField] public BoolValue ErrorOccurredState { get; private set; }
    /// <summary>
    /// The SimBrief identifier is kept as a shared value asset like the flags, so it is read
    /// through the same reference as the other states.
    /// </summary>
    [field: SerializeField] public StringValue SimbriefId { get; private set; }
    [field: SerializeField] public Speech.SpeechStateAsset SpeechState { get; private set; }
    [field: SerializeField] public BoolValue MicDisabledState { get; private set; }
    [field: SerializeField] public BoolValue ApplicationReady { get; private set; }
    [field: SerializeField] public BoolValue LockSpeechFile { get; private set; }
    [field: SerializeField] public BoolValue LockMetarRegeneration { get; private set; }
    [field: SerializeField] public BoolValue LockRunwayRegeneration { get; private set; }
    [field: SerializeField] public BoolValue UseComplexAccents { get; private set; }
    [field: SerializeField] public BoolValue PreferVaAirlines { get; private set; }
    [field: SerializeField] public BoolValue IsFlightplanDownloaded { get; private set; }
    [field: SerializeField] public BoolValue TrafficLoadingComplete { get; private set; }
    [field: SerializeField] public BoolValue TrafficReadyForSpawning { get; private set; }
    [field: SerializeField] public BoolValue IsSimconnectEnababled { get; private set; }
    [field: SerializeField] public TrafficLandingProfile LandingProfile { get; private set; }

    // Events
    [field: Header("Events")]
    [field: SerializeField] public SpeechTransmissionEvent OnGenerateSpeechRequest { get; private set; }
    /// <summary>
    /// Events that carry no data use a void event asset, while the others carry a typed payload
    /// such as a speech transmission or an airport altitude update.
    /// </summary>
    [field: SerializeField] public VoidEvent OnNewPlayerTaxiReadback {  get; private set; }
    [field: SerializeField] public AirportAltitudeUpdateEvent OnAirportElevationUpdate { get; private set; }
} 
