/*
 * Inspector-editable ScriptableObject that holds the cost weights used by pathing and is created
 * from the asset menu. field: SerializeField serializes the auto-property backing fields, so
 * values persist while the setters stay private.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Pathing Cost Asset")]
public class PathingCostAsset : ScriptableObject
{
    [field: SerializeField]
    public Vector2 AngleCost { get; private set; } = new Vector2(0, 50);
    [field: SerializeField, Range(0, 100)]
    public int RunwayExitCost { get; private set; } = 50;
    [field: SerializeField, Range(0, 50)]
    public int RunwayCost { get; private set; } = 10;
    [field: SerializeField, Range(0, 50)]
    public int DirectionCostNone { get; private set; } = 1;
    [field: SerializeField, Range(0, 50)]
    public int DirectionCostSame { get; private set; } = -1;
    [field: SerializeField, Range(0, 50)]
    public int DirectionCostNotSame { get; private set; } = 10;

    /// <summary>
    /// Sets every cost to fixed values; the Vector2Int converts implicitly to the Vector2 property.
    /// The Range attributes only constrain inspector editing, not these assignments.
    /// </summary>
    private void RestoreDefaults()
    {
        AngleCost = new Vector2Int(0, 50);
        RunwayExitCost = 50;
        RunwayCost = 10;
        DirectionCostNone = 1;
        DirectionCostSame = 0;
        DirectionCostNotSame = 10;
    }
}
