/*
 * Cycles a TextMeshPro label's color through a gradient, restarting from the gradient's start each
 * time the cycle duration has passed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ColorScrollText : MonoBehaviour
{
    [SerializeField]
    private Gradient colorGrad;
    [SerializeField]
    private float cycleDuration;
    [SerializeField]
    private TextMeshProUGUI targetText;

    //stores time when component was enabled.
    private float startTime;


    private void OnEnable()
    {
        startTime = Time.time;
    }

    void Update()
    {
        float currentTime = Time.time - startTime;
        // Example: with cycleDuration 4 and 1 second elapsed, the color is 0.25 along the
        // gradient. The clamp keeps the frame that restarts the cycle at the gradient's end.
        float timeFactor = Mathf.Clamp01(currentTime / cycleDuration);

        if (currentTime > cycleDuration)
        {
            startTime = Time.time;
        }

        targetText.color = colorGrad.Evaluate(timeFactor);
    }
}
