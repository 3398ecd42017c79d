/*
 * Scales the gate mesh to the gate's radius times the shared shrink factor, flat along z.
 */
using UnityEngine;

namespace TaxiMap
{
    public class TaxiMapGateNode : MonoBehaviour
    {
        [SerializeField]
        private Transform gateMesh;

        public void Sync(GateDetails gateDetails)
        {
            float radius = gateDetails.radius * TransformUtilities.shrinkScale;
            gateMesh.localScale = new Vector3(radius, radius, 0);
        }
    }
}
