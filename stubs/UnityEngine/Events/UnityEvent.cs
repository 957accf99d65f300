// Stand-in for UnityEngine.Events (Unity is not available here): UnityEvent really calls its runtime listeners; runtime listeners are not copied by Instantiate, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> listeners = new List<Delegate>();

        protected void AddCall(Delegate call)
        {
            if (call == null) throw new ArgumentNullException(nameof(call));
            listeners.Add(call);
        }
        protected void RemoveCall(Delegate call) => listeners.RemoveAll(d => d.Equals(call));
        protected Delegate[] Calls() => listeners.ToArray();

        public void RemoveAllListeners() => listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (UnityAction call in Calls()) call();
        }
    }

    /// <summary>
    /// Unlike Unity's class, this stub's UnityEvent&lt;T0&gt; has no RemoveListener, so its
    /// listeners stay until RemoveAllListeners.
    /// </summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls()) call(arg0);
        }
    }
}
