using UnityEngine;
using VelteDor.Client.Gameplay;

namespace VelteDor.Client.VFX
{
    /// <summary>
    /// Exhaust smoke left along the craft's path during a missile (seeking or
    /// unguided) flight. Attach when the rocket VFX is built for a missile type with a
    /// smokeTrail flag (<c>RocketController.DeployTypeProfile.smokeTrail</c>)
    /// and it is not a burning cruise missile. The effect is world-space, so
    /// the trail marks where the craft flew even after it is gone.
    ///
    /// Self-contained: the ParticleSystem, its material and its renderer are all
    /// built in code, so there is nothing to wire up in the inspector.
    /// </summary>
    public class RocketSmokeTrail : MonoBehaviour
    {
        /// <summary>
        /// The transform being followed. Once it becomes null the trail stops emitting and waits
        /// for its puffs to fade out.
        /// </summary>
        private Transform _follow;

        private ParticleSystem _ps;
        private ParticleSystem.Particle[] _buffer;

        // Puffs are instanced along the path rather than at one emitter, so a
        // fast craft leaves a continuous column instead of a dotted line.
        private Vector3 _lastEmitPos;

        private bool _hasLastEmitPos;
        /// <summary>
        /// Fraction of a puff carried over between frames. At 40 per second and 60 fps that is
        /// about 0.67 per frame, so a puff comes out on roughly two of every three frames.
        /// </summary>
        private float _emitDebt;

        [Header("Lifetime")]
        [Tooltip("Seconds a puff of smoke lives. This is also how long the trail lingers after the rocket dies.")]
        [SerializeField] private float smokeLifetime = 5f;

        [Header("Emission")]
        [Tooltip("Puffs emitted per second of flight.")]
        [SerializeField] private float puffsPerSecond = 40f;

        [Tooltip("Max puffs alive at once. Caps the cost of a long-range rocket.")]
        [SerializeField] private int maxPuffs = 300;

        [Header("Appearance")]
        [Tooltip("Smoke colour. Dark grey - this is exhaust, not a muzzle flash.")]
        [SerializeField] private Color smokeColor = new Color(0.22f, 0.22f, 0.24f, 1f);

        [Tooltip("Peak opacity of a puff, reached just after it is born.")]
        [Range(0f, 1f)]
        [SerializeField] private float peakAlpha = 0.55f;

        [Tooltip("Puff size at birth.")]
        [SerializeField] private float startSize = 0.30f;

        [Tooltip("Puff size at the end of its life. Smoke expands as it disperses.")]
        [SerializeField] private float endSize = 1.75f;

        [Tooltip("Random sideways drift given to each puff, so the trail billows instead of being a straight line.")]
        [SerializeField] private float spreadSpeed = 0.7f;

        /// <summary>Attaches a smoke trail that follows <paramref name="rocket"/>.</summary>
        public static RocketSmokeTrail Attach(Transform rocket)
        {
            if (rocket == null)
            {
                return null;
            }

            // The trail is not parented to the rocket, so it outlives the rocket and stays where
            // the rocket flew.
            var go = new GameObject("RocketSmokeTrail")
            {
                transform = { position = rocket.position }
            };

            var trail = go.AddComponent<RocketSmokeTrail>();
            trail._follow = rocket;
            return trail;
        }

        private void Awake()
        {
            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is fetched
            // below.
            _ps = gameObject.AddComponent<ParticleSystem>();
            ConfigureParticleSystem();

            var mat = ParticleTextures.CreateParticleMaterial(ParticleTextures.SoftDust());
            var rend = GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                if (mat != null)
                {
                    rend.material = mat;
                }

                ParticleTextures.ConfigureUnlitRenderer(rend);
            }

            // The buffer has one slot more than the particle cap, so GetParticles never needs more
            // room than this.
            _buffer = new ParticleSystem.Particle[maxPuffs + 1];
            _ps.Play();
        }

        private void ConfigureParticleSystem()
        {
            var main = _ps.main;
            main.loop = true;
            main.playOnAwake = false;

            // World space, so a puff stays exactly where the craft shed it.
            // In Local space every puff would ride the rocket and spin/roll
            // with it, which reads as smoke clinging to the missile.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Puffs beyond maxPuffs are not emitted, so a long flight keeps only up to 300 puffs
            // alive.
            main.maxParticles = maxPuffs;
            main.startLifetime = smokeLifetime;
            main.startSpeed = 0f;

            // Size and colour are per-puff animated in AgeParticles rather than
            // from a curve, so both can be driven off a single age fraction.
            main.startSize = startSize;
            main.gravityModifier = 0f;

            // Particles are injected manually through Emit(EmitParams).
            var emission = _ps.emission;
            // With emission and every over-lifetime module turned off, only EmitAlongPath adds
            // particles and only AgeParticles changes them.
            emission.enabled = false;

            var shape = _ps.shape;
            shape.enabled = false;

            var velocity = _ps.velocityOverLifetime;
            velocity.enabled = false;

            var limitVelocity = _ps.limitVelocityOverLifetime;
            limitVelocity.enabled = false;

            var inheritVelocity = _ps.inheritVelocity;
            inheritVelocity.enabled = false;

            var force = _ps.forceOverLifetime;
            force.enabled = false;

            var color = _ps.colorOverLifetime;
            color.enabled = false;

            var size = _ps.sizeOverLifetime;
            size.enabled = false;

            var rotation = _ps.rotationOverLifetime;
            rotation.enabled = false;

            var noise = _ps.noise;
            noise.enabled = false;
        }

        private void LateUpdate()
        {
            // Emits first and then ages, so puffs born this frame get their starting alpha and
            // size straight away.
            if (_follow != null)
            {
                transform.position = _follow.position;
                EmitAlongPath(_follow.position);
            }
            else if (_ps.particleCount == 0)
            {
                // Rocket is gone and its last puff has faded: self-destruct.
                Destroy(gameObject);
                return;
            }

            AgeParticles();
        }

        /// <summary>
        /// Drops puffs evenly along the segment the craft just covered, so a
        /// fast-moving rocket leaves a continuous column instead of dots.
        /// </summary>
        private void EmitAlongPath(Vector3 currentPos)
        {
            if (!_hasLastEmitPos)
            {
                // On the first frame the segment has zero length, so any puffs owed all land on
                // the rocket's current position.
                _lastEmitPos = currentPos;
                _hasLastEmitPos = true;
            }

            _emitDebt += puffsPerSecond * Time.deltaTime;
            var count = Mathf.FloorToInt(_emitDebt);

            if (count <= 0)
            {
                // Not a whole puff owed yet: keep banking the fraction.
                _lastEmitPos = currentPos;
                return;
            }

            _emitDebt -= count;

            var p = new ParticleSystem.EmitParams();
            for (var i = 0; i < count; i++)
            {
                // t goes from 1/count up to 1, so puffs land along the segment without doubling up
                // on the previous end point. For count 2, they land at the midpoint and at
                // currentPos.
                var t = (i + 1f) / count;
                var pos = Vector3.Lerp(_lastEmitPos, currentPos, t);
                p.position = pos;
                p.startLifetime = smokeLifetime;
                p.startSize = startSize;
                p.startColor = WithAlpha(smokeColor, peakAlpha);

                // Tiny radial kick so the trail spreads with distance from the
                // path rather than lying flat on the missile's exact line.
                p.velocity = Random.onUnitSphere * (spreadSpeed * Random.value);
                _ps.Emit(p, 1);
            }

            _lastEmitPos = currentPos;
        }

        /// <summary>Fades and expands every live puff using its normalised age.</summary>
        private void AgeParticles()
        {
            var count = _ps.GetParticles(_buffer);
            if (count == 0)
            {
                return;
            }

            for (var i = 0; i < count; i++)
            {
                var life = _buffer[i].startLifetime;
                if (life <= 0f)
                {
                    continue;
                }

                // Age fraction: 0 at birth and 1 at death. For example, 1 s left of a 5 s life
                // gives 0.8.
                var norm = Mathf.Clamp01(1f - _buffer[i].remainingLifetime / life);

                // Quick rise to opacity, then a decay back to zero.
                var alpha = norm < 0.08f
                    ? Mathf.InverseLerp(0f, 0.08f, norm)
                    : 1f - Mathf.InverseLerp(0.08f, 1f, norm);
                alpha = peakAlpha * alpha * alpha;

                _buffer[i].startColor = WithAlpha(smokeColor, alpha);
                // Size grows linearly with age. At the defaults, half way through its life a puff
                // is about 1.03.
                _buffer[i].startSize = Mathf.Lerp(startSize, endSize, norm);
            }

            _ps.SetParticles(_buffer, count);
        }

        private static Color WithAlpha(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }
    }
}
