// Stand-in for Unity: UnityEngine.Events (UnityEvent, UnityAction) and the editor's UnityEventTools that wires
// persistent listeners (what the inspector stores in a scene or prefab).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // A listener stored by name: target object, method, and either the event's own arguments or one constant argument.
    [Serializable]
    internal class PersistentCall
    {
        /// <summary>
        /// No call state is stored, so every persistent call runs on each Invoke. Unity's default
        /// RuntimeOnly state skips such calls outside play mode.
        /// </summary>
        public Object target;
        public string methodName;
        public bool useEventArguments;
        public object argument;
    }

    // Invoke runs the persistent calls (skipping destroyed targets), then the runtime listeners in the order added.
    // Instantiate copies the persistent calls (with targets remapped) but not the runtime listeners.
    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        private readonly List<Delegate> listeners = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].target;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].methodName;
        internal void AddPersistentCall(PersistentCall call) => m_PersistentCalls.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
        protected void Remove(Delegate d) { int i = listeners.LastIndexOf(d); if (i >= 0) listeners.RemoveAt(i); }

        // Runs the persistent calls and returns the runtime listeners to run after them.
        protected Delegate[] InvokePersistent(object[] args)
        {
            var runtime = listeners.ToArray();
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.target == null || string.IsNullOrEmpty(call.methodName)) continue;
                // A null constant argument yields an empty argument list. The lookup then seeks a
                // parameterless method, whereas Unity passes null to the method's single
                // parameter.
                object[] callArgs = call.useEventArguments ? args : call.argument == null ? Array.Empty<object>() : new[] { call.argument };
                Type[] types = call.useEventArguments ? EventTypes(GetType()) : Array.ConvertAll(callArgs, a => a.GetType());
                var m = call.target.GetType().GetMethod(call.methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
                if (m == null) { Debug.LogError("UnityEvent: no method " + call.methodName + " on " + call.target.GetType().Name); continue; }
                try { m.Invoke(m.IsStatic ? null : call.target, callArgs); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            return runtime;
        }

        private static Type[] EventTypes(Type t)
        {
            for (; t != null; t = t.BaseType) if (t.IsGenericType) return t.GetGenericArguments();
            return Type.EmptyTypes;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (var d in InvokePersistent(Array.Empty<object>())) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in InvokePersistent(new object[] { arg0 })) ((UnityAction<T0>)d)(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (var d in InvokePersistent(new object[] { arg0, arg1 })) ((UnityAction<T0, T1>)d)(arg0, arg1); }
    }
}

namespace UnityEditor.Events
{
    // Wires a persistent listener: the delegate's target must be a UnityEngine.Object, its method is kept by name.
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => Add(unityEvent, call, true, null);
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) => Add(unityEvent, call, true, null);
        public static void AddPersistentListener<T0, T1>(UnityEvent<T0, T1> unityEvent, UnityAction<T0, T1> call) => Add(unityEvent, call, true, null);
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => Add(unityEvent, call, false, null);
        public static void AddIntPersistentListener(UnityEventBase unityEvent, UnityAction<int> call, int argument) => Add(unityEvent, call, false, argument);
        public static void AddFloatPersistentListener(UnityEventBase unityEvent, UnityAction<float> call, float argument) => Add(unityEvent, call, false, argument);
        public static void AddBoolPersistentListener(UnityEventBase unityEvent, UnityAction<bool> call, bool argument) => Add(unityEvent, call, false, argument);
        public static void AddStringPersistentListener(UnityEventBase unityEvent, UnityAction<string> call, string argument) => Add(unityEvent, call, false, argument);
        public static void AddObjectPersistentListener<T>(UnityEventBase unityEvent, UnityAction<T> call, T argument) where T : UnityEngine.Object => Add(unityEvent, call, false, argument);

        private static void Add(UnityEventBase unityEvent, Delegate call, bool useEventArguments, object argument)
        {
            if (!(call.Target is UnityEngine.Object target)) throw new ArgumentException("A persistent listener's target must be a UnityEngine.Object.");
            unityEvent.AddPersistentCall(new PersistentCall { target = target, methodName = call.Method.Name, useEventArguments = useEventArguments, argument = argument });
        }
    }
}
