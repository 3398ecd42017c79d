/*
 * Builds a spoken ATIS for an airport and plays it as a looping broadcast over static. The
 * generation coroutine has the airport compose its text and waits for the shared speech-file lock.
 * It then deletes old output files and either runs an external generator that writes a WAV or
 * sends a SpeechTransmission that produces an MPEG file. It polls until the file is ready and
 * loads it into the clip field through an async web request, after which playback repeats with a
 * three-second gap until StopAtis halts it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SpeechEngine;
using UI;
using UnityEngine;
using UnityEngine.Networking;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;

public class AtisSpeechEngine : MonoBehaviour
{
    #region Serialized Members

    /// <summary>
    /// When set, requests go straight to speechGenerator instead of the shared event, and the
    /// shared atisPlaying flag is never written.
    /// </summary>
    [SerializeField] private bool isProxy;
    [SerializeField] private AudioSource atisSource;
    [SerializeField] private AudioSource staticSource;
    [SerializeField] private CommonData commonData;
    [SerializeField] private BoolValue atisPlaying;
    [SerializeField] private AutomatedAtisAirportsData automatedAtisAirportData;
    [SerializeField] private SpeechGenerator speechGenerator;

    #endregion
    
    /// <summary>
    /// Latest loaded ATIS audio; LoadAudioClip resets it to null and the generation coroutine polls
    /// it until it is set again.
    /// </summary>
    private AudioClip clip;

    public bool IsPlayingAtis { get; private set; }
    
    public void GenerateAtis(string airportIcao, WorldCoordinate worldCoord,  CommonData commonData,bool playOnComplete = true)
    {
        StartCoroutine(GenerateAtisAsync(airportIcao, worldCoord, commonData, playOnComplete));
    }

    private IEnumerator GenerateAtisAsync(string airportIcao, WorldCoordinate worldCoord, CommonData commonData, bool playOnComplete = true)
    {
        IsPlayingAtis = false;
        
        if (!commonData.AirportData.ReturnHasAirportLoaded(airportIcao))
        {
            yield break;
        }

        var airport = commonData.AirportData.ReturnAirportByIcao(airportIcao);

        airport.GenerateAtis(commonData);

        // Yields one frame at a time until the shared speech-file lock is released, before any
        // output file is deleted or regenerated.
        while (commonData.LockSpeechFile.Value)
        {
            yield return null;
        }

        yield return TryDeleteAtisClip();

        // Airports in the automated list use the external WAV generator; all others go through a
        // SpeechTransmission and are loaded as MPEG.
        if (automatedAtisAirportData.AutomatedAtisAirports.Contains(airportIcao))
        {
            var path = Constants.generatedWavPath;
            GenerateDecTalkAtis(airport.atis);

            // The generator process is started without waiting for it, so the file is polled first
            // for existence and then for readiness before loading.
            while (!System.IO.File.Exists(path))
            {
                yield return null;
            }
                
            while (!FileUtilities.IsFileReady(path))
            {
                yield return null;
            }
                
            LoadAudioClip(path, AudioType.WAV);

            // LoadAudioClip is async void and returns at its first await, so completion can only
            // be seen by polling clip.
            while (clip == null)
            {
                yield return null;
            }

            if (playOnComplete)
            {
                StartCoroutine(PlayAtisAsync(true));
            }
        }

        else
        {
            var voice = airport.airportInstance.AtisCharacter;
            var path = Constants.generatedSpeechPath;
            var transmission = new SpeechTransmission(new TextSpeakPhrase(airport.atis),
                SpeechTransmission.TransmissionType.ATIS, voice, TransmissionLogType.ATC, 2, worldCoord,
                30, true, null, false, path);

            // A proxy with a generator assigned calls it directly; otherwise the request is raised
            // on the shared event for its listener.
            if (isProxy && speechGenerator)
            {
                speechGenerator.InvokeSpeechAudio(transmission);
            }

            else
            {
                commonData.OnGenerateSpeechRequest.Invoke(transmission);
            }

            while (!FileUtilities.IsFileReady(path))
            {
                yield return null;
            }

            LoadAudioClip(path, AudioType.MPEG);

            while (clip == null)
            {
                yield return null;
            }

            if (playOnComplete)
            {
                StartCoroutine(PlayAtisAsync(true));
            }
        }
    }
    
    private string AddQuotesToPath(string pathIn)
    {
        return pathIn.Replace("GallaVio, Inc", "\"GallaVio, Inc\"");
    }

    public void GenerateDecTalkAtis(string msg)
    {
        // Example: the message He said "hi" is passed as a quoted argument with the inner quotes
        // escaped, after -w and the quoted output path; a null message becomes an empty quoted
        // string.
        var args = "-w " + "\"" + Constants.generatedWavPath + "\"" + " " + "\"" + (msg ?? "").Replace("\"", "\\\"") + "\"";
        var cwd = System.IO.Path.Combine(Application.streamingAssetsPath, "AtisGenerator");
        var exec = System.IO.Path.Combine(cwd, "generateATIS.exe");
        var p = new Process
        {
            StartInfo =
            {
                UseShellExecute = false,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
                WorkingDirectory = cwd,
                Arguments = args,
                FileName = exec
            }
        };
        p.Start();
    }

    public void StopAtis()
    {
        IsPlayingAtis = false;
        
        if (isProxy)
        {
            if (speechGenerator)
            {
                speechGenerator.StopSpeechAudio();
            }
        }
        
        else
        {
            atisPlaying.SetValue(false);
        }
        
        // This ends both an unfinished generation and the playback loop, which otherwise keeps
        // rescheduling itself.
        StopAllCoroutines();
        atisSource.Stop();
        staticSource.Stop();
    }

    private IEnumerator TryDeleteAtisClip()
    {
        var path = Constants.generatedWavPath;

        // A file held open elsewhere is not deleted here, and the loop below keeps yielding until
        // it disappears.
        if (System.IO.File.Exists(path) && CanDeleteFile(path))
        {
            System.IO.File.Delete(path);
        }

        while (System.IO.File.Exists(path))
        {
            yield return null;
        }

        path = Constants.generatedSpeechPath;
        
        if (System.IO.File.Exists(path) && CanDeleteFile(path))
        {
            System.IO.File.Delete(path);
        }

        while (System.IO.File.Exists(path))
        {
            yield return null;
        }
    }

    /// <summary>
    /// Opening with FileShare.None tests for exclusive access; an IOException such as a sharing
    /// violation returns false, while other exceptions reach the caller.
    /// </summary>
    private static bool CanDeleteFile(string path)
    {
        try
        {
            using (System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite,
                       System.IO.FileShare.None))
            {
                return true;
            }
        }

        catch (System.IO.IOException)
        {
            return false;
        }
    }

    private IEnumerator PlayAtisAsync(bool startAtRandomTime)
    {
        // If audio is already playing, the new clip is not swapped in; this round only waits for
        // the current playback to end.
        if (!atisSource.isPlaying)
        {
            staticSource.Stop();
            
            yield return null;
            
            staticSource.Play();
            atisSource.clip = clip;
            atisSource.pitch = 0.98f;

            // Only the first round starts mid-clip: for a 40-second clip, a random start of 25
            // gives 15 seconds of audio, then a 3-second pause, and later rounds start at 0.
            atisSource.time = startAtRandomTime ? UnityEngine.Random.Range(0f, atisSource.clip.length) : 0f;

            atisSource.Play();
            IsPlayingAtis = true;

            if (!isProxy)
            {
                atisPlaying.SetValue(true);
            }
        }
        
        while (atisSource.isPlaying)
        {
            yield return null;
        }
        
        yield return new WaitForSeconds(3f);
        // Each round starts a new coroutine, so the cycle continues until StopAtis stops all
        // coroutines.
        StartCoroutine(PlayAtisAsync(false));
    }

    private async void LoadAudioClip(string audioPath, AudioType audioType)
    {
        // Set synchronously before the first await, so the polling loops in GenerateAtisAsync
        // never see the previous clip; if the request fails, the error is logged and clip stays
        // null.
        clip = null;

        using (var www = UnityWebRequestMultimedia.GetAudioClip(audioPath, audioType))
        {
            www.SendWebRequest();

            while (!www.isDone)
            {
                await Task.Delay(5);
            }
            
            while (www.result == UnityWebRequest.Result.InProgress)
            {
                await Task.Delay(5);
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                EventLogger.LogError(www.error ?? "");
            }
            
            else
            {
                clip = DownloadHandlerAudioClip.GetContent(www);
            }
        }
    }
    
    private void OnApplicationQuit()
    {
        StartCoroutine(TryDeleteAtisClip());
    }
}
