/*
 * Draws a straight two-point line between two taxi points and redraws it only when the start point
 * has moved since the last draw.
 */
using Pathing;
using UnityEngine;

namespace TaxiMap{
    public class TaxiMapConnectionLine : MonoBehaviour{
        [SerializeField]
        private LineRenderer lineRenderer;

        private Vector3 lastPosition;
        private TaxiPoint startPoint, endPoint;

        /// <summary>
        /// Must run before the first Update, which reads startPoint.
        /// </summary>
        public void Sync(TaxiPoint startPoint, TaxiPoint endPoint){
            this.startPoint = startPoint;
            this.endPoint = endPoint;

            lineRenderer.SetPosition(0, startPoint.Position);
            lineRenderer.SetPosition(1, endPoint.Position);

            lastPosition = startPoint.Position;
        }

        private void Update(){
            // Only the start point's position is compared; lastPosition caches where it was last
            // drawn.
            if(startPoint.Position == lastPosition)
                return;
            lineRenderer.SetPosition(0, startPoint.Position);
            lineRenderer.SetPosition(1, endPoint.Position);
            lastPosition = startPoint.Position;
        }
    }
}
