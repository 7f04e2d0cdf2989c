/*
 * Draws an immediate-mode status dot in the top-right corner, coloured by the NetClient connection
 * state, with a localized label shown while the mouse is over it. OnGUI finds the NetClient lazily
 * and maps its state to a colour and text each call. Start removes the component as soon as it
 * begins, which turns this drawing off.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VelteDor.Client.Networking;
using VelteDor.Client.UI.Localization;

namespace VelteDor.Client.UI;

public class ConnectionStatusUI : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private float size = 20f;
    [SerializeField] private float padding = 10f;

    private NetClient? _netClient;
    private Texture2D? _circleTexture;

    private void Start()
    {
        // Disable Unity fallback rendering to prevent overlay with the Godot GameHud
        Destroy(this);
    }

    private void OnGUI()
    {
        if (_netClient == null)
        {
            // Searched again on each OnGUI call until a NetClient exists.
            _netClient = FindAnyObjectByType<NetClient>();
        }

        // Gray and the no-netclient text stay in effect when no NetClient was found.
        Color statusColor = Color.gray;
        string statusText = Loc.Get("connection_status.no_netclient");

        if (_netClient != null)
        {
            if (_netClient.State == NetClient.ConnectionState.Connected)
            {
                statusColor = Color.green;
                statusText = Loc.Get("connection_status.connected");
            }
            else if (_netClient.State == NetClient.ConnectionState.ConnectingSocket || _netClient.State == NetClient.ConnectionState.Handshaking)
            {
                statusColor = Color.yellow;
                statusText = _netClient.State == NetClient.ConnectionState.Handshaking ? Loc.Get("connection_status.handshaking") : Loc.Get("connection_status.connecting");
            }
            else
            {
                statusColor = Color.red;
                statusText = Loc.Get("connection_status.disconnected");
            }
        }

        // Draw circle
        GUI.color = statusColor;
        // Example: with size 20, padding 10 and a 1920-wide screen, the dot spans x 1890 to 1910
        // and y 10 to 30.
        Rect circleRect = new Rect(Screen.width - size - padding, padding, size, size);
        // OnGUI runs for several event types per frame, so the texture is drawn only during
        // Repaint.
        if (Event.current.type == EventType.Repaint)
        {
            GUI.DrawTexture(circleRect, _circleTexture);
        }

        // Draw tooltip if hovering
        GUI.color = Color.white;
        Vector2 mousePos = Event.current.mousePosition;
        if (circleRect.Contains(mousePos))
        {
            // The 95-wide label starts 100 to the left of the dot, so its right-aligned text ends
            // 5 short of it.
            GUI.Label(new Rect(circleRect.x - 100, circleRect.y, 95, 20), statusText, new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, normal = { textColor = Color.white } });
        }
    }

    /// <summary>
    /// Marks a pixel white when its distance from the centre is at most the radius, otherwise
    /// transparent. Example: size 20 gives radius 10 and centre (10, 10), so (10, 0) is white and
    /// the corner (0, 0), about 14.1 away, is clear.
    /// </summary>
    private Texture2D CreateCircleTexture(int size)
    {
        Texture2D texture = new Texture2D(size, size);
        Color[] pixels = new Color[size * size];
        float radius = size / 2f;
        Vector2 center = new Vector2(radius, radius);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                if (distance <= radius)
                {
                    // Pixels are stored row by row, so index y * size + x addresses column x of
                    // row y.
                    pixels[y * size + x] = Color.white;
                }
                else
                {
                    pixels[y * size + x] = Color.clear;
                }
            }
        }
        texture.SetPixels(pixels);
        // Apply uploads the pixel changes so they appear when the texture is drawn.
        texture.Apply();
        return texture;
    }
}
