using System;
using System.Collections.Generic;

namespace VelteDor.Client.UI;

/// <summary>
/// JsonUtility cannot serialize a bare list at the top level, so the per-account ammo records are
/// wrapped in an object.
/// </summary>
[Serializable]
public class BlasterAmmoSaveWrapper
{
    public List<BlasterAmmoLayoutEntry> entries = new List<BlasterAmmoLayoutEntry>();
}
