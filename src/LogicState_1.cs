using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TrafficAI;
using UnityEngine;
