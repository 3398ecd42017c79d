using System;
using AICommunicationSystem;
using ControllerVoices;
using OpenAI;
using OpenAI.Chat;
using Pathing;
using TrafficAI;
using UnityEngine;
using Random = UnityEngine.Random;
