/*
 * Relays an animation event on this object to the assigned ActionOverlay, which hides its tuning
 * group.
 */
using UnityEngine;

namespace UI
{
    public class TuneRadioAnimationCallback : MonoBehaviour
    {
        [SerializeField] private ActionOverlay actionOverlay;

        public void OnAnimationComplete()
        {
            actionOverlay.TuneRadioAnimationComplete();
        }
    }

}
