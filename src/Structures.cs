using TMPro;
using TrafficAI;
using UI.TaxiMap;
using UnityEngine;
using UnityEngine.Splines;
