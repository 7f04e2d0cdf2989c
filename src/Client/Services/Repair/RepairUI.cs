/*
 * Shows one repair confirmation window built in code under a persistent host object. Accept sends
 * a repair request for the current service provider and disables both buttons until RepairClient
 * raises a response. A successful response closes the window, while a failed one re-enables the
 * buttons and shows the server error or a default text. HandleResponse is subscribed to
 * RepairClient.OnResponse only while the window exists, and both ClosePopup and OnDestroy remove
 * it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.Services.Repair
{
    /// <summary>
    /// Repair confirmation popup: Accept / Cancel buttons,
    /// waits for server response before closing.
    /// </summary>
    public class RepairUI : MonoBehaviour
    {
        private static readonly Color PanelColor = new Color(0.08f, 0.12f, 0.18f, 0.97f);

        private static RepairUI _instance;

        private GameObject _canvas;
        private GameObject _panel;
        private Button _acceptBtn;
        private Button _cancelBtn;
        private TMPro.TextMeshProUGUI _statusText;
        /// <summary>
        /// True from Accept until a response arrives or the window closes. It blocks repeat sends
        /// while a response is pending.
        /// </summary>
        private bool _waiting;

        /// <summary>
        /// True only while the window's canvas exists, not merely while the host object does.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null;

        /// <summary>
        /// Created on the first Show. The host object persists across scene loads, while the window
        /// is destroyed on each close.
        /// </summary>
        private static RepairUI Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("RepairUI");
                    _instance = go.AddComponent<RepairUI>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public static void Show() => Instance.OpenPopup();

        /// <summary>
        /// Does not create the host, so calling it before any Show does nothing.
        /// </summary>
        public static void Hide()
        {
            if (_instance != null)
                _instance.ClosePopup();
        }

        private void OpenPopup()
        {
            // Opening while the window is already open does nothing, so HandleResponse is never
            // subscribed twice.
            if (_canvas != null)
                return;

            _canvas = ServiceUIHelper.CreateCanvas("RepairCanvas");
            _canvas.transform.SetParent(transform);

            _panel = ServiceUIHelper.CreatePanel(_canvas.transform, "RepairPanel",
                new Vector2(400, 180), PanelColor);
            ServiceUIHelper.CreateWindowChrome(_panel, "REPAIR", ServiceUIHelper.AccentColor,
                ClosePopup);

            var message = ServiceUIHelper.CreateText(_panel.transform,
                Loc.Get("repair.confirm_message").Replace("{credits}", "1"), 22, Color.white);
            message.alignment = TMPro.TextAlignmentOptions.Center;
            var msgRt = message.rectTransform;
            // The message fills the band from 28% to 82% of panel height, with 16 px side margins
            // and 36 px kept free at the top. The status text takes the 12% to 28% band just below
            // it.
            msgRt.anchorMin = new Vector2(0, 0.28f);
            msgRt.anchorMax = new Vector2(1, 0.82f);
            msgRt.offsetMin = new Vector2(16, 0);
            msgRt.offsetMax = new Vector2(-16, -36);

            _statusText = ServiceUIHelper.CreateText(_panel.transform, string.Empty, 16,
                new Color(1f, 0.4f, 0.4f, 1f));
            _statusText.alignment = TMPro.TextAlignmentOptions.Center;
            var statusRt = _statusText.rectTransform;
            statusRt.anchorMin = new Vector2(0, 0.12f);
            statusRt.anchorMax = new Vector2(1, 0.28f);
            statusRt.offsetMin = new Vector2(16, 0);
            statusRt.offsetMax = new Vector2(-16, 0);

            _acceptBtn = ServiceUIHelper.CreateButton(_panel.transform, "AcceptBtn",
                Loc.Get("common.accept"), new Vector2(130, 34), OnAccept);
            var acceptRt = _acceptBtn.GetComponent<RectTransform>();
            // Each button is anchored 6% up and 18% (Accept) or 82% (Cancel) across, then shifted
            // 65 px inward and 20 px up. On the 400 px panel, Accept's pivot sits at 72 + 65 = 137
            // px and Cancel's at 328 − 65 = 263 px.
            acceptRt.anchorMin = new Vector2(0.18f, 0.06f);
            acceptRt.anchorMax = new Vector2(0.18f, 0.06f);
            acceptRt.anchoredPosition = new Vector2(65f, 20f);

            _cancelBtn = ServiceUIHelper.CreateButton(_panel.transform, "CancelBtn",
                Loc.Get("common.cancel"), new Vector2(130, 34), ClosePopup);
            var cancelRt = _cancelBtn.GetComponent<RectTransform>();
            cancelRt.anchorMin = new Vector2(0.82f, 0.06f);
            cancelRt.anchorMax = new Vector2(0.82f, 0.06f);
            cancelRt.anchoredPosition = new Vector2(-65f, 20f);

            // Subscribed when the window opens, so the handler is in place before Accept can send
            // anything.
            RepairClient.EnsureSubscribed();
            RepairClient.OnResponse += HandleResponse;

            ServiceUIHelper.NotifyWindowOpened(_canvas);
        }

        private void ClosePopup()
        {
            // Unsubscribed before the canvas check, so the handler is detached even when no window
            // exists.
            RepairClient.OnResponse -= HandleResponse;
            _waiting = false;
            if (_canvas == null)
                return;
            ServiceUIHelper.NotifyWindowClosed(_canvas);
            Destroy(_canvas);
            _canvas = null;
            _panel = null;
            _acceptBtn = null;
            _cancelBtn = null;
            _statusText = null;
        }

        private void OnAccept()
        {
            // Repeated clicks are ignored while a request is pending.
            if (_waiting)
                return;
            _waiting = true;
            SetButtonsInteractable(false);
            if (_statusText != null)
                _statusText.text = string.Empty;

            var inv = InventoryManager.Instance;
            // A missing InventoryManager or provider id is sent as an empty string.
            var spId = (inv != null ? inv.CurrentServiceProviderId : null) ?? string.Empty;
            RepairClient.SendRepairRequest(spId);
        }

        private void HandleResponse(RepairResponsePacket response)
        {
            // Any response clears _waiting. On failure the window stays open with its buttons
            // enabled again, so Accept can be pressed again or the window cancelled.
            _waiting = false;
            if (response.Success)
            {
                ClosePopup();
                return;
            }

            SetButtonsInteractable(true);
            if (_statusText != null)
                _statusText.text = string.IsNullOrEmpty(response.Error)
                    ? "Repair failed."
                    : response.Error;
        }

        private void SetButtonsInteractable(bool value)
        {
            if (_acceptBtn != null)
                _acceptBtn.interactable = value;
            if (_cancelBtn != null)
                _cancelBtn.interactable = value;
        }

        /// <summary>
        /// Detaches from the static event so RepairClient no longer calls into a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            RepairClient.OnResponse -= HandleResponse;
        }
    }
}
