/*
 * Finds the accent index for a latitude and longitude. It maps the coordinate onto a pixel of an
 * equirectangular texture and reads the index stored in that pixel's red channel. The
 * pixel-per-degree factors are set in Awake and recomputed on every lookup.
 */
using UnityEngine;

public class AccentLookup : MonoBehaviour
{
    [SerializeField]
    private Texture2D accentMap;

    private double latitudeConversionFactor;
    private double longitudeConversionFactor;

    public int ReturnAccentIndexFromCoord(WorldCoordinate worldCoord) => ReturnAccentIndexFromCoord(worldCoord.latitude, worldCoord.longitude);
    /// <summary>
    /// Example with a 1024x512 map: longitude 0 gives x = 180 * 1024/360 = 512, and latitude 0
    /// gives y = 90 * 512/180 = 256. The red value of that pixel is scaled back to a whole number
    /// from 0 to 255.
    /// </summary>
    public int ReturnAccentIndexFromCoord(double latitude, double longitude)
    {
        latitudeConversionFactor = accentMap.height / 180f;
        longitudeConversionFactor = accentMap.width / 360f;

        int x = (int)((longitude + 180) * longitudeConversionFactor);
        int y = (int)((latitude + 90) * latitudeConversionFactor);

        return Mathf.RoundToInt(accentMap.GetPixel(x, y).r * 255f);
    }

    private void Awake()
    {
        latitudeConversionFactor = accentMap.height / 180f;
        longitudeConversionFactor = accentMap.width / 360f;
    }
}
