/*
 * Three option enums: keyword matching rules, element combining as None, And or Or, and whether an
 * element stands alone or is joined.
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
    public enum KeywordParseRule
    {
        Exact, NumericExact, RadioExact, RunwayExact, TaxiExact, NumericFormat, CallsignExact
    }

    public enum ElementParseRule
    {
        None, And, Or
    }

    public enum ElementAppendRule
    {
        Standalone, Join
    }
}
