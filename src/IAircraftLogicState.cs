/*
 * Interface for an aircraft logic state with tick, enter and exit hooks.
 */
using System;
using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TrafficAI;
using UnityEngine;
using Random = UnityEngine.Random;

public interface IAircraftLogicState
{
    void OnTick();
    void OnEnter();
    void OnExit();
}
