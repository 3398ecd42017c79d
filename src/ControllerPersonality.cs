using System;
using AICommunicationSystem;
using ControllerVoices;
using Pathing;
using TrafficAI;
using UnityEngine;
using Random = UnityEngine.Random;
