using System.Linq;
using UnityEngine;

public static partial class SceneBuilder
{
    // Traffic: the taxi profile asset's curves and pushback values as the inspector holds them
    // (engine nodal fractions over throttle or startup time; speed and pitch shapes over 0..1), and
    // the landing profile's extra pitch (degrees, nose up negative) by distance to touchdown (units).
    static partial void ConfigureTraffic(Scene scene)
    {
        var profile = scene.Asset<TrafficAI.TrafficTaxiProfile>();
        AnimationCurve Curve(params float[] v)
        {
            var curve = new AnimationCurve();
            for (int i = 0; i < v.Length; i += 2) curve.AddKey(new Keyframe(v[i], v[i + 1]));
            return curve;
        }
        SetField(profile, "PushbackMaxSpeed", 1f);
        SetField(profile, "PushbackStartupTimeMax", 10f);
        SetField(profile, "PushbackSpeedCurve", Curve(0f, 0.3f, 0.2f, 1f, 0.7f, 1f, 0.9f, 0.3f));
        foreach (var (nodal, from, to) in new[] { ("PushbackNodalSpeed", 0f, 0.2f), ("TaxiNodalSpeed", 0.2f, 0.35f), ("TogaNodalSpeed", 0.2f, 0.95f) })
        {
            SetField(profile, nodal + "1", Curve(0f, from, 1f, to));
            SetField(profile, nodal + "2", Curve(0f, from * 3f, 1f, Mathf.Min(0.98f, to + 0.3f)));
        }
        foreach (string linear in new[] { "SpeedCurve", "TogaPowerUpCurve", "TakeoffPitchCurve", "LandingFlareCurve", "TugMoveToSpeedCurve", "TugMoveFromSpeedCurve" })
            SetField(profile, linear, Curve(0f, 0f, 1f, 1f));
        SetField(scene.Asset<TrafficLandingProfile>(), "pitchCurve", Curve(-200f, -2f, 0f, -3f, 30f, 0f));

        // A prefab without an aircraft (a controller's) or the player's has no traffic logic or tug of its own.
        foreach (GameObject prefab in scene.prefabs.Values.Where(p => p.GetComponent<TrafficAI.TrafficLogicController>() && (!p.GetComponent<Aircraft>() || p.GetComponent<PlayerAircraft>())))
        {
            Object.DestroyImmediate(prefab.GetComponent<AIAircraftPushbackTugController>());
            Object.DestroyImmediate(prefab.GetComponent<TrafficAI.TrafficLogicController>());
        }
        // The player's flight spline instead, rebuilt at most once a second while cleared for take-off.
        GameObject player = ((PlayerAircraft)FieldValue(scene.Get<ObjectLoader>(), "playerAircraftPrefab")).gameObject;
        Wire(player.AddComponent<PlayerAircraftFlightSpline>(), player, true);
        SetField(player.GetComponent<PlayerAircraftFlightSpline>(), "updateInterval", 1f);
    }
}
