/*
 * Inspector settings for a spline test: a 0 to 1 parameter, three control point transforms and an
 * airplane transform. It declares no methods of its own.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace Debugging {
    public class DebugSplineBuilder : MonoBehaviour {
        [Range(0, 1)]
        [SerializeField]
        private float tValue;
        [SerializeField]
        private Transform p0T;
        [SerializeField]
        private Transform p1T;
        [SerializeField]
        private Transform p2T;    
        [SerializeField]
        private Transform airplane; 
    }
}
