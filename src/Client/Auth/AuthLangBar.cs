/*
 * Highlights whichever of two language buttons (English or Spanish) matches the saved language
 * setting, and switches that setting when the other one is clicked. Init must be called once with
 * both buttons; it wires their click handlers and paints the starting style.
 */
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.UI;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.Auth
{
    public class AuthLangBar : MonoBehaviour
    {
        private static readonly Color ActiveBg   = new Color(0.18f, 0.42f, 0.52f, 0.95f);
        private static readonly Color InactiveBg = new Color(0.04f, 0.10f, 0.16f, 0.80f);
        private static readonly Color ActiveText   = Color.white;
        private static readonly Color InactiveText = new Color(1f, 1f, 1f, 0.65f);

        private Button _enBtn;
        private Button _esBtn;

        public void Init(Button enBtn, Button esBtn)
        {
            _enBtn = enBtn;
            _esBtn = esBtn;

            _enBtn.onClick.AddListener(() => SelectLang("en"));
            _esBtn.onClick.AddListener(() => SelectLang("es"));

            Refresh();
        }

        /// <summary>
        /// Clicking the button of the language already in use returns at once, so no setting write,
        /// reload or restyle happens.
        /// </summary>
        private void SelectLang(string code)
        {
            if (GameSettings.Language == code) return;
            GameSettings.SetLanguage(code);
            LocalizationManager.Reload();
            Refresh();
        }

        private void Refresh()
        {
            string current = GameSettings.Language;
            // A language code other than "en" or "es" leaves both buttons drawn in the inactive
            // style.
            ApplyStyle(_enBtn, isActive: current == "en");
            ApplyStyle(_esBtn, isActive: current == "es");
        }

        /// <summary>
        /// A null button, or one without an Image or a text child, has only the missing parts
        /// skipped rather than failing.
        /// </summary>
        private static void ApplyStyle(Button btn, bool isActive)
        {
            if (btn == null) return;
            var img = btn.GetComponent<Image>();
            if (img != null) img.color = isActive ? ActiveBg : InactiveBg;
            var tmp = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (tmp != null) tmp.color = isActive ? ActiveText : InactiveText;
        }
    }
}
