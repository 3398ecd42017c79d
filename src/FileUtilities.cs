/*
 * Reports whether a file exists, is non-empty and can be opened for exclusive reading right now.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public static class FileUtilities
{
    public static bool IsFileReady(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        // Check if the file size > 0 for MBTiles
        if (new FileInfo(filePath).Length == 0)
        {
            return false;
        }

        try
        {
            // If able to open the file stream, then it's ready
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                if (stream != null)
                    return true;
            }
        }
        catch (IOException)
        {
            // File is still being written
        }

        return false;
    }
}
