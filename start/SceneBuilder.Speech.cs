/*
 * Fills in the speech side of the built scene: voice quality settings, controller character sets
 * chosen by area code, accent index and airline, auto-respond characters, generated radio-effect
 * clips, and the audio manager's sounds and snapshots. Every clip is synthesised by the Clip
 * helper at 44100 Hz mono from a per-sample function. Noise comes from one Random seeded with 1,
 * so every build produces the same audio. Voice builds each character from a voice name and its
 * position in its set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControllerVoices;
using SpeechEngine;
using UnityEngine;

/// <summary>Speech: controller voices by accent, the radio effects' clips and sources, mixer snapshots.</summary>
public static partial class SceneBuilder
{
    // Controller voice sets: the region, the accent map index, the ICAO area codes and airline callsigns that
    // pick the set, and its characters' basic voices (edge-tts names); each also has a premium voice key.
    private static readonly (ControllerVoices.Region region, int index, string codes, string airlines, string voices)[] VoiceSets =
    {
        (ControllerVoices.Region.US, 0, "K P", "", "en-US-GuyNeural en-US-JennyNeural en-US-DavisNeural"),
        (ControllerVoices.Region.UK, 1, "EG", "BAW EZY VIR", "en-GB-RyanNeural en-GB-SoniaNeural"),
        (ControllerVoices.Region.Canada, 2, "C", "ACA WJA", "en-CA-LiamNeural en-CA-ClaraNeural"),
        (ControllerVoices.Region.Australia, 3, "Y", "QFA", "en-AU-WilliamNeural en-AU-NatashaNeural"),
        (ControllerVoices.Region.India, 4, "VA VI VO VE", "AIC", "en-IN-PrabhatNeural en-IN-NeerjaNeural"),
        (ControllerVoices.Region.Germany, 5, "ED ET", "DLH", "de-DE-ConradNeural de-DE-KatjaNeural"),
        (ControllerVoices.Region.France, 6, "LF", "AFR", "fr-FR-HenriNeural fr-FR-DeniseNeural"),
    };

    static partial void ConfigureSpeech(Scene scene)
    {
        var controllerQuality = scene.Asset<VoiceQualityValue>("controllerVoiceQuality");
        scene.Asset<BoolValue>("voicesEnabledSetting").SetValue(true);
        var options = scene.Get<UI.OptionsWindowManager>();
        SetField(FieldValue(options, "controllerVoiceQualityGroup"), "voiceQualitySetting", controllerQuality);
        SetField(FieldValue(options, "trafficVoiceQualityGroup"), "voiceQualitySetting", scene.Asset<VoiceQualityValue>("trafficVoiceQuality"));

        // Characters and their sets: by airport area code, by accent map index, by airline callsign.
        Voice(scene.Asset<ControllerCharacter>(), ControllerVoices.Region.US, "en-US-GuyNeural", 0);
        var manager = scene.Get<ControllerCharacterManager>();
        var master = scene.Asset<AirlineCharacterMaster>();
        var sets = (List<ControllerCharacterSet>)FieldValue(manager, "characterSets");
        // Each table row becomes a controller set and a matching airline set that points at it.
        foreach (var (region, index, codes, airlines, voices) in VoiceSets)
        {
            var set = ScriptableObject.CreateInstance<ControllerCharacterSet>();
            set.name = region + " controllers";
            SetField(set, "AccentIndex", index);
            // Area codes are split on spaces, so the US row gives K and P and the India row gives
            // four codes.
            set.AccentAreaCodes.AddRange(codes.Split(' '));
            // The position in the voice list is passed to Voice, which alternates each character's
            // no-accent key.
            set.Controllers.AddRange(voices.Split(' ').Select((v, i) => Voice(ScriptableObject.CreateInstance<ControllerCharacter>(), region, v, i)));
            SetField(set, "applicationVoiceQualitySetting", controllerQuality);
            sets.Add(set);
            var airlineSet = ScriptableObject.CreateInstance<AirlineCharacterSet>();
            airlineSet.name = region + " airlines";
            // Empty entries are dropped, so the US row, which lists no airlines, gets no
            // delimiters.
            airlineSet.Delimiters.AddRange(airlines.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Only the first row, index 0 (US), is the default, and it is also stored as the
            // master's Defaultset.
            airlineSet.IsDefault = index == 0;
            SetField(airlineSet, "ControllersSet", set);
            master.AccentSets.Add(airlineSet);
            if (airlineSet.IsDefault) SetField(master, "Defaultset", airlineSet);
        }
        // Create runs once, after every airline set has been added.
        master.Create();
        var autoRespond = scene.Asset<AutoRespondCharacterSet>();
        // sets[0] is the US set, so en-US-GuyNeural and en-US-JennyNeural are offered for
        // auto-respond, each titled by its name.
        foreach (var c in sets[0].Controllers.Take(2))
            autoRespond.AutoRespondCharacters.Add(new AutoRespondCharacterSet.AutoRespondCharacter { displayTitle = c.name, character = c });

        // Radio effects: static by intensity (index 0: none), the transmit tone, clicks, chatter and engine beds.
        var generator = scene.Get<SpeechGenerator>();
        // Every clip below draws from this one generator in turn, so the order of the calls fixes
        // each clip's noise.
        var rng = new System.Random(1);
        var statics = (List<AudioClip>)FieldValue(generator, "staticClips");
        // Amplitude rises by 0.05 per index: static0 is silent, static1 peaks at ±0.05 and static6
        // at ±0.3. Clip evaluates its samples immediately, so each lambda sees the current pass's
        // i.
        for (int i = 0; i <= 6; i++) statics.Add(Clip("static" + i, 2f, _ => i * 0.05f * (rng.NextSingle() * 2 - 1)));
        ((AudioSource)FieldValue(generator, "staticSource")).loop = true;
        // A 1000 Hz sine at 0.3 amplitude lasting 0.3 s (13230 samples), played at half volume.
        Sfx(generator, "toneSource", Clip("tone", 0.3f, n => 0.3f * Mathf.Sin(n * 2 * Mathf.PI * 1000 / 44100f))).volume = 0.5f;
        // Each click is 0.02 s, or 882 samples, of noise between -0.5 and 0.5.
        Sfx(generator, "sfx_clickStart", Clip("clickStart", 0.02f, _ => rng.NextSingle() - 0.5f));
        Sfx(generator, "sfx_clickEnd", Clip("clickEnd", 0.02f, _ => rng.NextSingle() - 0.5f));
        // Four chatter entries share chatterBucket at different levels. Each entry gets its own
        // looping source, added to that bucket's sfxSources.
        foreach (var (bucket, level) in new[] { ("chatterBucket", 0.1f), ("chatterBucket", 0.08f), ("chatterBucket", 0.12f), ("chatterBucket", 0.09f), ("lightPropBucket", 0.2f), ("turboPropBucket", 0.25f), ("jetBucket", 0.3f) })
        {
            var host = new GameObject(bucket);
            host.transform.SetParent(generator.transform, false);
            var source = host.AddComponent<AudioSource>();
            // The noise is shaped by sin(n·π/22050), which swells and falls back to zero every
            // half second over the 2 s clip. At level 0.3 the peaks reach ±0.3.
            source.clip = Clip(bucket, 2f, n => level * (rng.NextSingle() * 2 - 1) * Mathf.Sin(n * Mathf.PI / 22050f));
            source.loop = true;
            ((List<AudioSource>)FieldValue(FieldValue(generator, bucket), "sfxSources")).Add(source);
        }

        // ATIS: the controller's broadcast and the second radio's (a proxy with a speech generator of its own) loop
        // over a static bed; the airports whose ATIS is automated get the synthesizer's voice.
        var atisProxy = (AtisSpeechEngine)Prefab(typeof(AtisSpeechEngine), "atisProxyPrefab");
        // The proxy gets its own speech generator, flagged as a proxy along with the engine
        // itself.
        var proxyGenerator = atisProxy.gameObject.AddComponent<SpeechGenerator>();
        Wire(proxyGenerator, atisProxy.gameObject, true);
        SetField(proxyGenerator, "isProxy", true);
        SetField(atisProxy, "isProxy", true);
        SetField(atisProxy, "speechGenerator", proxyGenerator);
        foreach (var atis in new[] { atisProxy, ((AICommunicationSystem.ControllerAI)Prefab(typeof(AICommunicationSystem.ControllerAI), "controllerAI" + Frequency.ATIS)).AtisSpeechEngine })
        {
            var bed = (AudioSource)FieldValue(atis, "staticSource");
            // Both ATIS engines loop static1, the quietest static clip that is not silent.
            bed.clip = statics[1];
            bed.loop = true;
        }
        scene.Asset<AutomatedAtisAirportsData>().AutomatedAtisAirports.Add("KWVI");

        // Audio manager: UI sounds, the mixer's standard snapshots (indexed by transmissions) and the mic test flag.
        var audio = scene.Get<AudioManager>();
        // Each UI sound is a 0.15 s sine (6615 samples) at 0.2 amplitude and the listed frequency;
        // only steppedTone loops.
        foreach (var (sfx, hz) in new[] { ("chimeSfx", 880), ("micOnSfx", 1200), ("micOffSfx", 900), ("radioAutoTuneSfx", 600), ("speechRecognizedSfx", 1500), ("steppedTone", 400) })
            Sfx(audio, sfx, Clip(sfx, 0.15f, n => 0.2f * Mathf.Sin(n * 2 * Mathf.PI * hz / 44100f))).loop = sfx == "steppedTone";
        var snapshots = (List<UnityEngine.Audio.AudioMixerSnapshot>)FieldValue(audio, "standardSnapshots");
        // The snapshots Standard0 to Standard4 are added at indices 0 to 4.
        for (int i = 0; i < 5; i++) snapshots.Add(mixer.FindSnapshot("Standard" + i));
        SetField(audio, "isMicTestRunning", scene.Asset<BoolValue>("isRunningMicTest"));
    }

    /// <summary>
    /// Names the character after its voice and sets its region and keys. Even positions get
    /// en-US-GuyNeural as the no-accent voice and odd positions get en-US-JennyNeural. The premium
    /// key is the voice name with a premium- prefix.
    /// </summary>
    private static ControllerCharacter Voice(ControllerCharacter c, ControllerVoices.Region region, string voice, int i)
    {
        c.name = voice;
        SetField(c, "Region", region);
        SetField(c, "EdgeTTSVoiceKey", voice);
        SetField(c, "EdgeTTSNoAccentVoiceKey", i % 2 == 0 ? "en-US-GuyNeural" : "en-US-JennyNeural");
        SetField(c, "ElevenLabsVoiceKey", "premium-" + voice);
        return c;
    }

    private static AudioClip Clip(string name, float seconds, Func<int, float> sample)
    {
        // The length is 44100 × seconds truncated to whole samples, so 0.15 s gives 6615.
        var clip = AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
        // The sample function receives each index from 0 upward, and the results are written
        // starting at offset 0.
        clip.SetData(Enumerable.Range(0, clip.samples).Select(sample).ToArray(), 0);
        return clip;
    }

    /// <summary>
    /// Assigns the clip to the AudioSource held in the named field and returns that source, so
    /// callers can set its volume or loop.
    /// </summary>
    private static AudioSource Sfx(object owner, string field, AudioClip clip)
    {
        var source = (AudioSource)FieldValue(owner, field);
        source.clip = clip;
        return source;
    }
}
