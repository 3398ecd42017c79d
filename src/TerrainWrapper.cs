using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Ground elevation in feet from the terrain tiles in Constants.terrainDonwloadPath: SRTM height
/// files, one per 1x1 degree cell named by its south-west corner (e.g. N47W123.hgt), holding
/// big-endian 16-bit heights in metres in rows from north to south. Where no tile (or only a void)
/// covers a point the result is -1, and the max methods return -1 when no point had data.
/// </summary>
public static class TerrainWrapper
{
    private const short voidHeight = -32768;
    // Degrees between samples: the 3 arc-second spacing of the tiles.
    private const double sampleStepDegrees = 1.0 / 1200.0;
    // Statute miles per degree of latitude, as TransformUtilities.WorldCoordDistanceMiles counts.
    private const double milesPerDegree = 60 * 1.1515;

    // Loaded tiles by name; a missing tile is kept as null so its file is looked for only once.
    private static readonly Dictionary<string, short[]> tiles = new Dictionary<string, short[]>();

    public static int GetElevation(WorldCoordinate coord)
    {
        double lat = coord.latitude;
        double lon = coord.longitude;
        if (lon >= 180) lon -= 360;
        if (lon < -180) lon += 360;

        int tileLat = (int)Math.Floor(lat);
        int tileLon = (int)Math.Floor(lon);
        short[] heights = LoadTile(tileLat, tileLon);
        if (heights == null) return -1;

        int size = (int)Math.Sqrt(heights.Length);
        int row = (int)Math.Round((tileLat + 1 - lat) * (size - 1));
        int col = (int)Math.Round((lon - tileLon) * (size - 1));
        short meters = heights[row * size + col];
        if (meters == voidHeight) return -1;
        return (int)Math.Round(TransformUtilities.MetersToFeet(meters));
    }

    /// <summary>
    /// Highest elevation within radiusMiles (statute miles) of center.
    /// </summary>
    public static int GetMaxElevationInRadius(WorldCoordinate center, int radiusMiles)
    {
        double latSpan = radiusMiles / milesPerDegree;
        double lonSpan = latSpan / Math.Max(Math.Cos(center.latitude * Math.PI / 180.0), 0.01);
        int maxElevation = GetElevation(center);

        for (double dLat = -latSpan; dLat <= latSpan; dLat += sampleStepDegrees)
        {
            for (double dLon = -lonSpan; dLon <= lonSpan; dLon += sampleStepDegrees)
            {
                double latFraction = dLat / latSpan;
                double lonFraction = dLon / lonSpan;
                if (latFraction * latFraction + lonFraction * lonFraction > 1) continue;
                maxElevation = Mathf.Max(maxElevation, GetElevation(new WorldCoordinate(center.latitude + dLat, center.longitude + dLon)));
            }
        }
        return maxElevation;
    }

    /// <summary>
    /// Highest elevation on the line from start to end, sampled every 100 metres.
    /// </summary>
    public static int GetMaxElevationBetweenWorldCoords(WorldCoordinate start, WorldCoordinate end)
    {
        double distanceMeters = TransformUtilities.WorldCoordDistanceMiles(start, end) * 1609.34;
        int sampleCount = Mathf.Max(1, (int)(distanceMeters / 100));
        int maxElevation = -1;
        for (int i = 0; i <= sampleCount; i++)
        {
            WorldCoordinate sample = TransformUtilities.LerpWorldCoordsDouble(start, end, (double)i / sampleCount);
            maxElevation = Mathf.Max(maxElevation, GetElevation(sample));
        }
        return maxElevation;
    }

    private static short[] LoadTile(int tileLat, int tileLon)
    {
        string name = string.Format("{0}{1:00}{2}{3:000}.hgt", tileLat < 0 ? "S" : "N", Math.Abs(tileLat), tileLon < 0 ? "W" : "E", Math.Abs(tileLon));
        if (tiles.TryGetValue(name, out short[] heights)) return heights;

        string path = Path.Combine(Constants.terrainDonwloadPath, name);
        if (File.Exists(path))
        {
            byte[] data = File.ReadAllBytes(path);
            int size = (int)Math.Sqrt(data.Length / 2);
            if (size > 1 && size * size * 2 == data.Length)
            {
                heights = new short[size * size];
                for (int i = 0; i < heights.Length; i++)
                    heights[i] = (short)((data[2 * i] << 8) | data[2 * i + 1]);
            }
        }
        tiles[name] = heights;
        return heights;
    }
}
