/*
 * Draws a taxi route as a polyline through its points. It redraws every frame, so points that move
 * are followed.
 */
using System.Collections.Generic;
using Pathing;
using UnityEngine;

namespace TaxiMap
{
    public class TaxiMapTaxiPath : MonoBehaviour
    {
        [SerializeField]
        private LineRenderer lineRenderer;

        private List<TaxiPoint> taxiPath = new List<TaxiPoint>();

        public void Sync(List<TaxiPoint> taxiPath)
        {
            // Keeps the caller's list, not a copy, and sizes the line only here to the list's
            // current count.
            this.taxiPath = taxiPath;
            lineRenderer.positionCount = taxiPath.Count;
            RefreshTaxiPath();
        }

        // Update is called once per frame
        void Update()
        {
            RefreshTaxiPath();
        }

        private void RefreshTaxiPath()
        {
            for (int i = 0; i < taxiPath.Count; i++)
            {
                Vector3 point = taxiPath[i].Position;
                // Every point is drawn at height 3, whatever its own y.
                point = new Vector3(point.x, 3, point.z);
                lineRenderer.SetPosition(i, point);
            }
        }
    }
}
