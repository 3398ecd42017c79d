/*
 * Maps distance to touchdown to a pitch through an editable AnimationCurve, optionally scaling
 * distances by TransformUtilities.shrinkScale.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Traffic Landing Profile")]
public class TrafficLandingProfile : ScriptableObject
{
    [SerializeField] AnimationCurve pitchCurve;
    [SerializeField] bool applyShinkScale = false;

    public float Evaluate(float distanceToTouchDown)
    {
        if(applyShinkScale)
        {
            distanceToTouchDown = distanceToTouchDown / TransformUtilities.shrinkScale;
        }
        return pitchCurve.Evaluate(distanceToTouchDown);
    }

    public IEnumerable<(float displayDistance, float pitch)> SampleKeys()
    {
        var keys = pitchCurve.keys;
        foreach (var key in keys)
        {
            var distance = applyShinkScale ? key.time * TransformUtilities.shrinkScale : key.time;
            yield return (distance, key.value);
        }
    }

    /// <summary>
    /// Steps from the first to the last key time in sampleCount steps, excluding the end: keys 0
    /// and 10 with 5 samples give 0, 2, 4, 6, 8. Evaluate divides the scaled distance back, so the
    /// curve is read at d.
    /// </summary>
    public IEnumerable<(float displayDistance, float pitch)> SampleUniform(int sampleCount)
    {
        var keys = pitchCurve.keys;
        float start = keys[0].time;
        float end = keys[pitchCurve.length - 1].time;
        float sampleLen = (end - start) / sampleCount;
        for (float d = start; d < end; d += sampleLen)
        {
            var distance = applyShinkScale ? d * TransformUtilities.shrinkScale : d;
            yield return (distance, Evaluate(distance));
        }
    }
}
