/*
 * Runs the login screen. ValidateLicense either posts the user name and encoded password or
 * restores a stored session id; it fills the session asset from the response, fetches products and
 * opens the main menu. OnLoginButton and OnPanelOpened both start it, and the busy flag blocks
 * repeat presses while it runs. Each request is polled every frame and abandoned after 30 s. A
 * separate dialog posts a password-reset request. Tab and Enter events are subscribed only while
 * the component is enabled.
 */
using Michsky.MUIP;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

namespace UI
{
	public class LoginPanel : MonoBehaviour, IMainUIPanel
	{
		[Header("Login")]
		[SerializeField] private List<CustomInputField> inputFields = new List<CustomInputField>();
		[SerializeField] private GameObject loginPanel;
		[SerializeField] private GameObject loginSpinner;
		[SerializeField] private CustomInputField loginNameInput;
		[SerializeField] private CustomInputField loginPasswordInput;
		[SerializeField] private SwitchManager rememberMeToggle;
		[Header("Password Reset")]
		[SerializeField] private GameObject passwordResetDialog;
		[SerializeField] private CustomInputField passwordResetEmailInput;

		[Header("Refs")]
		[SerializeField] private MainInterfaceErrorHandler errorHandler;
		[SerializeField] private MainInterface mainInterface;
		[SerializeField] private SessionInformationAsset sessionAsset;
		[SerializeField] private BoolValue loginRememberMe;

		[Header("Key Events")]
		[SerializeField] private VoidEvent onTabKeyDown;
		[SerializeField] private VoidEvent onEnterKeyDown;

		/// <summary>
		/// Measured against Time.time, so the timeout counts scaled game time.
		/// </summary>
		private const float loginTimeoutDuration = 30;
		private float loginTimeoutStart;
		/// <summary>
		/// Set when ValidateLicense starts and cleared on each failure path; a successful login
		/// leaves it set.
		/// </summary>
		private bool busy;


		public void OnGoToRegisterButton()
		{
			this.mainInterface.OpenWindow("Register");
		}

		public void OnLoginButton()
		{
			if (busy)
				return;
			// An empty name or password makes the press do nothing, with no error shown.
			if (string.IsNullOrEmpty(this.loginNameInput.inputText.text))
				return;
			if (string.IsNullOrEmpty(this.loginPasswordInput.inputText.text))
				return;

			// Stopping all coroutines keeps only one login running, and it also ends any password
			// reset in progress.
			this.StopAllCoroutines();
			this.StartCoroutine(this.ValidateLicense());
		}

        public void OnPanelOpened()
		{
			this.passwordResetDialog.SetActive(false);

			// A missing key reads as 0, so remember me defaults to off.
			bool rememberMe = PlayerPrefs.GetInt("rememberMe") == 1;
			this.rememberMeToggle.isOn = rememberMe;
			this.rememberMeToggle.SetStateNoMessages(rememberMe);
			this.loginRememberMe.SetValue(rememberMe);

			// With remember me on, login starts without user input and uses the stored session id
			// if there is one.
			if (rememberMe)
			{
				string name = this.loginNameInput.inputText.text;
				PlayerPrefs.SetString("userName", name);
				this.loginPanel.SetActive(false);
				this.loginSpinner.SetActive(true);
				this.StopAllCoroutines();
				this.StartCoroutine(this.ValidateLicense());
			}
			else
			{
				this.loginPanel.SetActive(true);
				this.loginSpinner.SetActive(false);
				this.busy = false;
				// Deleting the stored session makes a later remembered login send credentials
				// instead of restoring.
				PlayerPrefs.DeleteKey("sessionId");
			}
		}

		private void OnLoginError()
		{
			var rememberMe = this.rememberMeToggle.isOn;
			this.errorHandler.DisplayError("Cannot establish connection with server.");
			this.busy = false;
			// The name is kept only when remember me is on; the password is always cleared.
			if (!rememberMe)
				this.loginNameInput.inputText.text = string.Empty;
			this.loginPasswordInput.inputText.text = string.Empty;
			this.loginPanel.SetActive(true);
			this.loginSpinner.SetActive(false);
		}

		private IEnumerator ValidateLicense()
		{
			this.busy = true;
			this.loginPanel.SetActive(false);
			this.loginSpinner.SetActive(true);

			var rememberMe = this.rememberMeToggle.isOn;
			// The session id is used only when remember me is on; an empty id falls through to the
			// credential login.
			var sessionId = rememberMe ? PlayerPrefs.GetString("sessionId") : string.Empty;

			string userName = this.loginNameInput.inputText.text;

			if (rememberMe) {
				PlayerPrefs.SetString("userName", userName);
			}
			else {
				PlayerPrefs.DeleteKey("userName");
			}

			SessionResponse restoreResponse;
			if (string.IsNullOrEmpty(sessionId))
			{
				var converted = CredentialUtilities.EncodePassword(this.loginPasswordInput.inputText.text);

				var loginAttemptJson = JsonConvert.SerializeObject(new { user_name = userName, password = converted });

				var url = "https://lm.license-server.example/lm/api/v1/login_1";
				// The request is sent without yielding, so the loop below can check the timeout
				// every frame.
				var request = UnityWebRequest.Post(url, loginAttemptJson, "application/json");
				request.SendWebRequest();
				this.loginTimeoutStart = Time.time;

				while (!request.isDone)
				{
					// Example: a request started at Time.time 10 is abandoned on the first frame
					// after 40.
					if (Time.time - this.loginTimeoutStart > loginTimeoutDuration)
					{
						this.OnLoginError();
						yield break;
					}

					yield return null;
				}

				// Any non-success result, including a network error, is shown to the user as wrong
				// credentials.
				if (request.result != UnityWebRequest.Result.Success)
				{
					errorHandler.DisplayError("User name or password is incorrect. Please try again.");
					this.busy = false;
					this.loginPanel.SetActive(true);
					this.loginSpinner.SetActive(false);
					yield break;
				}

				var data = request.downloadHandler.data;
				var dataString = Encoding.Default.GetString(data);
				restoreResponse = JsonConvert.DeserializeObject<SessionResponse>(dataString);
			}
			else
			{
				var loginAttemptJson = JsonConvert.SerializeObject(new { session_id = sessionId });

				var url = "https://lm.license-server.example/lm/api/v1/restore_session_1";

				var request = UnityWebRequest.Post(url, loginAttemptJson, "application/json");
				request.SendWebRequest();
				this.loginTimeoutStart = Time.time;
				while (!request.isDone)
				{
					if (Time.time - this.loginTimeoutStart > loginTimeoutDuration)
					{
						this.OnLoginError();
						yield break;
					}

					yield return null;
				}

				if (request.result != UnityWebRequest.Result.Success)
				{
					errorHandler.DisplayError("Login unsuccessful! Please try again.");
					this.busy = false;
					// A rejected session id is deleted, so the next attempt uses credentials.
					PlayerPrefs.DeleteKey("sessionId");
					this.loginPanel.SetActive(true);
					this.loginSpinner.SetActive(false);
					yield break;
				}

				var data = request.downloadHandler.data;
				var dataString = Encoding.Default.GetString(data);
				restoreResponse = JsonConvert.DeserializeObject<SessionResponse>(dataString);
				// The restore request carries no user name, so it is taken from the server
				// response.
				userName = restoreResponse.user_name;
			}

			this.sessionAsset.SetSessionId(restoreResponse.session, rememberMe);
			this.sessionAsset.SetUserName(userName);
			this.sessionAsset.SetUserEmail(restoreResponse.user_email);
			this.sessionAsset.SetUserDiscordId(restoreResponse.discord_id);
			this.sessionAsset.SetUserDiscordName(restoreResponse.discord_user_name);
			this.sessionAsset.SetMaxUnits(restoreResponse.max_units);
			this.sessionAsset.SetUnitsRemaining(restoreResponse.units_remaining);

			// Products are fetched before the token is passed to MetarHandler and before the main
			// menu opens.
			yield return Singleton<RemoteServerConnectionManager>.main.GetProductsAsync();
			MetarHandler.UpdateToken(restoreResponse.jwt_token);

			PlayerPrefs.SetInt("rememberMe", rememberMe ? 1 : 0);
			this.loginRememberMe.SetValue(rememberMe);
			// The main menu opens after a one-second wait, and the inputs are cleared after it
			// opens.
			yield return new WaitForSeconds(1);
			this.mainInterface.OpenWindow("MainMenu");
			this.loginNameInput.inputText.text = string.Empty;
			this.loginPasswordInput.inputText.text = string.Empty;
		}



		public void OnForgotPasswordButton()
		{
			this.passwordResetDialog.SetActive(true);
			this.passwordResetEmailInput.inputText.text = string.Empty;
		}

		public void OnClosePasswordResetDialog()
		{
			this.passwordResetDialog.SetActive(false);
		}

		public void SubmitForgotPasswordButton()
		{
			if (string.IsNullOrEmpty(this.passwordResetEmailInput.inputText.text))
				return;

			this.passwordResetDialog.SetActive(false);

			// The email is lowercased before it is sent.
			this.StartCoroutine(this.ResetPasswordAsync(this.passwordResetEmailInput.inputText.text.ToLower()));
		}

		private IEnumerator ResetPasswordAsync(string userEmail)
		{

			var passwordResetJson = JsonConvert.SerializeObject(new { user_email = userEmail });

			var url = $"https://pg.license-server.example:8445/gen_link";

			var request = UnityWebRequest.Post(url, passwordResetJson, "application/json");
			// Unlike login, this request has no timeout and does not set the busy flag.
			yield return request.SendWebRequest();

			if (request.result != UnityWebRequest.Result.Success)
			{
				errorHandler.DisplayError("Unable to generate a Password Link for this account, please contact support at support@license-server.example.");
				yield break;
			}

			this.mainInterface.OpenForgotPasswordEmailModal();
		}

		private void TabItem()
		{
			for (int i = 0; i < inputFields.Count; i++)
			{
				if (inputFields[i].inputText.isFocused)
				{
					// The modulo wraps focus back to the start: with 3 fields, focus on index 2
					// moves to 0. If no field is focused, nothing happens.
					int index = (i + 1) % inputFields.Count;
					inputFields[index].inputText.Select();
					inputFields[index].inputText.ActivateInputField();
					return;
				}
			}
		}

		private void OnEnable()
		{
			// Subscribing here and unsubscribing in OnDisable keeps a disabled panel from reacting
			// to Tab and Enter.
			this.onTabKeyDown.OnEvent += this.TabItem;
			this.onEnterKeyDown.OnEvent += this.OnLoginButton;
		}

		private void OnDisable()
		{
			this.onTabKeyDown.OnEvent -= this.TabItem;
			this.onEnterKeyDown.OnEvent -= this.OnLoginButton;
		}
	}
}
