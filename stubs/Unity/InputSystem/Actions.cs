// Stand-in for Unity's Input System actions: assets of maps of actions with bindings and overrides, PlayerInput,
// and the CallbackContext that started/performed/canceled hand out. Simulate(pressed) triggers an action from code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A press or release that reaches an action through Trigger sets its phase and calls the
    /// matching started, performed or canceled handlers one by one, each with its own
    /// CallbackContext, logging any exception so that the rest still run. Enabling a map enables
    /// each of its actions, which adds them to InputSystem.enabledActions. PlayerInput keeps one
    /// map of its asset enabled and disables the previous map on each switch.
    /// </summary>
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public Guid id { get; set; }
        public string action { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> list = new List<InputBinding>();
        InputControl activeControl;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name; this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => list.ToArray();
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }

        public event Action<CallbackContext> started, performed, canceled;

        // The binding's id is derived from map, action and index, so saved overrides find it again in the next run.
        public void AddBinding(string path)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes($"{actionMap?.name}/{name}/{list.Count}"));
            list.Add(new InputBinding { id = new Guid(hash), action = name, path = path });
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true; phase = InputActionPhase.Waiting;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            if (phase is InputActionPhase.Started or InputActionPhase.Performed) Raise(canceled, activeControl, InputActionPhase.Canceled, 0f);
            enabled = false; phase = InputActionPhase.Disabled;
            InputSystem.enabledActions.Remove(this);
        }

        // Stand-in hook: presses (true) or releases (false) the control of the action's first usable binding, as a
        // key or button would; value is what ReadValue gives (default 1 pressed, 0 released).
        public void Simulate(bool pressed, object value = null)
        {
            InputControl c = list.Select(b => InputSystem.Resolve(b.effectivePath, true)).FirstOrDefault(x => x != null);
            if (c == null) Debug.LogWarning($"InputAction '{name}' has no binding to simulate");
            else c.Simulate(pressed, value);
        }

        // A press starts and performs the action (again while held, for a changing value); a release cancels it.
        internal void Trigger(InputControl c, bool pressed, object value)
        {
            if (pressed)
            {
                activeControl = c;
                // The action's type plays no part here, so a PassThrough action also gets started,
                // unlike Unity, where pass-through actions skip the started phase.
                if (phase == InputActionPhase.Waiting) Raise(started, c, InputActionPhase.Started, value);
                Raise(performed, c, InputActionPhase.Performed, value);
            }
            else if (phase is InputActionPhase.Started or InputActionPhase.Performed)
            {
                Raise(canceled, c, InputActionPhase.Canceled, value);
                phase = InputActionPhase.Waiting;
            }
        }

        void Raise(Action<CallbackContext> handlers, InputControl c, InputActionPhase p, object value)
        {
            phase = p;
            if (handlers == null) return;
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(new CallbackContext(this, c, p, value)); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public struct CallbackContext
        {
            readonly object value;
            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase, object value)
            {
                this.action = action; this.control = control; this.phase = phase; this.value = value;
            }
            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct
            {
                if (value is TValue v) return v;
                try { return (TValue)Convert.ChangeType(value, typeof(TValue)); }
                catch (Exception) { throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from control '{control?.path}'"); }
            }
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => list;
        public bool enabled { get; private set; }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var a = new InputAction(name, type) { actionMap = this };
            list.Add(a);
            if (binding != null) a.AddBinding(binding);
            if (enabled) a.Enable();
            return a;
        }

        public InputAction FindAction(string actionName) => list.FirstOrDefault(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
        public void Enable() { enabled = true; foreach (var a in list) a.Enable(); }
        public void Disable() { enabled = false; foreach (var a in list) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps => maps;

        public InputActionMap AddActionMap(string name)
        {
            var m = new InputActionMap(name) { asset = this };
            maps.Add(m);
            return m;
        }

        public InputActionMap FindActionMap(string name) => maps.FirstOrDefault(m => string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));

        // "Map/Action" or just "Action" (the first map holding it).
        public InputAction FindAction(string actionName)
        {
            int slash = actionName.IndexOf('/');
            if (slash >= 0) return FindActionMap(actionName.Substring(0, slash))?.FindAction(actionName.Substring(slash + 1));
            return maps.Select(m => m.FindAction(actionName)).FirstOrDefault(a => a != null);
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.action = action;
            r.name = action.actionMap?.name + "/" + action.name;
            return r;
        }
    }

    // PlayerInput enables one action map of its asset at a time: defaultActionMap (or the first) once actions is set.
    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset asset;
        string defaultMap;

        public InputActionAsset actions
        {
            get => asset;
            set
            {
                currentActionMap?.Disable();
                currentActionMap = null;
                asset = value;
                string map = defaultMap ?? value?.actionMaps.FirstOrDefault()?.name;
                if (map != null) SwitchCurrentActionMap(map);
            }
        }

        public string defaultActionMap
        {
            get => defaultMap;
            set { defaultMap = value; if (asset != null && value != null) SwitchCurrentActionMap(value); }
        }

        public InputActionMap currentActionMap { get; private set; }

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            // Only map names are matched here, unlike Unity, which also accepts a map's ID.
            InputActionMap map = asset?.FindActionMap(mapNameOrId);
            if (map == null) { Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{asset?.name}'"); return; }
            currentActionMap?.Disable();
            currentActionMap = map;
            map.Enable();
        }
    }
}
