using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    /// <summary>
    /// Manual flat collider attached to a city prefab (or any anchor) on the CLIENT
    /// only. Supplies a rigid floor slab beneath the anchor while the player is in a city.
    ///
    /// IDEMPOTENT setup on purpose. Every step here tolerates being called repeatedly:
    ///   - <see cref="EnsureSlab"/> looks for an existing "PlatformSlab" child first;
    ///     only creates one if missing. Re-firing keeps the same slab.
    ///   - GetComponent results are guarded against null.
    /// </summary>
    [DisallowMultipleComponent]
    public class CityPlatform : MonoBehaviour
    {
        public const float DefaultMargin = 15f;
        public const float DefaultThickness = 60f;

        [SerializeField] private float length = 150f;
        [SerializeField] private float width  = 120f;
        [SerializeField] private float thickness = 60f;

        private Transform _slab;
        private BoxCollider _box;
        private MeshRenderer _renderer;
        private bool _cityPresent;
        private bool _debugVisible;

        public float Length => length;
        public float Width => width;
        public float Thickness => thickness;
        public Transform CityAnchor => transform;

        // -------------------------------------------------------------
        // Factory
        // -------------------------------------------------------------

        public static CityPlatform Create(Transform parent, string name = "CityPlatform")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var platform = go.AddComponent<CityPlatform>();
            return platform;
        }

        private void Awake()
        {
            // The slab exists from the first frame, before any caller sizes it or toggles it.
            EnsureSlab();
        }

        // -------------------------------------------------------------
        // Slab management — find-or-create. Idempotent for repeated setup.
        // -------------------------------------------------------------

        private const string SlabName = "PlatformSlab";

        private void EnsureSlab()
        {
            // Once cached, later calls return at once, so repeated setup never creates a second
            // slab.
            if (_slab != null) return;

            // Reusing a child already named "PlatformSlab" keeps setup from stacking duplicate
            // cubes when the anchor already carries one.
            Transform existing = transform.Find(SlabName);
            GameObject slabGo = existing != null ? existing.gameObject : null;
            if (slabGo == null)
            {
                slabGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slabGo.name = SlabName;
            }

            _slab = slabGo.transform;
            // Parenting with worldPositionStays false keeps the new cube's local transform, so
            // ApplyDimensions alone decides where it sits.
            _slab.SetParent(transform, false);
            _box = slabGo.GetComponent<BoxCollider>();
            _renderer = slabGo.GetComponent<MeshRenderer>();

            if (_renderer != null)
            {
                // The primitive cube renders by default; it stays hidden until ApplyActivation
                // allows it, and it never casts or receives shadows.
                _renderer.enabled = false;
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
            }

            ApplyDimensions();
            // Activation is applied after the components are cached, so a slab created late still
            // matches the current city and debug flags.
            ApplyActivation();
        }

        /// <summary>
        /// Sizes the slab to span the supplied footprint extents with a margin.
        /// </summary>
        public void FitToFootprint(float footprintExtentX, float footprintExtentZ, float margin = 15f, float slabThickness = 60f)
        {
            // The margin is added on each side before doubling: extent 50 with margin 15 gives a
            // length of 130. The 1-unit floor keeps the scale positive on zero or negative input.
            length    = Mathf.Max(1f, (footprintExtentX + margin) * 2f);
            width     = Mathf.Max(1f, (footprintExtentZ + margin) * 2f);
            thickness = Mathf.Max(1f, slabThickness);

            EnsureSlab();
            ApplyDimensions();
        }

        /// <summary>
        /// Directly sets the slab dimensions.
        /// </summary>
        public void SetDimensions(float newLength, float newWidth, float newThickness)
        {
            length    = Mathf.Max(1f, newLength);
            width     = Mathf.Max(1f, newWidth);
            thickness = Mathf.Max(1f, newThickness);

            EnsureSlab();
            ApplyDimensions();
        }

        private void ApplyDimensions()
        {
            if (_slab == null) return;
            // Length scales X, thickness scales Y and width scales Z, matching FloorHalfExtents,
            // which reports X from length and Y from width.
            _slab.localScale    = new Vector3(length, thickness, width);
            // The slab's top face sits at the anchor's origin: a cube of height "thickness"
            // centred at -thickness/2 spans -thickness to 0, so with thickness 60 the floor
            // surface is at local y 0.
            _slab.localPosition = new Vector3(0f, -thickness * 0.5f, 0f);
            _slab.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Toggle the platform's collider + renderer based on whether the player is in a city.
        /// </summary>
        public void SetCityPresent(bool present)
        {
            _cityPresent = present;
            EnsureSlab();
            ApplyActivation();
        }

        /// <summary>
        /// Dev tooling: reveals the slab renderer while the city is present.
        /// Hidden by default so players never see it.
        /// </summary>
        public void SetDebugVisible(bool visible)
        {
            _debugVisible = visible;
            EnsureSlab();
            ApplyActivation();
        }

        private void ApplyActivation()
        {
            // The collider follows city presence alone. The renderer also needs the debug flag, so
            // a visible slab always has an active collider.
            if (_box != null) _box.enabled = _cityPresent;
            if (_renderer != null) _renderer.enabled = _cityPresent && _debugVisible;
        }

        /// <summary>
        /// X/Z half-extents of the slab.
        /// </summary>
        public Vector2 FloorHalfExtents => new Vector2(length * 0.5f, width * 0.5f);
    }
}
