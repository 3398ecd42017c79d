/*
 * Shows one of two indicator objects depending on whether an input field's text reaches a minimum
 * length. Each write to InputValid sets match and noMatch to opposite states. OnInputChanged
 * recomputes validity from the current text length, and OnEnable first clears the field so the
 * check starts from empty text.
 */
using Michsky.MUIP;
using UnityEngine;

namespace UI
{
	public class InputValidator : MonoBehaviour
	{
		[SerializeField] private CustomInputField inputField;
		[SerializeField] private GameObject noMatch;
		[SerializeField] private GameObject match;
		[SerializeField] private int minLength = 8;


		private bool inputValid;

		private bool InputValid
		{
			get => inputValid;
			set
			{
				inputValid = value;
				match.SetActive(value);
				noMatch.SetActive(!value);
			}
		}

		public void OnInputChanged()
		{
			// With minLength 8, a 7-character text is invalid and an 8-character text is valid.
			this.InputValid = this.inputField.inputText.text.Length >= this.minLength;
		}

		private void OnEnable()
		{
			this.inputField.inputText.text = string.Empty;
			this.OnInputChanged();
		}
	}
}
