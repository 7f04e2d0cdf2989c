/*
 * Draws a faint line from the player's ship to each current target, running late in the frame so
 * it uses the positions set that frame. Each LateUpdate collects targets in priority order:
 * multi-lock radar targets, then the single radar lock, then the autopilot's target. It grows a
 * pool of child LineRenderers to fit and hides any spare or unused lines. Lines are never
 * destroyed, only disabled, and all of them share one lazily created material.
 */
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Order 100 runs this LateUpdate after scripts at the default order of zero, so ship and
    /// target positions are already final for the frame.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class TargetMarkerController : MonoBehaviour
    {
        [SerializeField] private ShipAutopilot autopilot;

        /// <summary>
        /// Pooled lines; index i draws to _lineTargets[i], and the list only grows.
        /// </summary>
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<Transform> _lineTargets = new List<Transform>();
        private Material _lineMaterial;

        private void Start()
        {
            if (autopilot == null)
                autopilot = FindAnyObjectByType<ShipAutopilot>();
        }

        private void LateUpdate()
        {
            if (!ShipHudVisibility.ShouldRender())
            {
                for (int i = 0; i < _lines.Count; i++)
                    _lines[i].enabled = false;
                return;
            }

            CollectTargets(_lineTargets, autopilot);
            // The pool grows before the autopilot check, so lines exist even on frames that end up
            // hiding them.
            EnsureLineCount(_lineTargets.Count);

            // ResolveShipPosition reads from the autopilot, so without one every line is hidden
            // even when the radar has locks.
            if (_lineTargets.Count == 0 || autopilot == null)
            {
                for (int i = 0; i < _lines.Count; i++)
                    _lines[i].enabled = false;
                return;
            }

            var shipPos = ResolveShipPosition();

            for (int i = 0; i < _lineTargets.Count; i++)
            {
                var target = _lineTargets[i];
                if (target == null)
                {
                    _lines[i].enabled = false;
                    continue;
                }

                _lines[i].enabled = true;
                _lines[i].useWorldSpace = true;
                _lines[i].SetPosition(0, shipPos);
                _lines[i].SetPosition(1, target.position);
            }

            for (int i = _lineTargets.Count; i < _lines.Count; i++)
                _lines[i].enabled = false;
        }

        private static void CollectTargets(List<Transform> results, ShipAutopilot autopilot)
        {
            results.Clear();

            if (RadarUI.Instance != null)
            {
                if (RadarUI.Instance.IsMultiTargetLockActive)
                {
                    var multi = RadarUI.Instance.GetMultiLockedTargets();
                    for (int i = 0; i < multi.Count; i++)
                    {
                        if (multi[i] != null)
                            results.Add(multi[i]);
                    }

                    // If multi-lock is active but every entry is null, the code falls through to
                    // the single lock.
                    if (results.Count > 0)
                        return;
                }

                var locked = RadarUI.Instance.GetLockedTarget();
                if (locked != null)
                {
                    results.Add(locked);
                    return;
                }
            }

            if (results.Count == 0 && autopilot != null && autopilot.CurrentTarget != null)
                results.Add(autopilot.CurrentTarget);
        }

        private Vector3 ResolveShipPosition()
        {
            var controller = autopilot.GetComponent<ShipController>();
            // Prefers the visual model's position, which can differ from the autopilot transform,
            // so the line starts where the ship is drawn.
            if (controller != null && controller.visualModel != null)
                return controller.visualModel.position;
            return autopilot.transform.position;
        }

        private void EnsureLineCount(int count)
        {
            while (_lines.Count < count)
                _lines.Add(CreateLineRenderer());
        }

        private LineRenderer CreateLineRenderer()
        {
            var go = new GameObject("TargetLine");
            go.transform.SetParent(transform);
            var lr = go.AddComponent<LineRenderer>();
            lr.startWidth = 0.05f;
            lr.endWidth = 0.05f;
            if (_lineMaterial == null)
            {
                // Created once and shared by every line; HideAndDontSave keeps it out of the
                // hierarchy and out of saved scenes.
                _lineMaterial = new Material(Shader.Find("Sprites/Default"));
                _lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            lr.material = _lineMaterial;
            lr.startColor = new Color(1f, 1f, 1f, 0.5f);
            // Alpha fades from 0.5 at the ship to 0.1 at the target.
            lr.endColor = new Color(1f, 1f, 1f, 0.1f);
            lr.positionCount = 2;
            lr.enabled = false;
            return lr;
        }
    }
}
