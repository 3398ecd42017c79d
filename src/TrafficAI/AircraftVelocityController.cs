/*
 * Tracks one traffic aircraft's scalar speed and its simulated engine N1/N2 values, driven frame
 * by frame by the flight and taxi states. Speed changes go through Mathf.MoveTowards scaled by
 * Time.deltaTime, using rates from the TaxiProfile reached through the TrafficLogicController
 * given to the constructor. Two EngineSpeedDelta objects ease each engine toward points on
 * AnimationCurves and write the results into AircraftData. CalculateSpeedKnots measures movement
 * against a position saved by StoreLastPosition and reports a moving average as both airspeed and
 * ground speed. A DesiredSpeed of -1 means none is set, so SetVelocity falls back to the base
 * speed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace TrafficAI
{
    public class AircraftVelocityController
    {
        // Speed Variations
        public const float velocityDampingCoefficient = 0.25f;
        /// <summary>
        /// Window size of the speed average. The queue is pre-filled with this many zeros, so early
        /// readings ramp up: a first sample of 120 kt averages 120/60 = 2.
        /// </summary>
        private const int averageFrameCount = 60;
        /// <summary>
        /// Running total of the queued samples, kept in step by subtracting each dequeued value.
        /// </summary>
        private float speedSum;
        /// <summary>
        /// Per-engine ease rate, fixed at construction with a random offset so the two engines
        /// spool at slightly different speeds.
        /// </summary>
        private readonly float engine1NodalLerp;
        private readonly float engine2NodalLerp;
        private EngineSpeedDelta engine1;
        private EngineSpeedDelta engine2;

        private Vector3 lastPos;
        /// <summary>
        /// Holds one engine's target and current N1/N2 and the rate at which the current values
        /// chase the targets.
        /// </summary>
        private class EngineSpeedDelta
        {
            public float targetN1;
            public float targetN2;
            public float currentN1;
            public float currentN2;
            public float nodalLerpSpeed;
            public EngineSpeedDelta(float nodalLerpSpeed)
            {
                this.nodalLerpSpeed = nodalLerpSpeed;
            }
            /// <summary>
            /// Targets come from the curves at t, and each call moves the current values at most
            /// deltaTime × nodalLerpSpeed toward them. At rate 0.6 and 60 fps that is 0.01 per
            /// frame. The engine at engineIndex then receives the rounded ×100 values.
            /// </summary>
            public void CalculateNodalSpeedsFromT(Aircraft aircraft, int engineIndex, float t, AnimationCurve n1Curve, AnimationCurve n2Curve)
            {
                targetN1 = n1Curve.Evaluate(t);
                targetN2 = n2Curve.Evaluate(t);
                currentN1 = Mathf.MoveTowards(currentN1, targetN1, Time.deltaTime * nodalLerpSpeed);
                currentN2 = Mathf.MoveTowards(currentN2, targetN2, Time.deltaTime * nodalLerpSpeed);
                int[] engineNodals = ReturnEngineNodalsInt();
                aircraft.AircraftData.SetEngineData(engineIndex, engineNodals[0], engineNodals[1]);
            }

            /// <summary>
            /// Scales and rounds each value, e.g. 0.654 → 65 and 0.226 → 23.
            /// </summary>
            private int[] ReturnEngineNodalsInt()
            {
                return new [ ] { Mathf.RoundToInt(currentN1 * 100), Mathf.RoundToInt(currentN2 * 100) };
            }
        }

        private TrafficTaxiProfile TaxiProfile => logicController.TaxiProfile;
        private Aircraft Aircraft => logicController.Aircraft;

        /// <summary>
        /// Uses Approximately, so a tiny leftover speed still counts as stopped.
        /// </summary>
        public bool IsStopped => Mathf.Approximately(CurrentSpeed, 0f);
        public float BaseSpeed { get; private set; }
        public float CurrentSpeed { get; private set; }
        /// <summary>
        /// -1 is the "no desired speed" marker that SetVelocity and CancelDesiredSpeed rely on.
        /// </summary>
        public float DesiredSpeed { get; private set; } = -1f;
        public float ThrottleValueNormalized { get; private set; }
        private TrafficLogicController logicController;
        private readonly Queue<float> speedDeltas = new Queue<float>();
        /// <summary>
        /// Randomises each engine's rate within ±EngineNodalLerpVariation of EngineNodalLerp. It
        /// also pre-fills the speed queue so it holds exactly averageFrameCount samples from the
        /// start.
        /// </summary>
        public AircraftVelocityController(TrafficLogicController logicController)
        {
            this.logicController = logicController;
            float variation = logicController.TaxiProfile.EngineNodalLerpVariation;
            this.engine1NodalLerp = logicController.TaxiProfile.EngineNodalLerp + Random.Range(-variation, variation);
            this.engine2NodalLerp = logicController.TaxiProfile.EngineNodalLerp + Random.Range(-variation, variation);
            this.engine1 = new EngineSpeedDelta(engine1NodalLerp);
            this.engine2 = new EngineSpeedDelta(engine2NodalLerp);
            for (int i = 0; i < averageFrameCount; i++)
                speedDeltas.Enqueue(0f);
        }

        /// <summary>
        /// NaN becomes 0, and anything else is clamped, so 1.4 → 1 and -0.2 → 0.
        /// </summary>
        public void SetThrottleNormalized(float throttle)
        {
            if (float.IsNaN(throttle)) {
                throttle = 0f;
            }
            ThrottleValueNormalized = Mathf.Clamp01(throttle);
        }

        /// <summary>
        /// Inverts the ratio, so a sharper curve gives a smaller input: 0.2 becomes 0.8. That value
        /// is evaluated on SpeedCurve, and the result blends between SpeedRange.x and SpeedRange.y.
        /// </summary>
        public float ReturnDesiredSpeedFromCurvatureRatio(float curvatureRatio)
        {
            curvatureRatio = Mathf.Clamp01(1f - curvatureRatio);
            AnimationCurve ratioCurve = TaxiProfile.SpeedCurve;
            Vector2 speedRange = TaxiProfile.SpeedRange;
            // A NaN passes through Clamp01 unchanged, so it is caught here and mapped to 1.
            if (float.IsNaN(curvatureRatio)) {
                curvatureRatio = 1f;
            }
            float t = ratioCurve.Evaluate(curvatureRatio);
            return Mathf.Lerp(speedRange.x, speedRange.y, t);
        }

        /// <summary>
        /// t is the share of PushbackStartupTimeMax elapsed since startTime: with max 30 and 15 s
        /// elapsed, t = 0.5. Only the engine picked by engineIndex is advanced (0 → engine1,
        /// anything else → engine2). The method returns true once the full time has passed.
        /// </summary>
        public bool CalculatePushbackNodalSpeeds(float startTime, int engineIndex)
        {
            float maxTime = TaxiProfile.PushbackStartupTimeMax;
            float t = Mathf.Clamp01((Time.time - startTime) / maxTime);
            (engineIndex == 0 ? engine1 : engine2).CalculateNodalSpeedsFromT(Aircraft, engineIndex, t, TaxiProfile.PushbackNodalSpeed1, TaxiProfile.PushbackNodalSpeed2);
            return t == 1f;
        }

        /// <summary>
        /// Eases speed toward desiredSpeed at LandingBreakingForce, writing to the aircraft passed
        /// in. Both engines are set to fixed values of 30 and averageFrameCount (60).
        /// </summary>
        public void CalculateLandingVelocity(Aircraft aircraft, float desiredSpeed)
        {
            float breakingForce = TaxiProfile.LandingBreakingForce;
            CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * breakingForce);
            aircraft.AircraftData.SetEngineData(0, 30, averageFrameCount);
            aircraft.AircraftData.SetEngineData(1, 30, averageFrameCount);
        }

        /// <summary>
        /// Picks the acceleration rate when below the target and the braking rate otherwise, so
        /// speeding up and slowing down can differ.
        /// </summary>
        public void CalculateTaxiVelocity(float desiredSpeed, bool pushEngineRotation = true)
        {
            float taxiAcceleration = TaxiProfile.TaxiAcceleration;
            float brakingForce = TaxiProfile.TaxiBrakingForce;
            if (CurrentSpeed < desiredSpeed)
                CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * taxiAcceleration); // stabilize acceleration
            else
                CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, desiredSpeed, Time.deltaTime * brakingForce); // stabilize deceleration
            // With pushEngineRotation false, only speed is updated and the engine values stay as
            // they were.
            if (!pushEngineRotation) {
                return;
            }
            // Taxi throttle reaches full curve input at 0.3: throttle 0.15 → t 0.5, and 0.3 or
            // more → t 1.
            float t = Mathf.Clamp01(ThrottleValueNormalized / 0.3f);
            engine1.CalculateNodalSpeedsFromT(Aircraft, 0, t, TaxiProfile.TaxiNodalSpeed1, TaxiProfile.TaxiNodalSpeed2);
            engine2.CalculateNodalSpeedsFromT(Aircraft, 1, t, TaxiProfile.TaxiNodalSpeed1, TaxiProfile.TaxiNodalSpeed2);
        }

        /// <summary>
        /// Uses the normalized throttle directly as the curve input for both engines' TOGA curves.
        /// </summary>
        public void CalculateTakeoffTogaNodals()
        {
            engine1.CalculateNodalSpeedsFromT(Aircraft, 0, ThrottleValueNormalized, TaxiProfile.TogaNodalSpeed1, TaxiProfile.TogaNodalSpeed2);
            engine2.CalculateNodalSpeedsFromT(Aircraft, 1, ThrottleValueNormalized, TaxiProfile.TogaNodalSpeed1, TaxiProfile.TogaNodalSpeed2);
        }

        /// <summary>
        /// Slows toward zero at a tenth of TaxiBrakingForce, a gentler stop than
        /// CalculateTaxiVelocity's braking.
        /// </summary>
        public void Break()
        {
            float brakingForce = TaxiProfile.TaxiBrakingForce;
            CurrentSpeed = Mathf.MoveTowards(CurrentSpeed, 0f, Time.deltaTime * brakingForce * 0.1f);
        }

        public void SetDesiredSpeed(float speed)
        {
            DesiredSpeed = speed;
        }

        public void CancelDesiredSpeed()
        {
            DesiredSpeed = -1f;
        }

        public void NullifySpeed()
        {
            CurrentSpeed = 0f;
        }

        /// <summary>
        /// A set DesiredSpeed overrides baseSpeed. forceUpdate snaps speed straight to the target
        /// instead of easing at acceleration. Both engines get the same nodal values.
        /// </summary>
        public void SetVelocity(float baseSpeed, float acceleration, int nodal1, int nodal2, bool forceUpdate = false)
        {
            BaseSpeed = baseSpeed;
            float desSpeed = DesiredSpeed == -1f ? baseSpeed : DesiredSpeed;
            CurrentSpeed = forceUpdate ? desSpeed : Mathf.MoveTowards(CurrentSpeed, desSpeed, Time.deltaTime * acceleration);
            logicController.Aircraft.AircraftData.SetEngineData(0, nodal1, nodal2);
            logicController.Aircraft.AircraftData.SetEngineData(1, nodal1, nodal2);
        }
        public void StoreLastPosition(Vector3 storePosition)
        {
            lastPos = storePosition;
        }
        public void CalculateSpeedKnots()
        {
            // A zero vector is treated as "no position stored yet", so nothing is measured until
            // StoreLastPosition has been called with another position.
            if (lastPos == Vector3.zero)
                return;
            // 1 m/s == 1.9438444924 knot
            // 1 knot == 0.51444444444 m/s
            float metersPerSecondToKnots = 0.51444f;
            // Takes the current position with its height replaced by lastPos.y, so only horizontal
            // displacement counts. lastPos is not advanced here.
            Vector3 velocity = Aircraft.transform.position.ReturnWith(y: lastPos.y) - lastPos;
            float speedKnots;
            // Arithmetic trace: 0.5 m moved in a 0.02 s frame gives 0.5 / 0.1 / 0.02 = 250.
            // Dividing by 0.51444 (metres per second in one knot) then converts that figure to
            // about 486 knots.
            speedKnots = (velocity.magnitude / 0.1f / Time.deltaTime) / metersPerSecondToKnots;
            speedKnots = Mathf.Clamp(speedKnots, 0, 800);
            // The queue is full from construction, so each call drops the oldest sample and takes
            // it out of the sum before adding the new one.
            if (speedDeltas.Count >= averageFrameCount)
                speedSum -= speedDeltas.Dequeue();
            // Resets a NaN sum so one bad sample cannot poison every later average.
            if (float.IsNaN(speedSum)) {
                speedSum = 0f;
            }
            speedDeltas.Enqueue(speedKnots);
            speedSum += speedKnots;
            // Averages over the queue length and rounds: a sum of 6000 over 60 samples reports 100
            // kt for both air and ground speed.
            int roundedSpeed = Mathf.RoundToInt(speedSum / speedDeltas.Count);
            Aircraft.AircraftData.SetAirSpeedKnots(roundedSpeed);
            Aircraft.AircraftData.SetGroundSpeedKnots(roundedSpeed);
        }
    }
}
