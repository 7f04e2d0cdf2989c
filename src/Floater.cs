/*
 * Spins an object at rotationVelocity degrees per second, rotating the transform in Update or, if
 * it has a Rigidbody, calling MoveRotation in FixedUpdate. Start fixes the spin axis and speed,
 * optionally randomized or derived from scale. With gating on, it stays still until a collision,
 * trigger or NotifyInteraction activates it; Update then ramps a factor over spinUpSeconds that
 * scales both paths.
 */
using UnityEngine;

public class Floater : MonoBehaviour
{
    // ================= Rotation Settings =================
    [Tooltip("Rotation speed in degrees/sec for each axis")]
    public Vector3 rotationVelocity = new Vector3(0, 10, 0);
    [Tooltip("If true, randomized velocity is applied on Start")]
    public bool randomizeOnStart = false;

    [Header("Random Settings")]
    public float minRandomSpeed = 1f;
    public float maxRandomSpeed = 10f;

    [Tooltip("Asteroid mode: the spin MAGNITUDE is derived from the object's uniform scale " +
             "(SpeedAtLargestScale / sizeRatio^SizeFalloffExponent) so a big rock's apparent " +
             "surface motion stays readable. Only the axis is randomized. Leave off for UI spinners.")]
    public bool scaleSpeedWithSize = false;

    /// <summary>
    /// These static tuning values are shared by every Floater rather than set per object, so
    /// changing one affects each later size calibration.
    /// </summary>
    public static float SpeedAtLargestScale = 1f;
    public static float SizeFalloffExponent = 1f;
    public static float SizeSpeedVariation = 0.35f;
    public const float LargestAsteroidVisualScale = 50f;
    [Tooltip("Seconds to ease from still to full spin speed after the first interaction.")]
    public float spinUpSeconds = 8f;

    [Header("Interaction Gating")]
    [Tooltip("Start perfectly still and only begin spinning once something interacts with this object " +
             "(collision, or a Floater.NotifyInteraction call from mining/weapon code).")]
    public bool spinOnlyAfterInteraction = false;

    // ================= Internals =================
    private Rigidbody _rb;
    private bool _loggedOnce = false;
    private bool _calibrated = false;
    private Vector3 _spinAxis = Vector3.up;
    private float _variation = 1f;
    private bool _activated = false;
    private float _spinFactor = 1f;

    public bool SpinActivated => _activated;
    public float SpinFactor => _spinFactor;
    /// <summary>
    /// SmoothStep eases the linear ramp, so halfway through spin-up the factor is still 0.5, but
    /// motion starts and ends gently.
    /// </summary>
    public float EasedSpinFactor => _spinFactor >= 1f
        ? 1f
        : Mathf.SmoothStep(0f, 1f, _spinFactor);

    // ================= Lifecycle =================
    void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        Collider col = GetComponent<Collider>();
        bool hasRb = _rb != null;
        bool hasCol = col != null;
        Debug.Log($"[Floater] {name} Awake: rb={(hasRb ? (_rb.isKinematic ? "kinematic" : "dynamic") : "NONE")}, " +
                  $"collider={(hasCol ? col.GetType().Name : "NONE")}, colliderEnabled={(hasCol ? col.enabled.ToString() : "n/a")}, " +
                  $"isTrigger={(hasCol ? col.isTrigger.ToString() : "n/a")}, " +
                  $"layer={LayerMask.LayerToName(gameObject.layer)}({gameObject.layer})");
    }

    void Start()
    {
        if (randomizeOnStart)
        {
            // Randomly choose axis of rotation
            _spinAxis = Random.onUnitSphere;

            // Randomize speed within min/max range
            float randomSpeed = Random.Range(Mathf.Min(minRandomSpeed, maxRandomSpeed), maxRandomSpeed);
            rotationVelocity = _spinAxis * randomSpeed;
        }
        else if (rotationVelocity.sqrMagnitude > 1e-6f)
        {
            _spinAxis = rotationVelocity.normalized;
        }

        // With the default variation of 0.35 this multiplier falls between 0.65 and 1.35; only
        // size calibration uses it.
        _variation = 1f + Random.Range(-SizeSpeedVariation, SizeSpeedVariation);

        if (scaleSpeedWithSize)
        {
            ApplySizeCalibration();
        }
        else if (rotationVelocity.sqrMagnitude < 0.01f)
        {
            // This fallback to 10 degrees per second about up applies only outside size mode, when
            // the velocity is near zero.
            rotationVelocity = new Vector3(0, 10, 0);
            _spinAxis = Vector3.up;
        }

        // Without gating the spin starts at full speed; with it the factor stays 0 until
        // ActivateSpin.
        _activated = !spinOnlyAfterInteraction;
        _spinFactor = _activated ? 1f : 0f;
    }

    public void ApplySizeCalibration()
    {
        if (!scaleSpeedWithSize) return;

        float uniformScale = Mathf.Abs(transform.localScale.x);
        // A near-zero scale is treated as 1 so the division below stays finite.
        if (uniformScale < 0.0001f) uniformScale = 1f;

        float sizeRatio = LargestAsteroidVisualScale / uniformScale;
        // Only localScale.x is read. Example: scale 10 gives sizeRatio 5, so with the default
        // speed, exponent 1 and variation 1 the spin is 5 degrees per second; at scale 50 it is 1.
        float magnitude = SpeedAtLargestScale * Mathf.Pow(sizeRatio, SizeFalloffExponent) * _variation;

        if (_spinAxis.sqrMagnitude < 1e-6f) _spinAxis = Vector3.up;
        rotationVelocity = _spinAxis.normalized * magnitude;
        _calibrated = true;
    }

    // ================= Interaction Gating =================
    public void ActivateSpin()
    {
        if (_activated) return;
        _activated = true;
    }

    /// <summary>
    /// Looks for a Floater on the hit transform or its parents, then on the root object; a null hit
    /// or no Floater found does nothing.
    /// </summary>
    public static void NotifyInteraction(Transform hit)
    {
        if (hit == null) return;
        Floater f = hit.GetComponentInParent<Floater>();
        if (f == null && hit.root != null)
            f = hit.root.GetComponent<Floater>();
        f?.ActivateSpin();
    }

    void OnCollisionEnter(Collision collision)
    {
        ActivateSpin();
    }

    void OnTriggerEnter(Collider other)
    {
        ActivateSpin();
    }

    void Update()
    {
        // The ramp advances only here, so the Rigidbody path in FixedUpdate reads whatever factor
        // Update last set.
        AdvanceSpinUp(Time.deltaTime);

        // Only rotate here if this object isn't a physics body — a Rigidbody gets its
        // rotation via MoveRotation in FixedUpdate instead (see below).
        if (_rb == null)
        {
            transform.Rotate(rotationVelocity * EasedSpinFactor * Time.deltaTime, Space.Self);
        }
    }

    private void AdvanceSpinUp(float dt)
    {
        if (!_activated)
        {
            _spinFactor = 0f;
            return;
        }

        if (_spinFactor >= 1f) return;

        // A near-zero spinUpSeconds skips the ramp and avoids dividing by it.
        if (spinUpSeconds <= 0.001f)
        {
            _spinFactor = 1f;
            return;
        }
        // At 60 frames per second and 8 seconds, each frame adds about 0.0021, reaching 1 after
        // 480 frames.
        _spinFactor = Mathf.Clamp01(_spinFactor + (dt / spinUpSeconds));
    }

    void FixedUpdate()
    {
        // Physics-based path: if this object has a Rigidbody (e.g. asteroids), rotate via the
        // rigidbody itself each fixed step.
        if (_rb != null)
        {
            // Nothing is applied while the factor is 0, which also delays the one-time log until
            // spinning begins.
            if (_spinFactor <= 0f) return;

            _rb.MoveRotation(_rb.rotation
                * Quaternion.Euler(rotationVelocity * EasedSpinFactor * Time.fixedDeltaTime));

            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Debug.Log($"[Floater] {name} FixedUpdate confirmed running via MoveRotation, " +
                          $"rotationVelocity={rotationVelocity} (calibrated={_calibrated}, scale={transform.localScale.x:0.##})");
            }
        }
    }
}
