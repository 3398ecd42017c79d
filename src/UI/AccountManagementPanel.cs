/*
 * Runs the account screen: listing and unlocking version sets, redeeming product codes, changing
 * the password and email, linking or unlinking Discord, and logging out. OnPanelOpened is the
 * entry point; it refreshes the greeting, the Discord state and the version list. Server calls run
 * as coroutines, most sending a hand-built JSON body that carries the session id. A flag per
 * action drops repeat clicks until its call ends, and the password and email modals share
 * modalButtonBusy, which both modal-close handlers clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Michsky.MUIP;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine.Networking;

namespace UI
{
    public class AccountManagementPanel : MonoBehaviour, IMainUIPanel
    {
        //////////SERIALIZE FIELDS//////////

        [SerializeField]
        private MainInterface mainInterface;
        [SerializeField]
        private SessionInformationAsset sessionAsset;
        [SerializeField]
        private MainInterfaceErrorHandler errorHandler;
        [SerializeField]
        private PasswordValidator passwordValidator;
        [SerializeField]
        private EmailValidator emailValidator;
        [SerializeField]
        private BoolValue loginRememberMe;
        [SerializeField]
        private TextMeshProUGUI signedInAs;
        [SerializeField]
        private ModalWindowManager emailUpdateConfirmModal;
        [Header("Unlock Version Elements")]
        [Space]
        [SerializeField]
        private CustomInputField versionPasswordInput;
        [SerializeField]
        private CustomDropdown versionDropdown;
        [SerializeField]
        private Sprite listIcon;
        [SerializeField]
        private NotificationManager unlockingVersionNotification;
        [Header("Redeem Product Elements")]
        [Space]
        [SerializeField]
        private CustomInputField productCodeInput;
        [SerializeField]
        private NotificationManager productRedemptionNotification;
        [Header("Change Password Modal")]
        [SerializeField]
        private GameObject changePasswordModal;
        [Header("Update Email Modal")]
        [Space]
        [SerializeField]
        private GameObject updateEmailModal;
        [SerializeField]
        private GameObject updateEmailSubmitButton;
        [SerializeField]
        private GameObject updateEmailWorkingSpinner;
        [Header("Link Discord Modal")]
        [Space]
        [SerializeField]
        private TextMeshProUGUI discordUserName;
        [SerializeField]
        private SwitchManager dontShowDiscordModalSwitch;
        [SerializeField]
        private GameObject linkDiscordButton;
        [SerializeField]
        private GameObject unlinkDiscordButton;

        //////////NON-SERIALIZED FIELDS//////////

        public class UserVersionClass
        {
            /// <summary>
            /// The name is shown in the dropdown; versionGuid is what gets stored on the session
            /// when this entry is selected.
            /// </summary>
            public string name;
            public string versionGuid;
        }
        public class VersionClassResponse
        {
            public string name;
            public string version_class;
        }

        /// <summary>
        /// Kept parallel to the dropdown items: entry i backs dropdown item i, which
        /// OnSelectNewVersion relies on.
        /// </summary>
        private List<UserVersionClass> availableVersions = new List<UserVersionClass>();

        private bool changePasswordModalOpen;
        /// <summary>
        /// Shared by the password and email modals; it blocks a second submit while a request is
        /// pending.
        /// </summary>
        private bool modalButtonBusy;

        private bool runningRedeemProduct;
        private bool runningUnlockVersion;
        private bool runningUnlinkDiscord;

        /// <summary>
        /// Holds UpdateUserEmailAsync at its end until OnModalClosed clears it.
        /// </summary>
        private bool holdForModal;

        public void OnPanelOpened()
        {
            signedInAs.text = "Signed in as " + sessionAsset.UserName;
            // Also resets modalButtonBusy and hides the password modal left over from an earlier
            // visit to the panel.
            OnCloseChangePasswordModal();
            RefreshDiscordInformation();
            StartCoroutine(GetVersionsAsync());
        }

        private IEnumerator GetVersionsAsync()
        {
            // remove the old items, if there are any
            versionDropdown.items.Clear();
            availableVersions.Clear();

            string url = $"https://lm.torrilio.example/lm/api/v1/user_version_set?session_id=" + sessionAsset.SessionId;
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();

            // On failure the dropdown gets a single EarlyAccess item while availableVersions stays
            // empty, so selecting that item is ignored by OnSelectNewVersion's range check.
            if(www.result != UnityWebRequest.Result.Success)
            {
                versionDropdown.items.Clear();
                versionDropdown.CreateNewItem("EarlyAccess", listIcon, true);
                yield break;
            }

            var rawBytes = www.downloadHandler.data;

            // Expects a JSON array of objects with name and version_class fields.
            var output = JArray.Parse(Encoding.Default.GetString(rawBytes));
            // used to prevent duplicates
            var names = new HashSet<string>();

            foreach (var jToken in output)
            {
                var newVersionClass = new UserVersionClass();
                newVersionClass.name = jToken["name"].ToString();
                newVersionClass.versionGuid = jToken["version_class"].ToString();
                
                // Only the first entry with a given name is kept, for the dropdown and the list
                // alike, so their indices stay matched.
                if(!names.Contains(newVersionClass.name))
                {
                    availableVersions.Add(newVersionClass);
                    this.versionDropdown.CreateNewItem(newVersionClass.name, listIcon, true);
                    names.Add(newVersionClass.name);
                }
            }
        }

        public void OnUnlockVersionButton()
        {
            if (runningUnlockVersion)
                return;

            // Empty input is ignored without starting a request.
            if (string.IsNullOrEmpty(versionPasswordInput.inputText.text))
                return;

            StartCoroutine(TryUnlockVersionAsync());
        }

        private IEnumerator TryUnlockVersionAsync()
        {
            runningUnlockVersion = true;
            string wordInput = versionPasswordInput.inputText.text;

            // The input is cleared before sending, so a failed attempt must be retyped.
            versionPasswordInput.inputText.text = String.Empty;

            var postString = new StringBuilder("{\"session_id\":\"");
            postString.Append(this.sessionAsset.SessionId + "\",\"password\":\"");
            postString.Append(wordInput + "\"}");

            string url = "https://lm.torrilio.example/lm/api/v1/add_version_set";
            var www = UnityWebRequest.Post(url, postString.ToString(), "application/json");

            yield return www.SendWebRequest();
            // A failed request only resets the flag; no error is shown.
            if(www.result != UnityWebRequest.Result.Success)
            {
                this.runningUnlockVersion = false;
                yield break;
            }

            // Runs the version fetch to completion before notifying, so the newly unlocked set is
            // already in the dropdown.
            yield return GetVersionsAsync();
            unlockingVersionNotification.Open();
            runningUnlockVersion = false;
        }

        public void OnSelectNewVersion()
        {
            int versionIndex = versionDropdown.selectedItemIndex;
            // Rejects both no selection and the fallback item, which has no backing entry.
            if (versionIndex < 0 || versionIndex >= availableVersions.Count)
                return;
            var versionClass = availableVersions[versionIndex];
            this.sessionAsset.SetSessionVersionClass(versionClass.versionGuid);
            mainInterface.OpenWindow("Updater");
        }

        public void OnRedeemProductButton()
        {
            if (runningRedeemProduct)
                return;

            if (string.IsNullOrEmpty(productCodeInput.inputText.text))
                return;

            // The notification opens before the request is sent, so it appears whatever the
            // outcome.
            productRedemptionNotification.Open();
            StartCoroutine(TryRedeemProduct());
        }

        public void OnChangePasswordButton(string password)
        {
            // Ignored unless the modal is open and no submit is pending.
            if (!changePasswordModalOpen) { return; }
            if (modalButtonBusy) { return; }

            modalButtonBusy = true;

            StartCoroutine(ChangePasswordAsync(password));
        }

        public void OnOpenChangePasswordModal()
        {
            changePasswordModalOpen = true;
            changePasswordModal.SetActive(true);
            passwordValidator.OnPanelOpened();
        }
        public void OnCloseChangePasswordModal()
        {
            modalButtonBusy = false;
            changePasswordModalOpen = false;
            changePasswordModal.SetActive(false);
        }

        public void OnCancelLinkDiscordModal()
        {
            // Check if checkbox is checked?
            if (dontShowDiscordModalSwitch.isOn)
            {
                // Only ever sets the preference; leaving the switch off does not clear an earlier
                // choice.
                PlayerPrefs.SetInt("dontShowDiscordLinkModal", (int)Bool2Int.True);
            }
        }

        public void OnConfirmLinkDiscordModal()
        {
            string sessionId = sessionAsset.SessionId;
            // Opens the linking page in the browser with the session id in the path; this panel's
            // Discord display is not refreshed here.
            Application.OpenURL($"https://db.torrilio.example:8000/api/v1/discord/account/create/" + sessionId);
        }

        public void OnLinkDiscordButton()
        {
            OnConfirmLinkDiscordModal();
        }

        public void OnUnlinkDiscordButton()
        {
            if (runningUnlinkDiscord)
                return;

            StartCoroutine(UnlinkDiscordAsync());
        }

        public void OnOpenUpdateEmailModal()
        {
            updateEmailModal.SetActive(true);
            updateEmailSubmitButton.SetActive(true);
            // Each opening restores the submit button and hides the spinner left over from a
            // previous submit.
            updateEmailWorkingSpinner.SetActive(false);
            emailValidator.OnPanelOpened();
        }
        public void OnCloseUpdateEmailModal()
        {
            modalButtonBusy = false;
            updateEmailModal.SetActive(false);

            // Runs on every close, including the error closes from UpdateUserEmailAsync, so the
            // main interface is notified each time.
            mainInterface.OnUpdateEmailModalClosed();
        }

        public void OnSubmitUpdateEmail(string userEmail)
        {
            if (modalButtonBusy) { return; }

            updateEmailSubmitButton.SetActive(false);
            updateEmailWorkingSpinner.SetActive(true);

            modalButtonBusy = true;

            StartCoroutine(UpdateUserEmailAsync(userEmail));
        }

        public void OnModalClosed()
        {
            // Releases the wait loop at the end of UpdateUserEmailAsync.
            holdForModal = false;
        }

        public void OnLogoutButton()
        {
            // Shutdown the connection manager
            if (Singleton<RemoteServerConnectionManager>.exists)
            {
                Singleton<RemoteServerConnectionManager>.main.OnLogout();
                PlayerPrefs.DeleteKey("rememberMe");
                this.sessionAsset.ClearSessionId();
                this.loginRememberMe.SetValue(false);
            }
            

            this.sessionAsset.ClearAllData();
            mainInterface.OpenLoggedOutModal();
            mainInterface.OpenWindow("Login");
        }

        private IEnumerator UnlinkDiscordAsync()
        {
            this.runningUnlinkDiscord = true;
            var sessionId = this.sessionAsset.SessionId;
            string url = $"https://db.torrilio.example:8000/api/v1/discord/account/" + sessionId;

            var www = UnityWebRequest.Delete(url);
            www.timeout = 10;
            yield return www.SendWebRequest();
            
            // Only status 204 counts as success. Any other code, including 200 or a request that
            // timed out after ten seconds, shows the error and leaves the Discord data unchanged.
            if(www.responseCode != 204)
            {
                this.errorHandler.DisplayError("An error occurred trying to unlink your Discord account. Please try again.");
                this.runningUnlinkDiscord = false;
                yield break;
            }

            

            this.sessionAsset.ClearDiscordData();
            RefreshDiscordInformation();
            this.runningUnlinkDiscord = false;
        }

        private void RefreshDiscordInformation()
        {
            // Capitalizes the first letter of the stored name, so pilot shows as "Discord Linked
            // to Pilot". The link and unlink buttons are always shown opposite each other.
            discordUserName.text = this.sessionAsset.HasLinkedDiscord ? $"Discord Linked to {Char.ToUpper(this.sessionAsset.UserDiscordName[0])}{this.sessionAsset.UserDiscordName.Substring(1)}" : "Discord Not Linked";
            linkDiscordButton.SetActive(!this.sessionAsset.HasLinkedDiscord);
            unlinkDiscordButton.SetActive(this.sessionAsset.HasLinkedDiscord);
        }

        private IEnumerator TryRedeemProduct()
        {
            runningRedeemProduct = true;
            string code = productCodeInput.inputText.text;
            // Surrounding whitespace is removed before the code is sent.
            code = code.Trim();

            var loginData = new StringBuilder("{\"session_id\":\"");
            loginData.Append(this.sessionAsset.SessionId + "\",\"code\":\"");
            loginData.Append(code + "\"}");

            string url = $"https://lm.torrilio.example/lm/api/v1/redeem_code";

            var www = UnityWebRequest.Post(url, loginData.ToString(), "application/json");

            www.timeout = 30;
            yield return www.SendWebRequest();

            // The input is cleared only after the request finishes, whatever the result.
            productCodeInput.inputText.text = String.Empty;

            if (www.result != UnityWebRequest.Result.Success)
            {
                runningRedeemProduct = false;
                yield break;
            }

            // Only a successful redemption makes the connection manager start checking products.
            Singleton<RemoteServerConnectionManager>.main.StartProductChecking();
            
            runningRedeemProduct = false;
        }

        private IEnumerator ChangePasswordAsync(string rawPassword)
        {
            string sessionID = sessionAsset.SessionId;
            // The password is sent as returned by CredentialUtilities.EncodePassword, not as
            // typed, under the body key session rather than session_id.
            string encodedPassword = CredentialUtilities.EncodePassword(rawPassword);

            var loginData = new StringBuilder("{\"session\":\"");
            loginData.Append(sessionID + "\",\"password\":\"");
            loginData.Append(encodedPassword + "\"}");

            string url = $"https://lm.torrilio.example/lm/api/v1/update_password";

            var www = UnityWebRequest.Post(url, loginData.ToString(), "application/json");
            // Sent without yielding, and the modal closes at once, resetting modalButtonBusy and
            // changePasswordModalOpen. A new submit therefore needs the modal reopened, while the
            // loop below polls until the request is done.
            www.SendWebRequest();

            OnCloseChangePasswordModal();
            // Wait for finish
            while (!www.isDone)
            {
                yield return null;
            }

            // Evaluate
            if(www.result != UnityWebRequest.Result.Success)
            {
                errorHandler.DisplayError("Password change failed! Your password has NOT been updated!");
                yield break;
            }

            OnCloseChangePasswordModal();
            mainInterface.OpenPasswordUpdatedModal();
        }

        private IEnumerator UpdateUserEmailAsync(string userEmail)
        {
            var loginData = new StringBuilder("{\"session_id\":\"");
            loginData.Append(this.sessionAsset.SessionId + "\",\"user_email\":\"");
            loginData.Append(userEmail + "\"}");

            string url = $"https://lm.torrilio.example/lm/api/v1/email_check";

            var www = UnityWebRequest.Post(url, loginData.ToString(), "application/json");
            www.SendWebRequest();

            // Wait for finish
            while (www.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            } 

            // Evaluate
            if (www.result != UnityWebRequest.Result.Success)
            {
                OnCloseUpdateEmailModal();
                yield return null;
                errorHandler.DisplayError("An error occurred contacting the TorriLio servers.");
                yield break;
            }

            var rawBytes = www.downloadHandler.data;

            // The check passes only when the body is exactly unique; any other text stops before
            // the email is changed.
            if (Encoding.Default.GetString(rawBytes) != "unique")
            {
                OnCloseUpdateEmailModal();
                yield return null;
                errorHandler.DisplayError("Email is already in use! You must have a valid email linked to your account. Please contact support at support@torrilio.example to update your email.");
                yield break;
            }

            // The second request goes out only after the check passes and performs the update with
            // the same body.
            loginData = new StringBuilder("{\"session_id\":\"");
            loginData.Append(this.sessionAsset.SessionId + "\",\"user_email\":\"");
            loginData.Append(userEmail + "\"}");

            url = $"https://lm.torrilio.example/lm/api/v1/update_email";

            www = UnityWebRequest.Post(url, loginData.ToString(), "application/json");
            www.SendWebRequest();
            while(www.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                OnCloseUpdateEmailModal();
                yield return null;

                errorHandler.DisplayError("An error occurred contacting the TorriLio servers. ");
                yield break;
            }
            // On success the edit modal is hidden without calling OnCloseUpdateEmailModal and a
            // confirmation opens. The coroutine then waits for OnModalClosed before clearing the
            // busy flag and notifying the main interface itself.
            updateEmailModal.SetActive(false);
            holdForModal = true;
            emailUpdateConfirmModal.Open();
            while (holdForModal) { yield return null; }

            modalButtonBusy = false;
            mainInterface.OnUpdateEmailModalClosed();
        }
    }
}
