/*
 * Lists the player's own design records as editable cards, reloaded through FleetFeedApiClient
 * each time the tab is enabled. Reload fills _designs, and Render rebuilds the cards from it,
 * swapping the shared card's text column for name and comment inputs. Edits and the public/private
 * toggle stay on the card until Save sends them. A successful Save updates the record in place; a
 * successful Delete removes it and redraws. The layout helpers come from FleetFeedFeedTab.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Networking;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Fleet Feed "My Designs" tab: the player's own design records, refetched whenever the tab
    /// is shown. Each row can be renamed and commented, switched public/private and saved, deleted,
    /// or have its DNA copied.
    /// </summary>
    public class FleetFeedMyDesignsTab : MonoBehaviour
    {
        private GameObject _listContent;
        private TextMeshProUGUI _status;
        /// <summary>
        /// Records from the latest successful load. Save and Delete act on these same objects by
        /// reference.
        /// </summary>
        private readonly List<PlayerDesignRecord> _designs = new List<PlayerDesignRecord>();
        /// <summary>
        /// Guards Reload so that Refresh clicks and re-enabling do not start overlapping requests.
        /// </summary>
        private bool _loading;

        private void Awake()
        {
            FleetFeedFeedTab.PlaceButton(transform, "Refresh", "Refresh", new Vector2(8f, -8f), new Vector2(90f, 28f), Reload);
            _status = FleetFeedFeedTab.CreateStatus(transform);
            _listContent = FleetFeedFeedTab.CreateList(transform, 44f, 30f);
        }

        private void OnEnable()
        {
            Reload();
        }

        private void Reload()
        {
            if (_loading)
                return;

            _loading = true;
            _status.text = "Loading…";
            FleetFeedApiClient.TryFetchPlayerDesigns(response =>
            {
                _loading = false;
                if (this == null)
                    return;
                if (!string.IsNullOrEmpty(response.Error))
                {
                    _status.text = response.Error;
                    return;
                }

                _designs.Clear();
                _designs.AddRange(response.Designs);
                Render();
                // An error reply returns before this point, leaving _designs and the cards from
                // the last load in place.
                _status.text = _designs.Count == 0 ? "You have no saved designs yet." : $"{_designs.Count} design(s).";
            });
        }

        private void Render()
        {
            foreach (Transform child in _listContent.transform)
                Destroy(child.gameObject);

            foreach (PlayerDesignRecord design in _designs)
            {
                var card = FleetFeedFeedTab.CreateCard(_listContent.transform, "Design_" + design.Id,
                    string.IsNullOrWhiteSpace(design.Name) ? "Untitled design" : design.Name,
                    design.IsPublic ? "Public" : "Private");
                // The title column is replaced by editable name and comment fields.
                Destroy(card.GetChild(0).gameObject);
                // The card grows from 52 to 76 px to hold two 28 px fields with 4 px between them
                // and 6 px padding top and bottom: 28 + 4 + 28 + 12 = 72.
                var cardLayout = card.GetComponent<LayoutElement>();
                cardLayout.minHeight = cardLayout.preferredHeight = 76;

                var fields = new GameObject("Fields", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
                fields.transform.SetParent(card, false);
                // Made the first sibling so the HorizontalLayoutGroup puts the fields left of the
                // buttons. Destroy takes effect at the end of the frame, so the old column still
                // exists at this point.
                fields.transform.SetAsFirstSibling();
                fields.GetComponent<LayoutElement>().flexibleWidth = 1;
                var v = fields.GetComponent<VerticalLayoutGroup>();
                v.spacing = 4;
                v.childControlWidth = true;
                v.childControlHeight = true;
                v.childForceExpandHeight = false;
                TMP_InputField nameField = AddField(fields.transform, "Name", "Design name", design.Name);
                TMP_InputField commentField = AddField(fields.transform, "Comment", "Comment", design.Comment);

                PlayerDesignRecord captured = design;
                // A per-card local shared by the toggle and Save lambdas. Toggling only relabels
                // the button; nothing is sent until Save.
                bool isPublic = design.IsPublic;
                // Declared before assignment so the toggle lambda can reach its own button.
                Button visibility = null;
                visibility = FleetFeedFeedTab.AddCardButton(card, isPublic ? "Public" : "Private", () =>
                {
                    isPublic = !isPublic;
                    visibility.GetComponentInChildren<TextMeshProUGUI>(true).text = isPublic ? "Public" : "Private";
                });
                // Name and comment are read from the fields at click time, so the current edits
                // are what gets sent.
                FleetFeedFeedTab.AddCardButton(card, "Save", () => Save(captured, nameField.text, commentField.text, isPublic));
                FleetFeedFeedTab.AddCardButton(card, "Copy DNA", () => FleetFeedFeedTab.CopyDna(captured.DnaString, _status));
                FleetFeedFeedTab.AddCardButton(card, "Delete", () => Delete(captured));
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_listContent.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Creates a 28 px high input for the card's field column; a null value is shown as empty
        /// text.
        /// </summary>
        private static TMP_InputField AddField(Transform parent, string name, string placeholder, string value)
        {
            var go = ServiceUIHelper.CreateInputField(parent, name, placeholder);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 28;
            le.preferredHeight = 28;
            var field = go.GetComponent<TMP_InputField>();
            field.text = value ?? string.Empty;
            return field;
        }

        /// <summary>
        /// Sends the whole record with the name and comment trimmed and the card's visibility. The
        /// DNA is resent unchanged from the record.
        /// </summary>
        private void Save(PlayerDesignRecord design, string name, string comment, bool isPublic)
        {
            _status.text = "Saving…";
            FleetFeedApiClient.TrySavePlayerDesign(new SavePlayerDesignRequestPacket
            {
                Id = design.Id,
                Name = name?.Trim() ?? string.Empty,
                DnaString = design.DnaString,
                Comment = comment?.Trim() ?? string.Empty,
                IsPublic = isPublic
            }, response =>
            {
                if (this == null)
                    return;
                if (!response.Success)
                {
                    _status.text = response.Error;
                    return;
                }

                // The record changes only after the server accepts. The cards are not rebuilt, so
                // the fields keep their text as typed.
                design.Name = name?.Trim() ?? string.Empty;
                design.Comment = comment?.Trim() ?? string.Empty;
                design.IsPublic = isPublic;
                _status.text = "Design saved.";
            });
        }

        /// <summary>
        /// On success the record is removed by reference and all cards are rebuilt. A failure
        /// leaves the list unchanged and shows the error.
        /// </summary>
        private void Delete(PlayerDesignRecord design)
        {
            _status.text = "Deleting…";
            FleetFeedApiClient.TryDeletePlayerDesign(design.Id, response =>
            {
                if (this == null)
                    return;
                if (!response.Success)
                {
                    _status.text = response.Error;
                    return;
                }

                _designs.Remove(design);
                Render();
                _status.text = "Design deleted.";
            });
        }
    }
}
