/*
 * Connects the app to a simulator helper in two ways. One is a WebSocket to a local server on the
 * configured port, used for facility data and aircraft size replies. The other is a direct native
 * SimConnect session through SimConnectBindingWrapper, used for COM1 tuning and pitch forcing.
 * Socket messages are delivered by DispatchMessageQueue in Update, and then either set facility
 * flags from plain status strings or are parsed as JSON replies. Facility loading runs as a
 * request-then-poll cycle, and AI info requests stay in AIAircraftDataRequests until their reply
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NativeWebSocket;
using Newtonsoft.Json.Linq;
using UnityEngine;


public class SimConnectServerCommunicator : Singleton<SimConnectServerCommunicator>
{
    /// <summary>
    /// Supplies the player aircraft for object id 0 replies and the current COM1 string used by
    /// SetCommFrequency.
    /// </summary>
    [SerializeField] CommonData commonData;
    public string facilityDataJson = string.Empty;

    /// <summary>
    /// Pending AI info requests, keyed by SimObjectId. An entry is added when a request is sent and
    /// removed when its AiCraftData reply is handled, which prevents duplicate requests.
    /// </summary>
    public Dictionary<int, Aircraft> AIAircraftDataRequests = new();
    public bool loadRawfileOnly = false;
    private bool facilityDataReady = false;
    private bool awaitingFacilityResponse = false;
    private bool fatalSceneryErrorSeen = false;

    /// <summary>
    /// Read-and-clear: after one SCENERY_FILE_BAD message, this returns true once and then false
    /// until another arrives.
    /// </summary>
    public bool IsFacilityFatalErrorSeen()
    {
        var result = fatalSceneryErrorSeen;
        if(fatalSceneryErrorSeen == true)
            fatalSceneryErrorSeen = false;
        return result;
    }

    public bool IsConnected { get; private set; } = false;

    public bool IsFacilityDataReady()
    { // Returns the flag; while no data is ready and no response is pending, each call sends "GetFacilitiesData".
        // A poll already went out, so this waits instead of sending a second request.
        if (awaitingFacilityResponse)
        {
            return false;
        }
        else if (facilityDataReady)
        {
            awaitingFacilityResponse = false;
            return true;
        }
        else
        {
            SendToSimConnect("GetFacilitiesData");
            awaitingFacilityResponse = true;
            return false;
        }
    }

    public void ConnectToSimConnectWS()
    {
        Initialize();
    }

    public SimConnectBindingWrapper simConnectBindingWrapper;

    public bool isInitializedDirectSimmconnect = false;

    /// <summary>
    /// Idempotent once opened. If OpenSimConnect returns non-zero, the flag stays false, so a later
    /// call builds a new wrapper and tries again.
    /// </summary>
    public void ConnectToSimconnectDLL()
    {
        if (isInitializedDirectSimmconnect) return;
        simConnectBindingWrapper = new SimConnectBindingWrapper();
        if (simConnectBindingWrapper.OpenSimConnect() == 0)
        {
            simConnectBindingWrapper.RegisterDataDefinition();
            isInitializedDirectSimmconnect = true;
            EventLogger.Log("DirectSimconnect: SimConnect is open, definition registered.");
        }
    }

    private WebSocket simWebSocket;
    public async void Initialize()
    {
        var configFile = KeyBindingMapper.ReadConfigFromFile();
        int sim_port = configFile.sim_port;
        string simDataURI = $"ws://127.0.0.1:{sim_port}/sim_data";
        EventLogger.Log("SimConnectServerCommunicator, connecting to server using " + simDataURI );
        simWebSocket = new WebSocket(simDataURI);

        simWebSocket.OnOpen += () =>
        {
            EventLogger.Log("SimConnectServerCommunicator: Connected to SimConnectWS", true);
            IsConnected = true;
        };

        simWebSocket.OnError += (e) =>
        {

            // Both error and close only log and clear IsConnected while the application is
            // playing.
            if (Application.isPlaying)
            {
                EventLogger.LogError("SimConnectServerCommunicator: Unable to connect: " + e);
                IsConnected = false;
            }
            
        };

        simWebSocket.OnClose += (e) =>
        {
            if (Application.isPlaying)
            {
                EventLogger.Log("SimConnectServerCommunicator: Disconnected from SimConnectWS");
                IsConnected = false;
            }
        };

        // parse the messages
        simWebSocket.OnMessage += (bytes) =>
        {
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            // Plain status strings are matched first; anything else must be a JSON object with a
            // "response" field.
            switch (json)
            {
                case "pong":
                    break;
                case "JsonFacilityReady":
                    break;

                case "SCENERY_FILE_BAD":
                    // A bad scenery file also marks the data ready, which ends polling; callers
                    // must check IsFacilityFatalErrorSeen to tell failure from success.
                    fatalSceneryErrorSeen = true;
                    facilityDataReady = true;
                    awaitingFacilityResponse = false;
                    return;
                
                case "NO_FACILITY_DATA_READY":
                    // Clearing both flags makes the next IsFacilityDataReady call send a fresh
                    // poll.
                    facilityDataReady = false;
                    awaitingFacilityResponse = false;
                    return;

                case "FacilitiesDataReady":
                    EventLogger.Log("FacilitiesDataReady message has been seen", false);
                    facilityDataReady = true;
                    awaitingFacilityResponse = false;
                    break;

                case "":
                case null:
                case "No Data":
                    break;

                default:
                    var jObj = JObject.Parse(json);
                    var response = jObj["response"].ToString();
                    switch (response)
                    {
                        case "AiCraftData":
                            AICraftData dataDefinition = new();
                            var objectId = jObj["object_id"].ToObject<int>();
                            // Object id 0 means the player aircraft; any other id is looked up
                            // among pending requests.
                            var aircraft = objectId == 0 ? commonData.PlayerData.playerAircraft : AIAircraftDataRequests[objectId];
                            if (aircraft == null)
                                return;
                            // The payload field holds JSON as text, so it is parsed a second time.
                            var payload = JObject.Parse(jObj["payload"].ToString());
                            dataDefinition.Wingspan = payload["design_wing_span"].ToObject<double>();
                            dataDefinition.CG = payload["static_cg_to_ground"].ToObject<double>();
                            dataDefinition.StaticPitch = payload["static_pitch"].ToObject<double>();
                            // The sim radius is half the wingspan; a 35.8 wingspan gives 17.9.
                            aircraft.AircraftPerformanceData.simRadius = (float)dataDefinition.Wingspan / 2;

                            if (aircraft.AircraftData.IsOnGround && isInitializedDirectSimmconnect)
                            {
                                simConnectBindingWrapper.ForcePitch(objectId, aircraft.AircraftData.StaticPitchDegrees);
                            }
                            // Removing the entry allows RequestAICraftResponse to ask about this
                            // object again; for id 0, the remove does nothing unless a request was
                            // stored under 0.
                            AIAircraftDataRequests.Remove(objectId);

                            break;
                        case "MicState":
                            break;
                        case "ToggleOnTop":
                            break;
                        case "FirstButton":
                            break;
                        default:
                            EventLogger.LogError("The response from WS is not one that is expected!");
                            break;
                    }
                    break;
            }
        };

        // waiting for messages
        await simWebSocket.Connect();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    /// <summary>
    /// Frequency string set in the inspector and applied by TestSetFrequency.
    /// </summary>
    [SerializeField]
    public string FrequencySet = string.Empty;
    public void TestSetFrequency()
    {
        SetCommFrequency(FrequencySet);
    }

    /// <summary>
    /// Needs the native session. An invalid new frequency or an invalid current COM1 value makes
    /// the method return without logging or sending anything.
    /// </summary>
    public void SetCommFrequency(string frequency)
    {
        if(!isInitializedDirectSimmconnect)
        {
            EventLogger.LogError("SimConnect is not running - cannot set frequency");
            return;
        }

        int newFrequency = convertToHz(frequency);
        if(newFrequency == -1)
        {
            return; 
        }

        int oldFrequency = convertToHz(commonData.PlayerData.comm1Value);
        if(oldFrequency == -1)
        {
            return; 
        }

        EventLogger.Log($"Set Frequency Com1: {newFrequency}", true);
        simConnectBindingWrapper.UpdateCom1(oldFrequency, newFrequency); 
    }

    /// <summary>
    /// Converts a "MHz.fraction" string to Hz, or returns -1. The rules are exactly one dot, a
    /// three-digit MHz part starting with '1', and at most three fraction digits. For "118.25", the
    /// digits build 11825, and pad = 6 - 2 = 4, giving 118250000. "118." is accepted and gives
    /// 118000000.
    /// </summary>
    public int convertToHz(string frequency)
    {
        int parsedFrequency = 0;
        if (string.IsNullOrEmpty(frequency) == true)
        {
            return -1;
        }
        string[] splitMhz = frequency.Split('.');
        if (splitMhz.Length !=2)
        {
            return -1;
        }

        if (splitMhz[0].Length != 3)
        {
            return -1;
        }

        if (splitMhz[0][0] != '1')
        {
            return -1;
        }

        if (splitMhz[1].Length >3)
        {
            return -1;
        }

        for (int i=0;i<splitMhz[0].Length;i++)
        {
            parsedFrequency = (parsedFrequency*10) + (splitMhz[0][i] - '0');
        }

        for (int i=0;i<splitMhz[1].Length;i++)
        {
            parsedFrequency = (parsedFrequency*10) + (splitMhz[1][i] - '0');
        }

        // Six fraction digits separate MHz from Hz, so shorter fractions are filled with trailing
        // zeros. The largest accepted value, "199.999", gives 199999000, which fits in an int.
        int pad = 6 - splitMhz[1].Length;
        for(int i=0;i<pad;i++)
        {
            parsedFrequency = parsedFrequency*10;
        }
        return parsedFrequency;

    }

    public void DisconnectFromSimConnectWS()
    {
        Disconnect();
    }

    public async void Disconnect()
    {
        // Already closed or never opened: nothing is awaited.
        if (!IsConnected)
        {
            return;
        }

        await simWebSocket.Close();
        IsConnected = false;
    }

    public async void SendToSimConnect(string message)
    {
        // Messages sent while disconnected are dropped, not queued.
        if (!IsConnected)
        {
            return;
        }

        await simWebSocket.SendText(message);
    }

    public void RequestTrafficFacilityData(string airportICAO)
    {
        // Resets both flags so the next IsFacilityDataReady call sends a fresh poll. Unlike
        // RequestFacilityData, this leaves facilityDataJson untouched.
        facilityDataReady = false;
        awaitingFacilityResponse = false;
        string command = $"LoadTrafficFacilitiesData:{airportICAO}";
        SendToSimConnect(command);
    }

    public void RequestFacilityData(string airportICAO)
    {
        facilityDataReady = false;
        facilityDataJson = string.Empty;
        awaitingFacilityResponse = false;
        string command = $"LoadFacilitiesData:{airportICAO}";
        EventLogger.Log("Sending request for facilities with command: " + command);
        SendToSimConnect(command);
    }

    /// <summary>
    /// Skips objects that already have a pending request. The entry is recorded only when
    /// connected, after the send is issued.
    /// </summary>
    public void RequestAICraftResponse(Aircraft aircraft)
    {
        if (AIAircraftDataRequests.ContainsKey(aircraft.AircraftData.SimObjectId)) 
        {
            return;
        }
        if (!IsConnected)
        {
            return;
        }
        string outboundMessage = $"RequestAIInfoData:{aircraft.AircraftData.SimObjectId}";
        SendToSimConnect(outboundMessage);
        AIAircraftDataRequests.Add(aircraft.AircraftData.SimObjectId, aircraft);
    }

    // Update is called once per frame
    void Update()
    {
        if (!IsConnected)
        {
            return;
        }

        // NativeWebSocket delivers received messages to OnMessage only when this is called, so
        // message handlers run here, inside Update.
        simWebSocket.DispatchMessageQueue();
    }

    /// <summary>
    /// Closes the socket first, then the native session if it was opened.
    /// </summary>
    async void OnApplicationQuit()
    {
        if (IsConnected)
        {
            await simWebSocket.Close();
        }

        if (isInitializedDirectSimmconnect == true)
        {
            simConnectBindingWrapper.CloseSimConnect();
        }
    }
}

/// <summary>
/// Holds values read from an AiCraftData payload; only Wingspan is used after parsing.
/// </summary>
public class AICraftData
{
    public double Wingspan;
    public double CG;
    public double StaticPitch;
}
