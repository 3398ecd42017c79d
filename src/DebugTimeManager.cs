/*
 * Advances the player's simulated zulu time each frame while in the editor and not connected to
 * SimConnect, counting from the value stored in PlayerData when Start runs. Start captures the
 * initial seconds, day, hour and minute before the first Update, and OnApplicationQuit writes them
 * back, so a play session does not leave the asset's clock changed.
 */
using UnityEngine;

public class DebugTimeManager : MonoBehaviour
{
    [SerializeField] PlayerData playerData;
    [SerializeField] DebugData debugData;

    private int startZuluTime = 0;
    private int startZuluDay = 0;
    private int startZuluHour = 0;
    private int startZuluMin = 0;

    private int zuluCounter = 0;
    private float timer;

    // Update is called once per frame
    void Update()
    {
        // Debug-only functionality
        if(!Application.isEditor) return;

        // Do not update when using Simconnect
        if (Singleton<SimConnectServerCommunicator>.main.IsConnected) return;

        timer += Time.deltaTime;
        // Start seconds plus whole elapsed seconds; for example, a start of 3600 with timer 125.7
        // gives 3725, which is hour 1 and minute 2.
        playerData.simZuluSecondsOfDay = zuluCounter + (int)timer;
        playerData.SetZuluHours(playerData.simZuluSecondsOfDay / 3600);
        playerData.SetZuluMins((playerData.simZuluSecondsOfDay % 3600) / 60);

        // At midnight all counters reset and the day advances modulo 7, so day 6 becomes 0.
        if (playerData.simZuluSecondsOfDay >= 86400)
        {
            playerData.simZuluSecondsOfDay = 0;
            playerData.SetZuluHours(0);
            playerData.SetZuluMins(0);
            timer = 0;
            zuluCounter = 0;
            playerData.simDayOfWeekNum = (playerData.simDayOfWeekNum + 1) % 7;
        }
    }

    private void Start()
    {
        startZuluTime = playerData.simZuluSecondsOfDay;
        zuluCounter = startZuluTime;
        startZuluDay = playerData.simDayOfWeekNum;
        startZuluHour = playerData.ZuluHours;
        startZuluMin = playerData.ZuluMinutes;
    }

    private void OnApplicationQuit()
    {
        // Debug-only functionality
        if (!Application.isEditor) return;

        // Do not update when using Simconnect
        if (Singleton<SimConnectServerCommunicator>.main.IsConnected) return;

        playerData.simZuluSecondsOfDay = startZuluTime;
        playerData.simDayOfWeekNum = startZuluDay;
        playerData.SetZuluHours(startZuluHour);
        playerData.SetZuluMins(startZuluMin);
    }
}
