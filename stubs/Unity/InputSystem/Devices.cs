// Stand-in for Unity's Input System devices and controls: a Keyboard and a Mouse are present, other devices are plugged
// in when a binding to them is simulated; controls exist on demand, and Simulate actuates one as its device would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        internal static readonly Mouse mouse;

        static InputSystem() { AddDevice("Keyboard"); mouse = (Mouse)AddDevice("Mouse"); }

        public static IReadOnlyList<InputDevice> devices => list;

        public static InputDevice AddDevice(string layout, string name = null)
        {
            // Only the Mouse layout gets its own class here; any other layout, Keyboard included,
            // becomes a plain InputDevice with no typed controls, whereas Unity builds the device
            // class that its layout names.
            InputDevice d = layout == "Mouse" ? new Mouse() : new InputDevice();
            string baseName = name ?? layout;
            string unique = baseName;
            for (int i = 1; list.Any(x => string.Equals(x.name, unique, StringComparison.OrdinalIgnoreCase)); i++) unique = baseName + i;
            d.layout = layout; d.name = unique; d.deviceId = list.Count == 0 ? 1 : list.Max(x => x.deviceId) + 1;
            list.Add(d);
            return d;
        }

        // The first control of a connected device that the path names, or null.
        public static InputControl FindControl(string path) => Resolve(path, false);

        internal static InputControl Resolve(string path, bool plugIn)
        {
            if (!InputControlPath.Split(path, out string layout, out string device, out string control)) return null;
            InputDevice d = list.FirstOrDefault(x => InputControlPath.DeviceMatches(x, layout, device));
            if (d == null && plugIn && layout != null && layout != "*") d = AddDevice(layout);
            return d?.Control(control);
        }

        internal static void Actuate(InputControl c, bool pressed, object value)
        {
            c.pressed = pressed;
            c.value = value;
            if (pressed) foreach (var op in rebinds.ToArray()) op.Offer(c);
            foreach (var a in enabledActions.ToArray())
                if (a.enabled && a.list.Any(b => InputControlPath.Matches(b.effectivePath, c))) a.Trigger(c, pressed, value);
        }
    }

    public class InputDevice
    {
        readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        public int deviceId { get; internal set; }
        public string layout { get; internal set; }
        public string name { get; internal set; }

        internal InputControl Control(string controlName)
        {
            if (!controls.TryGetValue(controlName, out var c))
            {
                // Any control name yields a control here, made on first use and then kept: a
                // Vector2Control for delta, position or scroll, and a ButtonControl otherwise.
                // Unity's devices only have the controls that their layout declares.
                c = controlName is "delta" or "position" or "scroll" ? new Vector2Control() : new ButtonControl();
                c.name = controlName; c.device = this;
                controls[controlName] = c;
            }
            return c;
        }
    }

    public class InputControl
    {
        internal bool pressed;
        internal object value;
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => "/" + device.name + "/" + name;

        // Stand-in hook for tests and the start: presses or releases the control (value defaults to 1 or 0), which
        // raises the enabled actions bound to it and feeds a running interactive rebinding.
        public void Simulate(bool pressed, object value = null) => InputSystem.Actuate(this, pressed, value ?? (pressed ? 1f : 0f));
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Never null in this stub, because the static constructor always adds a mouse; in Unity it
        /// is null when no mouse is connected.
        /// </summary>
        public static Mouse current => InputSystem.mouse;
        public ButtonControl leftButton => (ButtonControl)Control("leftButton");
        public Vector2Control delta => (Vector2Control)Control("delta");
    }

    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        // "<Keyboard>/leftShift" gives "Left Shift [Keyboard]", or "Left Shift" with OmitDevice.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (!Split(path, out string layout, out string device, out string control)) return path ?? "";
            var words = new System.Text.StringBuilder();
            // The label is built from the path itself, by capitalizing and splitting camelCase,
            // not from the display names that Unity's layouts give their controls.
            for (int i = 0; i < control.Length; i++)
            {
                char ch = control[i];
                if (i == 0 || control[i - 1] == '/') ch = char.ToUpperInvariant(ch);
                else if (char.IsUpper(ch) && char.IsLower(control[i - 1])) words.Append(' ');
                words.Append(ch);
            }
            return (options & HumanReadableStringOptions.OmitDevice) != 0 ? words.ToString() : $"{words} [{layout ?? device}]";
        }

        // "<Layout>/control[/sub]" or "/DeviceName/control[/sub]".
        internal static bool Split(string path, out string layout, out string device, out string control)
        {
            layout = device = control = null;
            if (string.IsNullOrEmpty(path)) return false;
            int slash;
            if (path[0] == '<')
            {
                int close = path.IndexOf('>');
                if (close < 0) return false;
                layout = path.Substring(1, close - 1);
                slash = path.IndexOf('/', close);
            }
            else if (path[0] == '/')
            {
                slash = path.IndexOf('/', 1);
                if (slash > 0) device = path.Substring(1, slash - 1);
            }
            else return false;
            if (slash < 0 || slash == path.Length - 1) return false;
            control = path.Substring(slash + 1);
            return true;
        }

        internal static bool DeviceMatches(InputDevice d, string layout, string device) =>
            layout != null ? layout == "*" || string.Equals(layout, d.layout, StringComparison.OrdinalIgnoreCase)
                           : string.Equals(device, d.name, StringComparison.OrdinalIgnoreCase);

        internal static bool Matches(string path, InputControl c) =>
            Split(path, out string layout, out string device, out string control) && DeviceMatches(c.device, layout, device) &&
            (control == "*" || string.Equals(control, c.name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        /// <summary>
        /// True exactly while the last Simulate pressed the control; Unity compares the control's
        /// value with a press point instead.
        /// </summary>
        public bool isPressed => pressed;
    }

    public class Vector2Control : InputControl
    {
        /// <summary>
        /// Gives the last Vector2 passed to Simulate, or zero for any other value, and keeps it
        /// until the next Simulate; Unity resets the mouse delta every frame.
        /// </summary>
        public Vector2 ReadValue() => value is Vector2 v ? v : Vector2.zero;
    }
}
