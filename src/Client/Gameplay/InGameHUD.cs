/*
 * Plain MonoBehaviour holding an Inspector-assigned inventory icon sprite and safe-area
 * RectTransform; its Start method performs no work.
 */
using UnityEngine;

namespace VelteDor.Client.Gameplay
{
    public class InGameHUD : MonoBehaviour
    {
        [Header("Assets")]
        [SerializeField] private Sprite inventoryIcon;

        [Header("UI References")]
        [SerializeField] private RectTransform safeArea;

        private UnityEngine.UI.Button _inventoryBtn;

        private void Start()
        {
        }
    }
}
