/*
 * Fills one row of an info list with a title and value, tints it by row parity and plays a
 * staggered slide-in animation. Sync stores the row and delay indices and writes the text. If the
 * object is active, Sync starts the delayed animation trigger at once; otherwise OnEnable starts
 * it later from the stored delayIndex.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class InfoBoxItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI infoText;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Animator animator;
        [Space(8)]
        [SerializeField] private Color evenColor;
        [SerializeField] private Color oddColor;

        private const string transitionInKey = "TransitionIn";
        private const float delayPerIndex = 0.15f;
        
        /// <summary>
        /// -1 means Sync has not run yet; OnEnable skips the animation while delayIndex still holds
        /// it.
        /// </summary>
        private int index = -1;
        private int delayIndex = -1;
        
        public void Sync(string title, string info, int index, int delayIndex)
        {
            this.delayIndex = delayIndex;
            this.index = index;

            titleText.text = title;
            // Only when GetStringAllUpper returns false is the info text passed through
            // CapitalizeFirstLetterInAllWords.
            if (!info.GetStringAllUpper())
                info = info.CapitalizeFirstLetterInAllWords();
            infoText.text = info;
            // Rows 0, 2, 4 get evenColor and rows 1, 3, 5 get oddColor, which alternates the
            // stripes; a negative index such as -1 gives remainder -1 and so takes oddColor.
            backgroundImage.color = (index % 2 == 0) ? evenColor : oddColor;

            // Coroutines cannot be started on an inactive object, so an inactive row only records
            // its indices and animates in OnEnable.
            if (!gameObject.activeInHierarchy)
                return;

            StartCoroutine(SlideInAsync(delayIndex));
        }

        private System.Collections.IEnumerator SlideInAsync(int delayIndex)
        {
            // The delay grows linearly with the index; for example, delayIndex 3 waits 3 × 0.15 =
            // 0.45 s before the trigger fires.
            yield return new WaitForSeconds(delayIndex * delayPerIndex);
            animator.SetTrigger(transitionInKey);
            // After the first run the stored delay becomes the row index, so a later OnEnable
            // waits index × 0.15 s.
            this.delayIndex = index;
        }

        private void OnEnable()
        {
            if (delayIndex == -1)
                return;

            StartCoroutine(SlideInAsync(delayIndex));
        }
    }
}
