/*
 * Receives Unity Input System callbacks and republishes them through event and value assets.
 * Push-to-talk, bring-to-front and action-one ignore keyboard controls, act only while
 * isOnAtcInterface is true, and drop input from any device other than the one recorded in
 * InputBindingInstance for that action. Tab, Enter and Escape fire on press with no filtering.
 * Mouse scroll is turned into zoom events.
 */
#nullable enable
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorriLio
{
    public class InputManager : Singleton<InputManager>
    {
        [SerializeField]
        private BoolEvent onPushToTalk = null!;

        [field: SerializeField]
        public PlayerInput PlayerInput { get; private set; } = null!;

        [SerializeField]
        private BoolValue pushToTalkDown = null!;

        [SerializeField]
        private BoolValue isOnAtcInterface = null!;

        [SerializeField]
        private VoidEvent onTabKeyDown = null!;

        [SerializeField]
        private VoidEvent onEnterKeyDown = null!;

        [SerializeField]
        private VoidEvent onDoActionOne = null!;

        [SerializeField]
        private VoidEvent onToggleBringToFront = null!;

        [SerializeField]
        private VoidEvent onEscapeKey = null!;

        [SerializeField]
        private SessionInformationAsset sessionAsset = null!;

        [SerializeField]
        private VoidEvent onZoomIn = null!;

        [SerializeField]
        private VoidEvent onZoomOut = null!;

        // ReSharper disable once UnusedMember.Global
        public void OnPushToTalk(InputAction.CallbackContext context)
        {
            // The filter matches on the control path, so a path such as "/Keyboard/space" is
            // rejected whatever its letter case.
            if (context.control.path.Contains("keyboard", StringComparison.OrdinalIgnoreCase))
            {
                return; // No keyboard input for this event.
            }

            if (!isOnAtcInterface.Value)
            {
                return;
            }

            if (!ValidateDeviceId(context, context.action.name))
            {
                return;
            }

            // A press (started) stores true and raises true; a release (canceled) stores false and
            // raises false. The performed phase is ignored, so each press gives one true and one
            // false. pushToTalkDown is updated before the event, so listeners that read it see the
            // new state.
            if (context.started)
            {
                pushToTalkDown.SetValue(true);
                onPushToTalk.Invoke(true);
            }
            else if (context.canceled)
            {
                pushToTalkDown.SetValue(false);
                onPushToTalk.Invoke(false);
            }
        }

        // ReSharper disable once UnusedMember.Global
        public void OnToggleBringToFront(InputAction.CallbackContext context)
        {
            if (context.control.path.Contains("keyboard", StringComparison.OrdinalIgnoreCase))
            {
                return; // No keyboard input for this event.
            }

            if (!isOnAtcInterface.Value)
            {
                return;
            }

            if (!ValidateDeviceId(context, context.action.name))
            {
                return;
            }

            // Only the started phase fires, so holding the button does not repeat the toggle.
            if (context.started)
            {
                onToggleBringToFront.Invoke();
            }
        }

        // ReSharper disable once UnusedMember.Global
        public void OnDoActionOne(InputAction.CallbackContext context)
        {
            if (context.control.path.Contains("keyboard", StringComparison.OrdinalIgnoreCase))
            {
                return; // No keyboard input for this event.
            }

            if (!isOnAtcInterface.Value)
            {
                return;
            }

            if (!ValidateDeviceId(context, context.action.name))
            {
                return;
            }

            if (context.started)
            {
                onDoActionOne.Invoke();
            }
        }

        // ReSharper disable once UnusedMember.Global
        public void OnTabKey(InputAction.CallbackContext context)
        {
            // These key handlers check only the started phase and skip the keyboard, interface and
            // device checks used above.
            if (context.started)
            {
                onTabKeyDown.Invoke();
            }
        }

        // ReSharper disable once UnusedMember.Global
        public void OnEnterKey(InputAction.CallbackContext context)
        {
            if (context.started)
            {
                onEnterKeyDown.Invoke();
            }
        }

        // ReSharper disable once UnusedMember.Global
        public void OnEscapeKey(InputAction.CallbackContext context)
        {
            if (context.started)
            {
                onEscapeKey.Invoke();
            }
        }

        /// <summary>
        /// Passes when no device is recorded for the action. Otherwise the triggering control's
        /// device id must equal the recorded one; for example, recorded 5 with input from device 7
        /// is rejected. GetDeviceId normalizes the action name.
        /// </summary>
        private bool ValidateDeviceId(InputAction.CallbackContext context, string actionName)
        {
            var deviceId = context.control.device.deviceId;
            var boundDeviceId = InputBindingInstance.Instance.GetDeviceId(actionName);
            if (boundDeviceId.HasValue && boundDeviceId.Value != deviceId)
            {
                return false;
            }
            return true;
        }

        // ReSharper disable once UnusedMember.Global
        public void OnMouseScrollWheelInput(InputAction.CallbackContext context)
        {
            // Any positive scroll value zooms in and any negative value zooms out. Zero, such as
            // the axis returning to rest, raises nothing.
            var scrollValue = context.ReadValue<float>();

            if (scrollValue > 0)
            {
                onZoomIn.Invoke();
            }
            else if (scrollValue < 0)
            {
                onZoomOut.Invoke();
            }
        }
    }
}
