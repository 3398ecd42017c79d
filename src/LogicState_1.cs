using AICommunicationSystem;
using ControllerVoices;
using OpenAI;
using Pathing;
using TrafficAI;
using UnityEngine;
using static UnityEngine.GraphicsBuffer;
