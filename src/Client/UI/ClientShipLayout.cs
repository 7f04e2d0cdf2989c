/*
 * Serializable data record for one ship's cockpit layout; its strings and arrays start empty
 * rather than null.
 */
using System;

namespace VelteDor.Client.UI;

/// <summary>Per-ship cockpit layout (screen modules + action bar).</summary>
[Serializable]
public class ClientShipLayout
{
    public int clientShipId;
    public int serverSlotId;
    public string shipName = string.Empty;
    public string actionBarPacked = string.Empty;
    public ShipModulePlacement[] screenModules = Array.Empty<ShipModulePlacement>();
    public string[] actionBarCells = Array.Empty<string>();
}
