/*
 * Shared data shapes: plain structs for simulator, player aircraft and route waypoint values, plus
 * small interfaces and enums for regions, airport sync, taxi map sprites, speech input and UI
 * panels. The structs hold only public fields, so a default instance has every number zero, every
 * bool false and every string null.
 */
using System;
using System.Collections.Generic;
using TMPro;
using AICommunicationSystem;
using UnityEngine;
using UnityEngine.Networking;
using System.Xml.Serialization;
using Newtonsoft.Json;
using ControllerVoices;
using Pathing;
using Speech;
using TrafficAI;
using UI;
using UI.TaxiMap;
using UnityEngine.Splines;

public struct SimObjectData
{
    public double groundAltitude, windDirection, windSpeed, baroHPA;
}

public struct PlayerAircraftData
{
    public double latitude, longitude, altitude, altitude_pressure, heading, heading_magnetic, com1, com2, xpndr, airspeed, groundspeed, groundaltitude, zulu_time;
    /// <summary>
    /// These are ints rather than doubles, unlike the position and radio values above.
    /// </summary>
    public int day_of_week, time_of_day, camera, on_ground;
    public double wing_span;
    public double absolute_time;
}

public struct RouteRawWaypoint
{
    /// <summary>
    /// Coordinates and plan altitude are kept as strings, so they must be parsed before any numeric
    /// use.
    /// </summary>
    public string fixId, fixName, fixType, navFreq, lat, lon, airway, planAltitude;
    public bool isSidStar;
}

public struct RECT { public int Left, Top, Right, Bottom; }

public interface IAircraftFlightSpline { FlightSpline FlightSpline { get; } }

public interface IRegion
{
    string Name { get; }
    Vector3 Center { get; }
    float Range { get; }
    Vector2[] Polygon { get; }
    IReadOnlyList<WorldCoordinate> Coords { get; }
    /// <summary>
    /// Takes both a coordinate and a frequency to pick the center.
    /// </summary>
    FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency);
}

public interface IAirportController
{
    void SyncAirport(Airport airport, AirportInstance airportInstance);
}

namespace Pathing
{
    public enum TaxiDirection
    {
        /// <summary>
        /// None is the zero value and so the default direction.
        /// </summary>
        None, Outgoing, Incoming
    }
}

namespace UI.TaxiMap
{
    public interface ITaxiMapSprite
    {
        RectTransform RectTransform { get; }
        WorldPosition WorldPos { get; }
        string TextValue { get; }
    }
}

namespace Speech
{
    public enum SpeechInputState
    {
        MicReady, AwaitingTranscription, AwaitingSpeech, RequestSubmitted, PlayerAutoRespond, NonPlayerSpeaking
    }
}

namespace UI
{
    public interface IMainUIPanel
    {
        void OnPanelOpened();
    }

    public interface IModalPanel
    {
        void TogglePanelState();
        void SetActive();
        void SetInactive();
    }

    public enum TransmissionLogType
    {
        Player, Traffic, ATC
    }
}
