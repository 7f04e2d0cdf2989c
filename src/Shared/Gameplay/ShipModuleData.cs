using System;
using MessagePack;

namespace VelteDor.Shared.Gameplay;

[Serializable]
public class ShipModuleData
{
    /// <summary>
    /// The keys are MessagePack wire positions and must stay stable across client and server.
    /// </summary>
    [Key(0)] public string PrefabName { get; set; } = string.Empty;

    /// <summary>
    /// Visual scale 1–5.
    /// </summary>
    [Key(2)]
    public int Size { get; set; } = 1;

    /// <summary>
    /// Primary color RGB (0xRRGGBB) or <see cref="ModuleColorCodec.Unset"/> to inherit previous slot / default.
    /// </summary>
    [Key(3)]
    public int ColorPrimary { get; set; } = ModuleColorCodec.Unset;

    /// <summary>Secondary color RGB or <see cref="ModuleColorCodec.Unset"/>.</summary>
    [Key(4)]
    public int ColorSecondary { get; set; } = ModuleColorCodec.Unset;

    /// <summary>Accent color RGB or <see cref="ModuleColorCodec.Unset"/>.</summary>
    [Key(5)]
    public int ColorAccent { get; set; } = ModuleColorCodec.Unset;

    /// <summary>
    /// The three positions share key 1, so they cannot be told apart on the wire.
    /// </summary>
    [Key(1)]
    public float PosX;

    [Key(1)]
    public float PosY;

    [Key(1)]
    public float PosZ;

    /// <summary>
    /// Rotation has no Key attribute, so it is not given a MessagePack slot, although
    /// ShipPaintPricing compares it.
    /// </summary>
    public float RotX;
    public float RotY;
    public float RotZ;
}
