/*
 * Attaches a Waypoint to a scene object so it can be inspected.
 */
using UnityEngine;

namespace Debugging {
    public class DebugWaypoint : MonoBehaviour {
        public Waypoint waypoint;
    }
}
