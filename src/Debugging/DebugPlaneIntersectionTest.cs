/*
 * Holds three scene points for a plane intersection test; it declares no methods of its own.
 */
using System.Xml.Schema;
using UnityEngine;

namespace Debugging {
    public class DebugPlaneIntersectionTest : MonoBehaviour
    {    
        public Transform pointA;
        public Transform pointB;
        public Transform pointC;
    }
}
