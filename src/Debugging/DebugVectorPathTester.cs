/*
 * Inspector settings for testing a vector approach path: runway heading, final, angle and base leg
 * distances, scene references and flags. It declares no methods of its own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Debugging {
    public class DebugVectorPathTester : MonoBehaviour{    
        
        [Header("Settings")]
        [SerializeField]
        private bool updateInRealTime;
        [SerializeField]
        private bool includeQuadrant4 = false;
        [SerializeField]
        private bool cullFinalLegIfBehind;    

        [Header("Angle")]    
        [SerializeField]    
        [Range(0, 359)]
        private float runwayHeading;        

        [Header("References")]
        [SerializeField]
        private Transform airplane;
        [SerializeField]
        private Transform airport;
        [SerializeField]
        private CommonData commonData;

        [Header("Distances")]
        [SerializeField]
        [Range(0, 20)]
        private float finalLegDist = 8f;
        [SerializeField]
        [Range(0, 20)]
        private float angleLegDist = 2f;
        [SerializeField]
        [Range(0, 20)]
        private float baseLegDist = 2f;

        /// <summary>
        /// Waypoints produced for the path under test.
        /// </summary>
        private List<Waypoint> segmentResults = new List<Waypoint>();
    }
}
