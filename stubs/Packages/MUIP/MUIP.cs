// Stand-in for the Modern UI Pack package (Michsky.MUIP): its widgets hold their values and raise their events.
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    // Shows one window of a list at a time; onWindowChange gets the index of each window opened.
    public class WindowManager : MonoBehaviour
    {
        [Serializable]
        public class WindowItem
        {
            public string windowName = "My Window";
            public GameObject windowObject;
        }

        public List<WindowItem> windows = new List<WindowItem>();
        public int currentWindowIndex;
        public UnityEvent<int> onWindowChange = new UnityEvent<int>();

        private void Awake() => ShowOnly(currentWindowIndex);

        private void ShowOnly(int index)
        {
            for (int i = 0; i < windows.Count; i++)
                if (windows[i].windowObject != null) windows[i].windowObject.SetActive(i == index);
        }

        public void OpenWindow(string newWindow)
        {
            int index = windows.FindIndex(w => w.windowName == newWindow);
            if (index < 0) { Debug.LogWarning("WindowManager: no window named " + newWindow); return; }
            OpenWindowByIndex(index);
        }

        public void OpenWindowByIndex(int windowIndex)
        {
            if (windowIndex < 0 || windowIndex >= windows.Count) return;
            currentWindowIndex = windowIndex;
            Debug.Log($"Window: {windows[windowIndex].windowName}");
            ShowOnly(windowIndex);
            onWindowChange.Invoke(windowIndex);
        }

        public void NextWindow()
        {
            if (currentWindowIndex < windows.Count - 1) OpenWindowByIndex(currentWindowIndex + 1);
        }
    }

    // A modal window: Open shows it, Close hides it. UpdateUI copies the icon, title and description into the window.
    public class ModalWindowManager : MonoBehaviour
    {
        public Image windowIcon;
        public TextMeshProUGUI windowTitle;
        public TextMeshProUGUI windowDescription;
        public Sprite icon;
        public string titleText = "Title";
        public string descriptionText = "Description here";
        public bool isOn;
        public UnityEvent onOpen = new UnityEvent();
        public UnityEvent onClose = new UnityEvent();

        public void UpdateUI()
        {
            if (windowIcon != null) windowIcon.sprite = icon;
            if (windowTitle != null) windowTitle.text = titleText;
            if (windowDescription != null) windowDescription.text = descriptionText;
        }

        public void Open()
        {
            if (isOn) return;
            gameObject.SetActive(true);
            isOn = true;
            onOpen.Invoke();
        }

        public void Close()
        {
            if (!isOn) return;
            isOn = false;
            onClose.Invoke();
            gameObject.SetActive(false);
        }
    }

    // A notification: Open shows it and, with the timer on, closes it after timer seconds.
    public class NotificationManager : MonoBehaviour
    {
        public bool enableTimer = true;
        public float timer = 3f;
        public bool isOn;
        public UnityEvent onOpen = new UnityEvent();
        public UnityEvent onClose = new UnityEvent();

        public void Open()
        {
            if (isOn) return;
            gameObject.SetActive(true);
            isOn = true;
            onOpen.Invoke();
            if (enableTimer) StartCoroutine(CloseAfterTimer());
        }

        private IEnumerator CloseAfterTimer()
        {
            yield return new WaitForSeconds(timer);
            Close();
        }

        public void Close()
        {
            if (!isOn) return;
            isOn = false;
            onClose.Invoke();
            gameObject.SetActive(false);
        }
    }

    // A button: a click raises onClick while interactable; UpdateUI shows buttonText.
    public class ButtonManager : MonoBehaviour, IPointerClickHandler
    {
        public string buttonText = "Button";
        public TextMeshProUGUI normalText;
        public bool isInteractable = true;
        public UnityEvent onClick = new UnityEvent();

        public void UpdateUI()
        {
            if (normalText != null) normalText.text = buttonText;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (isInteractable) onClick.Invoke();
        }
    }

    // An on/off switch: a click (AnimateSwitch), SetOn and SetOff raise the events; SetStateNoMessages does not.
    public class SwitchManager : MonoBehaviour
    {
        public bool isOn = true;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        public UnityEvent onEvents = new UnityEvent();
        public UnityEvent offEvents = new UnityEvent();

        public void AnimateSwitch()
        {
            if (isOn) SetOff(); else SetOn();
        }

        public void SetOn()
        {
            isOn = true;
            onValueChanged.Invoke(true);
            onEvents.Invoke();
        }

        public void SetOff()
        {
            isOn = false;
            onValueChanged.Invoke(false);
            offEvents.Invoke();
        }

        public void SetStateNoMessages(bool state) => isOn = state;
    }

    // An input field whose label moves out of the way while the field is focused or holds text.
    public class CustomInputField : MonoBehaviour
    {
        public TMP_InputField inputText;
        private bool labelRaised;

        public void AnimateIn() => labelRaised = true;

        public void AnimateOut() => labelRaised = inputText != null && inputText.text.Length > 0;

        public void UpdateStateInstant() => labelRaised = inputText != null && (inputText.isFocused || inputText.text.Length > 0);
    }

    // A dropdown of named items; SetDropdownIndex selects by code, ChangeDropdownInfo (a pick) also raises the events.
    public class CustomDropdown : MonoBehaviour
    {
        [Serializable]
        public class Item
        {
            public string itemName = "Dropdown Item";
            public Sprite itemIcon;
            public UnityEvent OnItemSelection = new UnityEvent();
        }

        public List<Item> items = new List<Item>();
        public int selectedItemIndex;
        public TextMeshProUGUI selectedText;
        public Image selectedImage;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public void CreateNewItem(string title, Sprite icon, bool notify)
        {
            items.Add(new Item { itemName = title, itemIcon = icon });
            if (notify) SetupDropdown();
        }

        // Rebuilds the list: keeps the selection when it is still an item, else selects the first.
        public void SetupDropdown()
        {
            if (selectedItemIndex < 0 || selectedItemIndex >= items.Count) selectedItemIndex = 0;
            UpdateSelection();
        }

        public void SetDropdownIndex(int itemIndex)
        {
            selectedItemIndex = itemIndex;
            UpdateSelection();
        }

        public void ChangeDropdownInfo(int itemIndex)
        {
            SetDropdownIndex(itemIndex);
            if (itemIndex >= 0 && itemIndex < items.Count) items[itemIndex].OnItemSelection.Invoke();
            onValueChanged.Invoke(itemIndex);
        }

        private void UpdateSelection()
        {
            if (selectedItemIndex < 0 || selectedItemIndex >= items.Count) return;
            if (selectedText != null) selectedText.text = items[selectedItemIndex].itemName;
            if (selectedImage != null) selectedImage.sprite = items[selectedItemIndex].itemIcon;
        }
    }

    // A progress bar from minValue to maxValue; while isOn it advances by speed per second.
    public class ProgressBar : MonoBehaviour
    {
        public Image loadingBar;
        public TextMeshProUGUI textPercent;
        public float currentPercent;
        public int speed;
        public float minValue;
        public float maxValue = 100f;
        public bool isOn;
        public bool restart;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        private void Update()
        {
            if (!isOn || speed == 0) return;
            float next = currentPercent + speed * Time.deltaTime;
            if (next >= maxValue && restart) next = minValue;
            SetPercent(next);
        }

        public void SetPercent(float value)
        {
            currentPercent = Mathf.Clamp(value, minValue, maxValue);
            UpdateUI();
            onValueChanged.Invoke(currentPercent);
        }

        public void UpdateUI()
        {
            if (loadingBar != null) loadingBar.fillAmount = maxValue > minValue ? (currentPercent - minValue) / (maxValue - minValue) : 0f;
            if (textPercent != null) textPercent.text = Mathf.RoundToInt(currentPercent) + "%";
        }
    }

    // The text a tooltip shows while the pointer is over its object.
    public class TooltipContent : MonoBehaviour
    {
        public string description;
    }
}
