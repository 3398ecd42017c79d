/*
 * Swaps a pair of menu titles on a window change. The title of the previously set index goes into
 * the outgoing label and the new index's title into the incoming label. The transition is then
 * restarted. Because the previous index starts at 0, the first call shows the first title as
 * outgoing.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace UI
{
    public class MenuTitleSetter : MonoBehaviour
    {
        [SerializeField] private Animator titleAnimator;
        [SerializeField] private TextMeshProUGUI titleCurrent;
        [SerializeField] private TextMeshProUGUI titlePrevious;
        [Space]
        [SerializeField] private List<string> windowTitles = new List<string>();

        private int prevIndex = 0;

        public void OnSetWindow(int index)
        {
            titlePrevious.text = windowTitles[prevIndex];
            titleCurrent.text = windowTitles[index];
            // Reset the animator so it plays from the beginning
            titleAnimator.Play("Idle");
            titleAnimator.Play("Transition");
            prevIndex = index;
        }
    }

}
