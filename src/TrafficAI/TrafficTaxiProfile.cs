/*
 * Asset-menu ScriptableObject holding tuning values for traffic aircraft: engine, pushback, taxi,
 * TOGA, takeoff, landing, parking and tug behaviour. Most values are auto-properties whose
 * field-targeted attributes let Unity serialize the backing field while other code sees them
 * read-only; TogaPowerDuration is a plain public field instead. Range attributes limit inspector
 * sliders, not values set in code. In the spline controller, pushback reads PushbackMaxSpeed and
 * PushbackSpeedCurve and look-ahead reads TaxiLookAheadDistance.
 */
using UnityEngine;

namespace TrafficAI
{
    [CreateAssetMenu(menuName = "TorriLio/Traffic Taxi Profile")]
    public class TrafficTaxiProfile : ScriptableObject
    {
        #region Engine Parameters
        [field: Header("Engine Parameters")]
        [field: SerializeField] public float EngineNodalLerp { get; private set; } = 2.5f;
        [field: Range(0, 1)][field: SerializeField] public float EngineNodalLerpVariation { get; private set; } = 0.5f;
        #endregion

        [field: Header("Pushback Parameters")]
        [field: SerializeField] public float PushbackMaxSpeed { get; private set; }
        [field: SerializeField] public float PushbackStartupTimeMax { get; private set; }
        /// <summary>
        /// Evaluated at spline progress during pushback, which stops at 0.9, so only the curve's
        /// 0-to-0.9 span is used.
        /// </summary>
        [field: SerializeField] public AnimationCurve PushbackSpeedCurve { get; private set; }
        [field: SerializeField] public AnimationCurve PushbackNodalSpeed1 { get; private set; }
        [field: SerializeField] public AnimationCurve PushbackNodalSpeed2 { get; private set; }
        
        #region Taxi Parameters
        [field: Header("Taxi Parameters")]
        [field: Range(0, 5)][field: SerializeField] public float TaxiLookAheadDistance { get; private set; } = 1.5f;
        [field: SerializeField] public Vector2 SpeedRange { get; private set; } = new (1f, 5f);
        [field: SerializeField] public AnimationCurve SpeedCurve { get; private set; }
        [field: SerializeField] public float TaxiAcceleration { get; private set; } = 2f;
        [field: SerializeField] public float TaxiBrakingForce { get; private set; } = 2;
        [field: SerializeField] public float TaxiTurnSpeed { get; private set; } = 2;
        [field: SerializeField] public AnimationCurve TaxiNodalSpeed1 { get; private set; }
        [field: SerializeField] public AnimationCurve TaxiNodalSpeed2 { get; private set; }
        #endregion

        #region TOGA Parameters
        [Header("TOGA Parameters")]
        [Range(1, 20)][SerializeField] public float TogaPowerDuration = 7f;
        [field: SerializeField] public AnimationCurve TogaPowerUpCurve { get; private set; }
        [field: SerializeField] public AnimationCurve TogaNodalSpeed1 { get; private set; }
        [field: SerializeField] public AnimationCurve TogaNodalSpeed2 { get; private set; }
        #endregion

        #region Takeoff Parameters
        [field: Header("Takeoff Parameters")]
        [field: SerializeField] public float TakeoffAcceleration { get; private set; } = 10f;
        [field: SerializeField] public float TakeoffVelocity { get; private set; } = 15f;
        [field: SerializeField] public float TakeoffStartPitchDist { get; private set; } = 70;
        [field: SerializeField] public float MaxTakeoffPitch { get; private set; } = -3F; // Unity FPU appears to be -Z, this is hardcoded to keep it consistent
        [field: Range(1, 20)][field: SerializeField] public float TakeoffPitchDuration { get; private set; } = 5;
        [field: SerializeField] public AnimationCurve TakeoffPitchCurve { get; private set; }
        #endregion

        #region Landing Parameters
        [field: Header("Landing Parameters")]
        [field: Range(1, 50)][field: SerializeField] public float LandingSpeedTarget { get; private set; } = 3F;
        [field: SerializeField] public float LandingBreakingForce { get; private set; } = 3F;
        [field: SerializeField] public float MaxFlarePitch { get; private set; } = -10F;
        [field: SerializeField] public float StartFlareAtAltitude { get; private set; }= 65;
        [field: Range(1, 20)][field: SerializeField] public float FlareDuration { get; private set; }= 7;
        [field: SerializeField] public AnimationCurve LandingFlareCurve { get; private set; }
        #endregion

        #region Parking Parameters
        [field: Header("Parking Parameters")]
        [field: SerializeField] public float MinSpeedModifierIntoGateByDistance { get; private set; } = 0.25f;
        #endregion

        #region Pushback Tug Parameters
        [field: Header("Pusback Tug Parameters")]
        [field: SerializeField] public float TugMoveToDuration { get; private set; } = 10;
        [field: SerializeField] public float TugDisconnectDuration { get; private set; } = 10;
        [field: SerializeField] public float TugSpeedMetersPerSecond { get; private set; } = 3.12928f;
        [field: SerializeField] public float TugRotationUpdateDistance { get; private set; } = 0.025f;
        [field: SerializeField] public AnimationCurve TugMoveToSpeedCurve { get; private set; }
        [field: SerializeField] public AnimationCurve TugMoveFromSpeedCurve { get; private set; }
        #endregion
    }
}
