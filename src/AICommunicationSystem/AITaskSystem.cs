/*
 * Two contracts for AI work: a task reports whether it can run and, when evaluated, returns a flag
 * with a script generator and aircraft.
 */
using System;
using System.Collections.Concurrent;
using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TrafficAI;
using UI;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AICommunicationSystem
{
    public interface IAITask
    {
        (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAi, bool isProxy);
        bool CanRun(ControllerAI atcAi);
    }

    public interface IScriptGenerator
    {
        Script GenerateScript();
        void OnScriptComplete();
    }
}
