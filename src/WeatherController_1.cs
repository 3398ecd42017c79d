using AICommunicationSystem;
using MalbersAnimations.Weapons;
using OpenAI;
using OpenAI.Chat;
using Pathing;
using UI;
using UnityEngine;
