/*
 * Lets the player rebind one binding of an input action, saves all binding overrides to
 * PlayerPrefs and restores them on Start. StartRebinding opens a modal, switches to a separate
 * action map and runs an interactive rebind. On completion it records the device id and control
 * path, then RebindComplete shows the new name, switches back to the default map, saves and
 * updates KeyBindingMapper. Saving passes the overrides JSON through MakePathsExplicit, which
 * rewrites generic joystick paths using the paths recorded in this session.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using Michsky.MUIP;
using System.Collections.Generic;
using TorriLio;

namespace UI
{
	public class KeyRebindElement : MonoBehaviour
	{
		/// <summary>
		/// Index into bindingAction.action.bindings, used for the rebind, the overrides and the
		/// label; bindingIndex is the separate value handed to KeyBindingMapper.
		/// </summary>
		[SerializeField] private int itemIndex;
		[SerializeField] private int bindingIndex;
		[SerializeField] private InputActionReference bindingAction;
		[SerializeField] private TMP_Text bindingDisplayNameText;
		[SerializeField] private ModalWindowManager keyRebindModal;
		[SerializeField] private ErrorEvent onDisplayError;

		/// <summary>
		/// Kept so that RebindComplete can dispose the operation once it finishes.
		/// </summary>
		private InputActionRebindingExtensions.RebindingOperation rebindingOperation;

		/// <summary>
		/// Mirrors the shape of the JSON from SaveBindingOverridesAsJson, so JsonUtility can read
		/// each override and write it back.
		/// </summary>
		[System.Serializable]
		private class BindingsData
		{
			[System.Serializable]
			public class BindingData
			{
				public string action;
				public string id;
				public string path;
				public string interactions;
				public string processors;
				public string device;
			}

			public BindingData[] bindings;
		}

		public const string rebindPrefKeyPrefix = "KeyBindings";
		/// <summary>
		/// Name of the normal action map: it is restored after a rebind ends, and the same string
		/// is passed to WithControlsExcluding.
		/// </summary>
		private const string defaultMappingsKey = "General";
		private const string rebindingMappingKey = "RebindState";
		/// <summary>
		/// Maps an action name to the control path chosen during a rebind. It lives only in memory,
		/// so it affects only saves made by this instance.
		/// </summary>
		private Dictionary<string, string> explicitBindingPaths = new Dictionary<string, string>();


		public void StartRebinding()
		{
			// The modal's description is used as a format string, with itemIndex as argument {0}.
			this.keyRebindModal.descriptionText = string.Format(keyRebindModal.descriptionText, this.itemIndex);
			this.keyRebindModal.Open();

			// Input is moved off the default map while the player picks a control; both the
			// complete path and the cancel path switch back.
			Singleton<InputManager>.main.PlayerInput.SwitchCurrentActionMap(rebindingMappingKey);

			// Accepts only button controls. Escape cancels, and after a match the operation waits
			// 0.1 s for another candidate before completing.
			this.rebindingOperation = this.bindingAction.action.PerformInteractiveRebinding(this.itemIndex)
				.WithControlsExcluding(defaultMappingsKey)
				.WithExpectedControlType<UnityEngine.InputSystem.Controls.ButtonControl>()
				.WithCancelingThrough("<Keyboard>/escape")
				.OnMatchWaitForAnother(0.1f)

				.OnComplete(operation =>
				{

					InputDevice usedDevice = operation.selectedControl.device;
					int deviceId = usedDevice.deviceId;
					string controlPath = operation.selectedControl.path;
					InputBindingInstance.Instance.UpdateDeviceId(this.bindingAction.name, deviceId);

					// For a path starting with <Joystick>, an extra override is built from the
					// device's layout and name plus the rest of the path.
					if (controlPath.StartsWith("<Joystick>"))
					{
						string explicitPath = "<" + usedDevice.layout + "::" + usedDevice.name + ">/" + operation.selectedControl.path.Substring("<Joystick>".Length); // Removes "<Joystick>" and adds the rest

						// Now apply this new explicit path
						this.bindingAction.action.ApplyBindingOverride(itemIndex, path: explicitPath);
					}

					// Recorded under the action name so that MakePathsExplicit can use it on the
					// next save.
					explicitBindingPaths[bindingAction.action.name] = controlPath;

					RebindComplete();
				})
				.OnCancel(operation => RebindCanceled())
				.Start();
		}

		public void ClearBindingButton()
		{
			// An empty override path leaves this binding unbound; the save and the
			// KeyBindingMapper call then bring storage and the mapper in line with that.
			this.bindingAction.action.ApplyBindingOverride(this.itemIndex, path: string.Empty);
			this.bindingDisplayNameText.text = string.Empty;
			SaveAllBindings();

			KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
		}

		public void SaveAllBindings()
		{
			PlayerInput currentPlayerInput = Singleton<InputManager>.main.PlayerInput;
			string bindingOverridesJson = currentPlayerInput.actions.SaveBindingOverridesAsJson();
			bindingOverridesJson = MakePathsExplicit(currentPlayerInput, bindingOverridesJson);

			PlayerPrefs.SetString(rebindPrefKeyPrefix, bindingOverridesJson);
		}

		public void LoadAllBindings()
		{
			// With no saved data, the restore is skipped, but the label and KeyBindingMapper are
			// still updated from the current effective path.
			string savedData = PlayerPrefs.GetString(rebindPrefKeyPrefix, string.Empty);
			if (!string.IsNullOrEmpty(savedData))
			{
				// Passing true removes existing overrides first, so the saved set replaces the
				// current overrides instead of merging with them.
				Singleton<InputManager>.main.PlayerInput.actions.LoadBindingOverridesFromJson(savedData, true);

				BindingsData data = JsonUtility.FromJson<BindingsData>(savedData);

				foreach (var binding in data.bindings)
				{
					string actionName = binding.action;
					string path = binding.path;

					if (!string.IsNullOrEmpty(path))
					{
						// Paths with no matching control leave that action's device id unchanged.
						InputControl control = InputSystem.FindControl(path);
						if (control != null)
						{
							int deviceId = control.device.deviceId;
							InputBindingInstance.Instance.UpdateDeviceId(actionName, deviceId);
						}
					}
				}
			}

			string effectivePath = this.bindingAction.action.bindings[this.itemIndex].effectivePath;
			// Only keyboard paths are handed to KeyBindingMapper, and any other path clears the
			// slot; this prefix check is case-sensitive.
			if (effectivePath.StartsWith("<Keyboard>"))
			{
				KeyBindingMapper.SaveBindingsAndAlertMonitor(effectivePath, bindingIndex, onDisplayError);
			}
			else
			{
				KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
			}

			this.bindingDisplayNameText.text = InputControlPath.ToHumanReadableString(this.bindingAction.action.bindings[this.itemIndex].effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice).CapitalizeFirstLetterInAllWords();
		}



		private void RebindCanceled()
		{
			Singleton<InputManager>.main.PlayerInput.SwitchCurrentActionMap(defaultMappingsKey);
			this.keyRebindModal.Close();
		}

		private void RebindComplete()
		{

			// The effective path is read before the operation is disposed and before the save.
			string effectivePath = this.bindingAction.action.bindings[this.itemIndex].effectivePath;

			this.bindingDisplayNameText.text = InputControlPath.ToHumanReadableString(effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice);
			this.rebindingOperation.Dispose();

			Singleton<InputManager>.main.PlayerInput.SwitchCurrentActionMap(defaultMappingsKey);

			SaveAllBindings();
			this.keyRebindModal.Close();

			// Lowercasing the path makes this keyboard test case-insensitive.
			if (effectivePath.ToLower().Contains("<keyboard>"))
			{
				KeyBindingMapper.SaveBindingsAndAlertMonitor(effectivePath, bindingIndex, onDisplayError);
			}
			else
			{
				KeyBindingMapper.ClearBindingAndAlertMonitor(bindingIndex);
			}

		}


		private string MakePathsExplicit(PlayerInput playerInput, string json)
		{
			// Parsing and serializing again through BindingsData keeps only its declared fields in
			// the stored JSON.
			BindingsData data = JsonUtility.FromJson<BindingsData>(json);

			for (int i = 0; i < data.bindings.Length; i++)
			{
				var binding = data.bindings[i];
				// An entry is rewritten only when its path contains <Joystick>/ and its normalized
				// action name has a recorded path.
				string actionName = InputBindingInstance.NormalizeInputActionName(binding.action);

				if (binding.path.Contains("<Joystick>/") && explicitBindingPaths.ContainsKey(actionName))
				{
					binding.path = explicitBindingPaths[actionName];
				}
			}
			return JsonUtility.ToJson(data);
		}



		/// <summary>
		/// Restores the saved bindings once at startup, so the label reflects them.
		/// </summary>
		private void Start()
		{
			LoadAllBindings();
		}
	}
}
