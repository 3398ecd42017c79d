using System;
using UnityEngine;
using Unity.Mathematics;
using NativeWebSocket;
using System.Text;
using Newtonsoft.Json.Linq;

public class ServerUtilitiesCommunicator: Singleton<ServerUtilitiesCommunicator>
{
    [SerializeField]
    private CommonData commonData;
    [SerializeField]
    private BoolEvent onPushToTalk;
    [SerializeField]
    private BoolValue pushToTalkDown;
    [SerializeField]
    private BoolValue isOnAtcInterface;
    [SerializeField]
    private VoidEvent onDoActionOne;
    [SerializeField]
    private VoidEvent onToggleAlwaysOnTop;
    [SerializeField]
    private ErrorEvent onDisplayFatalError;
    [SerializeField]
    private bool verboseDebugging;

    public bool IsConnected { get; private set; }
    public bool MicIsOn { get; private set; }
    private bool ConfigChangePending = false;

    public bool testFacilityDataReady;

    // WebSocket instance
    private WebSocket frequencyWebSocket;

    public void ConnectToFrequencyConnectWS() 
    {
       Initialize();
    }

    public async void Initialize()
    {
        var configuration = KeyBindingMapper.ReadConfigFromFile();
        var port = configuration.sim_port;
        var url = $"ws://127.0.0.1:{port}/sim_data";

        EventLogger.Log($"SimconnectWS, connecting to server using {url}");

        frequencyWebSocket = new WebSocket(url);

        frequencyWebSocket.OnOpen += () =>
        {
            EventLogger.Log("Connected to SimconnectWS");
            this.IsConnected = true;
        };

        frequencyWebSocket.OnError += (e) =>
        {
            EventLogger.LogError("Unable to connect: " + e);
            if (Application.isPlaying)
            {
                onDisplayFatalError.Invoke("The connection to the simulator has been lost.", true, false);
            }
            this.IsConnected = false;
        };

        frequencyWebSocket.OnClose += (e) =>
        {
            if (Application.isPlaying && IsConnected)
            {
                onDisplayFatalError.Invoke("The connection to the simulator has been lost.", true, false);
            }
            this.IsConnected = false;
        };

        frequencyWebSocket.OnMessage += (bytes) =>
        {
            var message = System.Text.Encoding.UTF8.GetString(bytes);

            if (message == "JsonFacilityReady")
            {
                testFacilityDataReady = true;
            }
            else if (message == "SCENERY_FILE_BAD")
            {
                onDisplayFatalError.Invoke("FATAL: Test JSON file for scenery is BAD, check taxi_names and fix, or load a different file", true, false);
            }
            else
            {
                if (message == "pong")
                {
                    return;
                }
                else if (message == null || message.Length == 0 || message == "No Data")
                {
                    return;
                }

                if (verboseDebugging)
                {
                    EventLogger.Log("Raw Response: " + message);
                }


                JObject response = JObject.Parse(message);

                string responseType = response["response"].ToString();

                if (responseType == "ErrorResponse")
                {
                    EventLogger.LogError(response["error"].ToString());
                }
                else if (responseType == "MicState" && isOnAtcInterface.Value)
                {
                    var payload = JObject.Parse(response["payload"].ToString());
                    string microphone_state = payload.GetValue("microphone_state").ToString();

                    if (microphone_state == "on" && !MicIsOn)
                    {
                        this.MicIsOn = true;
                        this.onPushToTalk.Invoke(true);
                        this.pushToTalkDown.SetValue(true);
                    }
                    else if (microphone_state == "off" && MicIsOn)
                    {
                        this.MicIsOn = false;
                        this.onPushToTalk.Invoke(false);
                        this.pushToTalkDown.SetValue(false);
                    }
                }
                else if (responseType == "ToggleOnTop")
                {
                    this.onToggleAlwaysOnTop.Invoke();
                }
                else if (responseType == "FirstButton")
                {
                    this.onDoActionOne.Invoke();
                }
            }
        };

        // waiting for messages
        await frequencyWebSocket.Connect();
    }

    public void StartPolling()
    {
        if (ConfigChangePending)
        {
            ConfigChangePending = false;
            this.SendKeyBindReload();
        }
    }

    public void DisconnectFromFrequencyConnectWS()
    {
        this.IsConnected = false;
        if (frequencyWebSocket != null)
        {
            this.frequencyWebSocket.SendText($"Quit");
        }
    }

    public void UpdateJWTInConnectServer(string jwt)
    {
        string message = $"UpdateJWT:{jwt}";
        frequencyWebSocket.SendText(message);
    }
    public async void RequestJsonFacilityData(string icao)
    {
        string message = $"FacilitiesJson:{icao}";

        testFacilityDataReady = false;
        await frequencyWebSocket.SendText(message);
    }
    
    public async void RequestJsonTrafficFacilityData(string icao)
    {
        string message = $"TrafficFacilitiesJson:{icao}";

        testFacilityDataReady = false;
        await frequencyWebSocket.SendText(message);
    }

    public async void SendKeyBindReload()
    {
        if (IsConnected)
        {
            await frequencyWebSocket.SendText($"KeyBindReload");
        } else {
            ConfigChangePending = true;
        }
    }

    private void Update()
    {
        if (!IsConnected)
        {
            return;
        }

#if !UNITY_WEBGL || UNITY_EDITOR
        frequencyWebSocket.DispatchMessageQueue();
#endif
    }

    private void OnApplicationQuit()
    {
        if (!IsConnected)
        {
            return;
        }
        this.DisconnectFromFrequencyConnectWS();
    }

    private void OnDestroy()
    {
        if (!IsConnected)
        {
            return;
        }
        this.DisconnectFromFrequencyConnectWS();
    }

    private void TestInvokeFatalError()
    {
        this.onDisplayFatalError.Invoke("The connection to the simulator has been lost.", true, false);
        this.IsConnected = false;
    }

}
