/*
 * Runs account registration. OnRegisterButton checks the user name and email, then starts a
 * coroutine that posts the name, the encoded password and the lower-cased email as JSON. On
 * success the coroutine stores the returned session details, shows a completion panel and a modal,
 * and moves to the main menu once the modal closes. The busy flag stops a second request from
 * starting while one is running; it is cleared on failure and whenever the panel opens.
 * OnModalClosed must be called for the coroutine to finish.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Michsky.MUIP;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

namespace UI
{
    public class RegisterPanel : MonoBehaviour, IMainUIPanel
    {
        [Header("Registration")]
        [SerializeField] private GameObject registerPanel;
        [SerializeField] private GameObject loginSpinner;
        [SerializeField] private GameObject registrationCompletePanel;
        [SerializeField] private CustomInputField registerNameInput;
        [SerializeField] private CustomInputField emailInput;
        
        [Header("Refs")]
        [SerializeField] private MainInterfaceErrorHandler errorHandler;
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private SessionInformationAsset sessionAsset;
        [SerializeField] private PasswordValidator passwordValidator;
        [SerializeField] private ModalWindowManager registrationCompleteModal;
        
        private bool busy;
        private bool holdForModal;

        /// <summary>
        /// The password arrives from the caller already checked. Only the name and email are
        /// validated here, in this order: name present, name at least 8 characters, email valid.
        /// </summary>
        public void OnRegisterButton(string password)
        {
            if (busy)
                return;

            if (string.IsNullOrEmpty(registerNameInput.inputText.text))
            {
                errorHandler.DisplayError("User name required!");
                return;
            }

            if (registerNameInput.inputText.text.Length < 8)
            {
                errorHandler.DisplayError("User name must be at least 8 characters!");
                return;
            }

            if (!StringUtilities.IsValidEmail(emailInput.inputText.text) || string.IsNullOrEmpty(emailInput.inputText.text))
            {
                errorHandler.DisplayError("Must enter a valid email address!");
                return;
            }
            
            // Set before the coroutine starts, so repeated clicks during the request return at the
            // check above.
            busy = true;
            StartCoroutine(ValidateLicense(password));
        }

        public void OnCancelRegistrationButton()
        {
            mainInterface.OpenWindow("Login");
        }

        public void OnPanelOpened()
        {
            ClearInputs();
            registerPanel.SetActive(true);
            loginSpinner.SetActive(false);
            registrationCompletePanel.SetActive(false);
            passwordValidator.OnPanelOpened();
            busy = false;
        }

        private IEnumerator ValidateLicense(string rawPassword)
        {
            // Switches from the form to the spinner while the request runs.
            holdForModal = false;
            
            registerPanel.SetActive(false);
            loginSpinner.SetActive(true);
            registrationCompletePanel.SetActive(false);

            var userName = registerNameInput.inputText.text;
            // Only the encoded form of the password goes into the request body.
            var password = CredentialUtilities.EncodePassword(rawPassword);
            var email = emailInput.inputText.text.ToLower();

            const string registerUserUrl = "https://lm.license-server.example/lm/api/v1/register_user";

            var json = new StringBuilder("{\"user_name\":\"");
                json.Append($"{userName}\",\"password\":\"");
                json.Append($"{password}\",\"email\":\"");
                // In the interpolated string, the doubled brace yields the single closing } of the
                // JSON object.
                json.Append($"{email}\"}}");
            
            var www = UnityWebRequest.Post(registerUserUrl, json.ToString(), "application/json");
            www.SendWebRequest();
            
            // Polls once per frame until the request finishes, whether it succeeds or fails.
            while (!www.isDone)
                yield return null;
            
            var contents = www.downloadHandler.data;
            var response = string.Empty;
            // The body is read before the result is checked, so a server error message can be
            // shown to the user; with no body, the generic message below is used.
            if (contents != null && contents.Length > 0)
            {
                response = System.Text.Encoding.Default.GetString(contents);
            }
            
            if (www.result != UnityWebRequest.Result.Success)
            {
                if (!string.IsNullOrEmpty(response))
                {
                    errorHandler.DisplayError(response);
                }
                else
                {
                    errorHandler.DisplayError("Registration unsuccessful! Please try again.");
                }

                // Restores the form and clears busy so the user can try again.
                busy = false;
                registerPanel.SetActive(true);
                loginSpinner.SetActive(false);
                registrationCompletePanel.SetActive(false);
                yield break;
            }

            var sessionResponse = JsonConvert.DeserializeObject<SessionResponse>(response);
            
            sessionAsset.SetSessionId(sessionResponse.session, false);
            sessionAsset.SetUserName(registerNameInput.inputText.text);
            sessionAsset.SetUserEmail(sessionResponse.user_email);
            sessionAsset.SetMaxUnits(sessionResponse.max_units);
            sessionAsset.SetUnitsRemaining(sessionResponse.units_remaining);
            // A new account starts with no owned products and no confirmations.
            sessionAsset.SetProductOwnedIds(new List<string>());
            sessionAsset.SetProductConfirmations(new List<string>());
            MetarHandler.UpdateToken(sessionResponse.jwt_token);
            // Waits one second on the spinner, then shows the completion panel, and opens the
            // modal half a second later.
            yield return new WaitForSeconds(1f);
            
            registerPanel.SetActive(false);
            loginSpinner.SetActive(false);
            registrationCompletePanel.SetActive(true);
            
            yield return new WaitForSeconds(.5f);
            registrationCompleteModal.Open();
            // The coroutine waits here until OnModalClosed sets the flag back to false.
            holdForModal = true;
            while (holdForModal)
                yield return null;
            
            ClearInputs();
            mainInterface.OpenWindow(MainInterface.windowNameMainMenu);
        }

        public void OnModalClosed()
        {
            holdForModal = false;
        }

        private void OnEnable()
        {
            OnPanelOpened();
        }

        private void ClearInputs()
        {
            registerNameInput.inputText.text = string.Empty;
        }
    }
}
