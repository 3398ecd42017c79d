/*
 * Serializable request containers for text-to-speech services, tagged with an integer service
 * code. The base class leaves the code at 0, the first ElevenLabs constructor sets 1, and the
 * Google container sets 2. Field names are written exactly as the JSON keys a field-name-based
 * serializer would emit, hence the snake_case names.
 */
using System;
using System.Net.NetworkInformation;
using SpeechEngine;
using UnityEngine;

[Serializable]
public class BaseSpeechContainer
{
    public int service = 0;
}

public class ElevenLabsModelId
{
    public string model_id;
}

[Serializable]
public class ElevenLabsVoiceSettings
{
    public float stability;
    public float similarity_boost;
    public float style;
    /// <summary>
    /// The constructor does not set this field, so it serializes as 0 unless changed afterwards.
    /// </summary>
    public int optimize_streaming_latency = 0;
    
    public ElevenLabsVoiceSettings(float stability, float similarity_boost, float style)
    {
        this.stability = stability;
        this.similarity_boost = similarity_boost;
        this.style = style;
    }
}

[Serializable]
public class ElevenLabsSpeechPayload
{
    public string text;
    public string model_id;
    public ElevenLabsVoiceSettings voice_settings;
    
    public ElevenLabsSpeechPayload(string text, ElevenLabsVoiceSettings settings, ElevenLabsModel model)
    {
        // Maps the model enum to the service's model id string; any value not listed here becomes
        // eleven_turbo_v2.
        switch (model)
        {
            case ElevenLabsModel.Legacy:
                model_id = "eleven_monolingual_v1";
                break;
            case ElevenLabsModel.MultiLingual:
                model_id = "eleven_multilingual_v2";
                break;
            case ElevenLabsModel.Turbo_v2_5:
                model_id = "eleven_turbo_v2_5";
                break;
            default:
                model_id = "eleven_turbo_v2";
                break;
        }
        
        this.text = text;
        voice_settings = settings;
    }
}

[Serializable]
public class ElevenLabsSpeechContainer : BaseSpeechContainer
{
    public string voiceKey;
    public ElevenLabsSpeechPayload payload;
    
    public ElevenLabsSpeechContainer(string voiceKey, ElevenLabsSpeechPayload payload)
    {
        this.voiceKey = voiceKey;
        // The payload is kept by reference, so later changes to it show up in this container.
        this.payload = payload;
        service = 1;
    }

    public ElevenLabsSpeechContainer(string voiceKey, string modelid, ElevenLabsSpeechPayload payload)
    {
        this.voiceKey = voiceKey;
        this.payload = payload;
    }
}

[Serializable]
public class GoogleAudioConfig
{
    /// <summary>
    /// Each GoogleBody creates its own config with this encoding, because the GoogleBody
    /// constructor takes no config.
    /// </summary>
    public string audioEncoding = "MP3";
}

[Serializable]
public class GoogleVoice
{
    public string languageCode;
    public string name;
    /// <summary>
    /// Stays MALE, because the constructor only sets the language code and name.
    /// </summary>
    public string ssmlGender = "MALE";
    
    public GoogleVoice(string languageCode, string name, GoogleAudioConfig audioConfig)
    {
        this.languageCode = languageCode;
        this.name = name;
    }
}

[Serializable]
public class GoogleText
{
    public string text;
    
    public GoogleText(string text)
    {
        this.text = text;
    }
}

[Serializable]
public class GoogleBody
{
    public GoogleText input;
    public GoogleVoice voice;
    public GoogleAudioConfig audioConfig;
    
    public GoogleBody(GoogleText input, GoogleVoice voice)
    {
        this.input = input;
        this.voice = voice;
        audioConfig = new GoogleAudioConfig();
    }
}

[Serializable]
public class GoogleSpeechContainer : BaseSpeechContainer
{
    public GoogleBody payload;
    
    public GoogleSpeechContainer(GoogleBody body)
    {
        service = 2;
        payload = body;
    }
}
