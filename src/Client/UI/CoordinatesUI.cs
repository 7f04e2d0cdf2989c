using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VelteDor.Client.UI;

public class CoordinatesUI : MonoBehaviour
{
    /// <summary>
    /// Removing this component straight away leaves no Unity coordinate display.
    /// </summary>
    private void Start()
    {
        // Disable Unity fallback rendering to prevent overlay with the Godot GameHud
        Destroy(this);
    }
}
