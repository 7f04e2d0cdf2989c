/*
 * Pushes structure and shield values into their sliders and text labels. It also switches the
 * structure fill between a normal color and a critical color based on the health fraction. Each UI
 * reference is optional, and a missing one is skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VelteDor.Client.UI
{
    public class HealthAndShieldUI : MonoBehaviour
    {
        [Header("Bars")]
        [SerializeField] private Slider structureSlider;
        [SerializeField] private Slider shieldSlider;
        [SerializeField] private Image structureFill;
        [SerializeField] private Image shieldFill;

        [Header("Colors")]
        [SerializeField] private Color structureColor = Color.green;
        [SerializeField] private Color structureCriticalColor = Color.red;
        [SerializeField] private float criticalThreshold = 0.3f;
        
        [Header("Text")]
        [SerializeField] private TextMeshProUGUI structureText;
        [SerializeField] private TextMeshProUGUI shieldText;

        public void UpdateStats(float currentStructure, float maxStructure, float currentShield, float maxShield)
        {
            if (structureSlider != null)
            {
                // maxValue is set before value because a Slider clamps value to its range. In the
                // reverse order, a value above the old maximum would be cut down.
                structureSlider.maxValue = maxStructure;
                structureSlider.value = currentStructure;
            }
            if (structureText != null) 
                structureText.text = $"{Mathf.Ceil(currentStructure)} / {maxStructure}";

            if (structureFill != null)
            {
                // A max of zero or less gives 0, which shows the critical color. For example, 25
                // of 100 gives 0.25, which is at or below 0.3, so the fill turns critical.
                float percent = maxStructure > 0 ? currentStructure / maxStructure : 0;
                structureFill.color = percent <= criticalThreshold ? structureCriticalColor : structureColor;
            }

            if (shieldSlider != null)
            {
                shieldSlider.maxValue = maxShield;
                shieldSlider.value = currentShield;
            }
            if (shieldText != null) 
                shieldText.text = $"{Mathf.Ceil(currentShield)} / {maxShield}";
        }
    }
}
