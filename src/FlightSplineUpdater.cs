/*
 * Keeps a flight's spline fixed to geographic positions while the player's reference coordinate
 * moves. Sync stores the shared data and snapshots the player coordinate at that moment.
 * Initialize converts each knot into a WorldPosition as seen from that snapshot. Update keeps the
 * object on an anchor knot every frame. Every five seconds it rebuilds the knot positions if the
 * player has moved far enough, or reinitializes if the knot count changed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

public class FlightSplineUpdater : MonoBehaviour
{
    // Anchors a flight's spline relative to the player
    private class KnotPositionData
    {
        /// <summary>
        /// Keeps a knot's geographic position together with its original height, so only the
        /// horizontal placement follows the WorldPosition.
        /// </summary>
        public KnotPositionData(WorldPosition worldPosition, float yValue)
        {
            this.worldPosition = worldPosition;
            this.yValue = yValue;
        }

        public WorldPosition worldPosition;
        public float yValue;

        /// <summary>
        /// Combines the WorldPosition's current x and z with the stored height, then converts the
        /// result into the container's local space, because spline knots are stored in local space.
        /// </summary>
        public Vector3 ReturnPosition(Transform containerTransform)
        {
            Vector3 combined = new Vector3(worldPosition.Position.x, yValue, worldPosition.Position.z);
            return containerTransform.InverseTransformPoint(combined);
        }
    }

    // How often to check whether the knot positions need rebuilding
    private const float dutyCycle = 5f;

    /// <summary>
    /// The player must move strictly more than this distance since the last rebuild before knots
    /// are repositioned.
    /// </summary>
    private const float rebuildOnDistanceMiles = 1.5f;

    /// <summary>
    /// Set only by Sync, so Update and Initialize do nothing before Sync has been called.
    /// </summary>
    private bool hasData;
    private bool initialized = false;
    private CommonData commonData;

    private List<KnotPositionData> knotPositions = new List<KnotPositionData>();
    private Pathing.TaxiDirection flightDirection;
    private WorldPosition anchorPosition;

    private SplineContainer container;
    private Spline spline;

    /// <summary>
    /// Player coordinate captured at Sync time, which Initialize uses as the reference when
    /// converting knots.
    /// </summary>
    private WorldCoordinate syncPlayerCoord;
    private WorldCoordinate lastPlayerCoord;

    private float cycleTimer;

    /// <summary>
    /// Must be called before Initialize can succeed. It does not build anything itself; the next
    /// Update triggers initialization.
    /// </summary>
    public void Sync(CommonData commonData, SplineContainer container, Pathing.TaxiDirection flightDirection)
    {
        this.commonData = commonData;
        this.container = container;
        this.flightDirection = flightDirection;

        syncPlayerCoord = new(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);
        hasData = true;
    }

    /// <summary>
    /// Clearing the flag makes the next Update rerun Initialize from the current spline.
    /// </summary>
    public void RefreshSplineData()
    {
        initialized = false;
    }

    /// <summary>
    /// Clears the flag first, so every early return leaves it false and Update retries on the next
    /// frame.
    /// </summary>
    public void Initialize()
    {
        initialized = false;

        if (!hasData)
        {
            return;
        }

        // The live player coordinate is saved and the sync snapshot is swapped in, so knots
        // convert relative to the player position the spline was built for. Every exit path
        // restores the saved coordinate.
        WorldCoordinate holder = new(commonData.PlayerData.playerLatitude, commonData.PlayerData.playerLongitude);

        commonData.PlayerData.playerLatitude = syncPlayerCoord.latitude;
        commonData.PlayerData.playerLongitude = syncPlayerCoord.longitude;

        knotPositions.Clear();

        transform.localPosition = Vector3.zero;

        spline = container.Spline;

        // An empty spline has no anchor knot, so the live coordinate is restored and
        // initialization stays pending.
        if (spline.Count == 0)
        {
            commonData.PlayerData.playerLatitude = holder.latitude;
            commonData.PlayerData.playerLongitude = holder.longitude;
            return;
        }

        for (int i = 0; i < spline.Count; i++)
        {
            // Each knot's stored position is converted to a geographic coordinate, and its y is
            // kept separately as the height.
            Vector3 globalPosition = spline[i].Position;
            WorldCoordinate knotCoords = TransformUtilities.InverseTransformCoord(globalPosition, commonData.PlayerData);
            WorldPosition knotPosition = new WorldPosition(knotCoords, commonData.PlayerData);
            float knotHeight = globalPosition.y;

            knotPositions.Add(new(knotPosition, knotHeight));
        }

        RebuildKnotPositions();

        cycleTimer = Time.time;
        // Read before the live coordinate is restored, so the first distance check measures from
        // the state used for the conversion.
        lastPlayerCoord = commonData.PlayerData.PlayerWorldCoord;

        commonData.PlayerData.playerLatitude = holder.latitude;
        commonData.PlayerData.playerLongitude = holder.longitude;

        initialized = true;
    }

    void Update()
    {
        if (!hasData)
        {
            return;
        }

        // The first check triggers Initialize. The second stops here when Initialize could not
        // complete, for example without knots.
        if (!initialized)
        {
            Initialize();
        }

        if (!initialized)
        {
            return;
        }

        // Applied every frame because the anchor's scene position can change as the player
        // coordinate moves.
        transform.position = anchorPosition.Position;

        // Further checks run at most once per dutyCycle seconds.
        if (Time.time - cycleTimer < dutyCycle)
        {
            return;
        }

        cycleTimer = Time.time;

        // A changed knot count means the spline was edited, so the stored knots no longer line up
        // and are rebuilt from scratch.
        if (spline.Count != knotPositions.Count)
        {
            Initialize();
            return;
        }

        if (TransformUtilities.WorldCoordDistanceMilesFloat(lastPlayerCoord, commonData.PlayerData.PlayerWorldCoord) <= rebuildOnDistanceMiles)
        {
            return;
        }

        lastPlayerCoord = commonData.PlayerData.PlayerWorldCoord;

        RebuildKnotPositions();
    }

    /// <summary>
    /// Incoming flights anchor on the last knot and all others on the first; with 4 knots, Incoming
    /// uses index 3. Each knot is then rewritten relative to the container. The callers keep
    /// knotPositions the same length as the spline.
    /// </summary>
    private void RebuildKnotPositions()
    {
        anchorPosition = flightDirection switch
        {
            Pathing.TaxiDirection.Incoming => knotPositions[knotPositions.Count - 1].worldPosition,
            _ => knotPositions[0].worldPosition,
        };

        transform.position = anchorPosition.Position;

        for (int i = 0; i < spline.Count; i++)
        {
            BezierKnot holder = spline[i];
            holder.Position = knotPositions[i].ReturnPosition(container.transform);
            // BezierKnot is a struct, so the modified copy has to be assigned back to the spline.
            spline[i] = holder;
        }
    }
}
