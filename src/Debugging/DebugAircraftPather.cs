/*
 * Moves this object along an aircraft's waypoint path at 5 units per second to preview it. Sync
 * must be called first; until then, while inactive, or once the path is complete, Update does
 * nothing.
 */
using UnityEngine;

namespace Debugging {
    public class DebugAircraftPather : MonoBehaviour {
        [SerializeField]
        private bool isActive = true;

        private Vector3 lastPos;
        private Vector3 headingDir;
        private Aircraft aircraft;
        public void Sync(Aircraft aircraft) {
            this.aircraft= aircraft;
        }

        private void Update() {
            if (!aircraft) { return; }
            if (!isActive) { return; }
            if (aircraft.WaypointPath.PathComplete) { return; }
            Vector3 targetPos;
            // At a terminus the object keeps going along its last direction of travel, aiming 2
            // units ahead.
            if (aircraft.WaypointPath.LastWaypoint.isTerminus) {
                targetPos = transform.position + headingDir * 2;
            }
            else if (aircraft.WaypointPath.PathHasStarted || aircraft.WaypointPath.IsAtLastWaypoint(transform.position)) {
                targetPos = aircraft.WaypointPath.CurrentWaypoint.worldPos.Position;
            }
            else {
                targetPos = aircraft.WaypointPath.LastWaypoint.worldPos.Position;
            }
            
            transform.position = Vector3.MoveTowards(transform.position, targetPos, 5f * Time.deltaTime);
            // Direction comes from this frame's movement and feeds the terminus case on later
            // frames.
            headingDir = (transform.position - lastPos).normalized;
            lastPos = transform.position;
        }
    }
}
