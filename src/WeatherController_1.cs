using AICommunicationSystem;
using Pathing;
using UI;
using UnityEngine;
