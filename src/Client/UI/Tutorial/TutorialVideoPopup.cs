/*
 * Builds and drives a single HUD card that loops a muted video clip loaded from Resources. Below
 * the video, a bar shows either one subtitle line or a row of key chips that turn into a check
 * mark when done. Ensure creates or reuses the static instance and rebuilds the UI if its root is
 * gone. Show loads a clip and prepares the player; once preparation completes, a render texture
 * sized to the video is created and playback starts. The subtitle and the checklist share the bar,
 * and Hide and OnDestroy unhook player events and free the texture.
 */
using System.Collections.Generic;
using TMPro;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using VelteDor.Client.UI.Icons;

namespace VelteDor.Client.UI.Tutorial
{
    /// <summary>
    /// Compact HUD card that plays lesson video clips from Resources (top-edge on HUD).
    /// A bar below the video shows a subtitle or a checklist of keys with pending/completed icons.
    /// </summary>
    public class TutorialVideoPopup : MonoBehaviour
    {
        private const float PanelWidth = 420f;
        private const float PanelHeight = 236f;
        /// <summary>
        /// The bar sits 6 units above the panel bottom and is 34 high, so its top edge is at 40.
        /// That matches the video's bottom offset of 40.
        /// </summary>
        private const float SubtitleBarHeight = 34f;
        /// <summary>
        /// Also used as the subtitle's font size.
        /// </summary>
        private const float CheckIconSize = 14f;
        private const string CheckSvgPath = "FontAwesome/svg/solid/check-solid-full";
        /// <summary>
        /// The card's canvas overrides sorting with this order, so it draws above canvases that
        /// have a lower order.
        /// </summary>
        private const int SortOrder = 220;

        private static readonly Color SubtitleBarColor = new Color(0f, 0f, 0f, 0.72f);
        private static readonly Color KeyPendingColor = new Color(0.95f, 0.95f, 0.95f, 1f);
        private static readonly Color KeyDoneColor = new Color(0.35f, 0.92f, 0.45f, 1f);

        /// <summary>
        /// The instance shared by Ensure and DestroyInstance. OnDestroy clears it only when it
        /// still refers to the object being destroyed.
        /// </summary>
        private static TutorialVideoPopup _instance;

        /// <summary>
        /// One entry per chip, in display order. ClearKeyChips empties this list together with the
        /// "Key_" child objects.
        /// </summary>
        private readonly List<KeyChip> _keyChips = new List<KeyChip>();
        private Transform _hostCanvasTransform;
        private GameObject _root;
        private GameObject _checklistRoot;
        private RectTransform _panelRt;
        private VideoPlayer _player;
        private RenderTexture _renderTexture;
        private RawImage _videoImage;
        private TMP_FontAsset _font;
        private TextMeshProUGUI _subtitleLabel;

        /// <summary>
        /// KeyChip is a struct, so SetKeyCompleted must write its modified copy back into the list.
        /// </summary>
        private struct KeyChip
        {
            public GameKeybindAction Action;
            public TextMeshProUGUI Label;
            public GameObject CheckRoot;
            public SVGImage CheckImage;
        }

        /// <summary>
        /// With an existing instance, this updates the host canvas and rebuilds only if the root is
        /// gone. Otherwise it creates a host object under the given canvas and builds the UI there.
        /// </summary>
        public static TutorialVideoPopup Ensure(Transform hudCanvasTransform)
        {
            if (_instance != null)
            {
                _instance.EnsureUi(hudCanvasTransform);
                return _instance;
            }

            GameObject host = new GameObject("TutorialVideoPopup");
            host.transform.SetParent(hudCanvasTransform, false);
            _instance = host.AddComponent<TutorialVideoPopup>();
            _instance._hostCanvasTransform = hudCanvasTransform;
            _instance.Build();
            return _instance;
        }

        public static void DestroyInstance()
        {
            if (_instance == null)
                return;

            // The host is captured before the static field is cleared. Teardown runs first so the
            // root and render texture are released before the host is destroyed.
            GameObject host = _instance.gameObject;
            _instance.Teardown();
            _instance = null;
            if (host != null)
                Object.Destroy(host);
        }

        private void EnsureUi(Transform hudCanvasTransform)
        {
            _hostCanvasTransform = hudCanvasTransform;
            // The UI is rebuilt only when the root is gone. An existing root stays under its first
            // parent even if a different canvas is passed.
            if (_root != null)
                return;

            Teardown();
            Build();
        }

        private void Teardown()
        {
            Hide();
            if (_root != null)
            {
                Object.Destroy(_root);
                _root = null;
            }
        }

        private void Build()
        {
            // With no host canvas nothing is built and _root stays null, so Show returns early.
            if (_hostCanvasTransform == null)
                return;

            // Giving the card its own Canvas lets it set its own draw order inside the HUD. The
            // root is stretched to fill its parent.
            _root = new GameObject("TutorialVideoRoot", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            _root.transform.SetParent(_hostCanvasTransform, false);
            Canvas canvas = _root.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortOrder;
            RectTransform rootRt = _root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Win11RoundedGraphic));
            panel.transform.SetParent(_root.transform, false);
            _panelRt = panel.GetComponent<RectTransform>();
            ApplyPanelLayout(TutorialVideoLayout.TopEdge);
            Win11RoundedGraphic panelGraphic = panel.GetComponent<Win11RoundedGraphic>();
            panelGraphic.color = Win11WindowChrome.PanelBackgroundColor;
            panelGraphic.Radius = 8f;
            panelGraphic.BorderWidth = 1f;
            panelGraphic.BorderColor = Win11WindowChrome.BorderColor;
            panelGraphic.raycastTarget = false;

            GameObject video = new GameObject("Video", typeof(RectTransform), typeof(RawImage));
            video.transform.SetParent(panel.transform, false);
            RectTransform videoRt = video.GetComponent<RectTransform>();
            videoRt.anchorMin = Vector2.zero;
            videoRt.anchorMax = Vector2.one;
            // A 6-unit margin on the sides and top, and 40 at the bottom, leaves room for the bar
            // below the video.
            videoRt.offsetMin = new Vector2(6f, 40f);
            videoRt.offsetMax = new Vector2(-6f, -6f);
            _videoImage = video.GetComponent<RawImage>();
            _videoImage.raycastTarget = false;

            // If the font cannot be loaded, the labels keep TextMeshPro's default font.
            _font = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            BuildChecklistBar(panel.transform);

            // The player lives on the panel, loops with audio off, and renders into a texture that
            // is created only after preparation.
            _player = panel.AddComponent<VideoPlayer>();
            _player.playOnAwake = false;
            _player.isLooping = true;
            _player.renderMode = VideoRenderMode.RenderTexture;
            _player.waitForFirstFrame = true;
            _player.audioOutputMode = VideoAudioOutputMode.None;

            ServiceUIHelper.EnsureEventSystem();
            // The card is built hidden; Show activates it.
            _root.SetActive(false);
        }

        private void BuildChecklistBar(Transform panel)
        {
            _checklistRoot = new GameObject("KeyChecklist", typeof(RectTransform), typeof(Image));
            _checklistRoot.transform.SetParent(panel, false);
            RectTransform barRt = _checklistRoot.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(1f, 0f);
            barRt.pivot = new Vector2(0.5f, 0f);
            barRt.anchoredPosition = new Vector2(0f, 6f);
            // With stretched horizontal anchors, a width delta of -12 insets the bar 6 units on
            // each side, the same as the video's margins.
            barRt.sizeDelta = new Vector2(-12f, SubtitleBarHeight);
            Image barImage = _checklistRoot.GetComponent<Image>();
            barImage.color = SubtitleBarColor;
            barImage.raycastTarget = false;

            GameObject subtitle = new GameObject("Subtitle", typeof(RectTransform));
            subtitle.transform.SetParent(_checklistRoot.transform, false);
            RectTransform subtitleRt = subtitle.GetComponent<RectTransform>();
            subtitleRt.anchorMin = Vector2.zero;
            subtitleRt.anchorMax = Vector2.one;
            subtitleRt.offsetMin = new Vector2(8f, 0f);
            subtitleRt.offsetMax = new Vector2(-8f, 0f);
            _subtitleLabel = subtitle.AddComponent<TextMeshProUGUI>();
            _subtitleLabel.fontSize = CheckIconSize;
            _subtitleLabel.fontStyle = FontStyles.Bold;
            _subtitleLabel.alignment = TextAlignmentOptions.Center;
            _subtitleLabel.color = KeyPendingColor;
            _subtitleLabel.raycastTarget = false;
            if (_font != null)
                _subtitleLabel.font = _font;

            subtitle.SetActive(false);
            _checklistRoot.SetActive(false);
        }

        public void ShowSubtitle(string text)
        {
            // Chips are cleared first, so a subtitle replaces any checklist. Null or empty text
            // hides the whole bar.
            ClearKeyChips();
            if (_checklistRoot == null || _subtitleLabel == null)
                return;

            bool hasText = !string.IsNullOrEmpty(text);
            _subtitleLabel.text = hasText ? text : string.Empty;
            _subtitleLabel.gameObject.SetActive(hasText);
            _checklistRoot.SetActive(hasText);
        }

        public void HideSubtitle()
        {
            if (_subtitleLabel != null)
                _subtitleLabel.gameObject.SetActive(false);

            // The bar stays visible while chips exist, so hiding the subtitle alone does not hide
            // a checklist.
            if (_keyChips.Count == 0 && _checklistRoot != null)
                _checklistRoot.SetActive(false);
        }

        private void ClearKeyChips()
        {
            _keyChips.Clear();
            if (_checklistRoot == null)
                return;

            // Only children named with the "Key_" prefix are destroyed, so the Subtitle child
            // survives.
            for (int i = _checklistRoot.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = _checklistRoot.transform.GetChild(i);
                if (child.name.StartsWith("Key_", System.StringComparison.Ordinal))
                    Object.Destroy(child.gameObject);
            }
        }

        private static string FormatTutorialKeyLabel(GameKeybindAction action)
        {
            // Pitch and yaw show arrow glyphs. Every other action shows its currently bound key.
            switch (action)
            {
                case GameKeybindAction.PitchUp:
                    return "↑";
                case GameKeybindAction.PitchDown:
                    return "↓";
                case GameKeybindAction.YawLeft:
                    return "←";
                case GameKeybindAction.YawRight:
                    return "→";
                default:
                    return GameKeybinds.FormatKey(GameKeybinds.GetKey(action));
            }
        }

        public void ShowKeyChecklist(params GameKeybindAction[] actions)
        {
            // Existing chips and the subtitle are removed first. A null or empty array leaves the
            // bar hidden.
            HideKeyChecklist();
            if (_checklistRoot == null || actions == null || actions.Length == 0)
                return;

            float chipSpacing = 58f;
            // This centres the row of chips. For example, with 3 actions and spacing 58: startX =
            // -87 + 29 = -58, so the chips land at -58, 0 and 58.
            float startX = -(actions.Length * chipSpacing) * 0.5f + chipSpacing * 0.5f;
            for (int i = 0; i < actions.Length; i++)
            {
                GameKeybindAction action = actions[i];
                GameObject chip = new GameObject(string.Format("Key_{0}", action), typeof(RectTransform));
                chip.transform.SetParent(_checklistRoot.transform, false);
                RectTransform chipRt = chip.GetComponent<RectTransform>();
                Vector2 center = new Vector2(0.5f, 0.5f);
                chipRt.anchorMax = center;
                chipRt.anchorMin = center;
                chipRt.pivot = new Vector2(0.5f, 0.5f);
                // Each chip is 54 wide, 4 units less than the spacing, which leaves a 4-unit gap
                // between neighbours.
                chipRt.sizeDelta = new Vector2(chipSpacing - 4f, 28f);
                chipRt.anchoredPosition = new Vector2(startX + i * chipSpacing, 0f);

                GameObject check = new GameObject("Check", typeof(RectTransform), typeof(SVGImage));
                check.transform.SetParent(chip.transform, false);
                RectTransform checkRt = check.GetComponent<RectTransform>();
                // The check starts pinned top-left and hidden. SetKeyCompleted moves it to the
                // centre once the key is done.
                checkRt.anchorMin = new Vector2(0f, 1f);
                checkRt.anchorMax = new Vector2(0f, 1f);
                checkRt.pivot = new Vector2(0f, 1f);
                checkRt.sizeDelta = new Vector2(CheckIconSize, CheckIconSize);
                checkRt.anchoredPosition = new Vector2(4f, -4f);
                SVGImage checkImage = check.GetComponent<SVGImage>();
                FaSvgDisplay.Apply(checkImage, CheckSvgPath, KeyDoneColor, false);
                check.SetActive(false);

                GameObject labelGo = new GameObject("Label", typeof(RectTransform));
                labelGo.transform.SetParent(chip.transform, false);
                RectTransform labelRt = labelGo.GetComponent<RectTransform>();
                center = new Vector2(0.5f, 0.5f);
                labelRt.anchorMax = center;
                labelRt.anchorMin = center;
                labelRt.pivot = new Vector2(0.5f, 0.5f);
                labelRt.anchoredPosition = Vector2.zero;
                TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
                label.fontSize = 16f;
                label.fontStyle = FontStyles.Bold;
                label.alignment = TextAlignmentOptions.Center;
                label.raycastTarget = false;
                if (_font != null)
                    label.font = _font;

                // The chip is added before SetKeyCompleted so that the call finds it and sets its
                // label text and pending colour.
                _keyChips.Add(new KeyChip { Action = action, Label = label, CheckRoot = check, CheckImage = checkImage });
                SetKeyCompleted(action, false);
            }

            _checklistRoot.SetActive(true);
        }

        /// <summary>
        /// Only the first chip with a matching action changes; if none matches, nothing happens.
        /// Completing a key hides its label and shows a centred check; un-completing shows the
        /// label in the pending colour and hides the check.
        /// </summary>
        public void SetKeyCompleted(GameKeybindAction action, bool completed)
        {
            for (int i = 0; i < _keyChips.Count; i++)
            {
                KeyChip chip = _keyChips[i];
                if (chip.Action != action)
                    continue;

                string labelText = FormatTutorialKeyLabel(action);
                chip.Label.text = labelText;
                chip.Label.color = completed ? KeyDoneColor : KeyPendingColor;
                if (chip.Label != null)
                    chip.Label.gameObject.SetActive(!completed);

                if (chip.CheckRoot != null)
                {
                    chip.CheckRoot.SetActive(completed);
                    if (completed)
                    {
                        RectTransform checkRt = chip.CheckRoot.GetComponent<RectTransform>();
                        if (checkRt != null)
                        {
                            Vector2 center = new Vector2(0.5f, 0.5f);
                            checkRt.anchorMax = center;
                            checkRt.anchorMin = center;
                            checkRt.pivot = new Vector2(0.5f, 0.5f);
                            checkRt.anchoredPosition = Vector2.zero;
                        }
                    }
                }

                if (chip.CheckImage != null & completed)
                    FaSvgDisplay.Apply(chip.CheckImage, CheckSvgPath, KeyDoneColor, false);

                // Writes the changed struct copy back; without this the list keeps the old values.
                _keyChips[i] = chip;
                return;
            }
        }

        public void HideKeyChecklist()
        {
            ClearKeyChips();
            HideSubtitle();
        }

        private void ApplyPanelLayout(TutorialVideoLayout layout)
        {
            if (_panelRt == null)
                return;

            Vector2 anchor;
            // TopEdge pins the panel's top centre to the top centre of the root. Any other layout
            // centres the panel. Both use the same size.
            if (layout == TutorialVideoLayout.TopEdge)
            {
                anchor = new Vector2(0.5f, 1f);
                _panelRt.anchorMax = anchor;
                _panelRt.anchorMin = anchor;
                _panelRt.pivot = new Vector2(0.5f, 1f);
                _panelRt.anchoredPosition = Vector2.zero;
                _panelRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
                return;
            }

            anchor = new Vector2(0.5f, 0.5f);
            _panelRt.anchorMax = anchor;
            _panelRt.anchorMin = anchor;
            _panelRt.pivot = new Vector2(0.5f, 0.5f);
            _panelRt.anchoredPosition = Vector2.zero;
            _panelRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
        }

        public void Show(string resourcePath)
        {
            Show(resourcePath, TutorialVideoLayout.TopEdge);
        }

        public void Show(string resourcePath, TutorialVideoLayout layout)
        {
            // Rebuilds the UI if its root is gone. Then it stops any earlier clip, unhooks
            // callbacks and frees the old texture before loading.
            EnsureUi(_hostCanvasTransform);
            if (_root == null || _player == null)
                return;

            ApplyPanelLayout(layout);
            ClearPlayerCallbacks();
            ReleaseRenderTexture();
            _player.Stop();
            _player.clip = null;
            _player.url = string.Empty;

            VideoClip clip = Resources.Load<VideoClip>(resourcePath);
            // A missing clip logs a warning and returns without activating the card.
            if (clip == null)
            {
                Debug.LogWarning("[TutorialVideoPopup] Video clip not found at Resources/" + resourcePath);
                return;
            }

            _player.source = VideoSource.VideoClip;
            _player.clip = clip;
            // Handlers are attached before Prepare so completion is not missed. Clearing them
            // first prevents double subscription when Show is called repeatedly.
            _player.prepareCompleted += OnPrepareCompleted;
            _player.errorReceived += OnVideoError;
            _root.SetActive(true);
            // Moving the root to the last sibling makes it draw after the other children of the
            // host.
            _root.transform.SetAsLastSibling();
            _player.Prepare();
        }

        private void OnPrepareCompleted(VideoPlayer source)
        {
            // The handler removes itself, so it runs once per Show.
            source.prepareCompleted -= OnPrepareCompleted;
            source.audioOutputMode = VideoAudioOutputMode.None;
            // Clamped to at least 16 pixels, so a reported size of 0×0 becomes a 16×16 texture.
            int width = Mathf.Max(16, (int)source.width);
            int height = Mathf.Max(16, (int)source.height);
            ReleaseRenderTexture();
            _renderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _renderTexture.Create();
            source.targetTexture = _renderTexture;
            _videoImage.texture = _renderTexture;
            source.Play();
        }

        private void OnVideoError(VideoPlayer source, string message)
        {
            Debug.LogWarning("[TutorialVideoPopup] Video playback error: " + message);
        }

        /// <summary>
        /// Clears the checklist and subtitle, stops playback, detaches and frees the texture, and
        /// hides the root. The instance and its UI are kept for reuse.
        /// </summary>
        public void Hide()
        {
            HideKeyChecklist();
            ClearPlayerCallbacks();
            if (_player != null)
            {
                _player.Stop();
                _player.clip = null;
                _player.url = string.Empty;
            }

            if (_videoImage != null)
                _videoImage.texture = null;

            ReleaseRenderTexture();
            if (_root != null)
                _root.SetActive(false);
        }

        private void ClearPlayerCallbacks()
        {
            if (_player == null)
                return;

            _player.prepareCompleted -= OnPrepareCompleted;
            _player.errorReceived -= OnVideoError;
        }

        private void ReleaseRenderTexture()
        {
            if (_renderTexture == null)
                return;

            // The texture is detached from the player before it is released, so the player never
            // targets a destroyed texture.
            if (_player != null)
                _player.targetTexture = null;

            _renderTexture.Release();
            Object.Destroy(_renderTexture);
            _renderTexture = null;
        }

        private void OnDestroy()
        {
            // Runs when the host is destroyed by any path.
            ClearPlayerCallbacks();
            ReleaseRenderTexture();
            if (_instance == this)
                _instance = null;
        }
    }
}
