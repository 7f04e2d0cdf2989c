/*
 * Briefly pulses an Image's color toward a fixed highlight and then restores it. Attach adds a
 * component per target image, or restarts one already running on that image. Update advances on
 * unscaled time, so the pulse keeps running when Time.timeScale is 0. Disabling the component,
 * whether at the end of the run or at any other time, puts back the color captured at attach time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    public sealed class UiCellPulseHighlight : MonoBehaviour
    {
        private const float PulsesPerSecond = 2.6f;
        private const int PulseCount = 5;

        private static readonly Color PulseColor = new Color(0.45f, 0.75f, 1f, 1f);

        private Image _target;
        private Color _baseColor;
        private float _elapsed;

        public static void Attach(GameObject go, Image target)
        {
            if (go == null || target == null) return;
            // Reusing the enabled pulse for the same image keeps a second component from capturing
            // the already tinted color as its base.
            foreach (UiCellPulseHighlight existing in go.GetComponents<UiCellPulseHighlight>())
            {
                if (existing.enabled && existing._target == target)
                {
                    // Resetting the elapsed time restarts the full run of pulses without touching
                    // the saved base color.
                    existing._elapsed = 0f;
                    return;
                }
            }
            UiCellPulseHighlight pulse = go.AddComponent<UiCellPulseHighlight>();
            pulse._target = target;
            pulse._baseColor = target.color;
        }

        private void Update()
        {
            if (_target == null)
            {
                enabled = false;
                return;
            }

            _elapsed += Time.unscaledDeltaTime;
            // 5 / 2.6 ≈ 1.92 seconds in total.
            float duration = PulseCount / PulsesPerSecond;
            if (_elapsed >= duration)
            {
                enabled = false;
                return;
            }

            // With x = elapsed × 5.2, PingPong completes a cycle every 1/2.6 ≈ 0.385 s, rising to
            // full highlight and back. Over 1.92 s this gives exactly five pulses.
            float t = Mathf.PingPong(_elapsed * PulsesPerSecond * 2f, 1f);
            _target.color = Color.Lerp(_baseColor, PulseColor, t);
        }

        private void OnDisable()
        {
            if (_target != null) _target.color = _baseColor;
        }
    }
}
