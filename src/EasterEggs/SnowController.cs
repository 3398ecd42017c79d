/*
 * Snow overlay that stays fully opaque for snowMeltDuration seconds after Start, then fades its
 * alpha to zero at 0.2 per second and destroys itself. Example: with the default of 10, it
 * disappears about 15 seconds after starting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EasterEggs
{
    public class SnowController : MonoBehaviour
    {
        [SerializeField] private Image snowImage;
        [SerializeField] private float snowMeltDuration = 10f;

        private float alpha = 1f;

        private float snowMeltTimer;

        private void Update()
        {
            if (Mathf.Clamp01((Time.time - snowMeltTimer) / snowMeltDuration) < 1) return;

            // melt the snow
            alpha = Mathf.MoveTowards(alpha, 0f,  Time.deltaTime/5f);
            snowImage.color = new Color(1f, 1f, 1f, alpha);

            if (alpha <= 0)
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            alpha = 1f;
            snowMeltTimer = Time.time;
        }
    }
}
