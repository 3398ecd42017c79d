/*
 * Holds a list of audio sources and plays at most one at a time. Play ignores calls while the
 * active source is still playing, and Stop stops and forgets that source. ReturnRandomSource picks
 * any entry without touching the active source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpeechEngine
{
    [Serializable]
    public class AudioBucket
    {
        [SerializeField] private List<AudioSource> sfxSources = new List<AudioSource>();
        private AudioSource activeSource;

        public bool IsPlaying => activeSource != null && activeSource.isPlaying;

        public void Play(int index)
        {
            if (activeSource != null && activeSource.isPlaying)
            {
                return;
            }
            activeSource = sfxSources[index];
            activeSource.Play();
        }
        
        public void Stop()
        {
            if (activeSource == null)
            {
                return;
            }
            
            activeSource.Stop();
            activeSource = null;
        }

        public AudioSource ReturnRandomSource()
        {
            // Integer Random.Range excludes its upper bound, so the index runs from 0 to Count -
            // 1.
            return sfxSources[UnityEngine.Random.Range(0,sfxSources.Count)];
        }
    }
}
