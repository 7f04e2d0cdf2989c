/*
 * Builds a GM panel that lists the spawn triggers fetched from the server and shows an ON/OFF
 * label for each one. The constructor subscribes to catalog responses and to SpawnTriggerState
 * changes, then builds the panel hidden. OnTabShown asks for the catalog again. A successful
 * response replaces the stored triggers, rebuilds one card per trigger and records each card's
 * state label under its trigger id. RefreshIndicators repaints those labels from SpawnTriggerState
 * when the state changes, after each load, and from TickUi at most every half second.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.UI.Localization;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// GM tab: lists spawn triggers with a client-local ON/OFF feedback light.
    /// ON/OFF is visual feedback only and lingers for a while after a trigger fires (see SpawnTriggerState).
    /// </summary>
    public sealed class GmSpawnTriggersTab
    {
        private readonly Transform _parent;
        private readonly Action<string> _setStatus;
        private GameObject _listContent;
        private readonly List<SpawnTriggerCatalogEntryDto> _triggers = new List<SpawnTriggerCatalogEntryDto>();
        /// <summary>
        /// Maps TriggerId to that card's state label, ignoring case. If two triggers share an id,
        /// the later card's label replaces the earlier one, so only the later label is repainted.
        /// </summary>
        private readonly Dictionary<string, TextMeshProUGUI> _stateLabels =
            new Dictionary<string, TextMeshProUGUI>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the Time.time threshold for the next TickUi repaint. It starts at 0, so the first
        /// TickUi call always repaints.
        /// </summary>
        private float _nextUiRefresh;

        public GameObject Panel { get; private set; }

        public GmSpawnTriggersTab(Transform parent, Action<string> setStatus)
        {
            _parent = parent;
            _setStatus = setStatus;
            // Removing the handler before adding it keeps this instance subscribed at most once to
            // each event.
            SpawnTriggerClient.CatalogResponseReceived -= OnCatalogLoaded;
            SpawnTriggerClient.CatalogResponseReceived += OnCatalogLoaded;
            SpawnTriggerState.Changed -= RefreshIndicators;
            SpawnTriggerState.Changed += RefreshIndicators;
            SpawnTriggerClient.EnsureHandlers();
            Build();
        }

        /// <summary>
        /// Refetches the catalog each time the tab is shown. The labels are also repainted straight
        /// away from the current state, before any response arrives.
        /// </summary>
        public void OnTabShown()
        {
            SpawnTriggerClient.EnsureHandlers();
            RefreshCatalog();
            RefreshIndicators();
        }

        private void Build()
        {
            Panel = new GameObject("SpawnTriggersTab", typeof(RectTransform));
            Panel.transform.SetParent(_parent, false);
            var pr = Panel.GetComponent<RectTransform>();
            pr.anchorMin = Vector2.zero;
            pr.anchorMax = Vector2.one;
            pr.offsetMin = Vector2.zero;
            pr.offsetMax = Vector2.zero;
            // The panel starts hidden, and the owner shows it through Panel.
            Panel.SetActive(false);

            // The Refresh button is pinned to the panel's top-left corner and spans 2 to 28 pixels
            // down from the top.
            PlaceButton(Panel.transform, "Refresh", Loc.Get("spawn_triggers.refresh_button"), new Vector2(4, -2), new Vector2(80, 26), RefreshCatalog);

            var hint = ServiceUIHelper.CreateText(Panel.transform, "Spawn triggers are evaluated on the client and authorized by the server. ON/OFF is local visual feedback only (stays on for one minute after you fire a trigger).", 12, new Color(0.75f, 0.85f, 0.95f));
            hint.alignment = TextAlignmentOptions.TopLeft;
            hint.textWrappingMode = TextWrappingModes.Normal;
            var hr = hint.rectTransform;
            hr.anchorMin = new Vector2(0, 1);
            hr.anchorMax = new Vector2(1, 1);
            hr.pivot = new Vector2(0.5f, 1);
            hr.anchoredPosition = new Vector2(0, -34);
            // A negative width of 16 stretches the hint across the top with 8 px margins on each
            // side. It sits 34 px below the top edge, under the button, and is 44 px tall.
            hr.sizeDelta = new Vector2(-16, 44);

            _listContent = ServiceUIHelper.CreateScrollView(Panel.transform, "TriggerList", new Vector2(400, 360));
            // The code treats the content's grandparent as the scroll view root, which holds the
            // RectTransform and the ScrollRect.
            var scrollView = _listContent.transform.parent.parent as Component;
            var sr = scrollView.GetComponent<RectTransform>();
            sr.anchorMin = new Vector2(0, 0);
            sr.anchorMax = new Vector2(1, 1);
            sr.offsetMin = new Vector2(8, 8);
            // Fills the panel with 8 px margins. The 84 px top inset clears the hint, whose bottom
            // edge is 34 + 44 = 78 px down.
            sr.offsetMax = new Vector2(-8, -84);
            var scroll = scrollView.GetComponent<ScrollRect>();
            if (scroll != null)
            {
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = 24f;
            }

            // Cards stack vertically at their own heights. The fitter sizes the content to its
            // preferred height, so the list scrolls once the cards outgrow the view.
            var vlg = _listContent.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 6;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            var fitter = _listContent.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// A false return means the request was not sent, so the loading status is replaced by a
        /// failure message. A sent request is answered through OnCatalogLoaded.
        /// </summary>
        private void RefreshCatalog()
        {
            _setStatus(Loc.Get("spawn_triggers.loading"));
            if (!SpawnTriggerClient.RequestCatalog(OnCatalogLoaded))
            {
                _setStatus(Loc.Get("spawn_triggers.request_failed"));
            }
        }

        /// <summary>
        /// Checks the response in order: null, then denied, then error. For a denial, the server's
        /// error text takes precedence over the localized message. Any failure leaves the current
        /// list and labels unchanged.
        /// </summary>
        private void OnCatalogLoaded(SpawnTriggerCatalogGetResponse response)
        {
            if (response == null)
            {
                _setStatus("Trigger catalog response was null.");
                return;
            }
            if (response.Denied)
            {
                _setStatus(response.Error ?? Loc.Get("spawn_triggers.access_denied"));
                return;
            }
            if (!string.IsNullOrEmpty(response.Error))
            {
                _setStatus(response.Error);
                return;
            }
            _triggers.Clear();
            // If Triggers is null, the list is left empty and the status reports 0 trigger(s).
            if (response.Triggers != null) _triggers.AddRange(response.Triggers);
            RenderList();
            RefreshIndicators();
            _setStatus($"{_triggers.Count} trigger(s) configured.");
        }

        private void RenderList()
        {
            // Destroy takes effect at the end of the frame. Clearing the label map now stops the
            // indicators from writing to the old cards.
            foreach (Transform child in _listContent.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            _stateLabels.Clear();

            foreach (var trigger in _triggers)
            {
                var card = new GameObject("Trigger_" + trigger.TriggerId, typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup));
                card.transform.SetParent(_listContent.transform, false);
                card.GetComponent<Image>().color = new Color(0.12f, 0.14f, 0.18f, 0.95f);
                var cardLayout = card.AddComponent<LayoutElement>();
                cardLayout.minHeight = 52;
                cardLayout.preferredHeight = 52;
                cardLayout.flexibleWidth = 1;
                var h = card.GetComponent<HorizontalLayoutGroup>();
                h.padding = new RectOffset(10, 10, 6, 6);
                h.spacing = 12;
                h.childAlignment = TextAnchor.MiddleLeft;
                h.childControlWidth = true;
                h.childForceExpandWidth = true;
                h.childControlHeight = true;
                h.childForceExpandHeight = false;

                // Name + description column
                var textCol = new GameObject("TextCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
                textCol.transform.SetParent(card.transform, false);
                var colLayout = textCol.GetComponent<LayoutElement>();
                colLayout.flexibleWidth = 1;
                // The name falls back to the trigger id. The description line also shows the id
                // when the description is blank.
                var nameText = ServiceUIHelper.CreateText(textCol.transform, trigger.DisplayName ?? trigger.TriggerId, 14, Color.white);
                nameText.fontStyle = FontStyles.Bold;
                nameText.alignment = TextAlignmentOptions.MidlineLeft;
                nameText.raycastTarget = false;
                var descText = ServiceUIHelper.CreateText(textCol.transform, string.IsNullOrWhiteSpace(trigger.Description) ? trigger.TriggerId : trigger.Description, 11, new Color(0.72f, 0.8f, 0.9f));
                descText.alignment = TextAlignmentOptions.MidlineLeft;
                descText.textWrappingMode = TextWrappingModes.Normal;
                descText.raycastTarget = false;

                // ON/OFF status light
                var stateText = ServiceUIHelper.CreateText(card.transform, Loc.Get("spawn_triggers.off_state"), 16, new Color(0.55f, 0.6f, 0.66f));
                stateText.fontStyle = FontStyles.Bold;
                stateText.alignment = TextAlignmentOptions.MidlineRight;
                stateText.raycastTarget = false;
                var stateLayout = stateText.gameObject.AddComponent<LayoutElement>();
                stateLayout.minWidth = 56;
                stateLayout.preferredWidth = 56;
                stateLayout.flexibleWidth = 0;
                // A trigger with a blank id still gets a card, but its label is never registered,
                // so it stays OFF.
                if (!string.IsNullOrWhiteSpace(trigger.TriggerId))
                    _stateLabels[trigger.TriggerId] = stateText;
            }

            // Forcing a layout pass gives the new cards their sizes immediately instead of on a
            // later frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent.GetComponent<RectTransform>());
        }

        private void RefreshIndicators()
        {
            // Expired entries are pruned first, so a light whose linger time has passed reads as
            // OFF.
            SpawnTriggerState.PruneExpired();
            foreach (var kvp in _stateLabels)
            {
                bool on = SpawnTriggerState.IsActive(kvp.Key);
                kvp.Value.text = on ? Loc.Get("spawn_triggers.on_state") : Loc.Get("spawn_triggers.off_state");
                kvp.Value.color = on ? new Color(0.35f, 0.95f, 0.45f) : new Color(0.55f, 0.6f, 0.66f);
            }
        }

        public void TickUi()
        {
            // Throttles repaints to one every 0.5 s. For example, a call at 10.2 s repaints and
            // sets the next allowed time to 10.7 s, so calls before then return early.
            if (Time.time < _nextUiRefresh) return;
            _nextUiRefresh = Time.time + 0.5f;
            RefreshIndicators();
        }

        /// <summary>
        /// Anchors and pivots the button at the parent's top-left corner, so pos is an offset from
        /// that corner. It also sets the label font to 12.
        /// </summary>
        private static Button PlaceButton(Transform parent, string name, string label, Vector2 pos, Vector2 size, Action onClick)
        {
            var btn = ServiceUIHelper.CreateButton(parent, name, label, size, onClick);
            var rect = btn.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null) txt.fontSize = 12;
            return btn;
        }
    }
}
