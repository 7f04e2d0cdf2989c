/*
 * Plays background music from per-state playlists once an object tagged Player exists, one track
 * at a time with a silent delay between tracks. MusicLoopCoroutine drives playback, while Update
 * measures player movement into _idleTimer; the two coordinate through _isWaitingForNextCycle, so
 * idle time counts only during the delay. SetMusicState stops the loop, fades the current clip out
 * and restarts the loop, and _isTransitioning makes that restarted loop fade its first track in.
 * While _isFading is set, settings changes leave the volume to the fade, which reads
 * EffectiveVolume every frame. Each state keeps its own track position across switches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VelteDor.Client.UI;

namespace VelteDor.Client.Gameplay
{
    public class SectorMusicController : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes enum fields by their integer value, so the explicit numbers keep saved
        /// initialState and playlist entries pointing at the same state.
        /// </summary>
        public enum MusicState
        {
            Calm = 0,
            Combat = 1,
            Tension = 2,
            Victory = 3,
        }

        [System.Serializable]
        public class MusicTrack
        {
            [Tooltip("Audio clip to play")]
            public AudioClip clip;
            /// <summary>
            /// Also divides the clip length when the loop works out how long to wait for a track to
            /// finish.
            /// </summary>
            [Tooltip("Playback speed (0.5 = half speed/slower, 1.0 = normal, 2.0 = double speed)")]
            [Range(0.25f, 2.0f)] public float pitch = 1.0f;
        }

        [System.Serializable]
        public class StatePlaylist
        {
            public MusicState state;
            /// <summary>
            /// A null or empty array leaves the state out of the lookup, so SetMusicState rejects
            /// it.
            /// </summary>
            public MusicTrack[] tracks;
        }

        [Header("Playlists")]
        [Tooltip("Multiple playlists for different music states")]
        [SerializeField] private StatePlaylist[] statePlaylists;

        [Tooltip("Initial music state on spawn")]
        [SerializeField] private MusicState initialState = MusicState.Calm;

        [SerializeField] [Range(0f, 1f)] private float volume = 0.5f;

        [Header("Timing")]
        [Tooltip("Seconds of silence between music loops")]
        [SerializeField] private float loopDelay = 10f;

        [Tooltip("Seconds of no movement after cycle ends before music stops")]
        [SerializeField] private float idleTimeout = 60f;

        [Header("Transition")]
        [Tooltip("Fade duration when switching states")]
        [SerializeField] private float fadeOutDuration = 2f;
        [SerializeField] private float fadeInDuration = 2f;

        // Configured volume scaled by the player's music level setting.
        private float EffectiveVolume => volume * GameSettings.MusicLevel01;

        private void OnEnable()
        {
            GameSettings.Changed += OnAudioSettingsChanged;
        }

        private void OnDisable()
        {
            GameSettings.Changed -= OnAudioSettingsChanged;
        }

        /// <summary>
        /// Applies a changed music level at once, except during a fade, which would overwrite it on
        /// its next frame anyway.
        /// </summary>
        private void OnAudioSettingsChanged()
        {
            if (_audioSource == null || _isFading)
            {
                return;
            }

            _audioSource.volume = EffectiveVolume;
        }

        private AudioSource _audioSource;
        /// <summary>
        /// Next track to play for each state. It is kept when switching away, so returning to a
        /// state continues where that state left off.
        /// </summary>
        private Dictionary<MusicState, int> _trackIndices = new Dictionary<MusicState, int>();
        private Dictionary<MusicState, MusicTrack[]> _playlistLookup = new Dictionary<MusicState, MusicTrack[]>();
        private Transform _playerTransform;
        private Vector3 _lastPlayerPosition;

        // Track state
        private float _idleTimer;
        /// <summary>
        /// True only during the delay after a track; Update adds to _idleTimer only while this is
        /// set.
        /// </summary>
        private bool _isWaitingForNextCycle;
        private Coroutine _musicLoopCoroutine;
        private bool _isFading;
        private MusicState _currentState;
        /// <summary>
        /// Set by SetMusicState and cleared once the next track's fade-in completes.
        /// </summary>
        private bool _isTransitioning;

        private void Start()
        {
            // Create AudioSource
            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.volume = EffectiveVolume;
            _audioSource.loop = false;
            _audioSource.playOnAwake = false;
            _audioSource.spatialBlend = 0f; // 2D sound (background)

            // Load all playlists
            foreach (var statePlaylist in statePlaylists)
            {
                // When two entries name the same state, the later one replaces the earlier.
                if (statePlaylist.tracks != null && statePlaylist.tracks.Length > 0)
                {
                    _playlistLookup[statePlaylist.state] = statePlaylist.tracks;
                    _trackIndices[statePlaylist.state] = 0;
                }
            }

            // With no usable playlist the component disables itself, so no coroutine is started.
            if (_playlistLookup.Count == 0)
            {
                Debug.LogError("[SectorMusicController] No playlists configured!");
                enabled = false;
                return;
            }

            // Set initial state
            _currentState = initialState;

            Debug.Log($"[SectorMusicController] Initialized. {_playlistLookup.Count} playlists, starting state: {_currentState}");
            StartCoroutine(WaitForPlayerAndStart());
        }

        private IEnumerator WaitForPlayerAndStart()
        {
            // Find player
            while (_playerTransform == null)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    _playerTransform = player.transform;
                    _lastPlayerPosition = _playerTransform.position;
                    Debug.Log("[SectorMusicController] Player found! Starting background music.");
                }
                else
                {
                    // Polls twice a second until a Player-tagged object appears.
                    yield return new WaitForSeconds(0.5f);
                }
            }

            // Start the music loop
            if (_musicLoopCoroutine == null)
                _musicLoopCoroutine = StartCoroutine(MusicLoopCoroutine());
        }

        private IEnumerator MusicLoopCoroutine()
        {
            while (true)
            {
                // Get current playlist
                if (!_playlistLookup.TryGetValue(_currentState, out var playlist))
                {
                    // Reached when the current state, such as initialState, has no usable
                    // playlist. The loop retries every second and plays nothing until
                    // SetMusicState picks a state that has one.
                    Debug.LogWarning($"[SectorMusicController] No playlist for state {_currentState}! Waiting...");
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                if (playlist.Length == 0)
                {
                    Debug.LogWarning($"[SectorMusicController] Playlist for {_currentState} is empty!");
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                int trackIndex = _trackIndices[_currentState];
                MusicTrack track = playlist[trackIndex];

                if (track.clip == null)
                {
                    Debug.LogWarning($"[SectorMusicController] Track {trackIndex} in {_currentState} has no clip! Skipping.");
                    // Yields one frame before retrying, so a playlist whose clips are all missing
                    // does not loop without ever returning control to the frame.
                    _trackIndices[_currentState] = (trackIndex + 1) % playlist.Length;
                    yield return null;
                    continue;
                }

                // Play the clip with its configured pitch
                _audioSource.clip = track.clip;
                _audioSource.pitch = track.pitch;
                // Play starts first; the fade then ramps the playing clip up from volume 0.
                _audioSource.Play();
                if (_isTransitioning)
                {
                    // Fade in only after a state switch.
                    yield return StartCoroutine(FadeIn());
                    // Cleared only after the fade, so later tracks in the same state start
                    // directly at full volume.
                    _isTransitioning = false;
                }
                else
                {
                    _audioSource.volume = EffectiveVolume;
                }
                _isWaitingForNextCycle = false;

                // Calculate actual duration considering pitch
                float actualDuration = track.clip.length / track.pitch;

                Debug.Log($"[SectorMusicController] [{_currentState}] Playing track {trackIndex + 1}/{playlist.Length}: {track.clip.name} (pitch: {track.pitch:F2})");

                // Wait for clip to finish
                yield return new WaitForSeconds(actualDuration);

                // Advance to the next track and start the idle window
                _trackIndices[_currentState] = (trackIndex + 1) % playlist.Length;
                // _idleTimer restarts here and grows only during this delay, so the idle pause can
                // trigger only when idleTimeout elapses without movement before loopDelay runs
                // out.
                _isWaitingForNextCycle = true;
                _idleTimer = 0f;

                Debug.Log($"[SectorMusicController] Track ended. Waiting {loopDelay}s...");

                // Wait between loops, checking for movement
                float elapsedDelay = 0f;
                while (elapsedDelay < loopDelay)
                {
                    yield return null;
                    elapsedDelay += Time.deltaTime;

                    // If idle timeout reached, wait for movement
                    if (_idleTimer >= idleTimeout)
                    {
                        Debug.Log("[SectorMusicController] Player idle. Music paused.");
                        // The track has already ended, so this holds back the next track rather
                        // than cutting sound. Breaking afterwards skips whatever delay is left.
                        yield return StartCoroutine(WaitForMovement());

                        // Player moved, resume with the next track
                        Debug.Log("[SectorMusicController] Player moved! Resuming.");
                        break;
                    }
                }

                // Stops Update from adding idle time while the next track plays.
                _isWaitingForNextCycle = false;
            }
        }

        private IEnumerator WaitForMovement()
        {
            while (true)
            {
                if (_playerTransform == null)
                {
                    // Player destroyed, reacquire
                    var player = GameObject.FindGameObjectWithTag("Player");
                    if (player != null)
                    {
                        _playerTransform = player.transform;
                        // A reacquired player is measured from its new position, so respawning
                        // somewhere else does not count as movement.
                        _lastPlayerPosition = _playerTransform.position;
                    }
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                // Check for movement
                if (Vector3.Distance(_playerTransform.position, _lastPlayerPosition) > 0.1f)
                {
                    _lastPlayerPosition = _playerTransform.position;
                    _idleTimer = 0f;
                    yield break; // Player moved, exit wait
                }

                yield return null;
            }
        }

        private IEnumerator FadeOut()
        {
            _isFading = true;
            // Starts from the current volume, so a fade that begins partway through a fade-in has
            // no jump. With fadeOutDuration 2 and start volume 0.5, the volume is 0.25 after one
            // second.
            float startVolume = _audioSource.volume;
            float elapsed = 0f;

            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                _audioSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / fadeOutDuration);
                yield return null;
            }

            _audioSource.volume = 0f;
            // Stopping the clip leaves IsPlaying false once the fade ends.
            _audioSource.Stop();
            _isFading = false;
        }

        private IEnumerator FadeIn()
        {
            _isFading = true;
            _audioSource.volume = 0f;
            float elapsed = 0f;

            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // The target is read every frame, so a music-level change during the fade is
                // followed.
                _audioSource.volume = Mathf.Lerp(0f, EffectiveVolume, elapsed / fadeInDuration);
                yield return null;
            }

            _audioSource.volume = EffectiveVolume;
            _isFading = false;
        }

        private void Update()
        {
            if (_playerTransform == null)
            {
                return;
            }

            // Track movement
            if (Vector3.Distance(_playerTransform.position, _lastPlayerPosition) > 0.1f)
            {
                _lastPlayerPosition = _playerTransform.position;
                _idleTimer = 0f;
            }
            else if (_isWaitingForNextCycle)
            {
                // Idle time builds up only between tracks and only while the player stays within
                // 0.1 units of the last recorded position.
                _idleTimer += Time.deltaTime;
            }
        }

        /// <summary>
        /// Switch to a different music state with crossfade
        /// Usage: musicController.SetMusicState(MusicState.Combat);
        /// </summary>
        public void SetMusicState(MusicState newState)
        {
            if (newState == _currentState)
                return;

            if (!_playlistLookup.ContainsKey(newState))
            {
                Debug.LogWarning($"[SectorMusicController] No playlist for state {newState}!");
                return;
            }

            Debug.Log($"[SectorMusicController] Switching state: {_currentState} → {newState}");
            _currentState = newState;
            // Makes the restarted loop fade its first track in instead of starting at full volume.
            _isTransitioning = true;

            // Stop current loop and restart with new state
            if (_musicLoopCoroutine != null)
            {
                // Stopping the loop abandons any delay in progress; the stored track index for the
                // old state is kept.
                StopCoroutine(_musicLoopCoroutine);
            }

            StartCoroutine(TransitionToNewState());
        }

        private IEnumerator TransitionToNewState()
        {
            // Fade out current music
            if (_audioSource.isPlaying)
            {
                // Between tracks the source is already stopped, so the switch skips the fade-out
                // and the new state starts at once.
                yield return StartCoroutine(FadeOut());
            }

            // Restart loop with new playlist
            if (_musicLoopCoroutine != null)
                StopCoroutine(_musicLoopCoroutine);
            // The new loop reads _currentState, so it begins at the stored track index of the new
            // state.
            _musicLoopCoroutine = StartCoroutine(MusicLoopCoroutine());
        }

        private void OnDestroy()
        {
            if (_musicLoopCoroutine != null)
            {
                StopCoroutine(_musicLoopCoroutine);
            }
        }

        /// <summary>
        /// Manually stop music (useful for debugging or special events)
        /// </summary>
        public void StopMusic()
        {
            if (_musicLoopCoroutine != null)
            {
                StopCoroutine(_musicLoopCoroutine);
                // Nulling the handle marks the loop as stopped; a later SetMusicState to a
                // different state starts it again through TransitionToNewState.
                _musicLoopCoroutine = null;
            }

            if (_audioSource != null && _audioSource.isPlaying)
            {
                _audioSource.Stop();
            }

            Debug.Log("[SectorMusicController] Music manually stopped.");
        }

        /// <summary>
        /// False during the silent delay between tracks as well as after StopMusic.
        /// </summary>
        public bool IsPlaying => _audioSource != null && _audioSource.isPlaying;
        public MusicState CurrentState => _currentState;
    }
}
