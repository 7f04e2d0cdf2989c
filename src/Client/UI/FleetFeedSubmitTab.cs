/*
 * Publishes the ship currently under local control as a Fleet Feed design. Create adds the
 * component to an existing panel and builds the controls; OnEnable then refreshes the ship label
 * and whether Submit is allowed. The privacy and sale buttons flip local flags, which
 * RefreshToggles mirrors onto their labels and the price field. Submit checks the ship and price
 * before sending one request with the tag description.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Gameplay;
using VelteDor.Client.Networking;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Fleet Feed "Submit" tab: publishes the ship the player is flying, with a #tag description,
    /// public or private, optionally for sale at a price.
    /// </summary>
    public class FleetFeedSubmitTab : MonoBehaviour
    {
        private TextMeshProUGUI _shipLabel;
        private FleetFeedTagInput _description;
        private TextMeshProUGUI _status;
        private Button _privacyButton;
        private Button _saleButton;
        private TMP_InputField _priceField;
        private Button _submitButton;
        /// <summary>
        /// New submissions start public and not for sale.
        /// </summary>
        private bool _isPublic = true;
        private bool _forSale;

        /// <summary>
        /// Returns null for a null parent. Otherwise the tab lives on the parent's own GameObject.
        /// </summary>
        public static FleetFeedSubmitTab Create(RectTransform parent)
        {
            if (parent == null)
                return null;
            var tab = parent.gameObject.AddComponent<FleetFeedSubmitTab>();
            // Build runs after AddComponent returns. On an active object Unity has already run
            // OnEnable by then, which is why OnEnable returns early while _shipLabel is null.
            tab.Build();
            return tab;
        }

        private void Build()
        {
            _shipLabel = ServiceUIHelper.CreateText(transform, string.Empty, 14, Color.white);
            _shipLabel.fontStyle = FontStyles.Bold;
            var labelRect = _shipLabel.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 1f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            labelRect.pivot = new Vector2(0.5f, 1f);
            labelRect.offsetMin = new Vector2(10f, -36f);
            labelRect.offsetMax = new Vector2(-10f, -8f);

            _description = FleetFeedTagInput.Create(transform, -44f, 180f, 14);
            // Only the horizontal offsets are overridden, insetting the input 10 px on each side.
            // The vertical offsets set by FleetFeedTagInput.Create are kept.
            var descRect = (RectTransform)_description.transform;
            descRect.offsetMin = new Vector2(10f, descRect.offsetMin.y);
            descRect.offsetMax = new Vector2(-10f, descRect.offsetMax.y);

            // Both toggles start with empty labels, which RefreshToggles fills at the end of
            // Build. They share the row at y = -234, at x = 10 and 126, with the price field at
            // 242 (126 + 110 + 6).
            _privacyButton = FleetFeedFeedTab.PlaceButton(transform, "Privacy", string.Empty, new Vector2(10f, -234f), new Vector2(110f, 28f), TogglePrivacy);
            _saleButton = FleetFeedFeedTab.PlaceButton(transform, "ForSale", string.Empty, new Vector2(126f, -234f), new Vector2(110f, 28f), ToggleSale);
            var priceGo = ServiceUIHelper.CreateInputField(transform, "SalePrice", "Price");
            var priceRect = priceGo.GetComponent<RectTransform>();
            priceRect.anchorMin = priceRect.anchorMax = new Vector2(0f, 1f);
            priceRect.pivot = new Vector2(0f, 1f);
            priceRect.anchoredPosition = new Vector2(242f, -234f);
            priceRect.sizeDelta = new Vector2(120f, 28f);
            _priceField = priceGo.GetComponent<TMP_InputField>();

            _submitButton = FleetFeedFeedTab.PlaceButton(transform, "Submit", "Submit design", new Vector2(10f, -272f), new Vector2(160f, 32f), Submit);
            _status = FleetFeedFeedTab.CreateStatus(transform);
            // Sets the toggle labels and hides the price field, since _forSale starts false.
            RefreshToggles();
        }

        private void OnEnable()
        {
            if (_shipLabel == null)
                return;

            string dna = CurrentDna();
            _shipLabel.text = string.IsNullOrEmpty(dna)
                ? "No ship to submit."
                : $"Current ship: {ShipVisualDNA.GetDisplayName(dna)} ({ShipVisualDNA.DecodeModules(dna).Count} modules)";
            // Submit is disabled when no ship DNA is found at the moment the tab is shown.
            _submitButton.interactable = !string.IsNullOrEmpty(dna);
        }

        /// <summary>
        /// Null when no local ship controller is found.
        /// </summary>
        private static string CurrentDna()
        {
            ShipController ship = LocalShipUtility.ResolveLocalShipController();
            return ship != null ? ship.CurrentDNA : null;
        }

        private void TogglePrivacy()
        {
            _isPublic = !_isPublic;
            RefreshToggles();
        }

        private void ToggleSale()
        {
            _forSale = !_forSale;
            RefreshToggles();
        }

        private void RefreshToggles()
        {
            _privacyButton.GetComponentInChildren<TextMeshProUGUI>(true).text = _isPublic ? "Public" : "Private";
            _saleButton.GetComponentInChildren<TextMeshProUGUI>(true).text = _forSale ? "For sale" : "Not for sale";
            _priceField.gameObject.SetActive(_forSale);
        }

        private void Submit()
        {
            // The DNA is read again at submit time, so a ship changed since the tab opened is the
            // one that gets sent.
            string dna = CurrentDna();
            if (string.IsNullOrEmpty(dna))
            {
                _status.text = "No ship to submit.";
                return;
            }

            int price = 0;
            // A price is required only for a sale. "250" passes, while "0", "-5" or "abc" are
            // refused; without a sale the field is ignored.
            if (_forSale && (!int.TryParse(_priceField.text, out price) || price <= 0))
            {
                _status.text = "Enter a price above zero.";
                return;
            }

            // Disabled while the request is out. It is enabled again only if the tab still exists
            // when the reply comes.
            _submitButton.interactable = false;
            _status.text = "Submitting…";
            FleetFeedApiClient.TrySubmit(new SubmitDesignRequestPacket
            {
                DnaString = dna,
                Description = _description.RawText.Trim(),
                Privacy = _isPublic ? "Public" : "Private",
                ForSale = _forSale,
                // The price is sent only for a sale, as the packet expects.
                SalePrice = _forSale ? price : 0
            }, response =>
            {
                if (this == null)
                    return;
                _submitButton.interactable = true;
                if (!response.Success)
                {
                    _status.text = response.Error;
                    return;
                }

                // Only the description is cleared; privacy, sale and price stay as set for the
                // next submission.
                _description.Clear();
                _status.text = $"Design #{response.DesignId} submitted.";
            });
        }
    }
}
