using System.Text.RegularExpressions;
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.Events;

namespace UI
{
    /// <summary>
    /// Drives an email form: shows the match or no-match marker as the address is typed and hands
    /// it on through onCommitEvent only when it passes the same check the session uses.
    /// </summary>
    public class EmailValidator : MonoBehaviour
    {
        [SerializeField] private CustomInputField emailInput;

        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private GameObject noMatch;
        [SerializeField] private GameObject match;

        [Header("Key Events")]
        [SerializeField] private VoidEvent onEnterKeyDown;

        [Space]
        [SerializeField] private UnityEvent<string> onCommitEvent;
        [SerializeField] private UnityEvent onCancelEvent;

        private bool emailValid;
        private bool EmailValid
        {
            get => emailValid;
            set
            {
                emailValid = value;
                match.SetActive(value);
                noMatch.SetActive(!value);
            }
        }

        public void OnEmailValueChanged()
        {
            EmailValid = Regex.IsMatch(emailInput.inputText.text, SessionInformationAsset.emailValidationRegexPattern);
        }

        public void OnEnterButton()
        {
            if (!EmailValid)
            {
                errorHandler.DisplayError("Must enter a valid email address!");
                return;
            }

            // Lowercased like the addresses sent at registration.
            onCommitEvent.Invoke(emailInput.inputText.text.ToLower());
        }

        public void OnCancelButton()
        {
            onCancelEvent.Invoke();
        }

        /// <summary>
        /// Starts the form empty, with the no-match marker showing.
        /// </summary>
        public void OnPanelOpened()
        {
            emailInput.inputText.text = string.Empty;
            EmailValid = false;
        }

        private void OnEnable()
        {
            onEnterKeyDown.OnEvent += OnEnterButton;
        }

        private void OnDisable()
        {
            onEnterKeyDown.OnEvent -= OnEnterButton;
        }
    }
}
