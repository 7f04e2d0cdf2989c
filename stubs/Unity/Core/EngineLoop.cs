// Stand-in for the Unity engine: the headless main loop. The start calls EngineLoop.Step(dt) once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs the engine's frame: scene loads, Start, FixedUpdate + physics, Update, Invoke, coroutines,
    /// LateUpdate, end of frame, then pending destroys. Single-threaded; call from the main thread.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] s_Snapshot;
        private static int s_Serial;
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, float at)> s_DestroyQueue = new List<(Object, float)>();
        private static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();
        private static float s_FixedAccumulator;
        private static bool s_QuitRequested, s_Quit;

        private sealed class InvokeEntry { public MonoBehaviour Target; public string Method; public float At; public float Repeat; }

        /// <summary>True once Application.Quit() has ended the loop.</summary>
        public static bool HasQuit => s_Quit;
        /// <summary>Number of live (not destroyed) GameObjects.</summary>
        public static int GameObjectCount => s_GameObjects.Count;

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds. Returns false once the application has quit.</summary>
        public static bool Step(float deltaTime)
        {
            if (s_Quit) return false;
            if (Time.frameCount == 0) Application.SetMainThread();
            Time.BeginFrame(deltaTime);
            SceneManagement.SceneManager.ProcessPending();
            InputSystem.InputState.BeginFrame();
            Canvas.DriveAll();
            RunStarts();

            s_FixedAccumulator += Time.deltaTime;
            float fdt = Time.fixedDeltaTime;
            while (fdt > 0f && s_FixedAccumulator >= fdt - 1e-6f)
            {
                s_FixedAccumulator -= fdt;
                Time.BeginFixed(fdt);
                foreach (var b in Snapshot()) if (CanRun(b)) Run(b.m_FixedUpdate);
                Physics.Simulate(fdt);
                ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                Time.EndFixed();
            }

            RunStarts();
            foreach (var b in Snapshot()) if (CanRun(b)) Run(b.m_Update);
            RunInvokes();
            PollOperations();
            ParticleSystem.StepAll(Time.deltaTime);
            ResumeCoroutines(Coroutine.Wait.Update);
            foreach (var b in Snapshot()) if (CanRun(b)) Run(b.m_LateUpdate);
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            // Pending destroys run after the end-of-frame coroutines. Unity finishes them before
            // rendering, so in Unity an object destroyed during Update is already gone when
            // WaitForEndOfFrame resumes, but here it is still alive at that point.
            ProcessDestroys();
            if (s_QuitRequested) DoQuit();
            return !s_Quit;
        }

        /// <summary>Runs frames of <paramref name="deltaTime"/> until <paramref name="until"/> is true or maxFrames have run. Returns true if the condition was met.</summary>
        public static bool RunUntil(Func<bool> until, float deltaTime, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (until()) return true;
                if (!Step(deltaTime)) return until();
            }
            return until();
        }

        internal static void RequestQuit() => s_QuitRequested = true;

        private static void DoQuit()
        {
            s_QuitRequested = false;
            foreach (var b in Snapshot()) if (!b.m_Destroyed && b.m_Awoken) Messages.Call(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in s_GameObjects.ToArray()) if (go.m_Transform.m_Parent == null) DestroyNow(go);
            s_Quit = true;
        }

        /// <summary>Sends OnApplicationFocus(bool) to every awake behaviour.</summary>
        public static void SendApplicationFocus(bool focus)
        {
            Application.s_IsFocused = focus;
            foreach (var b in Snapshot()) if (!b.m_Destroyed && b.m_Awoken) Messages.CallWithArg(b, "OnApplicationFocus", focus);
            Application.RaiseFocusChanged(focus);
        }

        /// <summary>Sends OnApplicationPause(bool) to every awake behaviour.</summary>
        public static void SendApplicationPause(bool pause)
        {
            foreach (var b in Snapshot()) if (!b.m_Destroyed && b.m_Awoken) Messages.CallWithArg(b, "OnApplicationPause", pause);
        }

        // ---------------- registry ----------------
        internal static void Register(GameObject go) { go.m_SceneHandle = SceneManagement.SceneManager.ActiveHandle; s_GameObjects.Add(go); }
        internal static IEnumerable<GameObject> LiveGameObjects() => s_GameObjects.ToArray().Where(g => !g.m_Destroyed);
        internal static List<GameObject> RawGameObjects => s_GameObjects;

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            if (mb.m_GameObject.m_IsAsset) return;
            mb.m_Serial = ++s_Serial;
            int order = OrderOf(mb.GetType());
            int i = s_Behaviours.Count;
            while (i > 0 && OrderOf(s_Behaviours[i - 1].GetType()) > order) i--;
            s_Behaviours.Insert(i, mb);
            s_Snapshot = null;
        }

        private static readonly Dictionary<Type, int> s_Orders = new Dictionary<Type, int>();
        private static int OrderOf(Type t)
        {
            if (!s_Orders.TryGetValue(t, out int o))
                s_Orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        private static MonoBehaviour[] Snapshot() => s_Snapshot ??= s_Behaviours.ToArray();

        private static bool CanRun(MonoBehaviour b) => !b.m_Destroyed && b.m_Started && b.m_Enabled && b.m_OnEnableCalled && b.m_GameObject.activeInHierarchy;

        private static void Run(Action a)
        {
            if (a == null) return;
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        private static void RunStarts()
        {
            foreach (var b in Snapshot())
            {
                if (b.m_Started || b.m_Destroyed || !b.m_OnEnableCalled || !b.m_Enabled || !b.m_GameObject.activeInHierarchy) continue;
                b.m_Started = true;
                if (!b.m_DelegatesBuilt)
                {
                    b.m_DelegatesBuilt = true;
                    b.m_Update = Messages.Delegate(b, "Update");
                    b.m_LateUpdate = Messages.Delegate(b, "LateUpdate");
                    b.m_FixedUpdate = Messages.Delegate(b, "FixedUpdate");
                }
                Messages.Call(b, "Start");
            }
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Owner == null || !co.m_Owner.m_GameObject.activeInHierarchy) { Finish(co); return; }
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                co.m_Since = Time.frameCount;
                switch (y)
                {
                    case null: co.m_Wait = Coroutine.Wait.Update; return;
                    case WaitForSeconds w: co.m_Wait = Coroutine.Wait.Update; co.m_ResumeAt = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: co.m_Wait = Coroutine.Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.m_Wait = Coroutine.Wait.FixedUpdate; return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Coroutine.Wait.Update; co.m_WaitFor = other; return;
                    case CustomYieldInstruction cy:
                        if (!cy.keepWaiting) continue;
                        co.m_Wait = Coroutine.Wait.Update; co.m_Custom = cy; return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Wait = Coroutine.Wait.Update; co.m_Op = op; return;
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    default: co.m_Wait = Coroutine.Wait.Update; return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            s_Coroutines.Remove(co);
        }

        private static void ResumeCoroutines(Coroutine.Wait phase)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Wait != phase) continue;
                if (co.m_Owner == null || co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy) { Finish(co); continue; }
                if (phase == Coroutine.Wait.Update)
                {
                    if (co.m_Since >= Time.frameCount) continue;
                    if (co.m_ResumeAt > 0f && Time.time < co.m_ResumeAt) continue;
                    if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                    if (co.m_Custom != null && co.m_Custom.keepWaiting) continue;
                    if (co.m_Op != null && !co.m_Op.isDone) continue;
                }
                co.m_ResumeAt = 0f; co.m_WaitFor = null; co.m_Custom = null; co.m_Op = null; co.m_Wait = Coroutine.Wait.None;
                Advance(co);
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine, string methodName)
        {
            foreach (var c in s_Coroutines.ToArray())
                if (c.m_Owner == owner && (c == co || (routine != null && c.m_Root == routine) || (methodName != null && c.m_MethodName == methodName)))
                    Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_Coroutines.ToArray()) if (c.m_Owner == owner) Finish(c);
        }

        // ---------------- async operations ----------------
        internal static void Track(AsyncOperation op) { if (!s_Operations.Contains(op)) s_Operations.Add(op); }
        private static void PollOperations()
        {
            foreach (var op in s_Operations.ToArray())
                if (op.Poll()) s_Operations.Remove(op);
        }

        // ---------------- invoke ----------------
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
        {
            if (repeat == 0f) repeat = -1f;
            s_Invokes.Add(new InvokeEntry { Target = mb, Method = method, At = Time.time + Math.Max(0f, time), Repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_Invokes.RemoveAll(e => e.Target == mb && (method == null || e.Method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_Invokes.Any(e => e.Target == mb && (method == null || e.Method == method));

        private static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            foreach (var e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e)) continue;
                if (e.Target.m_Destroyed) { s_Invokes.Remove(e); continue; }
                if (Time.time < e.At || !e.Target.m_GameObject.activeInHierarchy) continue;
                if (e.Repeat > 0f) e.At += e.Repeat; else s_Invokes.Remove(e);
                if (Messages.Find(e.Target.GetType(), e.Method, 0) == null)
                    Debug.LogError($"Trying to Invoke method: {e.Target.GetType().Name}.{e.Method} couldn't be called.");
                else Messages.Call(e.Target, e.Method);
            }
        }

        // ---------------- destroy ----------------
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_DestroyQueue.Add((obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }

        private static void ProcessDestroys()
        {
            if (s_DestroyQueue.Count == 0) return;
            var due = s_DestroyQueue.Where(d => d.at <= Time.time).ToList();
            s_DestroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c: DestroyComponent(c, true); break;
                default: obj.m_Destroyed = true; break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = go.SelfAndDescendants(true).ToList();
            if (go.activeInHierarchy)
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) Lifecycle.Disable(mb);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (!(c is Transform)) DestroyComponent(c, false);
            var parent = go.m_Transform.m_Parent;
            if (parent != null) { parent.m_Children.Remove(go.m_Transform); go.m_Transform.m_Parent = null; }
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                g.m_Transform.m_Destroyed = true;
                s_GameObjects.Remove(g);
            }
        }

        private static void DestroyComponent(Component c, bool single)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Disable(mb);
                if (mb.m_Awoken) Messages.Call(mb, "OnDestroy");
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
                s_Behaviours.Remove(mb);
                s_Snapshot = null;
            }
            c.EngineDetached();
            c.m_Destroyed = true;
            if (single) c.m_GameObject.m_Components.Remove(c);
        }

        /// <summary>Destroys every live object not marked DontDestroyOnLoad (scene unload).</summary>
        internal static void DestroySceneObjects()
        {
            foreach (var go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad) DestroyGameObject(go);
            s_DestroyQueue.RemoveAll(d => d.obj == null);
        }
    }
}
