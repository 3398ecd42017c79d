using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TMPro;
using TrafficAI;
using UI.TaxiMap;
