/*
 * Plays the microphone-on animation while push-to-talk is held, listening to the button's bool
 * event between enable and disable.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Michsky.MUIP;

namespace UI
{

    public class MicrophoneIcon : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private BoolEvent onPushToTalkButton;
        [SerializeField] private SessionInformationAsset sessionAsset;
        private const string micOnAnimProperty = "MicrophoneOn";

        public void OnPushToTalkButton(bool state)
        {
            // Cancels a pending turn-on, so a press released within the same frame never lights
            // the icon.
            StopAllCoroutines();
            if (!state)
            {
                animator.SetBool(micOnAnimProperty, false);
                return;
            }
            StartCoroutine(StartAfterPause());
        }

        private IEnumerator StartAfterPause()
        {
            // Turning on waits one frame, while turning off is immediate.
            yield return null;
            animator.SetBool(micOnAnimProperty, true);
        }

        private void OnEnable()
        {
            onPushToTalkButton.OnEvent += OnPushToTalkButton;
        }

        private void OnDisable()
        {
            onPushToTalkButton.OnEvent -= OnPushToTalkButton;
        }
    }

}
