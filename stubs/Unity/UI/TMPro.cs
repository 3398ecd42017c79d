// Stand-in for Unity's TextMesh Pro package (TMPro): text components and the input field.
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = string.Empty;
        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    // A one-line or multi-line text field. Setting text by code raises onValueChanged when it changes;
    // losing focus raises onEndEdit.
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        private static TMP_InputField s_Focused;
        private string m_Text = string.Empty;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType = ContentType.Standard;
        public int characterLimit;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string value) => SetText(value, false);
        public bool isFocused => s_Focused == this;

        private void SetText(string value, bool sendCallback)
        {
            value = Validate(value ?? string.Empty);
            if (m_Text == value) return;
            m_Text = value;
            ForceLabelUpdate();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        // Keeps the characters the content type accepts, up to the character limit.
        private string Validate(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                if (characterLimit > 0 && sb.Length >= characterLimit) break;
                bool ok = contentType switch
                {
                    ContentType.IntegerNumber => char.IsDigit(c) || (c == '-' && sb.Length == 0),
                    ContentType.DecimalNumber => char.IsDigit(c) || (c == '-' && sb.Length == 0) || (c == '.' && !sb.ToString().Contains('.')),
                    ContentType.Pin => char.IsDigit(c),
                    ContentType.Alphanumeric => char.IsLetterOrDigit(c),
                    _ => true,
                };
                if (ok) sb.Append(c);
            }
            return sb.ToString();
        }

        // Redraws the shown text: masked with asterisks for Password and Pin.
        public void ForceLabelUpdate()
        {
            bool masked = contentType == ContentType.Password || contentType == ContentType.Pin;
            if (textComponent != null) textComponent.text = masked ? new string('*', m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || s_Focused == this) return;
            if (s_Focused != null) s_Focused.DeactivateInputField();
            // Focus is taken at once in this stub. Unity's TMP_InputField only flags the field
            // here and activates it in its next LateUpdate, so there isFocused is still false
            // right after the call.
            s_Focused = this;
        }

        public void DeactivateInputField()
        {
            if (s_Focused != this) return;
            s_Focused = null;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            DeactivateInputField();
        }
    }
}
