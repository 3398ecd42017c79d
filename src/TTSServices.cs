/*
 * Internal enum of speech services; ElevenLabs is 1 and Google 2, so zero names no service.
 */
using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using AICommunicationSystem;
using ControllerVoices;
using Newtonsoft.Json;
using Pathing;
using Speech;
using TrafficAI;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

internal enum TTSServices { ElevenLabs = 1, Google };
