using System;
using UnityEngine;

/// <summary>
/// Utility class for temporarily changing the color of Gizmos
/// </summary>
public class GizmoColoBlock : IDisposable
{
    private Color cache;

    /// <summary>
    /// Stores the current Gizmos color and sets the new one; Dispose restores it, so use this
    /// inside a using block.
    /// </summary>
    public GizmoColoBlock(Color color)
    {
        cache = Gizmos.color;
        Gizmos.color = color;
    }

    public void Dispose()
    {
        Gizmos.color = cache;
    }
}
