using System;
using UnityEngine;

/// <summary>
/// Application log on standard output (Debug.Log). showBanner and debugDisplay mark how a line is
/// shown on screen; every line is printed, except that a debug line is printed only when
/// verboseEventLogging is on (the editor, or DebugData's setting). directPrintToConsole false hands
/// the line to the main thread, for callers on socket threads.
/// </summary>
public static class EventLogger
{
    public static bool verboseEventLogging = Application.isEditor;

    public static void Log(string message, bool showBanner = true, bool debug = false, bool directPrintToConsole = true, bool debugDisplay = true)
    {
        if (debug && !verboseEventLogging)
            return;
        if (directPrintToConsole)
            Debug.Log(message);
        else
            MainThread.Post(() => Debug.Log(message));
    }

    /// <summary>
    /// Prefixes the line with the simulator's Zulu time, as a transmission log entry.
    /// </summary>
    public static void Log(string message, CommonData commonData, bool showBanner)
    {
        if (commonData != null && commonData.PlayerData != null)
            message = $"[{TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay):hh\\:mm}Z] {message}";
        Log(message, showBanner);
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
    }
}
