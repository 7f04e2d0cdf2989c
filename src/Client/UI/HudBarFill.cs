using UnityEngine;
using UnityEngine.UI;

namespace VelteDor.Client.UI
{
    /// <summary>
    /// Drives a "filled" bar by collapsing the child Image's anchored width to
    /// <paramref name="fill01"/> of its parent. Robust alternative to Image.Filled
    /// (which depends on the inherited child rect being sized correctly at every layout
    /// pass — it doesn't when only anchors are set and the parent isn't a LayoutGroup).
    /// </summary>
    public static class HudBarFill
    {
        /// <summary>
        /// Set the fill width as a fraction of the parent (0..1). Caller still drives the
        /// fill color separately.
        /// </summary>
        public static void Set(Image fillImage, float fill01)
        {
            if (fillImage == null) return;
            // Values outside 0..1 are clamped, so an overheal or a negative value cannot push the
            // bar past its parent or invert it.
            fill01 = Mathf.Clamp01(fill01);
            var rt = fillImage.rectTransform;
            rt.anchorMin = Vector2.zero;
            // Width comes only from the anchors. Offsets are zeroed, so 0.25 fills exactly a
            // quarter of the parent.
            rt.anchorMax = new Vector2(fill01, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Forced to Simple so a Filled image type does not apply a second fill fraction on top
            // of the anchor width.
            if (fillImage.type != Image.Type.Simple)
                fillImage.type = Image.Type.Simple;
        }
    }
}
