/*
 * Which side of a UI element an indicator sits on.
 */
using UnityEngine;

namespace VelteDor.Client.UI
{
    public enum UiIndicatorSide
    {
        Right,
        Left,
        Top,
        Bottom
    }
}
