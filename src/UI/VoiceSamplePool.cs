/*
 * Plays voice clips in random order without repeats. Each play removes the chosen clip from a
 * working copy, and an emptied copy is refilled from the full list, so with three clips all three
 * play before any repeats. The last clip of one round can also be the first of the next.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UI
{
    public class VoiceSamplePool : MonoBehaviour
    {
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private List<AudioClip> clips = new();
        [SerializeField] private VoidEvent onStopAllVoiceSamples;

        private List<AudioClip> clipPool = new();

        private void Start()
        {
            clipPool = clips.ToList();
        }

        private void OnStopSample()
        {
            audioSource.Stop();
        }

        public void OnPlayFromPool()
        {
            // Stops the current clip first so samples never overlap.
            OnStopSample();

            var index = Random.Range(0, clipPool.Count);
            audioSource.clip = clipPool[index];
            clipPool.RemoveAt(index);
            audioSource.Play();

            if (clipPool.Count == 0)
                clipPool = clips.ToList();
        }

        private void OnEnable()
        {
            onStopAllVoiceSamples.OnEvent += OnStopSample;
        }

        private void OnDisable()
        {
            onStopAllVoiceSamples.OnEvent -= OnStopSample;
        }
    }
}
