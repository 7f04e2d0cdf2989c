using System;
using System.Collections.Generic;
using UnityEngine;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Frame hooks for <see cref="GmEntityStatsTablePanel"/> (a plain class): reports when the
    /// panel's rect changes size, and runs queued actions on the next frame, after layout has
    /// given the panel its real width. Queued actions wait while the panel is hidden.
    /// </summary>
    public class GmEntityStatsTableLayoutDriver : MonoBehaviour
    {
        public Action OnDimensionsChanged;

        private readonly List<Action> _queued = new List<Action>();
        private readonly List<Action> _running = new List<Action>();
        private int _queuedFrame = -1;
        private RectTransform _rect;
        private Vector2 _lastSize = new Vector2(-1f, -1f);

        /// <summary>Runs <paramref name="action"/> in a later frame than the one it was queued in.</summary>
        public void RunNextFrame(Action action)
        {
            if (action == null)
                return;

            _queued.Add(action);
            _queuedFrame = Time.frameCount;
        }

        private void Awake()
        {
            _rect = transform as RectTransform;
        }

        private void LateUpdate()
        {
            if (_rect != null)
            {
                Vector2 size = _rect.rect.size;
                if (size != _lastSize)
                {
                    bool first = _lastSize.x < 0f;
                    _lastSize = size;
                    if (!first)
                        OnDimensionsChanged?.Invoke();
                }
            }

            if (_queued.Count == 0 || Time.frameCount <= _queuedFrame)
                return;

            // Actions queued while these run wait for the following frame.
            _running.AddRange(_queued);
            _queued.Clear();
            foreach (Action action in _running)
                action();
            _running.Clear();
        }
    }
}
