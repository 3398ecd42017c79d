/*
 * Checks a new password against its confirmation as the two fields are edited, and keeps a pair of
 * match/no-match indicators in step with the result. The enter button, or the Enter key, passes
 * the password to onCommitEvent only if the fields match and it has at least 8 characters;
 * otherwise a message goes to the error handler. Tab moves focus through inputFields, and Enter
 * uses the same commit path. Both keys work through events that are subscribed in OnEnable and
 * removed in OnDisable. Enabling the component also clears both fields.
 */
using System.Collections.Generic;
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI
{
    public class PasswordValidator : MonoBehaviour
    {
        [SerializeField] private CustomInputField passwordBase;
        [SerializeField] private CustomInputField passwordConfirm;

        [Space]
        [SerializeField] private List<CustomInputField> inputFields = new();
        
        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private GameObject noMatch;
        [SerializeField] private GameObject match;
        
        [Header("Key Events")]
        [SerializeField] private VoidEvent onTabKeyDown;
        [SerializeField] private VoidEvent onEnterKeyDown;
        
        [Space]
        [SerializeField] private UnityEvent<string> onCommitEvent;
        [SerializeField] private UnityEvent onCancelEvent;

        private bool passwordsMatch;
        /// <summary>
        /// Setting this also switches the match and noMatch objects so that only one of them is
        /// shown. Assign through the property rather than the field, or the indicators fall out of
        /// step.
        /// </summary>
        private bool PasswordsMatch
        {
            get => passwordsMatch;
            set
            {
                passwordsMatch = value;
                match.SetActive(value);
                noMatch.SetActive(!value);
            }
        }

        public void OnPasswordValueChanged()
        {
            var notEmpty = !string.IsNullOrEmpty(passwordBase.inputText.text);
            // True only when the base field is non-empty and equals the confirmation;
            // two empty fields therefore count as not matching.
            PasswordsMatch = notEmpty && passwordBase.inputText.text == passwordConfirm.inputText.text;
        }

        public void OnEnterButton()
        {
            // PasswordsMatch covers equality only; the length rule is checked separately below.
            if (!PasswordsMatch)
            {
                errorHandler.DisplayError("Passwords do not match!");
                return;
            }

            // Length counts UTF-16 characters, so a 7-character password is rejected and an
            // 8-character one is accepted.
            if (passwordBase.inputText.text.Length < 8)
            {
                errorHandler.DisplayError("Password must be at least 8 characters!");
                return;
            }
            
            onCommitEvent.Invoke(passwordBase.inputText.text);
        }

        public void OnCancelButton()
        {
            onCancelEvent.Invoke();
        }

        public void OnPanelOpened()
        {
            ClearInputs();
        }

        public void ClearInputs()
        {
            passwordBase.inputText.text = string.Empty;
            passwordConfirm.inputText.text = string.Empty;
            PasswordsMatch = false;
        }

        /// <summary>
        /// Moves focus from the focused field to the next one and wraps at the end. With three
        /// fields and index 2 focused, (2 + 1) % 3 = 0 selects the first field. Nothing happens
        /// when no field in the list is focused.
        /// </summary>
        private void TabItem()
        {
            for (var i = 0; i < inputFields.Count; i++)
            {
                if (!inputFields[i].inputText.isFocused)
                    continue;
                
                var nextInputField = (i + 1) % inputFields.Count;
                inputFields[nextInputField].inputText.Select();
                inputFields[nextInputField].inputText.ActivateInputField();
                return;
            }
        }

        /// <summary>
        /// Clearing here means both fields start empty and PasswordsMatch starts false each time
        /// the object is enabled.
        /// </summary>
        private void OnEnable()
        {
            OnPanelOpened();
            onTabKeyDown.OnEvent += TabItem;
            onEnterKeyDown.OnEvent += OnEnterButton;
        }

        private void OnDisable()
        {
            onTabKeyDown.OnEvent -= TabItem;
            onEnterKeyDown.OnEvent -= OnEnterButton;
        }
    }
}
