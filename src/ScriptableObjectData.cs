/*
 * Holds shared runtime state as ScriptableObject assets. SessionInformationAsset keeps the login
 * session, user identity, owned products and remaining standard units. It saves the session id to
 * PlayerPrefs, starts or stops server monitoring along with it, and raises low-time and no-time
 * events as units fall. SpeechTranscription tracks the current, previous and cached
 * transcriptions: posting marks a result ready and ends the wait flag, consuming hands it out
 * once, and clearing moves it into the previous slots. StringValue and VoiceQualityValue each wrap
 * one value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Session Information Asset")]
public class SessionInformationAsset : ScriptableObject
{
    [field: Header("Standard Units")]
    [field: SerializeField] public long StandardUnits { get; private set; }
    [field: SerializeField] public long StandardUnitsMax { get; private set; }
    
    [Space]
    [SerializeField] private VoidEvent onLowTransmissionTime = null;
    [SerializeField] private VoidEvent onNoTransmissionTime = null;

    public const string emailValidationRegexPattern = @"^(?!None$)(?!\s*$)[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

    [SerializeField] private ProductDataAsset productAsset = null;
    
    public bool IsEmailValid => !string.IsNullOrEmpty(UserEmail) && System.Text.RegularExpressions.Regex.IsMatch(UserEmail, emailValidationRegexPattern);
    public bool HasLinkedDiscord => !string.IsNullOrEmpty(UserDiscordId);
    public bool IsLoggedIn => !string.IsNullOrEmpty(SessionId);
    public bool HasNoTimeRemaining => StandardUnits <= 0;
    public bool InvokeSwitchToNewVersion => !string.IsNullOrEmpty(SwitchToVersionClass);
    
    /// <summary>
    /// Computed from the live product list on every read. "batc_support" counts toward both this
    /// and HasSupportPack.
    /// </summary>
    [SerializeField] public bool HasBatcProduct => productsOwnedIds.Contains("batc_base") || productsOwnedIds.Contains("batc_support");

    [SerializeField] public bool HasSupportPack => productsOwnedIds.Contains("batc_support") || productsOwnedIds.Contains("batc_upgrade");

    [SerializeField] public bool HasUnviewedProductConfirmations => productConfirmations.Count > 0;
    
    [field: Header("Application Versions")]
    [field: SerializeField] public string SwitchToVersionClass { get; private set; } = string.Empty;

    [field: SerializeField] public string SessionId { get; private set; } = string.Empty;
    [field: SerializeField] public string UserName { get; private set; } = string.Empty;
    [field: SerializeField] public string UserEmail { get; private set; } = string.Empty;
    [field: SerializeField] public string UserDiscordId { get; private set; } = string.Empty;
    [field: SerializeField] public string UserDiscordName { get; private set; } = string.Empty;
    [Space]
    [SerializeField] private List<string> productsOwnedIds = new List<string>();
    [Space]
    [SerializeField] private List<string> productConfirmations = new List<string>();
    /// <summary>
    /// Starts at -1, so the first SetUnitsRemaining call never raises a warning and only records
    /// the baseline.
    /// </summary>
    private long lastStandardUnits = -1;
    
    /// <summary>
    /// Each read wraps the current list without copying it. Later changes to the list show through,
    /// but callers cannot modify it.
    /// </summary>
    public System.Collections.ObjectModel.ReadOnlyCollection<string> ProductOwnedIds =>
        new System.Collections.ObjectModel.ReadOnlyCollection<string>(productsOwnedIds);
    public System.Collections.ObjectModel.ReadOnlyCollection<string> ProductConfirmations =>
        new System.Collections.ObjectModel.ReadOnlyCollection<string>(productConfirmations);

    public void SetSessionId(string value, bool storeInPlayerPrefs)
    {
        SessionId = value;

        if (storeInPlayerPrefs)
        {
            PlayerPrefs.SetString("sessionId", value);
        }

        // The session id is assigned and stored before monitoring starts. Nothing more happens
        // when no connection manager singleton exists.
        if (!Singleton<RemoteServerConnectionManager>.exists) return;
        Singleton<RemoteServerConnectionManager>.main.OnStartMonitoring();
    }

    public void ClearSessionId()
    {
        SessionId = string.Empty;
        SetUserName(string.Empty);
        // Deletes the same PlayerPrefs key that SetSessionId writes, so no stored id remains.
        PlayerPrefs.DeleteKey("sessionId");

        if (!Singleton<RemoteServerConnectionManager>.exists) return;
        Singleton<RemoteServerConnectionManager>.main.OnStopMonitoring();
    }

    public void ClearDiscordData()
    {
        SetUserDiscordId(string.Empty);
        SetUserDiscordName(string.Empty);
    }

    public void RemoveProductConfirmation(string productId)
    {
        if (!productConfirmations.Contains(productId))
        {
            return;
        }
        // Remove drops only the first matching entry, so a duplicated id needs one call per copy.
        productConfirmations.Remove(productId);
    }
    
    public void SetUserName(string value)
    {
        UserName = value;
    }

    public void SetUserEmail(string value)
    {
        UserEmail = value;
    }

    public void SetUserDiscordId(string value)
    {
        UserDiscordId = value;
    }

    public void SetUserDiscordName(string value)
    {
        UserDiscordName = value;
    }

    public void SetMaxUnits(long value)
    {
        StandardUnitsMax = value;
    }

    public void SetUnitsRemaining(long value)
    {
        // Warnings are raised only for owners of a product counted by HasBatcProduct; the value is
        // stored either way.
        if(HasBatcProduct)
        {
            // Warn users when they drop to 10,000 standard units
            if (lastStandardUnits > 0 && value < lastStandardUnits && lastStandardUnits > 10_000 && value <= 10_000)
            {
                onLowTransmissionTime.Invoke();
            }
            
            // Warn when there is no time remaining.
            if (lastStandardUnits > 0 && value <= 0)
            {
                onNoTransmissionTime.Invoke();
            }
        }
        
        lastStandardUnits = value;
        StandardUnits = value;
    }

    public void SetProductOwnedIds(List<string> productsOwnedIds)
    {
        this.productsOwnedIds = productsOwnedIds;
    }

    public void SetProductConfirmations(List<string> productConfirmations)
    {
        this.productConfirmations = productConfirmations;
    }
    
    public bool ReturnProductOwned(string productId)
    {
        return productsOwnedIds.Contains(productId);
    }

    public void SetSessionVersionClass(string sessionVersionClass)
    {
        SwitchToVersionClass = sessionVersionClass;
    }

    public string ConsumeAndClearSessionVersionClass()
    {
        // Hands out the pending class once and leaves the field empty, so InvokeSwitchToNewVersion
        // is false after the first read.
        var sessionVersionClass = SwitchToVersionClass;
        SwitchToVersionClass = String.Empty;
        return sessionVersionClass;
    }

    public void ClearAllData()
    {
        // Clears the session, name, units and product lists, but leaves email, the Discord fields
        // and lastStandardUnits as they were.
        SessionId = String.Empty;
        UserName = String.Empty;
        StandardUnits = 0;
        StandardUnitsMax = 0;
        productsOwnedIds.Clear();
        productConfirmations.Clear();
        SwitchToVersionClass = String.Empty;
    }
}

[CreateAssetMenu(menuName = "TorriLio/Speech Transcription")]
public class SpeechTranscription : ScriptableObject
{
    [field: SerializeField] public string Transcription { get; private set; } = string.Empty;
    [field: SerializeField] public string LastTranscription { get; private set; } = string.Empty;
    [field: SerializeField] public string CachedTranscription { get; private set; } = string.Empty;
    [field: SerializeField] public List<string> Words { get; private set; } = new List<string>();
    [field: SerializeField] public List<string> LastWords { get; private set; } = new List<string>();
    [field: SerializeField] public List<string> CachedWords { get; private set; } = new List<string>();
    [field: SerializeField] public bool LastPostIsAutoResponse { get; private set; } = false;
    
    /// <summary>
    /// When Consumed is set, the current transcription was already handed out or cleared. Both
    /// Return methods then give an empty string and a new empty list.
    /// </summary>
    [field: SerializeField] public bool Consumed { get; private set; } = false;
    [field: SerializeField] public bool TranscriptionReady { get; private set; } = false;
    
    /// <summary>
    /// Set to false whenever a result is posted, consumed or cleared, which ends any wait for a
    /// transcription.
    /// </summary>
    [SerializeField] private BoolValue awaitingTranscription = null;
    
    [SerializeField] private SpeechConversionTable transcriptionErrorConverter = null;
    [field: SerializeField] public StringEvent OnNewSpeechTranscription { get; private set; }

    public void PostTranscription(string transcription, List<string> words, bool postAsAutoResponse)
    {
        // An empty result still ends the wait and notifies listeners with an empty string, but
        // keeps the previous Transcription and Words unless they were consumed.
        if (string.IsNullOrEmpty(transcription))
        {
            if (Consumed) ClearTranscription();
            TranscriptionReady = true;
            // ClearTranscription sets Consumed, but it is reset here so the empty post leaves the
            // state unconsumed.
            Consumed = false;
            LastPostIsAutoResponse = false;
            
            awaitingTranscription.SetValue(false);
            OnNewSpeechTranscription.Invoke(String.Empty);
            return;
        }

        // Convert speech recognition errors 
        Transcription = transcription.ParseSpeechTranscription(transcriptionErrorConverter);
        Words = words;
        TranscriptionReady = true;
        Consumed = false;
        LastPostIsAutoResponse = postAsAutoResponse;
        
        awaitingTranscription.SetValue(false);
        OnNewSpeechTranscription.Invoke(Transcription);
    }

    /// <summary>
    /// Writes the previous slots directly, without touching the current transcription, the ready
    /// flag or the wait flag.
    /// </summary>
    public void PostLastTranscription(string transcription, List<string> words, bool postAsAutoResponse)
    {
        LastTranscription = transcription;
        LastWords = words;
        LastPostIsAutoResponse = postAsAutoResponse;
    }

    public (string, List<string>) ReturnAndConsumeTranscription()
    {
        if (Consumed)
            return (string.Empty, new List<string>());

        // Mark transcription as consumed
        TranscriptionReady = false;
        Consumed = true;
        awaitingTranscription.SetValue(false);

        return (Transcription, Words);
    }

    public (string, List<string>) ReturnTranscription()
    {
        // Uses the same consumed check as ReturnAndConsumeTranscription but changes no state, so
        // it can be read repeatedly.
        if (Consumed)
            return (string.Empty, new List<string>());

        return (Transcription, Words);
    }

    public bool ReturnAndConsumeLastPostIsAutoResponse()
    {
        bool lastResponse = LastPostIsAutoResponse;
        LastPostIsAutoResponse = false;
        return lastResponse;
    }

    public void CacheTranscription()
    {
        if (string.IsNullOrEmpty(Transcription))
        {
            return;
        }
        
        CachedTranscription = Transcription;
        // ToList copies the words, so the cache survives a later Words.Clear in
        // ClearTranscription.
        CachedWords = Words.ToList();
    }

    public void PushLastTranscriptionToCache()
    {
        // Each part is copied only when non-empty, so an empty previous transcription leaves the
        // existing cache in place.
        if(!string.IsNullOrEmpty(LastTranscription))
        {
            CachedTranscription = LastTranscription;
        }

        if (LastWords.Count > 0)
        {
            CachedWords = LastWords.ToList();
        }
    }

    public void ClearTranscription()
    {
        // Empty current values do not overwrite the previous slots, so clearing twice keeps the
        // last real transcription.
        if (!string.IsNullOrEmpty(Transcription))
        {
            LastTranscription = Transcription;
        }
        
        if (Words.Count > 0)
        {
            // Copied before the Words.Clear below; without ToList, the previous words would be
            // emptied along with the current ones.
            LastWords = Words.ToList();
        }
        
        Transcription = string.Empty;
        Words.Clear();
        Consumed = true;
        TranscriptionReady = false;
        
        awaitingTranscription.SetValue(false);
    }

    public void ClearAll()
    {
        // Resets every slot and flag but, unlike ClearTranscription, leaves awaitingTranscription
        // unchanged.
        Transcription = string.Empty;
        Words.Clear();
        LastTranscription = string.Empty;
        LastWords.Clear();
        CachedTranscription = string.Empty;
        CachedWords.Clear();
        TranscriptionReady = false;
        Consumed = false;
        LastPostIsAutoResponse = false;
    }
}

[CreateAssetMenu(menuName = "TorriLio/Data/String Value")]
public class StringValue : ScriptableObject
{
    [field: SerializeField] public string Value {get; private set;} = string.Empty;

    public void SetValue(string value)
    {
        Value = value;
    }
}

[CreateAssetMenu(menuName = "TorriLio/Data/Voice Quality Value")]
public class VoiceQualityValue : ScriptableObject
{
    public SpeechEngine.SpeechGenerator.SpeechVoiceQuality speechVoiceQuality;
}
