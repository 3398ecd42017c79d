/*
 * Holds per-radio audio settings, which InitializeRandom fills. Random.Range's integer upper bound
 * is exclusive, so the snapshot index falls in 0–4 and the static intensity in 1–5, and the tone
 * is used one time in six.
 */
using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class RadioCommunicationProperties
{
    [field: SerializeField]
    public int AudioSnapshotIndex { get; private set; }
    [field: SerializeField]
    public int StaticIntensity { get; private set; }

    [field: SerializeField]
    public bool UseAudioTone { get; private set; }

    public void InitializeRandom()
    {
        int randomInt = UnityEngine.Random.Range(0, 5);
        AudioSnapshotIndex = randomInt;
        randomInt = UnityEngine.Random.Range(1, 6);
        StaticIntensity = randomInt;
        randomInt = UnityEngine.Random.Range(0, 6);
        UseAudioTone = randomInt == 0;
    }
}
