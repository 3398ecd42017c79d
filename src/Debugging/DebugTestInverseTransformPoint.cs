/*
 * Each frame, logs the latitude and longitude found by converting this object's position with the
 * player data.
 */
using UnityEngine;

namespace Debugging {
    public class DebugTestInverseTransformPoint : MonoBehaviour
    {    
        [SerializeField]
        private PlayerData playerData;
        private void Update() {
            var whereAreWe = TransformUtilities.InverseTransformCoord(transform.position, playerData);
            Debug.Log($"Lat: {whereAreWe.latitude}, Long: {whereAreWe.longitude}");
        }
    }
}
