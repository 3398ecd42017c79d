/*
 * Runs a loopback WebSocket server that shows ATC chat, the tuned facility, two toggle states and
 * the player's available actions to connected toolbar clients, and takes commands back from them.
 * StartServer builds the server on a short-lived background thread, and each connection adds an
 * Echo instance to the shared static client list. Outgoing updates are broadcast as "Key: value"
 * text lines to every live client. Incoming messages and new connections arrive on socket threads
 * and are posted to the main-thread context captured in StartServer before they touch game state.
 * Events subscribed in OnEnable push action and speech-state changes as they happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using WebSocketSharp;
using WebSocketSharp.Server;

public class ToolbarServer : Singleton<ToolbarServer>
{
    /// <summary>
    /// One ATC log line, kept in the static messages list so that a client sending "atc_log" can
    /// replay the history.
    /// </summary>
    [Serializable]
    public class ATCLogMessage
    {
        public string From;
        public string Message;
        public ATCLogMessage(string from, string msg)
        {
            this.From = from;
            this.Message = msg;  
        }
    }

    /// <summary>
    /// Only ever appended to in this class, and static so that Echo instances can read it directly.
    /// </summary>
    public static List<ATCLogMessage> messages = new List<ATCLogMessage>();
    /// <summary>
    /// Socket threads (OnOpen/OnClose) and the main thread (broadcasts) both use this list, so
    /// every access goes through lock(clients).
    /// </summary>
    public static List<Echo> clients = new List<Echo>();
    [SerializeField] private CommonData commonData;
    [SerializeField] BoolEvent onSetAutoRespondToggle;
    [SerializeField] BoolEvent onSetAutoTuneRadioToggle;

    private WebSocketServer wss;
    private System.Threading.Thread serverThread;
    // The main thread's context: client events arrive on socket threads and are posted to it.
    private System.Threading.SynchronizationContext mainThread;
    public bool IsToolbarServerRunning { get; private set; } = false;

    public void AddLogMessage(string from, string msg, bool toPlayer)
    {
        // Lines from "ATC" that are not addressed to the player are relabelled "ATCTraffic", so
        // clients see them under a separate sender.
        if(!toPlayer && from == "ATC")
        {
            from = "ATCTraffic";
        }
        ATCLogMessage transMessage = new ATCLogMessage(from, msg); 
        messages.Add(transMessage);

        // The line is stored even while the server is down, so a later "atc_log" request still
        // returns it.
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients(transMessage.From + ": " + transMessage.Message);
        }
    }

    /// <summary>
    /// Sends a full state snapshot in this order: facility, AutoTune, AutoRespond, then actions.
    /// Echo.OnOpen calls it, but it broadcasts to every client, not just the new one.
    /// </summary>
    public void InitialData()
    {
        AICommunicationSystem.ControllerAI controller = commonData.PlayerData.playerAircraft.TunedControllerAI;

        // Update facility name
        if (controller) 
        {
            SendMessageToAllClients("Facility: " + controller.CommDetails.commName);
        }
        else 
        {
            SendMessageToAllClients("Facility: Nothing Tuned");
        }

        // Update Autotune state
        SendMessageToAllClients("AutoTune: " + commonData.AutoTuneRadio.Value.ToString().ToLower());

        // Update AutoRespond
        SendMessageToAllClients("AutoRespond: " + commonData.AutoRespond.Value.ToString().ToLower());

        // Update Actions
        UpdateActions(commonData.PlayerData.playerAircraft.ReturnActionsToolbar()); 
    }

    public void UpdateFacilityInitial()
    {
        AICommunicationSystem.ControllerAI controller = commonData.PlayerData.playerAircraft.TunedControllerAI;

        // Update facility name
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("Facility: " + (controller ? controller.CommDetails.commName : "Nothing Tuned"));
        }
    }

    public void UpdateFacility(string facility)
    {
        // Update facility name
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("Facility: " + facility);
        }
    }

    /// <summary>
    /// Only actions with showAction set are listed, by name and without quotes.
    /// </summary>
    public void UpdateActions(List<AICommunicationSystem.PlayerAction> actions)
    {
        if (IsToolbarServerRunning)
        {
            string actionString = "[";

            foreach (AICommunicationSystem.PlayerAction action in actions)
            {
                if(action.showAction == true)
                {
                    actionString = actionString + action.actionName + ",";
                }
            }

            actionString = actionString + "]";

            // Trace: visible actions A and B build "[A,B,]", and the Replace turns it into
            // "[A,B]". With no visible actions the string stays "[]".
            actionString = actionString.Replace(",]", "]"); // remove last comma

            SendMessageToAllClients("Actions: " + actionString);
        }
    }

    /// <summary>
    /// Handler for ActionStack.OnActionsUpdated, subscribed in OnEnable.
    /// </summary>
    private void UpdatePlayerActions()
    {
        UpdateActions(commonData.PlayerData.playerAircraft.ReturnActionsToolbar());
    }

    public Aircraft GetPlayerAircraft()
    {
        return commonData.PlayerData.playerAircraft;
    }

    public void SetFrequency(string frequency)
    {
        // The frequency request is dropped without any reply when SimConnect is not connected.
        if (Singleton<SimConnectServerCommunicator>.main.IsConnected)
        {
            Singleton<SimConnectServerCommunicator>.main.SetCommFrequency(frequency);
        }
    }

    public void SetAction(string action)
    {
        commonData.PlayerData.playerAircraft.SubmitPlayerActionString(action); 
    }

    public void SendAutoTune(bool value)
    {
        if(IsToolbarServerRunning)
        {
            // Update Autotune state
            SendMessageToAllClients("AutoTune: " + value.ToString().ToLower());
        }
    }

    public void SendAutoRespond(bool value)
    {
        if (IsToolbarServerRunning)
        {
            // Update AutoRespond state
            SendMessageToAllClients("AutoRespond: " + value.ToString().ToLower());
        }
    }

    /// <summary>
    /// Client requests go through the same BoolEvent as other toggle sources. This method sends
    /// nothing to clients itself.
    /// </summary>
    public void SetAutoTune(bool value)
    {
        onSetAutoTuneRadioToggle.Invoke(value);
    }

    public void SetAutoRespond(bool value)
    {
        onSetAutoRespondToggle.Invoke(value);
    }

    private void SetActionDisableState(Speech.SpeechInputState speechState)
    {
        if(IsToolbarServerRunning)
        {
            // MicReady sends "HideActions: false" and every other speech state sends "HideActions:
            // true".
            SendMessageToAllClients("HideActions: " + ((speechState == Speech.SpeechInputState.MicReady) == false).ToString().ToLower());
        }
    }

    public void SendDonut()
    {
        if (IsToolbarServerRunning)
        {
            SendMessageToAllClients("Donut:");
        }
    }

    // WS Code
    public void StartServer()
    {
        // Must run on Unity's main thread, whose context Echo posts to. If it runs elsewhere,
        // mainThread may be null when clients connect.
        mainThread = System.Threading.SynchronizationContext.Current;
        // Create the server thread to run the WebSocket server
        serverThread = new System.Threading.Thread(StartWebSocketServer);
        // The thread only creates and starts the server and then ends, because websocket-sharp's
        // Start listens on its own threads.
        serverThread.Start();  // Start the server in the background
    }

    public void StopServer()
    {
        // Cleared first so that broadcasts stop before the socket is shut down.
        IsToolbarServerRunning = false;

        // Proper shutdown of the server when Unity stops
        if (wss != null)
        {
            wss.Stop();  // Stop the server
        }
    }

    // Broadcast a message to all connected clients' WebSocket contexts   
    private static void SendMessageToAllClients(string message)
    {
        // Copying under the lock lets the sends run without holding it. That way OnOpen/OnClose on
        // socket threads are not blocked, and the list can change during the loop.
        Echo[] snapshot;
        lock (clients)
        {
            snapshot = clients.ToArray();
        }
        foreach (Echo behavior in snapshot)
        {
            // Dead connections are skipped, not removed. They leave the list only in OnClose.
            if (behavior != null && behavior.Context.WebSocket != null && behavior.Context.WebSocket.IsAlive)
            {
                behavior.Context.WebSocket.Send(message);
            }
        }
    }

    private void StartWebSocketServer()
    {
        // Start the WebSocket server on port 41716
        wss = new WebSocketServer(System.Net.IPAddress.Loopback, 41716);
        wss.AddWebSocketService<Echo>("/");  // Register WebSocket behavior

        // Start the server (non-blocking)
        wss.Start();
        // Set from the server thread. Every broadcast method checks this flag first.
        IsToolbarServerRunning = wss.IsListening;
        Debug.Log("WebSocket server started on ws://127.0.0.1:41716/");
    }

    void OnDestroy()
    {
        // Stop the server when the object is destroyed
        if (wss != null)
        {
            wss.Stop();  // Stop the server
            wss = null;
        }

        if (serverThread != null)
        {
            // Waits for the start thread if it is still running.
            serverThread.Join();
            serverThread = null;
        }

        Debug.Log("WebSocket server stopped");
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // These subscriptions are paired with the removals in OnDisable, so the handlers stay off
        // while the component is disabled.
        commonData.SpeechState.OnSpeechStateChange += SetActionDisableState;
        commonData.ActionStack.OnActionsUpdated += UpdatePlayerActions;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        commonData.SpeechState.OnSpeechStateChange -= SetActionDisableState;
        commonData.ActionStack.OnActionsUpdated -= UpdatePlayerActions;
    }

    /// <summary>
    /// websocket-sharp creates one instance per connection on path "/". Its callbacks run on socket
    /// threads, so work that touches the game is posted to ToolbarServer's mainThread.
    /// </summary>
    public class Echo : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            // The client is added before InitialData is posted, so the later broadcast on the main
            // thread already includes it.
            lock (clients) { clients.Add(this); }
            Debug.Log("Toolbar client connected");

            // Send all the relevant data we can to the Toolbar
            Singleton<ToolbarServer>.main.mainThread.Post(_ => Singleton<ToolbarServer>.main.InitialData(), null);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // Remove the client from the list when it closes
            lock (clients) { clients.Remove(this); }
            Debug.Log("Client disconnected");
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            // Log error details
            EventLogger.Log("Toolbar Server Error: " + e.Message, directPrintToConsole: false);

            if (e.Exception is WebSocketException wsEx)
            {
                EventLogger.Log("WebSocketException: " + wsEx.Message, directPrintToConsole: false);
            }
        }

        /// <summary>
        /// HandleMessage is deferred to the main thread because it reads the aircraft and raises
        /// Unity events.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e) => Singleton<ToolbarServer>.main.mainThread.Post(_ => HandleMessage(e), null);

        private void HandleMessage(MessageEventArgs e)
        {
            // Commands are either exact words ("atc_log", "frequencies") or "prefix:value" forms.
            // The log replay uses Send, so it goes only to the requesting client.
            if (e.Data == "atc_log")
            {
                // Loop through messages and send them to the WebSocket client
                foreach (ATCLogMessage msg in messages)
                {
                    Send(msg.From + ": " + msg.Message);
                }
            }
            else if (e.Data.StartsWith("set_frequency:")) // Check if message starts with 'set_frequency:'
            {
                // Split(':')[1] keeps only the text between the first and second colon, e.g.
                // "set_frequency: 121.5" gives "121.5".
                string frequency = e.Data.Split(':')[1].Trim(); // Get the frequency value

                Singleton<ToolbarServer>.main.SetFrequency(frequency);
            }
            else if (e.Data.StartsWith("set_action:"))
            {
                string action = e.Data.Split(':')[1].Trim(); // Get the action value

                Singleton<ToolbarServer>.main.SetAction(action);
            }
            else if (e.Data.StartsWith("set_autorespond:"))
            {
                // Anything other than "true" in any letter case means false, e.g.
                // "set_autotune:TRUE " gives true and "set_autotune:1" gives false.
                bool value = e.Data.Split(':')[1].Trim().ToLower() == "true"; // Get the autorespond value

                Singleton<ToolbarServer>.main.SetAutoRespond(value);
            }
            else if (e.Data.StartsWith("set_autotune:"))
            {
                bool value = e.Data.Split(':')[1].Trim().ToLower() == "true"; // Get the autotune value

                Singleton<ToolbarServer>.main.SetAutoTune(value);
            }
            else if (e.Data == "frequencies")
            {
                // Get comms at facility
                Aircraft aircraft = Singleton<ToolbarServer>.main.GetPlayerAircraft();
                Airport airport = aircraft.ReturnClosestAirport();

                // Return out if the airport doesnt exist
                if (airport == null)
                {
                    // This returns before the Debug.Log at the end, so the client gets no reply
                    // and nothing is logged.
                    return;
                }

                string message = "Frequencies: [";

                foreach (CommDetails comm in airport.comms)
                {
                    Frequency frequency = comm.frequency;

                    // Center entries at the airport are skipped here. Center comes from
                    // AirspaceData by aircraft position instead.
                    if (frequency != Frequency.Center)
                    {
                        var data = new
                        {
                            frequency = comm.commValue,
                            name = comm.commName,
                            type = frequency.ToString()
                        };

                        // Each entry is a JSON object with frequency, name and type, followed by a
                        // comma.
                        message = message + JsonConvert.SerializeObject(data) + ",";
                    }
                }

                // Check for Center comms
                FrequencyCenter remoteCenter = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord);
                // When a Center exists, its object is appended last without a trailing comma.
                if (!remoteCenter.IsEmpty)
                {
                    var data = new
                    {
                        frequency = remoteCenter.Frequency.ToString(),
                        name = remoteCenter.RemoteName,
                        type = "Center"
                    };

                    message += JsonConvert.SerializeObject(data);
                }

                message = message + "]";

                Send(message);
            }

            // Log the received message
            Debug.Log("Received: " + e.Data);
        }
    }
}
