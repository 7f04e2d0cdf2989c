/*
 * Shows one transient text notice near the top centre of the screen and removes it after four
 * seconds. Show destroys any earlier notice canvas first, so only the latest message stays
 * visible, and the component it adds to the new canvas runs the timed removal.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace VelteDor.Client.UI;

public class ConnectionNotice : MonoBehaviour
{
    private static GameObject? _activeCanvas;

    public static void Show(string message)
    {
        if (_activeCanvas != null)
            Destroy(_activeCanvas);

        var canvas = ServiceUIHelper.CreateCanvas("ConnectionNoticeCanvas");
        // Kept static so the next Show call can find and replace this canvas.
        _activeCanvas = canvas;
        var notice = canvas.AddComponent<ConnectionNotice>();

        var text = ServiceUIHelper.CreateText(canvas.transform, message, 16, Color.white);
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.Normal;
        var rect = text.rectTransform;
        // Equal min and max anchors pin the 720 by 80 box at 85 percent of screen height, centred
        // horizontally.
        rect.anchorMin = new Vector2(0.5f, 0.85f);
        rect.anchorMax = new Vector2(0.5f, 0.85f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(720, 80);

        notice.StartCoroutine(notice.DestroyAfterDelay(canvas));
    }

    private IEnumerator DestroyAfterDelay(GameObject canvas)
    {
        yield return new WaitForSeconds(Lifetime);
        if (canvas != null)
            Destroy(canvas);
    }

    private const float Lifetime = 4f;
}
