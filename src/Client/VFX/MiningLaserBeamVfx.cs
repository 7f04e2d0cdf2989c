/*
 * Draws a two-point world-space line whose width pulses while it is shown. Awake sets up the
 * LineRenderer, gives it its own copy of one lazily built static material, and hides it. Callers
 * then drive it through SetEndpoints, SetVisible and SetBaseWidth, and Update rescales the width
 * each frame only while visible. OnDestroy frees the copy and leaves the shared material alive for
 * later beams.
 */
using UnityEngine;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Pulsing green line from a mining barrel to the target (local PA while mining).
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public sealed class MiningLaserBeamVfx : MonoBehaviour
    {
        /// <summary>
        /// Start width before pulsing. The end width is always 0.72 of whatever is applied, so the
        /// default gives 0.18 at the barrel and about 0.13 at the target.
        /// </summary>
        private float _baseWidth = 0.18f;
        private const float PulseSpeed = 6f;

        private LineRenderer _line;
        private Material _materialInstance;
        /// <summary>
        /// Keeps growing while visible and is not reset on hide, so a re-shown beam resumes
        /// mid-pulse.
        /// </summary>
        private float _pulsePhase;
        private bool _visible;

        private void Awake()
        {
            _line = GetComponent<LineRenderer>();
            ConfigureLineRenderer();
        }

        private void OnDestroy()
        {
            if (_materialInstance != null)
            {
                Object.Destroy(_materialInstance);
            }
        }

        private void ConfigureLineRenderer()
        {
            _line.positionCount = 2;
            _line.useWorldSpace = true;
            _line.alignment = LineAlignment.View;
            _line.textureMode = LineTextureMode.Stretch;
            _line.numCapVertices = 4;
            _line.numCornerVertices = 2;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            if (_materialInstance == null)
            {
                if (_sharedMaterial == null)
                {
                    _sharedMaterial = CreateBeamMaterial();
                }

                // Each beam clones the shared material, so destroying the clone in OnDestroy never
                // touches the static original.
                _materialInstance = new Material(_sharedMaterial);
            }

            _line.material = _materialInstance;
            ApplyWidth(_baseWidth);
            // Beams start hidden until a caller passes true to SetVisible.
            SetVisible(false);
        }

        private static Material _sharedMaterial;

        private static Material CreateBeamMaterial()
        {
            // Takes the first of these shaders that the build contains. The colour is then written
            // to whichever of _Color or _BaseColor that shader exposes.
            var shader = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                         ?? Shader.Find("Particles/Standard Unlit")
                         ?? Shader.Find("Unlit/Color");

            var material = new Material(shader);
            var green = new Color(0.35f, 1f, 0.55f, 0.9f);
            if (material.HasProperty("_Color"))
            {
                material.color = green;
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", green);
            }

            return material;
        }

        public void SetVisible(bool visible)
        {
            _visible = visible;
            // Before Awake has run, the flag is stored but no renderer is toggled.
            if (_line != null)
            {
                _line.enabled = visible;
            }
        }

        public void SetEndpoints(Vector3 barrelWorld, Vector3 targetWorld)
        {
            if (_line == null)
            {
                return;
            }

            _line.SetPosition(0, barrelWorld);
            _line.SetPosition(1, targetWorld);
        }

        public void SetBaseWidth(float width)
        {
            _baseWidth = Mathf.Max(0.02f, width);
            ApplyWidth(_baseWidth);
        }

        private void ApplyWidth(float width)
        {
            _line.startWidth = width;
            _line.endWidth = width * 0.72f;
        }

        private void Update()
        {
            if (!_visible)
            {
                return;
            }

            _pulsePhase += Time.deltaTime * PulseSpeed;
            // The sine pulse swings between 0.76 and 1.0 of the base width. For example, a 0.18
            // base swings from about 0.137 to 0.18 at the start.
            var pulse = 0.88f + 0.12f * Mathf.Sin(_pulsePhase);
            ApplyWidth(_baseWidth * pulse);
        }
    }
}
