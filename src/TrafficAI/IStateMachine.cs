/*
 * Two interfaces share the name IStateMachine: a global one with start, exit, tick and exit-check
 * hooks, and one in TrafficAI that ticks and pushes substates by type.
 */
using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TrafficAI;
using UI;

public interface IStateMachine
{
    void OnStart();
    void OnExit();
    void OnTick();
    bool EvaluateExitCondition();
}

namespace TrafficAI
{
    public enum FlightState
    {
        None, Parked, IFRClearance, Pushback, Taxi, Takeoff, Flight, Landing, WaitingForSpawn
    }

    public interface IStateMachine
    {
        void OnTick();
        void PushSubstate<T>() where T : TrafficLogicStateBase;
    }

    public enum ModelAuthor
    {
        FSLTL, JF, AIG, GAMOD
    }
}
