/*
 * Reveals text one character at a time in a TextMeshPro label. Each SyncText restarts the reveal
 * from empty and cancels any reveal already running.
 */
using TMPro;
using UnityEngine;

namespace UI
{
    
    public class TypewriterEffect : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI description;
        private string fullText = string.Empty;
        private string CurrentText
        {
            set => description.text = value;
        }

        private const float delay = 0.01f;

        /// <summary>
        /// Start showing the text but with a typewriter effect
        /// </summary>
        /// <param name="fullText"></param>
        public void SyncText(string fullText)
        {
            this.fullText = fullText;
            CurrentText = string.Empty;
            StopAllCoroutines();
            StartCoroutine(ShowText());
        }

        private System.Collections.IEnumerator ShowText()
        {
            // The bound is inclusive, so the last step shows the whole text. For example, "Hi"
            // shows "", "H" and "Hi", waiting 0.01 seconds after each.
            for (int i = 0; i <= fullText.Length; i++)
            {
                CurrentText = fullText.Substring(0, i);
                yield return new WaitForSeconds(delay);
            }
        }
    }

}
