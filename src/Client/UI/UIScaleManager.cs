using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Keeps <see cref="CanvasScaler.referenceResolution"/> aligned with HUD cell metrics and the player's UI scale setting.
    /// Higher scale divides the reference resolution, so the canvas zooms in; lower scale zooms out.
    /// Uses weak references so panels only need <see cref="Register"/> once.
    /// </summary>
    public static class UIScaleManager
    {
        private static readonly List<System.WeakReference<CanvasScaler>> _scalers = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Initialize()
        {
            // Subscribed once after assemblies load, so a settings change rescales every
            // registered scaler without each panel listening itself.
            GameSettings.Changed += ApplyToAll;
        }

        /// <summary>Register a CanvasScaler after its RectTransforms have been built. Applies immediately.</summary>
        public static void Register(CanvasScaler scaler)
        {
            if (scaler == null) return;
            _scalers.Add(new System.WeakReference<CanvasScaler>(scaler));
            Apply(scaler);
        }

        private static void Apply(CanvasScaler scaler)
        {
            // UIScalePercent is taken as a percentage; 125 gives factor 1.25, shrinking a
            // 1920x1080 reference to 1536x864 so content draws larger. A value of zero would
            // divide by zero.
            float factor = GameSettings.UIScalePercent / 100f;
            scaler.referenceResolution = HudIconMetrics.ReferenceResolution / factor;
        }

        private static void ApplyToAll()
        {
            float factor = GameSettings.UIScalePercent / 100f;
            Vector2 resolved = HudIconMetrics.ReferenceResolution / factor;
            // Iterates backwards so RemoveAt on dead entries does not skip the next element.
            for (int i = _scalers.Count - 1; i >= 0; i--)
            {
                // The extra null check catches Unity objects that were destroyed but are still
                // held by the weak reference.
                if (_scalers[i].TryGetTarget(out CanvasScaler scaler) && scaler != null)
                    scaler.referenceResolution = resolved;
                else
                    _scalers.RemoveAt(i);
            }
        }
    }
}
