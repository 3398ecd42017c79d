/*
 * Raises the logo chime event, which AudioManager answers by playing its chime source.
 */
using UnityEngine;

public class ChimeTrigger : MonoBehaviour
{
    [SerializeField]
    private AudioSFXEvent onLogoChime;
    public void OnAudioChimeTrigger()
    {
        onLogoChime.Invoke();
    }
}
