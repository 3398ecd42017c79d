/*
 * Turns a table of aircraft performance data into horizontal speed, vertical speed and pitch and
 * bank limits for each flight phase. GetPerformance picks the climb or descent band whose range
 * contains the given altitude and converts table speeds from knots to meters per second. GetStart,
 * GetTakeoff and GetLanding wrap the ground phases with fixed or zeroed limits. Descent-side
 * vertical speeds come out negative, and Performance.GetAltitude uses that sign to decide whether
 * to step an altitude up or down toward a target.
 */
using System;
using System.Linq;
using UnityEngine;

public class AircraftPerformanceProcessor
{
    public enum State
    {
        Takeoff,
        Climb,
        Cruise,
        Descend,
        Approach,
        Land
    }

    public struct Performance
    {
        public float horizontalSpeed;
        public float verticalSpeed;
        public float maxPitch;
        public float maxBank;

        public float GetAltitude(float start, float target, float distance)
        {
            // Only the sign of verticalSpeed is used, not its size, and Mathf.Sign returns 1 for
            // zero, so a zero vertical speed climbs. Example: start 1000, target 1500 and distance
            // 2000 give 1200; distance 8000 gives 1800, which is clamped to 1500.
            var altitude = start + Mathf.Sign(verticalSpeed) * 0.1f * distance;

            return Mathf.Sign(verticalSpeed) > 0 
                ? Mathf.Min(altitude, target) 
                : Math.Max(altitude, target);
        }
    }

    /// <summary>
    /// Example: a table distance of 2000 gives 200 here and 2000 × 0.1 × 0.4 = 80 for landDistance.
    /// </summary>
    public float takeoffDistance => performanceData.takeoff.distance * 0.1f;
    public float landDistance => performanceData.landing.distance * 0.1f * 0.4f;

    readonly AircraftPerformance.AircraftPerformanceData performanceData;
    readonly float cruiseAltitude;

    public AircraftPerformanceProcessor(AircraftPerformance.AircraftPerformanceData performanceData, float cruiseAltitude)
    {
        this.performanceData = performanceData;
        this.cruiseAltitude = cruiseAltitude;
    }

    public Performance GetLanding()
    {
        // Takes the vertical speed from the lowest descent band but zeroes pitch and bank.
        var landPerformance = GetPerformance(State.Land, 0);

        return new Performance
        {
            horizontalSpeed = GetMetersPerSecond(performanceData.landing.speed),
            verticalSpeed = landPerformance.verticalSpeed,
            maxBank = 0,
            maxPitch = 0
        };
    }

    public Performance GetStart()
    {
        // Fixed values that do not read the performance data at all.
        return new Performance
        {
            horizontalSpeed = 10,
            verticalSpeed = 0,
            maxBank = 0,
            maxPitch = 0,
        };
    }

    public Performance GetTakeoff()
    {
        // Keeps the lowest climb band's pitch limit but forces bank to zero.
        var takeoffPerformance = GetPerformance(State.Takeoff, 0);

        return new Performance
        {
            horizontalSpeed = GetMetersPerSecond(performanceData.takeoff.speed),
            verticalSpeed = takeoffPerformance.verticalSpeed,
            maxBank = 0,
            maxPitch = takeoffPerformance.maxPitch
        };
    }

    public Performance GetPerformance(State state, float altitude) 
    {
        switch (state)
        {
            case State.Takeoff:            
                // Picks the band with the lowest lowerAlt whatever the list order; First throws
                // InvalidOperationException if the climb list is empty.
                var takeoffData = performanceData.climb.OrderBy(d => d.lowerAlt).First();
                
                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(performanceData.takeoff.speed),
                    verticalSpeed = takeoffData.vertical,
                    maxPitch = takeoffData.maxPitch,
                    maxBank = takeoffData.maxBank,
                };

            case State.Climb:
                // The upper bound is exclusive, so an altitude equal to upperAlt falls into the
                // next band. FindIndex returns -1 above the top band, below the bottom band or in
                // a gap, and the clamp then uses index 0, which is the first band in list order
                // and not necessarily the lowest.
                int climbIndex = Mathf.Max(0, performanceData.climb.FindIndex(b => b.lowerAlt <= altitude && b.upperAlt > altitude));
                var climbData = performanceData.climb[climbIndex];

                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(climbData.speed),
                    verticalSpeed = climbData.vertical,
                    maxPitch = climbData.maxPitch,
                    maxBank = climbData.maxBank,
                };

            case State.Cruise:
                // Horizontal speed comes from cruise.speed, but vertical speed and limits still
                // come from the climb bands, using the same lookup and fallback as Climb.
                int cruiseDataIndex = Mathf.Max(0, performanceData.climb.FindIndex(b => b.lowerAlt <= altitude && b.upperAlt > altitude));
                var cruiseData = performanceData.climb[cruiseDataIndex];

                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(performanceData.cruise.speed),
                    verticalSpeed = cruiseData.vertical,
                    maxPitch = cruiseData.maxPitch,
                    maxBank = cruiseData.maxBank,
                };

            case State.Descend:
                int descentIndex = Mathf.Max(0, performanceData.descent.FindIndex(b => b.lowerAlt <= altitude && b.upperAlt > altitude));
                var descentData = performanceData.descent[descentIndex];

                // Descent table values are negated, so positive entries become negative vertical
                // speeds here.
                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(descentData.speed),
                    verticalSpeed = -descentData.vertical,
                    maxPitch = descentData.maxPitch,
                    maxBank = descentData.maxBank,
                };

            case State.Approach:
                int approachIndex = Mathf.Max(0, performanceData.descent.FindIndex(b => b.lowerAlt <= altitude && b.upperAlt > altitude));
                var approachData = performanceData.descent[approachIndex];

                // Uses the final approach speed together with the limits of the matching descent
                // band.
                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(performanceData.arrivalLegs.finalApproachSpeed),
                    verticalSpeed = -approachData.vertical,
                    maxPitch = approachData.maxPitch,
                    maxBank = approachData.maxBank
                };

            case State.Land:
                var landData = performanceData.descent.OrderBy(d => d.lowerAlt).First();

                return new Performance
                {
                    horizontalSpeed = GetMetersPerSecond(performanceData.landing.speed),
                    verticalSpeed = -landData.vertical,
                    maxPitch = landData.maxPitch,
                    maxBank = landData.maxBank
                };
        }

        // Reached only for values outside the six named states, such as an integer cast to State.
        throw new Exception("State not found");
    }

    /// <summary>
    /// Converts knots to meters per second; for example, 150 knots gives about 77.17.
    /// </summary>
    static float GetMetersPerSecond(float speed) => speed * 0.514444f;
}
