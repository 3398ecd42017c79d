/*
 * Tracks an aircraft's progress along a spline held in a SplineContainer through a normalized
 * parameter, SplineT, which MoveForward, SetPercentage and SetSplineTFromPosition advance or set
 * and which the Evaluate methods read. Initialize takes over a generated container, destroys the
 * previously held container's GameObject, and attaches named float channels for speed, pitch, bank
 * and travel time to the spline. EvaluateMovement samples these channels at SplineT and combines
 * them with the local curvature radius to produce speed, a clamped bank angle and pitch.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

public class FlightSpline {

    
    private SplineContainer container;
    private SplineData<float> horizontalSpeed;
    private SplineData<float> verticalSpeed;
    private SplineData<float> maxPitch;
    private SplineData<float> maxBank;
    private SplineData<float> extraPitch;
    private SplineData<float> travelTime;
    private readonly UnityEngine.Splines.Interpolators.LerpFloat lerpFloat = new();

    public bool IsEmpty => container == null || container.Spline.Count == 0;
    public float SplineLength => container.Spline.GetLength();
    public float RemainingDistance => (1 - SplineT) * SplineLength;
    public float SplineT { get; private set; }
    public SplineContainer Container => container;
    public Spline Spline => container?.Spline;
    public bool IsDone => !IsEmpty && SplineT >= 1f;
    public bool HasFlightSpline => container != null;
    public IReadOnlyList<string> WaypointIDs => waypointIds;
    private readonly List<string> waypointIds = new List<string>();

    public FlightSpline() { }

    public FlightSpline(FlightSplineGenerator.FlightSplineData data) {
        Initialize(data);
    }

    public void Initialize(FlightSplineGenerator.FlightSplineData data) {
        // Runs before the new container is assigned, so the GameObject destroyed is the one
        // previously held.
        Clear();
        container = data.container;
        travelTime = container.Spline.GetOrCreateFloatData("travelTime");
        horizontalSpeed = container.Spline.GetOrCreateFloatData("horizontalSpeed");
        verticalSpeed = container.Spline.GetOrCreateFloatData("verticalSpeed");
        maxPitch = container.Spline.GetOrCreateFloatData("maxPitch");
        maxBank = container.Spline.GetOrCreateFloatData("maxBank");
        extraPitch = container.Spline.GetOrCreateFloatData("extraPitch");
        // Sets the unit in which these two channels index their keys; the other channels keep the
        // unit they already carry.
        extraPitch.PathIndexUnit = PathIndexUnit.Normalized;
        travelTime.PathIndexUnit = PathIndexUnit.Distance;
        SplineT = 0f;
        
        waypointIds.Clear();
        waypointIds.AddRange(data.waypointIds);
    }

    public void Clear() {
        if (container != null && container.gameObject != null) {
            UnityEngine.Object.Destroy(container.gameObject);
        }  
    }

    public bool MoveForward(float distance, out Vector3 pos, out Vector3 tangent, out Vector3 up) {
        // Distance becomes a parameter step by dividing by the spline length: with length 2000 and
        // distance 50, SplineT advances by 0.025 and stops at 1.
        SplineT = Mathf.MoveTowards(SplineT, 1, distance / SplineLength);
        return EvaluatePosition(out pos, out tangent, out up);
    }    
    
    public float EvaluateTurnRadius(Vector3 tangent, Vector3 up) {
        // With no container there is no curvature, so the radius is reported as infinite, as for a
        // straight line.
        if (container == null) return float.PositiveInfinity;
        Vector3 pos = container.Spline.EvaluatePosition(SplineT);
        Vector3 center = FlatCurvatureUtility.EvaluateCurvatureCenter(container.Spline, SplineT);
        // The sign comes from which side of the tangent, around up, the curvature centre lies, so
        // left and right turns give radii of opposite sign.
        return Vector3.Distance(pos, center) * Mathf.Sign(Vector3.SignedAngle(tangent, pos - center, up));
    }

    public float EvaluateDistance(float fromT, float toT) {
        return (toT - fromT) * SplineLength;
    }

    
    public float EvaluateDistanceInMiles(float fromT, float toT) {
        // Divides by shrinkScale to undo the world scaling, then by 1609.34 metres per mile.
        return EvaluateDistance(fromT, toT) / TransformUtilities.shrinkScale / 1609.34f;
    }

    public bool EvaluateMovement(out float speed, out float roll, out float pitch) {
        speed = 0f;
        roll = 0f;
        pitch = 0f;
        // A missing speed channel yields -1, which fails the check below, so every output stays
        // zero and false is returned.
        var evalHorizontalSpeed = horizontalSpeed?.Evaluate(container.Spline, SplineT, PathIndexUnit.Normalized, lerpFloat) ?? -1f;
        
        if (evalHorizontalSpeed >= 0f && EvaluatePosition(out var pos, out var tangent, out var up)) {
            // eulerAngles.x lies in 0 to 360, so a nose-up tangent gives a value near 360 rather
            // than a negative one.
            pitch = Quaternion.LookRotation(tangent, up).eulerAngles.x;
            var turnRadius = EvaluateTurnRadius(tangent, up);
            var evalMaxBank = maxBank.Evaluate(container.Spline, SplineT, PathIndexUnit.Normalized, lerpFloat);
            speed = evalHorizontalSpeed;
            // Coordinated-turn bank, atan(v²/(r·g)): speed 50 and radius 500 give atan(2500/4905)
            // ≈ 27°, and a negative radius banks the other way.
            roll = float.IsNaN(turnRadius) ? 0f : Mathf.Atan(speed * speed / (turnRadius * 9.81f)) * Mathf.Rad2Deg;
            roll = Mathf.Clamp(roll, -evalMaxBank, evalMaxBank);
            pitch -= extraPitch.Evaluate(container.Spline, SplineT, PathIndexUnit.Normalized, lerpFloat);
            return true;
        }
        return false;
    }
    public bool EvaluatePosition(out Vector3 pos, out Vector3 tangent, out Vector3 up) {
        var result = container.Evaluate(SplineT, out float3 p, out float3 t, out float3 u);
        pos = p;
        tangent = t;
        up = u;
        return result;
    }

    /// <summary>
    /// Samples at any t without changing SplineT.
    /// </summary>
    public bool EvaluatePositionFuture(float t, out Vector3 pos, out Vector3 tangent, out Vector3 up) {
        var result = container.Evaluate(t, out float3 p, out float3 t2, out float3 u);
        pos = p;
        tangent = t2;
        up = u;
        return result;
    }

    public bool SetPercentage(float percent, out Vector3 pos, out Vector3 tangent, out Vector3 up) {
        SplineT = Mathf.Clamp01(percent);
        return EvaluatePosition(out pos, out tangent, out up);
    }

    /// <summary>
    /// Returns travelTime at t minus travelTime at the current SplineT, so a t behind the current
    /// position can give a negative result.
    /// </summary>
    public float EvaluateTime(float t) {
        var timeToEvaluate = travelTime.Evaluate(container.Spline, t, PathIndexUnit.Normalized, lerpFloat);
        var evalCurrentSplineT = travelTime.Evaluate(container.Spline, SplineT, PathIndexUnit.Normalized, lerpFloat);
        return timeToEvaluate - evalCurrentSplineT;
    }

    public Vector3 EvaluateTangent() {
        Vector3 tangent = container.EvaluateTangent(SplineT);
        tangent = tangent.normalized;
        return tangent;
    }

    public float ReturnRemainingDistanceAtT(float t) {
        return (1 - t) * SplineLength;
    }

    public float ReturnTimeUntilCompleteSeconds(float speedMetersPerSecond) {
        // A speed of zero gives infinity, or NaN once the remaining distance is also zero.
        return RemainingDistance / speedMetersPerSecond;
    }
    
    public Vector3 SetSplineTFromPosition(Vector3 samplePos, out float distanceToPoint) {
        var containerTransform = container.transform;
        var convertPosition = containerTransform.InverseTransformPoint(samplePos);
        var spline = container.Spline;
        // Works in the container's local space, so the sample point is converted in and the
        // nearest point back out; SplineT is set to the nearest point's parameter.
        distanceToPoint = SplineUtility.GetNearestPoint(spline, (float3)convertPosition, out float3 nearest, out var calculatedT, 4, 2);
        SplineT = calculatedT;
        return containerTransform.TransformPoint(nearest);
    }
}
