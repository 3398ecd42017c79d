/*
 * Decides, for one aircraft on each tick, whether a heading vector, an altitude instruction or a
 * speed instruction is due. OnTick gets the previous tick's instance. The heading points from a
 * position projected ahead of the aircraft toward the vector waypoint, and is rounded to five
 * degrees. It is flagged again only when it differs from the previous heading and either the
 * target waypoint changed or a localizer intercept is pending. It is also flagged when a
 * hysteresis-gated score shows the aircraft has drifted far from its leg. The intercept is raised
 * once until ResetGaveLocalizerVector, and ReturnAndConsumeLocalizerInstruction reads it once.
 */
using UnityEngine;

namespace VectorInstructions
{
    //----------------------------------------------
    public class VectorInstruction
    {
        private Aircraft aircraft;

        /// <summary>
        /// A score above this gives a new vector. After that, no further score-driven vector is
        /// given until the score falls below 10.
        /// </summary>
        const int inaccuracyScoreThreshold = 40;

        public bool HasVectorInstruction { get; private set; }
        public bool HasAltInstruction { get; private set; }
        public bool HasSpeedInstruction { get; private set; }
        public bool HasAnyInstruction { get { return HasVectorInstruction || HasAltInstruction || HasSpeedInstruction; } }

        private float inaccuracyScore;
        private bool readyQueryScoreInstruction = true;

        /// <summary>
        /// -1 means there is no heading; a computed heading of 0 is stored as 360.
        /// </summary>
        public int VectorHeading { get; private set; } = -1;
        public WorldCoordinate InstructionIssuedAtCoord { get; private set; } = WorldCoordinate.invalidCoord;
        public System.Guid VectorWpId { get; private set; } = System.Guid.Empty;

        /// <summary>
        /// Pending one-shot flag that ReturnAndConsumeLocalizerInstruction clears.
        /// gaveInterceptLocalizer keeps CalculateVectorInstruction from raising it a second time.
        /// </summary>
        private bool hasLocalizerInterceptInstruction;
        private bool gaveInterceptLocalizer;

        /// <summary>
        /// Instance id of the vector waypoint whose leg distance was last marked for speaking, so
        /// each waypoint is announced at most once.
        /// </summary>
        private System.Guid spokeDistanceToNextVectorId;

        // Distance to next vector instruction will only be spoken for open headings that are quite far from the next Localizer/Approach segments
        public bool SpeakDistanceToNextVector { get; private set; }
        public int DistToNextVectorMiles { get; private set; }
        public PositionUtilities.LeftRight VectorLR { get; private set; }
        public string VectorHeadingFormatted { get { return VectorHeading.ToString("000"); } }

        public bool LastWpIsVector
        {
            get
            {
                // A waypoint counts as a vector when it is valid and either not in the flight plan
                // or the current waypoint is flagged vector-between-legs. All three properties
                // test the current waypoint's flag.
                return !aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint) && (!aircraft.WaypointPath.LastWaypoint.isInFlightPlan || aircraft.WaypointPath.CurrentWaypoint.isVectorBetweenLegs);
            }
        }

        public bool CurrentWpIsVector
        {
            get
            {
                return !aircraft.WaypointPath.CurrentWaypoint.Equals(Waypoint.invalidWaypoint) && (!aircraft.WaypointPath.CurrentWaypoint.isInFlightPlan || aircraft.WaypointPath.CurrentWaypoint.isVectorBetweenLegs);
            }
        }

        public bool NextWpIsVector
        {
            get
            {
                return !aircraft.WaypointPath.NextWaypoint.Equals(Waypoint.invalidWaypoint) && (!aircraft.WaypointPath.NextWaypoint.isInFlightPlan || aircraft.WaypointPath.CurrentWaypoint.isVectorBetweenLegs);
            }
        }

        public bool IsInVectorSegment { get { return CurrentWpIsVector; } }

        public VectorInstruction(Aircraft aircraft)
        {
            this.aircraft = aircraft;
        }

        //------------------------------------------------------------
        public void ResetGaveLocalizerVector()
        {
            gaveInterceptLocalizer = false;
        }

        //------------------------------------------------------------
        public void CalculateCustomVectorInstruction(Waypoint vectorWp, Waypoint fromWp)
        {
            HasVectorInstruction = true;
            // With no from-waypoint, the heading is measured from the aircraft position projected
            // ahead by speed with argument 2.
            Vector3 fromPos = fromWp.Equals(Waypoint.invalidWaypoint) ? PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, 2f) : fromWp.worldPos.Position;
            CalculateVectorInstruction(vectorWp, fromPos);
        }

        //------------------------------------------------------------
        public void ResetInstruction()
        {
            // The localizer flags and the id of the announced waypoint are left untouched, so they
            // carry over across resets.
            HasVectorInstruction = false;
            HasAltInstruction = false;
            HasSpeedInstruction = false;
            VectorHeading = -1;
            InstructionIssuedAtCoord = WorldCoordinate.invalidCoord;
            VectorWpId = System.Guid.Empty;
            inaccuracyScore = 0f;
            readyQueryScoreInstruction = true;
        }

        //------------------------------------------------------------
        public bool ReturnAndConsumeLocalizerInstruction()
        {
            // Read-and-clear, so the caller acts on an intercept only once.
            bool hasInstruction = hasLocalizerInterceptInstruction;
            hasLocalizerInterceptInstruction = false;
            return hasInstruction;
        }

        //------------------------------------------------------------
        public void OnTick(VectorInstruction lastInstruction)
        {
            SetVectorInstructions(lastInstruction);
        }

        //------------------------------------------------------------
        public void CopyInstruction(VectorInstruction copy)
        {
            // Copies only the heading, the issue coordinate and the waypoint id. The Has flags,
            // the score and the localizer state stay as they were.
            VectorHeading = copy.VectorHeading;
            InstructionIssuedAtCoord = copy.InstructionIssuedAtCoord;
            VectorWpId = copy.VectorWpId;
        }

        //------------------------------------------------------------
        public void RecalculateInstruction()
        {
            Waypoint vectorWp = ReturnVectorWp();
            CalculateVectorInstruction(vectorWp, PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, 2f));
            HasVectorInstruction = true;
        }

        //------------------------------------------------------------
        public void QueryAltInstruction()
        {
            AircraftStateFlags aircraftFlags = aircraft.AircraftStateFlags;

            // enforce initial altitude
            if (aircraftFlags.assignedAltitude != -1 && aircraftFlags.assignedAltitude < 1000)
            {
                // -1 means no altitude is assigned and is left alone. For example, an assignment
                // of 800 becomes 1000.
                aircraftFlags.assignedAltitude = 1000;
            }
            bool hasAtAssignedAlt = AltitudeUtilities.ReturnWithinAltitude((int)aircraft.AircraftData.Altitude, aircraftFlags.assignedAltitude, 500);
            bool isAscending = (int)aircraft.AircraftData.Altitude < aircraftFlags.assignedAltitude;
            // A descent always passes. A climb is held back while a descent or approach
            // instruction is pending. For example, at 3000 with 6000 assigned and
            // hasDescentInstruction set, no altitude instruction is raised.
            bool notProcessingHigherAlt = (isAscending == false || (isAscending && aircraftFlags.hasDescentInstruction == false && aircraftFlags.hasApproachInstruction == false));
            HasAltInstruction = (aircraftFlags.HasAssignedAlt && aircraftFlags.LastSpokenAltSame == false && hasAtAssignedAlt == false) && notProcessingHigherAlt;
        }

        //------------------------------------------------------------
        public void QuerySpeedInstruction()
        {
            AircraftStateFlags aircraftFlags = aircraft.AircraftStateFlags;
            // True when an assigned speed has not yet been spoken, or when the aircraft has
            // entered a speed restriction and no speed is assigned (-1).
            HasSpeedInstruction = (aircraftFlags.HasAssignedSpeed == true && aircraftFlags.LastSpokenSpeedSame == false) || (aircraftFlags.hasEnteredSpeedRestriction == true && aircraftFlags.assignedSpeed == -1);
        }

        //------------------------------------------------------------
        private void SetVectorInstructions(VectorInstruction lastInstruction)
        {
            // Outside a vector segment every instruction is cleared, so stale headings are never
            // compared on later ticks.
            if (IsInVectorSegment == false)
            {
                ResetInstruction();
                return;
            }

            Waypoint vectorWp = ReturnVectorWp();

            if (vectorWp.Equals(Waypoint.invalidWaypoint))
            {
                ResetInstruction();
                return;
            }

            // Calculates first, so the comparisons below see this tick's heading and waypoint id
            // against lastInstruction, the previous tick's state.
            CalculateVectorInstruction(vectorWp, PositionUtilities.ProjectAircraftPositionBySpeed(aircraft, 2f));
            QueryAltInstruction();
            QuerySpeedInstruction();
            QuerySpeakDistanceToNext();

            // An unchanged heading gives no new vector unless an intercept is pending.
            if (hasLocalizerInterceptInstruction == false && VectorHeading == lastInstruction.VectorHeading)
            {
                HasVectorInstruction = false;
                return;
            }

            // space out vector turns when only an alt or speed is assigned - this prevents the controller from giving a vector turn w an alt/speed assignment
            if (ReturnInaccuracyScoreInstructionResult())
            {
                HasVectorInstruction = true;
                return;
            }

            // The heading changed but the target waypoint did not, for example 270 moving to 275
            // on the same leg, so the small change is not spoken.
            if (hasLocalizerInterceptInstruction == false && VectorWpId == lastInstruction.VectorWpId)
            {
                HasVectorInstruction = false;
                return;
            }

            HasVectorInstruction = true;
        }

        //------------------------------------------------------------
        private void CalculateVectorInstruction(Waypoint vectorWp, Vector3 fromPos)
        {
            try
            {
                // Leaves every field untouched when there is no path. Exceptions are logged, not
                // rethrown, so fields set before a failure keep their new values.
                if (aircraft.WaypointPath == null)
                {
                    return;
                }

                Waypoint currentWaypoint = aircraft.WaypointPath.CurrentWaypoint;
                // Raises the intercept once, when the current waypoint is aligned to the localizer
                // and is not a vector between legs.
                if (currentWaypoint.isVectorBetweenLegs == false && currentWaypoint.isAlignedToLocalizer && gaveInterceptLocalizer == false)
                {
                    hasLocalizerInterceptInstruction = true;
                    gaveInterceptLocalizer = true;
                    HasVectorInstruction = true; // If there's an intercept localizer instruction - this vector was already queried and we need to override it.
                }

                InstructionIssuedAtCoord = aircraft.WorldPosition.worldCoord;
                VectorWpId = vectorWp.instanceId;

                Vector3 toPoint = vectorWp.worldPos.Position;
                Vector3 direction = (toPoint - fromPos).normalized;

                // The direction is turned into a heading with the aircraft's magnetic declination,
                // rounded to a whole degree and then to the nearest five.
                VectorHeading = ExtensionMethods.RoundToNearestFive(Mathf.RoundToInt(PositionUtilities.ReturnHeadingFromVector(direction, aircraft.ReturnMagneticDeclination())));

                // North is stored as 360, never as 0.
                if (VectorHeading == 0)
                {
                    VectorHeading = 360;
                }

                // figure out turning direction
                float currentHeading = aircraft.AircraftData.HeadingTrue;
                // The turn side is judged from the aircraft's current true heading against the new
                // direction.
                VectorLR = PositionUtilities.ReturnLeftRightFromBearing(currentHeading, direction, true);
            }
            catch (System.Exception e)
            {
                EventLogger.LogError("CalculateVectorInstruction: for " + aircraft.FlightPlan.planCallsign + " " + e.Message + " ");
            }

        }

        //------------------------------------------------------------
        private void QuerySpeakDistanceToNext()
        {
            // Cleared on every call, so SpeakDistanceToNextVector is true only on the tick when
            // the decision is made.
            DistToNextVectorMiles = 0;
            SpeakDistanceToNextVector = false;

            if (LastWpIsVector == false && CurrentWpIsVector == false)
            {
                return;
            }

            if (aircraft.WaypointPath.LastWaypoint.Equals(Waypoint.invalidWaypoint))
            {
                return;
            }

            Waypoint vectorWp = aircraft.WaypointPath.LastWaypoint;
            Waypoint nextWp = aircraft.WaypointPath.CurrentWaypoint;

            // No distance is announced when the next waypoint is aligned to the localizer.
            if (nextWp.isAlignedToLocalizer)
            {
                return;
            }

            if (vectorWp.instanceId == spokeDistanceToNextVectorId)
            {
                return;
            }

            WorldCoordinate vectorCoord = vectorWp.worldPos.worldCoord;
            WorldCoordinate nextCoord = nextWp.worldPos.worldCoord;

            bool toOrFromFinal = vectorWp.isFinal || nextWp.isFinal;

            DistToNextVectorMiles = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(vectorCoord, nextCoord));
            // The rounded distance has to be at least 15 miles and neither end may be final. For
            // example, 14.6 miles rounds to 15 and is spoken.
            SpeakDistanceToNextVector = !toOrFromFinal && DistToNextVectorMiles >= 15 ? true : false;

            if (SpeakDistanceToNextVector)
            {
                spokeDistanceToNextVectorId = vectorWp.instanceId;
            }
        }

        //------------------------------------------------------------
        private bool ReturnInaccuracyScoreInstructionResult()
        {
            // Hysteresis: a score of 45 returns true and blocks further score-driven vectors. The
            // block lasts until some tick scores below 10.
            inaccuracyScore = CalculateInaccuracyScore(5f);

            // allow new instruction
            if (readyQueryScoreInstruction == false && inaccuracyScore < 10f)
            {
                readyQueryScoreInstruction = true;
            }

            // give vector if ready and score is too big
            if (readyQueryScoreInstruction == true && inaccuracyScore > inaccuracyScoreThreshold)
            {
                readyQueryScoreInstruction = false;
                return true;
            }

            return false;

        }

        //------------------------------------------------------------
        private float CalculateInaccuracyScore(float distQueryMiles = 5f)
        {
            // A score of 0 never triggers a vector. The checks below return 0 when the path or
            // segment has not started, when the aircraft is within 4 miles of the next waypoint,
            // when either waypoint is invalid, or when the intersection is NaN.
            if (aircraft.WaypointPath.HasSegmentStarted == false)
            {
                return 0f;
            }

            if (aircraft.WaypointPath.PathHasStarted == false)
            {
                return 0f;
            }

            Waypoint vectorWp = aircraft.WaypointPath.LastWaypoint;
            Waypoint nextWp = aircraft.WaypointPath.CurrentWaypoint;

            if (TransformUtilities.WorldCoordDistanceMilesFloat(nextWp.worldPos.worldCoord, aircraft.WorldPosition.worldCoord) < 4f)
            {
                return 0f;
            }

            if (vectorWp.Equals(Waypoint.invalidWaypoint) || nextWp.Equals(Waypoint.invalidWaypoint))
            {
                return 0f;
            }

            Vector3 vectorPos = vectorWp.worldPos.Position;
            Vector3 nextPos = nextWp.worldPos.Position;
            Vector3 aircraftPos = aircraft.WorldPosition.Position;

            // find plot intersection position on turn line segment
            Vector3 intersectionVector = TransformUtilities.ReturnIntersectionAlongPlane(vectorPos, nextPos, aircraftPos);

            if (intersectionVector.HasNaN())
            {
                return 0f;
            }

            Vector3 waypointDirection = (nextPos - aircraftPos).normalized;
            Vector3 projectedHeading = PositionUtilities.ReturnVectorFromHeading(aircraft.AircraftData.HeadingTrue);
            float forwardDot = Vector3.Dot(projectedHeading, waypointDirection);
            // Facing toward the next waypoint, the penalty is 1 minus the dot product, so it is 0
            // when the aircraft points straight at it; facing away, it grows from 1 to 2. For
            // example, with a dot of -0.5 and an offset of 100 units, the score is 100/2 × 1.5 =
            // 75, which is over the threshold.
            float backwardsPenalty = forwardDot > 0f ? Mathf.Clamp01((1f - Mathf.Abs(Vector3.Dot(projectedHeading, waypointDirection)))) : Mathf.Lerp(1f, 2f, Mathf.Abs(forwardDot));
            return Vector3.Distance(intersectionVector, aircraftPos) / 2f * backwardsPenalty;
        }

        //------------------------------------------------------------
        private Waypoint ReturnVectorWp()
        {
            // Before the path has started, and with more than one waypoint, the target is the next
            // waypoint instead of the current one.
            if (CurrentWpIsVector && !aircraft.WaypointPath.PathHasStarted && aircraft.WaypointPath.Waypoints.Count > 1)
            {
                return aircraft.WaypointPath.NextWaypoint;
            }

            if (CurrentWpIsVector)
            {
                return aircraft.WaypointPath.CurrentWaypoint;
            }
            // Falls back to the last waypoint when only that one is a vector; otherwise returns
            // the invalid waypoint, and the caller then resets.
            if (LastWpIsVector)
            {
                return aircraft.WaypointPath.LastWaypoint;
            }

            return Waypoint.invalidWaypoint;
        }
    }
}
