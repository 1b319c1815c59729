// Stand-in for the Unity engine (not Unity's code): UnityEngine.Events: UnityAction delegates, UnityEventCallState, UnityEventBase, UnityEvent, UnityEvent<T0>.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    public abstract class UnityEventBase
    {
        // Persistent listeners (what a scene sets): one delegate and its call state each.
        private List<Delegate> persistent = new List<Delegate>();
        private List<UnityEventCallState> persistentStates = new List<UnityEventCallState>();
        // Run-time listeners (AddListener).
        private protected List<Delegate> runtime = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            if (index < 0 || index >= persistent.Count) throw new ArgumentOutOfRangeException(nameof(index));
            persistentStates[index] = state;
        }

        // Host call: a listener set in a scene (runs at run time, like Unity's default RuntimeOnly state).
        public void AddPersistentListener(Delegate listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            persistent.Add(listener);
            persistentStates.Add(UnityEventCallState.RuntimeOnly);
        }

        private protected void AddRuntime(Delegate d) { if (d != null) runtime.Add(d); }

        private protected void RemoveRuntime(Delegate d)
        {
            if (d == null) return;
            runtime.RemoveAll(x => ReferenceEquals(x.Target, d.Target) && x.Method == d.Method);
        }

        private protected void ClearRuntime() => runtime.Clear();

        // Persistent listeners not switched off, then run-time ones; a snapshot, so listeners may change the lists.
        private protected List<Delegate> Snapshot()
        {
            var calls = new List<Delegate>(persistent.Count + runtime.Count);
            for (int i = 0; i < persistent.Count; i++)
                if (persistentStates[i] != UnityEventCallState.Off) calls.Add(persistent[i]);
            calls.AddRange(runtime);
            return calls;
        }

        // As Unity: a listener whose target is a destroyed UnityEngine.Object is skipped.
        private protected static bool AllowInvoke(Delegate d)
        {
            var o = d.Target as Object;
            return ReferenceEquals(o, null) || o != null;
        }

        // Calls a listener of any delegate type, passing the event's arguments if it takes them.
        private protected static void Call(Delegate d, object[] args)
        {
            int n = d.GetType().GetMethod("Invoke").GetParameters().Length;
            try { d.DynamicInvoke(n == 0 ? null : args); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        // Used by Object.Instantiate: same event type, copies of the persistent listeners
        // (targets remapped to the copies), no run-time listeners.
        internal UnityEventBase CloneForInstantiate(Func<object, object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            for (int i = 0; i < persistent.Count; i++)
            {
                copy.persistent.Add(Retarget(persistent[i], remap));
                copy.persistentStates.Add(persistentStates[i]);
            }
            return copy;
        }

        private static Delegate Retarget(Delegate d, Func<object, object> remap)
        {
            Delegate result = null;
            foreach (var part in d.GetInvocationList())
            {
                Delegate p = part;
                if (part.Target is Object o && remap != null)
                {
                    object t = remap(o);
                    if (t != null && !ReferenceEquals(t, o))
                        p = Delegate.CreateDelegate(part.GetType(), t, part.Method);
                }
                result = Delegate.Combine(result, p);
            }
            return result;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddRuntime(call);
        public void RemoveListener(UnityAction call) => RemoveRuntime(call);
        public void RemoveAllListeners() => ClearRuntime();

        public void Invoke()
        {
            foreach (var d in Snapshot())
            {
                if (!AllowInvoke(d)) continue;
                if (d is UnityAction a) a();
                else Call(d, null);
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        /// <summary>
        /// This stub has no RemoveListener for one-argument events, unlike Unity's
        /// UnityEvent&lt;T0&gt;, which has one.
        /// </summary>
        public void AddListener(UnityAction<T0> call) => AddRuntime(call);
        public void RemoveAllListeners() => ClearRuntime();

        public void Invoke(T0 arg0)
        {
            object[] args = null;
            foreach (var d in Snapshot())
            {
                if (!AllowInvoke(d)) continue;
                if (d is UnityAction<T0> a) a(arg0);
                else if (d is UnityAction a0) a0();
                else Call(d, args ??= new object[] { arg0 });
            }
        }
    }
}
