/*
 * Queues actions from any thread and runs them later on the thread that calls Update. Each Update
 * call is limited both by a count cap and by a 6 ms time limit. A bounded queue of 512 drops its
 * oldest actions when full. A burst mode, requested in frames, switches the count cap for a number
 * of Update calls. Unfocused mode uses a smaller cap and cancels any burst. Nothing runs queued
 * actions except Update, so it has to be called repeatedly, for example once per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace VelteDor.Client.Networking
{
   public static class UnityMainThreadDispatcher
    {
        /// <summary>
        /// Every read and write of the queue happens under a lock on the queue itself, because
        /// Enqueue may be called from other threads.
        /// </summary>
        private static readonly Queue<Action> _executionQueue = new();
        private const int MaxQueueSize = 512;
        private const int NormalMaxPerFrame = 32;
        private const int BurstMaxPerFrame = 24;
        private const float MaxMillisecondsPerFrame = 6f;
        public const int BurstCallbacksPerFrame = 24;
        private const float SlowCallbackLogThresholdMs = 100f;
        private static int _burstFramesRemaining;
        private static int _lastLoggedQueueDepth;

        public static int BurstFramesRemaining => _burstFramesRemaining;
        public static int QueuedCount { get { lock (_executionQueue) return _executionQueue.Count; } }

        public static void RequestBurstDrain(int frames = 8)
        {
            int before = _burstFramesRemaining;
            // Takes the larger value rather than adding: with 5 frames left, a request for 8 gives
            // 8, and a request for 3 keeps 5.
            _burstFramesRemaining = Mathf.Max(_burstFramesRemaining, frames);
            if (before == 0 && _burstFramesRemaining > 0)
                Debug.Log($"[MainThreadDispatch] Burst drain requested for {_burstFramesRemaining} frame(s). queue={QueuedCount}");
        }

        public static void CancelBurst()
        {
            if (_burstFramesRemaining > 0)
                Debug.Log($"[MainThreadDispatch] Burst drain cancelled. queue={QueuedCount}");
            _burstFramesRemaining = 0;
        }

        // While unfocused, keep a small per-frame cap and no burst.
        private static bool _unfocused;
        private const int UnfocusedMaxPerFrame = 8;
        public static void SetUnfocused(bool unfocused)
        {
            _unfocused = unfocused;
            // Clearing focus does not restore a cancelled burst; it has to be requested again.
            if (unfocused) CancelBurst();
        }

        public static void TrimQueue(int maxKeep)
        {
            if (maxKeep < 0) maxKeep = 0;
            lock (_executionQueue)
            {
                int before = _executionQueue.Count;
                while (_executionQueue.Count > maxKeep) _executionQueue.Dequeue();
                if (before > maxKeep)
                    Debug.Log($"[MainThreadDispatch] Trimmed queue {before} -> {_executionQueue.Count}");
            }
        }

        public static void Clear()
        {
            lock (_executionQueue)
            {
                _executionQueue.Clear();
                _burstFramesRemaining = 0;
            }
        }

        public static void Enqueue(Action action)
        {
            lock (_executionQueue)
            {
                // A full queue drops its oldest action to make room. At 512 entries, one is
                // dequeued and the new action becomes the 512th.
                while (_executionQueue.Count >= MaxQueueSize)
                    _executionQueue.Dequeue();
                _executionQueue.Enqueue(action);
            }
        }
        public static void Update()
        {
            // Burst takes priority over unfocused; otherwise the cap is 8 when unfocused and 32
            // when focused.
            int maxAllowed = _burstFramesRemaining > 0
                ? BurstMaxPerFrame
                : _unfocused ? UnfocusedMaxPerFrame : NormalMaxPerFrame;
            int processed = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int before = QueuedCount;
            while (processed < maxAllowed)
            {
                // The time limit is checked before each dequeue, so a single slow action can still
                // push the frame past 6 ms.
                if (sw.Elapsed.TotalMilliseconds >= MaxMillisecondsPerFrame)
                    break;

                Action action = null;
                lock (_executionQueue)
                {
                    if (_executionQueue.Count == 0)
                        break;
                    action = _executionQueue.Dequeue();
                }
                // A throwing action is logged and still counted, and the loop goes on with the
                // next one.
                try
                {
                    if (action != null)
                    {
                        var cb = System.Diagnostics.Stopwatch.StartNew();
                        action();
                        cb.Stop();
                        if (cb.Elapsed.TotalMilliseconds >= SlowCallbackLogThresholdMs)
                            Debug.Log($"[MainThreadDispatch] Slow callback {cb.Elapsed.TotalMilliseconds:F1} ms (queueLeft={QueuedCount})");
                    }
                }
                catch (Exception e)
                {
                    // Swallow so one bad callback doesn't take down the batch.
                    UnityEngine.Debug.LogError($"[UnityMainThreadDispatcher] Callback failed: {e.Message}\n{e.StackTrace}");
                }
                processed++;
            }
            lock (_executionQueue)
            {
                if (_burstFramesRemaining > 0)
                {
                    // Count down a burst frame when the queue is drained or a cap is hit.
                    if (_executionQueue.Count == 0 || processed >= maxAllowed
                        || sw.Elapsed.TotalMilliseconds >= MaxMillisecondsPerFrame)
                    {
                        _burstFramesRemaining--;
                        if (_burstFramesRemaining == 0)
                            Debug.Log($"[MainThreadDispatch] Burst drain finished. queue={_executionQueue.Count} processedThisFrame={processed}");
                    }
                }
            }

            // Log only when the queue is deep, and only when its depth moves
            // to another band of 16.
            if (before >= 64 && before / 16 != _lastLoggedQueueDepth / 16)
            {
                // The log fires only when the depth moves into another band of 16 above 64. After
                // logging 70 (band 4), a depth of 75 stays quiet, while 96 (band 6) logs again.
                _lastLoggedQueueDepth = before;
                Debug.Log($"[MainThreadDispatch] Queue depth={before} processed={processed} ms={sw.Elapsed.TotalMilliseconds:F1} burst={_burstFramesRemaining}");
            }
        }}
}
