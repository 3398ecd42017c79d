/*
 * Mirrors one tug into the simulator: while connected and holding a positive object id, it sends
 * position and true heading every frame, and it removes the sim object when destroyed.
 */
using UnityEngine;
using TrafficAI;

public class PushbackTugController : MonoBehaviour
{
    [SerializeField] private GameObject meshContent;
    [SerializeField] private CommonData commonData;

    [Space]
    [SerializeField] private SimInjector simInjector;

    /// <summary>
    /// Values of 0 or less mean no sim object yet; -1 is the starting value.
    /// </summary>
    [SerializeField] public int tugObjectId = -1;
    [SerializeField] public string tugModel;

    public void DestroySelf()
    {
        Destroy(gameObject);
    }

    private void Update()
    {
        if (!SimConnectServerCommunicator.exists)
            return;

        if (!SimConnectServerCommunicator.main.IsConnected)
            return;

        if (tugObjectId <= 0)
            return;

        // Update object position every frame
        WorldCoordinate tugGeoCoords = TransformUtilities.InverseTransformCoord(transform.position, commonData.PlayerData);
        float tugTrueHeading = PositionUtilities.ReturnHeadingFromVector(transform.forward);

        simInjector.UpdateObject(tugObjectId, tugGeoCoords, tugTrueHeading);
    }

    public void UpdateTugObjectId(int objectId)
    {
        tugObjectId = objectId;
    }

    private void Start()
    {
        // The mesh is kept only when running in the editor; OnDrawGizmos still draws a forward
        // ray.
        if (meshContent && !Application.isEditor)
            Destroy(meshContent);
    }

    private void OnDestroy()
    {
        if (!SimConnectServerCommunicator.exists)
            return;
        if (!SimConnectServerCommunicator.main.IsConnected)
            return;
        if (tugObjectId <= 0)
            return;

        simInjector.RemoveObject(tugObjectId);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(transform.position, transform.forward * 3f);
    }
}
