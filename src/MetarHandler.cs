/*
 * Exposes a native library's stored token string and temperature value as static C# calls.
 * GetToken copies the native UTF-8 string into a managed string before passing the pointer to
 * free_metar_key, so the copy must come before that call.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using UnityEngine;

public static class MetarHandler
{
    [DllImport("metar_manager.dll")]
    private static extern IntPtr free_metar_key(IntPtr key);
    
    [DllImport("metar_manager.dll")]
    private static extern void update_token(string jwt);

    [DllImport("metar_manager.dll")]
    private static extern IntPtr get_token();
    
    [DllImport("metar_manager.dll")]
    private static extern void store_temperature(long temperature);

    [DllImport("metar_manager.dll")]
    private static extern long get_temperature();

    public static long GetTemperature()
    {
        return get_temperature();
    }

    public static void StoreTemperature(long temperature)
    {
        store_temperature(temperature);
    }
    
    public static void UpdateToken(string token)
    {
        update_token(token);
    }

    public static string GetToken()
    {
        var tokenPtr = get_token();
        var tokenStr = Marshal.PtrToStringUTF8(tokenPtr)!;
        free_metar_key(tokenPtr);
        return tokenStr;
    }
}
