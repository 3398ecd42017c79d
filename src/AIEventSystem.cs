using AICommunicationSystem;
using ControllerVoices;
using TrafficAI;
