/*
 * Raises a serialized UnityEvent whenever this component or its GameObject is disabled, so that
 * listeners set up in the Inspector can react.
 */
using UnityEngine;
using UnityEngine.Events;

namespace UI
{
    public class InvokeEventOnDisable : MonoBehaviour
    {
        public UnityEvent invokeOnDisable;

        private void OnDisable()
        {
            invokeOnDisable.Invoke();
        }
    }
}
