// Stand-in for the Unity engine: EventSystem (selection, RaycastAll over UI world rects, pointer processing from the
// stand-in mouse) and PointerInput (the start's click/drag helper).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnBeforeTransformParentChanged() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnDidApplyAnimationProperties() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }
        protected virtual void OnValidate() { }
        protected virtual void Reset() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public BaseRaycaster rootRaycaster => this;
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();
        protected override void OnEnable() { base.OnEnable(); s_Raycasters.Add(this); }
        protected override void OnDisable() { s_Raycasters.Remove(this); base.OnDisable(); }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(pointerId);
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
    }


    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        [NonSerialized] private GameObject m_Selected;
        [NonSerialized] private bool m_SelectionGuard;
        internal readonly PointerInput.PointerState m_Mouse = new PointerInput.PointerState();

        /// <summary>The most recently enabled EventSystem (null if there is none).</summary>
        public static EventSystem current
        {
            // Returns the last enabled active system in the list. Unity returns the first entry of
            // its list, so there the earliest enabled system stays current unless current is set.
            get => s_Systems.LastOrDefault(s => s != null && s.isActiveAndEnabled);
            set { if (value != null) { s_Systems.Remove(value); s_Systems.Add(value); } }
        }

        /// <summary>The current EventSystem, or a new one (DontDestroyOnLoad) when the scene has none; used by PointerInput.</summary>
        internal static EventSystem CurrentOrCreate()
        {
            var es = current;
            if (es != null) return es;
            var go = new GameObject("EventSystem");
            DontDestroyOnLoad(go);
            return go.AddComponent<EventSystem>();
        }

        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting => m_SelectionGuard;
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public bool isFocused => Application.isFocused;
        /// <summary>
        /// Looks up a BaseInputModule on this object on every read, where Unity returns the module
        /// it picked during its update.
        /// </summary>
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();

        protected override void OnEnable() { base.OnEnable(); s_Systems.Remove(this); s_Systems.Add(this); }
        protected override void OnDisable() { s_Systems.Remove(this); base.OnDisable(); }
        protected override void OnDestroy() { s_Systems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_Selected) return;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Canvas.DriveAll();
            foreach (var module in BaseRaycaster.s_Raycasters.ToArray())
                if (module != null && module.IsActive()) module.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) =>
            {
                var ca = a.module as UI.GraphicRaycaster; var cb = b.module as UI.GraphicRaycaster;
                if (a.module != b.module)
                {
                    int pa = ca != null && ca.canvas != null ? ca.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0 : 0;
                    int pb = cb != null && cb.canvas != null ? cb.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0 : 0;
                    if (pa != pb) return pb.CompareTo(pa);
                }
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth && a.module == b.module) return b.depth.CompareTo(a.depth);
                if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
                return a.index.CompareTo(b.index);
            });
            for (int i = 0; i < raycastResults.Count; i++) { var r = raycastResults[i]; r.index = i; raycastResults[i] = r; }
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId)
        {
            var data = new PointerEventData(this) { position = Mouse.current.position.ReadValue() };
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            return results.Count > 0;
        }

        /// <summary>
        /// Does nothing here; Unity rebuilds its list of input modules from this object's
        /// components.
        /// </summary>
        public void UpdateModules() { }

        protected virtual void Update()
        {
            if (current != this) return;
            var mouse = Mouse.current;
            if (InputFeed.s_PointerHandledFrame == Time.frameCount)
            {
                m_Mouse.Sync(mouse.position.ReadValue());
                if (m_Selected != null) ExecuteEvents.Execute(m_Selected, new BaseEventData(this), ExecuteEvents.updateSelectedHandler);
                return;
            }
            var pos = mouse.position.ReadValue();
            var scroll = mouse.scroll.ReadValue();
            if (mouse.leftButton.wasPressedThisFrame) m_Mouse.Press(this, pos);
            else m_Mouse.Move(this, pos);
            if (scroll.sqrMagnitude > 0f) m_Mouse.Scroll(this, pos, scroll);
            if (mouse.leftButton.wasReleasedThisFrame) m_Mouse.Release(this, pos);
            if (m_Selected != null) ExecuteEvents.Execute(m_Selected, new BaseEventData(this), ExecuteEvents.updateSelectedHandler);
        }

        /// <summary>Enters one typed character into the selected input field (used by InputFeed.Type).</summary>
        internal static void TypeIntoSelected(char c)
        {
            var es = current;
            var go = es != null ? es.m_Selected : null;
            if (go == null) return;
            go.GetComponent<TMPro.TMP_InputField>()?.TypeCharacter(c);
            go.GetComponent<UI.InputField>()?.TypeCharacter(c);
        }

        public override string ToString() => "Selected: " + m_Selected;
    }

    /// <summary>
    /// Pointer helper for the start's `click`/`drag`/`hover`/`scroll` commands: runs the same event sequence as the
    /// engine's input module (enter, down, select, up, click; or begin-drag, drag, drop, end-drag) at screen points.
    /// </summary>
    public static class PointerInput
    {
        private static readonly PointerState s_State = new PointerState();

        /// <summary>Topmost UI object under a screen point (null if none).</summary>
        public static GameObject Pick(Vector2 screenPosition)
        {
            var es = EventSystem.CurrentOrCreate();
            var results = new List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = screenPosition }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        public static void Hover(Vector2 screenPosition) => s_State.Move(EventSystem.CurrentOrCreate(), screenPosition);

        /// <summary>Press and release at a screen point. Returns the object that received the click (or null).</summary>
        public static GameObject Click(Vector2 screenPosition)
        {
            var es = EventSystem.CurrentOrCreate();
            FeedMouse(screenPosition, screenPosition);
            s_State.Press(es, screenPosition);
            var pressed = s_State.Data?.pointerPress;
            s_State.Release(es, screenPosition);
            return pressed;
        }

        /// <summary>
        /// Clicks a UI object: the events go to it (and up its hierarchy) at the centre of its rect, even when other
        /// objects overlap it (there is no layout pass, so laid-out siblings may share a place).
        /// </summary>
        public static GameObject Click(GameObject target)
        {
            var es = EventSystem.CurrentOrCreate();
            var at = ScreenCenter(target);
            FeedMouse(at, at);
            s_State.Press(es, at, target);
            var pressed = s_State.Data?.pointerPress;
            s_State.Release(es, at, target);
            return pressed;
        }

        /// <summary>Drags from one UI object onto another (events go to those objects, as Click(GameObject)).</summary>
        public static void Drag(GameObject from, GameObject to, int steps = 5)
        {
            var es = EventSystem.CurrentOrCreate();
            Vector2 a = ScreenCenter(from), b = ScreenCenter(to);
            FeedMouse(a, b);
            s_State.Press(es, a, from);
            // Past the drag threshold first, so a drag between objects that share a place is still a drag.
            var start = a + new Vector2(es.pixelDragThreshold + 1, 0f);
            s_State.Move(es, start, from);
            steps = Math.Max(1, steps);
            for (int i = 1; i <= steps; i++) s_State.Move(es, Vector2.Lerp(start, b, (float)i / steps), i == steps ? to : from);
            s_State.Release(es, b, to);
        }

        /// <summary>Press at <paramref name="from"/>, move to <paramref name="to"/> in <paramref name="steps"/> steps, release.</summary>
        public static void Drag(Vector2 from, Vector2 to, int steps = 5)
        {
            var es = EventSystem.CurrentOrCreate();
            FeedMouse(from, to);
            s_State.Press(es, from);
            steps = Math.Max(1, steps);
            for (int i = 1; i <= steps; i++) s_State.Move(es, Vector2.Lerp(from, to, (float)i / steps));
            s_State.Release(es, to);
        }

        public static void Scroll(Vector2 screenPosition, Vector2 delta) => s_State.Scroll(EventSystem.CurrentOrCreate(), screenPosition, delta);

        /// <summary>
        /// The same press also reaches the stand-in mouse in the next frame (position, left button pressed and
        /// released), for scripts that read Mouse.current; the EventSystem does not dispatch it a second time.
        /// </summary>
        private static void FeedMouse(Vector2 pressAt, Vector2 releaseAt)
        {
            InputFeed.MoveMouse(pressAt);
            InputFeed.PressMouse(0);
            if (releaseAt != pressAt) InputFeed.MoveMouse(releaseAt);
            InputFeed.ReleaseMouse(0);
            InputFeed.MarkPointerHandled();
        }

        /// <summary>Centre of a RectTransform in screen space (overlay canvases: world = screen).</summary>
        public static Vector2 ScreenCenter(GameObject target)
        {
            if (target == null || !(target.transform is RectTransform rt)) return Vector2.zero;
            Canvas.DriveAll();
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var canvas = target.GetComponentInParent<Canvas>();
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? (canvas.worldCamera ?? Camera.main) : null;
            var c = (corners[0] + corners[2]) * 0.5f;
            return cam != null ? (Vector2)cam.WorldToScreenPoint(c) : (Vector2)c;
        }

        internal sealed class PointerState
        {
            internal PointerEventData Data;
            private Vector2 m_Last;

            private PointerEventData Ensure(EventSystem es) => Data ??= new PointerEventData(es) { pointerId = -1 };
            internal void Sync(Vector2 pos) { if (Data != null) { Data.position = pos; m_Last = pos; } }

            private GameObject Raycast(EventSystem es, PointerEventData d, Vector2 pos, GameObject forced = null)
            {
                d.delta = pos - m_Last;
                m_Last = pos;
                d.position = pos;
                RaycastResult first;
                if (forced != null)
                {
                    var canvas = forced.GetComponentInParent<Canvas>();
                    first = new RaycastResult { gameObject = forced, module = canvas != null ? canvas.rootCanvas.GetComponent<UI.GraphicRaycaster>() : null, screenPosition = pos, worldPosition = forced.transform.position };
                }
                else
                {
                    var results = new List<RaycastResult>();
                    es.RaycastAll(d, results);
                    first = results.Count > 0 ? results[0] : default;
                }
                d.pointerCurrentRaycast = first;
                return first.gameObject;
            }

            private void HandleEnterExit(PointerEventData d, GameObject newEnter)
            {
                if (d.pointerEnter == newEnter) return;
                var newChain = new HashSet<GameObject>();
                for (var t = newEnter != null ? newEnter.transform : null; t != null; t = t.parent) newChain.Add(t.gameObject);
                foreach (var old in d.hovered.ToArray())
                    if (old == null || !newChain.Contains(old)) { ExecuteEvents.Execute(old, d, ExecuteEvents.pointerExitHandler); d.hovered.Remove(old); }
                for (var t = newEnter != null ? newEnter.transform : null; t != null; t = t.parent)
                    if (!d.hovered.Contains(t.gameObject)) { ExecuteEvents.Execute(t.gameObject, d, ExecuteEvents.pointerEnterHandler); d.hovered.Add(t.gameObject); }
                d.pointerEnter = newEnter;
            }

            internal void Move(EventSystem es, Vector2 pos, GameObject forced = null)
            {
                if (es == null) return;
                var d = Ensure(es);
                bool moved = pos != d.position;
                if (!moved && forced == null) return;
                var target = Raycast(es, d, pos, forced);
                HandleEnterExit(d, target);
                if (d.pointerDrag == null || !moved) return;
                if (!d.dragging && (!d.useDragThreshold || (pos - d.pressPosition).sqrMagnitude >= es.pixelDragThreshold * es.pixelDragThreshold))
                {
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.beginDragHandler);
                    d.dragging = true;
                }
                if (d.dragging)
                {
                    if (d.pointerPress != d.pointerDrag)
                    {
                        ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                        d.eligibleForClick = false;
                        d.pointerPress = null;
                        d.rawPointerPress = null;
                    }
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.dragHandler);
                }
            }

            internal void Press(EventSystem es, Vector2 pos, GameObject forced = null)
            {
                if (es == null) return;
                var d = Ensure(es);
                var target = Raycast(es, d, pos, forced);
                HandleEnterExit(d, target);
                d.eligibleForClick = true;
                d.delta = Vector2.zero;
                d.dragging = false;
                d.useDragThreshold = true;
                d.pressPosition = pos;
                d.pointerPressRaycast = d.pointerCurrentRaycast;
                d.button = PointerEventData.InputButton.Left;

                var selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
                if (selectHandler != es.currentSelectedGameObject) es.SetSelectedGameObject(null, d);

                var newPressed = ExecuteEvents.ExecuteHierarchy(target, d, ExecuteEvents.pointerDownHandler);
                var newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                if (newPressed == null) newPressed = newClick;
                float time = Time.unscaledTime;
                if (newPressed == d.lastPress && time - d.clickTime < 0.3f) d.clickCount++; else d.clickCount = 1;
                d.clickTime = time;
                d.pointerPress = newPressed;
                d.rawPointerPress = target;
                d.pointerClick = newClick;
                d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
                if (d.pointerDrag != null) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.initializePotentialDrag);
            }

            internal void Release(EventSystem es, Vector2 pos, GameObject forced = null)
            {
                if (es == null || Data == null) return;
                var d = Data;
                var target = Raycast(es, d, pos, forced);
                ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                if (d.pointerClick != null && d.pointerClick == clickHandler && d.eligibleForClick)
                    ExecuteEvents.Execute(d.pointerClick, d, ExecuteEvents.pointerClickHandler);
                if (d.pointerDrag != null && d.dragging)
                    ExecuteEvents.ExecuteHierarchy(target, d, ExecuteEvents.dropHandler);
                d.eligibleForClick = false;
                d.pointerPress = null;
                d.rawPointerPress = null;
                d.pointerClick = null;
                if (d.pointerDrag != null && d.dragging) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.endDragHandler);
                d.dragging = false;
                d.pointerDrag = null;
                HandleEnterExit(d, target);
            }

            internal void Scroll(EventSystem es, Vector2 pos, Vector2 delta)
            {
                if (es == null) return;
                var d = Ensure(es);
                var target = Raycast(es, d, pos);
                d.scrollDelta = delta;
                ExecuteEvents.ExecuteHierarchy(target, d, ExecuteEvents.scrollHandler);
                d.scrollDelta = Vector2.zero;
            }
        }
    }
}
