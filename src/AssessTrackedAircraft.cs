/*
 * Holds a latitude/longitude pair and links it with player data so it can be converted to and from
 * a Unity scene position through TransformUtilities. WorldPosition stores only the coordinate.
 * Position is recomputed on every read from worldCoord and the playerData given at construction,
 * and each setter updates worldCoord before returning the matching value.
 */
using UnityEngine;


[System.Serializable]
public struct WorldCoordinate {
    public double latitude;
    public double longitude;

    /// <summary>
    /// These are narrowing casts: float keeps roughly seven significant digits, so these properties
    /// lose precision that the double fields keep.
    /// </summary>
    public float LatitudeFloat => (float)latitude;
    public float LongitudeFloat => (float)longitude;

    public WorldCoordinate(double latitude, double longitude)
    {
        this.latitude = latitude;
        this.longitude = longitude;
    }

    public static WorldCoordinate invalidCoord;
}

[System.Serializable]
public class WorldPosition {
    // Do NOT modify this coordinate outside of setter, for future get calls.
    public WorldCoordinate worldCoord;
    
    [HideInInspector] private PlayerData playerData;

    // Do not hash worldCoordinate, because hashing results in rounding killing us
    public Vector3 Position => TransformUtilities.TransformCoord(worldCoord, playerData);

        public WorldCoordinate SetWorldCoordToPosition(Vector3 position)
    {
        worldCoord = TransformUtilities.InverseTransformCoord(position, playerData);
        return worldCoord;
    }

    public Vector3 SetPositionToWorldCoord(WorldCoordinate worldCoord)
    {
        this.worldCoord = worldCoord;
        return TransformUtilities.TransformCoord(worldCoord, playerData);
    }

    public WorldPosition(WorldCoordinate worldCoord, PlayerData playerData)
    {
        this.worldCoord = worldCoord;
        this.playerData = playerData;
    }

    public WorldPosition(Vector3 position, PlayerData playerData)
    {
        this.playerData = playerData;
        // Built from a scene position, the instance keeps only the inverse-transformed coordinate,
        // so a later read of Position goes through a round trip.
        SetWorldCoordToPosition(position);
    }
}
