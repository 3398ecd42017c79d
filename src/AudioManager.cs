/*
 * Plays interface sound effects and switches audio mixer snapshots in response to event assets.
 * OnEnable subscribes each handler to its event, and OnDisable removes the same seven
 * subscriptions, so handlers run only while the component is enabled. Shared BoolValue assets gate
 * the sounds. The UI-sounds setting silences clicks, and the push-to-talk handler also checks the
 * readiness, mic-test, mic-disabled and download states.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;

public class AudioManager : MonoBehaviour
{
    [SerializeField]
    private AudioMixer masterMixer;

    [SerializeField]
    private AudioSource chimeSfx, micOnSfx, micOffSfx, radioAutoTuneSfx, speechRecognizedSfx, steppedTone;

    [Space]

    [SerializeField]
    private List<AudioMixerSnapshot> standardSnapshots = new List<AudioMixerSnapshot>();

    [Space]

    [SerializeField]
    private AudioMixerSnapshot headsetSnapshot;

    [Space]

    [SerializeField]
    private BoolEvent onPushToTalk;

    [SerializeField]
    private BoolValue
        isApplicationReady,
        isFlightPlanDownloading,
        isMicTestRunning,
        uiSoundsEnabledSetting,
        micDisabledState;

    [Space]

    [SerializeField]
    private AudioSFXEvent onSpeechRecognized;

    [SerializeField]
    private AudioSFXEvent onAutoTuneRadio;

    [SerializeField]
    private AudioSFXEvent onLogoChime;

    [SerializeField]
    private IntEvent onSetSnapshotIndex;

    [SerializeField]
    private VoidEvent onSetHeadsetSnapshot;

    [SerializeField]
    private VoidEvent onSetMasterVolume;

    /// <summary>
    /// Name of the exposed mixer parameter that OnSetMasterVolume writes.
    /// </summary>
    private const string audioParamVolume = "Volume";


    public void SetPlayerSnapshot()
    {
        headsetSnapshot.TransitionTo(0);
    }

    /// <summary>
    /// value indexes standardSnapshots and must be in range. A zero-second transition makes the
    /// switch immediate.
    /// </summary>
    public void SetStandardShapshot(int value)
    {
        standardSnapshots[value].TransitionTo(0);
    }

    public void OnTriggerChimeSfx()
    {
        chimeSfx.Play();
    }

    public void OnSpeechRecognized()
    {
        if (!uiSoundsEnabledSetting.Value)
            return;

        speechRecognizedSfx.Play();
    }

    public void OnAutoTunedRadio()
    {
        if (!uiSoundsEnabledSetting.Value)
            return;

        radioAutoTuneSfx.Play();
    }

    /// <summary>
    /// Maps a 0..1 preference to decibels; Lerp clamps its input, and a missing key reads as 0.
    /// Example: 0.5 gives -24.4 + 0.5 × 25.4 = -11.7 dB.
    /// </summary>
    private void OnSetMasterVolume()
    {
        float normalizedVolume = PlayerPrefs.GetFloat("VoiceVolume");
        float dbVolume = Mathf.Lerp(-24.4f, 1.0f, normalizedVolume);

        masterMixer.SetFloat(audioParamVolume, dbVolume);
    }

    /// <summary>
    /// While a flight plan downloads, the stepped tone is stopped and no click plays. Otherwise,
    /// pressing while the mic is disabled starts the tone and releasing stops it. The on/off click
    /// then plays only when UI sounds are on and the app is ready or a mic test is running.
    /// </summary>
    private void PushToTalkHandler(bool state)
    {
        if (isFlightPlanDownloading.Value)
        {
            steppedTone.Stop();
            return;
        }
        
        if (state && micDisabledState.Value && !steppedTone.isPlaying)
        {
            steppedTone.Play();
        }
        else if (!state && steppedTone.isPlaying)
        {
            steppedTone.Stop();
        }
        
        if (!uiSoundsEnabledSetting.Value)
            return;

        if (!isApplicationReady.Value && !isMicTestRunning.Value)
            return;

        if (state)
            micOnSfx.Play();
        else
            micOffSfx.Play();
    }

    protected void OnEnable()
    {
        onPushToTalk.OnEvent += PushToTalkHandler;
        onSpeechRecognized.OnEvent += OnSpeechRecognized;
        onAutoTuneRadio.OnEvent += OnAutoTunedRadio;
        onLogoChime.OnEvent += OnTriggerChimeSfx;
        onSetMasterVolume.OnEvent += OnSetMasterVolume;
        onSetSnapshotIndex.OnEvent += SetStandardShapshot;
        onSetHeadsetSnapshot.OnEvent += SetPlayerSnapshot;
    }

    protected void OnDisable()
    {
        onPushToTalk.OnEvent -= PushToTalkHandler;
        onSpeechRecognized.OnEvent -= OnSpeechRecognized;
        onAutoTuneRadio.OnEvent -= OnAutoTunedRadio;
        onLogoChime.OnEvent -= OnTriggerChimeSfx;
        onSetMasterVolume.OnEvent -= OnSetMasterVolume;
        onSetSnapshotIndex.OnEvent -= SetStandardShapshot;
        onSetHeadsetSnapshot.OnEvent -= SetPlayerSnapshot;
    }
}
