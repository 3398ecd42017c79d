// Stand-in for Unity's InputActionRebindingExtensions: binding overrides (applied, saved and loaded as JSON) and the
// interactive rebinding operation, which takes the next control actuated (see InputControl.Simulate).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // An empty path unbinds the binding; null removes the override.
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            InputBinding b = action.list[bindingIndex];
            b.overridePath = path;
            action.list[bindingIndex] = b;
        }

        static IEnumerable<(InputActionMap map, InputAction action, int index)> All(InputActionAsset asset) =>
            from m in asset.actionMaps from a in m.list from i in Enumerable.Range(0, a.list.Count) select (m, a, i);

        // {"bindings":[{"action":"Map/Action","id":"...","path":"...","interactions":"","processors":""}]} of overridden bindings.
        public static string SaveBindingOverridesAsJson(this InputActionAsset actions) =>
            JsonConvert.SerializeObject(new
            {
                bindings = All(actions).Where(x => x.action.list[x.index].overridePath != null).Select(x => new
                {
                    action = x.map.name + "/" + x.action.name,
                    id = x.action.list[x.index].id.ToString(),
                    path = x.action.list[x.index].overridePath,
                    interactions = "",
                    processors = "",
                }).ToArray()
            });

        /// <summary>
        /// Each entry is matched to bindings by id, and only its path is applied; interactions and
        /// processors in the JSON are ignored, whereas Unity applies those overrides too.
        /// </summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset actions, string json, bool removeExisting = true)
        {
            var all = All(actions).ToList();
            if (removeExisting) foreach (var x in all) x.action.ApplyBindingOverride(x.index, null);
            if (JObject.Parse(json)["bindings"] is not JArray list) return;
            foreach (JToken item in list)
            {
                string id = (string)item["id"];
                foreach (var x in all.Where(x => x.action.list[x.index].id.ToString() == id))
                    x.action.ApplyBindingOverride(x.index, (string)item["path"]);
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation { action = action, bindingIndex = bindingIndex };

        public sealed class RebindingOperation : IDisposable
        {
            internal InputAction action;
            internal int bindingIndex;
            readonly List<string> excluded = new List<string>();
            string cancelPath;
            Type expectedType;
            float waitSeconds, matchTime;
            Action<RebindingOperation> onComplete, onCancel;
            bool running;

            public InputControl selectedControl { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            public RebindingOperation WithExpectedControlType<TControl>() where TControl : InputControl { expectedType = typeof(TControl); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { cancelPath = binding; return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { waitSeconds = seconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (!running) { running = true; selectedControl = null; InputSystem.rebinds.Add(this); }
                return this;
            }

            public void Cancel() { if (Halt()) onCancel?.Invoke(this); }
            public void Dispose() => Halt();

            bool Halt()
            {
                bool was = running;
                running = false;
                InputSystem.rebinds.Remove(this);
                return was;
            }

            // A matching control is held for waitSeconds (of the unscaled clock) in case a better one follows; the last one wins.
            internal void Offer(InputControl c)
            {
                if (cancelPath != null && InputControlPath.Matches(cancelPath, c)) { Cancel(); return; }
                if (excluded.Any(p => InputControlPath.Matches(p, c)) || (expectedType != null && !expectedType.IsInstanceOfType(c))) return;
                bool waiting = selectedControl != null;
                selectedControl = c;
                matchTime = Time.unscaledTime;
                if (waitSeconds <= 0) Complete();
                else if (!waiting) MainThread.Post(Poll);
            }

            void Poll()
            {
                if (!running) return;
                if (Time.unscaledTime - matchTime < waitSeconds) MainThread.Post(Poll);
                else Complete();
            }

            void Complete()
            {
                Halt();
                action.ApplyBindingOverride(Math.Max(0, bindingIndex), "<" + selectedControl.device.layout + ">/" + selectedControl.name);
                onComplete?.Invoke(this);
            }
        }
    }
}
