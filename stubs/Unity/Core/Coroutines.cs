// Stand-in for the Unity engine: coroutine handles and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Update, FixedUpdate, EndOfFrame }
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_Since;
        internal float m_ResumeAt;
        internal Coroutine m_WaitFor;
        internal CustomYieldInstruction m_Custom;
        internal AsyncOperation m_Op;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_WaitUntil) return true;
                m_WaitUntil = -1f;
                return false;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }



    /// <summary>Operation that completes in a later frame; `completed` is raised from the engine loop.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool m_Done, m_Raised;
        private Action<AsyncOperation> m_Completed;
        internal Func<bool> m_Check;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// Progress here is only ever 0 or 1. Unity reports values in between while the operation
        /// runs.
        /// </summary>
        public float progress => m_Done ? 1f : 0f;
        public bool isDone
        {
            get
            {
                if (!m_Done && m_Check != null && m_Check()) m_Done = true;
                return m_Done;
            }
        }
        public event Action<AsyncOperation> completed
        {
            add { m_Completed += value; if (m_Raised) value?.Invoke(this); }
            remove { m_Completed -= value; }
        }
        internal AsyncOperation() { EngineLoop.Track(this); }
        internal void Complete() { m_Done = true; }
        internal bool Poll()
        {
            if (!isDone) return false;
            if (!m_Raised)
            {
                m_Raised = true;
                try { m_Completed?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }
    }
}
