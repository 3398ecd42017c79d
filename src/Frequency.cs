/*
 * Radio frequency roles as an enum; None is the zero value, so an unset Frequency field reads as
 * None.
 */
using System.Collections.Concurrent;
using System;
using System.Xml.Serialization;
using AICommunicationSystem;
using ControllerVoices;
using Newtonsoft.Json;
using Pathing;
using TrafficAI;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;
using Speech;
using UI;

public enum Frequency
{
    None, ATIS, Clearance, Ground, Tower, ApproachDeparture, Departure, Approach, Center, UNICOM
}
