/*
 * Keeps one overlay alive across scene loads and builds its canvas lazily. EnsureExists creates
 * the host object, and Awake claims Instance. The first Show builds the canvas, then each Show
 * rewrites the station line, clears the status line and activates it. Hide lowers the awaiting
 * flag whether or not the canvas was ever built. The button handler writes a status line and
 * forwards the press to the event's subscribers. Nothing in this class calls Hide, so the overlay
 * stays up until some caller of Show or Hide ends it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Full-screen "ship destroyed" overlay shown when the local ship dies. Its Reconstruct button
    /// raises <see cref="OnReconstructClicked"/> (NetClient sends the respawn request); the overlay
    /// stays up, and ship input stays blocked, until the server's reconstruct ack hides it.
    /// </summary>
    public class DestroyedOverlayUI : MonoBehaviour
    {
        /// <summary>Above the HUD and the managed windows.</summary>
        private const int SortingOrder = 980;

        /// <summary>
        /// Set in Awake by the first component; OnDestroy clears it only while it still points at
        /// that same component.
        /// </summary>
        public static DestroyedOverlayUI Instance { get; private set; }

        /// <summary>Raised each time the Reconstruct button is pressed.</summary>
        public event Action OnReconstructClicked;

        /// <summary>True from <see cref="Show"/> until <see cref="Hide"/>: the ship is gone and waits for its reconstruct.</summary>
        public bool IsAwaitingReconstruct { get; private set; }

        private GameObject _canvas;
        private TextMeshProUGUI _stationText;
        private TextMeshProUGUI _statusText;

        /// <summary>
        /// Does nothing when an instance exists. Otherwise it creates a host marked
        /// DontDestroyOnLoad. AddComponent runs Awake at once, and Awake sets Instance.
        /// </summary>
        public static void EnsureExists()
        {
            if (Instance != null) return;
            var go = new GameObject("DestroyedOverlayUI");
            DontDestroyOnLoad(go);
            go.AddComponent<DestroyedOverlayUI>();
        }

        private void Awake()
        {
            // Any later component removes its whole GameObject, so at most one overlay keeps
            // handling Show and Hide.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// The first call builds the canvas, so the text fields exist before they are written. A
        /// null, empty or whitespace name falls back to the generic sentence. For example, "Alpha"
        /// gives "Your ship will be rebuilt at Alpha.".
        /// </summary>
        public void Show(string stationName)
        {
            if (_canvas == null)
                Build();

            IsAwaitingReconstruct = true;
            _stationText.text = string.IsNullOrWhiteSpace(stationName)
                ? "Your ship will be rebuilt at your last docking station."
                : $"Your ship will be rebuilt at {stationName}.";
            // Clears the "Reconstructing…" text that a press during an earlier destruction left
            // behind.
            _statusText.text = string.Empty;
            _canvas.SetActive(true);
            Debug.Log($"[DestroyedOverlayUI] Shown (station: {stationName})");
        }

        /// <summary>
        /// Can run before any Show; then only the flag is reset, because there is no canvas to hide
        /// yet.
        /// </summary>
        public void Hide()
        {
            IsAwaitingReconstruct = false;
            if (_canvas != null)
                _canvas.SetActive(false);
        }

        private void Build()
        {
            ServiceUIHelper.EnsureEventSystem();
            _canvas = ServiceUIHelper.CreateCanvas("DestroyedOverlayCanvas");
            _canvas.transform.SetParent(transform, false);
            // Set after creation. Order 980 draws this canvas above lower-ordered overlays such as
            // the crosshair (80) and the vitals cards (85).
            _canvas.GetComponent<Canvas>().sortingOrder = SortingOrder;

            // The backdrop covers the whole screen and takes every click behind it.
            GameObject backdrop = ServiceUIHelper.CreatePanel(_canvas.transform, "Backdrop", Vector2.zero, new Color(0.18f, 0f, 0f, 0.72f));
            RectTransform backdropRect = backdrop.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with zero offsets stretch the backdrop over the whole canvas,
            // whatever size CreatePanel was given.
            backdropRect.anchorMin = Vector2.zero;
            backdropRect.anchorMax = Vector2.one;
            backdropRect.offsetMin = Vector2.zero;
            backdropRect.offsetMax = Vector2.zero;

            TextMeshProUGUI title = ServiceUIHelper.CreateText(backdrop.transform, "SHIP DESTROYED", 48, new Color(1f, 0.35f, 0.3f, 1f));
            title.gameObject.name = "Title";
            title.fontStyle = FontStyles.Bold;
            title.alignment = TextAlignmentOptions.Center;
            // All four elements are offset from the screen centre: the title 110 up, the station
            // text 40 up, the button 40 down and the status 100 down.
            PlaceCentered(title.rectTransform, new Vector2(0f, 110f), new Vector2(900f, 70f));

            _stationText = ServiceUIHelper.CreateText(backdrop.transform, string.Empty, 20, Color.white);
            _stationText.gameObject.name = "Station";
            _stationText.alignment = TextAlignmentOptions.Center;
            _stationText.textWrappingMode = TextWrappingModes.Normal;
            PlaceCentered(_stationText.rectTransform, new Vector2(0f, 40f), new Vector2(800f, 60f));

            Button reconstruct = ServiceUIHelper.CreateButton(backdrop.transform, "ReconstructButton", "Reconstruct",
                new Vector2(220f, 48f), OnReconstructPressed);
            PlaceCentered(reconstruct.GetComponent<RectTransform>(), new Vector2(0f, -40f), new Vector2(220f, 48f));
            reconstruct.GetComponent<Image>().color = new Color(0.65f, 0.2f, 0.16f, 1f);

            _statusText = ServiceUIHelper.CreateText(backdrop.transform, string.Empty, 16, new Color(0.85f, 0.85f, 0.85f, 1f));
            _statusText.gameObject.name = "Status";
            _statusText.alignment = TextAlignmentOptions.Center;
            PlaceCentered(_statusText.rectTransform, new Vector2(0f, -100f), new Vector2(800f, 30f));

            // Built inactive; only Show turns it on.
            _canvas.SetActive(false);
        }

        /// <summary>
        /// The status text is written before the event fires, so it appears even with no
        /// subscriber; in that case the null-conditional skips the invoke.
        /// </summary>
        private void OnReconstructPressed()
        {
            // Presses while a request is pending are collapsed by NetClient, so the button stays live.
            _statusText.text = "Reconstructing…";
            OnReconstructClicked?.Invoke();
        }

        /// <summary>
        /// Anchors and pivot both sit at the parent's centre, so position is the offset of the
        /// rect's centre from the parent's centre, and size is its full width and height.
        /// </summary>
        private static void PlaceCentered(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
