using AICommunicationSystem;
using ControllerVoices;
using TrafficAI;
using UnityEngine;
