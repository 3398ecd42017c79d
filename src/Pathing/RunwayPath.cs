/*
 * Models one physical runway as a pair of opposite-direction runway details. It converts their
 * coordinates into positions relative to the player's data and sorts taxi points by whether they
 * lie on the strip. SetRunwayData must be called first, because it fills the coordinates,
 * identifiers and width that every other method reads. AssignTaxiPointsWithinRunways then fills
 * the point lists and marks each point it finds.
 * ReturnClosestTaxiPointWithinExtendedRunwayToOrigin later chooses a line-up point from those
 * lists. ReturnStartEndPoints orders the two ends so the requested identifier's end comes first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace Pathing
{
    /// <summary>
    /// Used for runway-specific info including relative positions.
    /// Interfaceable with any in-progress aircraft targeting the runway.
    /// </summary>
    public class RunwayPath
    {
        /// <summary>
        /// The two ends of the strip. Each one's own start coordinate is used as one endpoint of
        /// the runway.
        /// </summary>
        public RunwayDetails RunwayDetailsStart { get; private set; }
        public RunwayDetails RunwayDetailsEnd { get; private set; }
        public PlayerData PlayerData { get; private set; }
        /// <summary>
        /// The plain and extended coordinates both come from RunwayDetails.ReturnStartCoord, with
        /// the flag false or true.
        /// </summary>
        public WorldCoordinate StartCoord { get; private set; }
        public WorldCoordinate StartCoordExtended { get; private set; }
        public WorldCoordinate EndCoord { get; private set; }
        public WorldCoordinate EndCoordExtended { get; private set; }
        public string IdentifierStart { get; private set; }
        public string IdentifierEnd { get; private set; }
        /// <summary>
        /// Taken from the start details only. It is the rectangle width passed to every containment
        /// test.
        /// </summary>
        public int WidthFeet { get; private set; }
        
        /// <summary>
        /// These four lists are appended to only by AssignTaxiPointsWithinRunways.
        /// </summary>
        public List<TaxiPoint> TerminusPointsInRunway { get; private set; } = new();
        public List<TaxiPoint> AllPointsInRunway { get; private set; } = new();
        public List<TaxiPoint> AllPointsInRunwayExtendedStart { get; private set; } = new();
        public List<TaxiPoint> AllPointsInRunwayExtendedEnd { get; private set; } = new();

        /// <summary>
        /// Assigns taxi path points (from terminus-connection builder) that are within this runway.
        /// Only points within the runway and in the direction of the runway will be overwritten (to reach this runway).
        /// </summary>
        /// <param name="allPoints">Taxi path points from terminus-connection builder.</param>
        public void AssignTaxiPointsWithinRunways(List<TaxiPoint> allPoints)
        {
            // The main rectangle runs between the extended endpoints, oriented from
            // IdentifierStart. runwayP1 is the extended start and runwayP2 is the extended end.
            Vector3 runwayP1 = ReturnStartEndPoints(IdentifierStart, true)[0];
            Vector3 runwayP2 = ReturnStartEndPoints(IdentifierStart, true)[1];

            //Start - raw (add to peghs)
            foreach (TaxiPoint tp in allPoints)
            {
                if (PositionUtilities.ReturnPointWithinRectangle(tp.Position, runwayP1, runwayP2, WidthFeet))
                {
                    AllPointsInRunway.Add(tp);
                    
                    if (tp.IsTerminus)
                    {
                        TerminusPointsInRunway.Add(tp);
                    }
                    
                    // The point itself also records that it lies on this runway.
                    tp.AddPointWithinRunway(this);
                }
            }

            //Start - extended (add to all points in runway, since you can line up before you really get on the runway, it mostly only extends one direction though)
            if (RunwayDetailsStart.HasExtendedThreshold)
            {
                // Only points already inside the main rectangle are tested, so each extended list
                // is a subset of AllPointsInRunway. The second rectangle spans from the extended
                // start to the plain start. For example, if the extended start lies at 0 along the
                // axis and the plain threshold at 300, a point at 150 is added.
                foreach (TaxiPoint tp in AllPointsInRunway)
                {
                    Vector3 newRunwayP2 = ReturnStartEndPoints(IdentifierStart, false)[0];
                    if (PositionUtilities.ReturnPointWithinRectangle(tp.Position, runwayP1, newRunwayP2, WidthFeet))
                    {
                        AllPointsInRunwayExtendedStart.Add(tp);
                        tp.SetPointWithinRunwayExtended();
                    }
                }
            }

            if (RunwayDetailsEnd.HasExtendedThreshold)
            {
                foreach (TaxiPoint tp in AllPointsInRunway)
                {
                    // This mirrors the start case: the rectangle spans from the extended end,
                    // runwayP2, to the plain start coordinate of the opposite end, EndCoord.
                    Vector3 newStartPoint = ReturnStartEndPoints(IdentifierEnd, false)[0];
                    if (PositionUtilities.ReturnPointWithinRectangle(tp.Position, runwayP2, newStartPoint, WidthFeet))
                    {
                        AllPointsInRunwayExtendedEnd.Add(tp);
                        tp.SetPointWithinRunwayExtended();
                    }
                }
            }

            // The debug numbering below runs only in the editor.
            if (!Application.isEditor)
            {
                return;
            }

            int index = 0;
            // Every passed point is numbered from 1 by its distance from runwayP1, not only the
            // points on this runway. A later runway's call therefore overwrites these numbers.
            foreach (TaxiPoint tp in allPoints.OrderBy(p => Vector3.Distance(p.Position, runwayP1)).ToList())
            {
                tp.debugRunwayIndex = ++index;
            }
        }
        
        //Appropriate to use between eg 01L and 01R, or 19L and 19R
        public void SetRunwayData(RunwayDetails runwayDetailsStart, RunwayDetails runwayDetailsEnd, PlayerData playerData)
        {
            RunwayDetailsStart = runwayDetailsStart;
            RunwayDetailsEnd = runwayDetailsEnd;
            PlayerData = playerData;

            // Coordinates are read once here. Later changes to the RunwayDetails objects are not
            // reflected in this RunwayPath.
            StartCoordExtended = RunwayDetailsStart.ReturnStartCoord(true);
            StartCoord = RunwayDetailsStart.ReturnStartCoord(false);
            EndCoordExtended = RunwayDetailsEnd.ReturnStartCoord(true);
            EndCoord = RunwayDetailsEnd.ReturnStartCoord(false);
            IdentifierStart = RunwayDetailsStart.runwayIdentifier;
            IdentifierEnd = RunwayDetailsEnd.runwayIdentifier;
            WidthFeet = RunwayDetailsStart.widthFeet;
        }
        
        public bool RunwayPathContainsIdentifier(string identifier)
        {
            // These are plain string equality checks, so the match is exact and case-sensitive.
            if (IdentifierStart == identifier)
            {
                return true;
            }

            if (IdentifierEnd == identifier)
            {
                return true;
            }

            return false;
        }
        
        //Checks whether the passed identifier is on this and returns appropriate info
        public Vector3[] ReturnStartEndPoints(string identifier, bool useExtended)
        {
            // Any identifier other than IdentifierStart, including an unknown one, gets the
            // end-first order. With start "01" and end "19", both "19" and "xyz" return [End,
            // Start]. The coordinates are transformed with PlayerData on each call, so results
            // follow the current player data.
            Vector3[] result = new Vector3[2];
            
            WorldCoordinate usedStart = useExtended ? StartCoordExtended : StartCoord;
            WorldCoordinate usedEnd = useExtended ? EndCoordExtended : EndCoord;

            Vector3 start = identifier == IdentifierStart ? 
                TransformUtilities.TransformCoord(usedStart, PlayerData) : TransformUtilities.TransformCoord(usedEnd, PlayerData);
            Vector3 end = identifier == IdentifierStart ?
                TransformUtilities.TransformCoord(usedEnd, PlayerData) : TransformUtilities.TransformCoord(usedStart, PlayerData);

            result[0] = start;
            result[1] = end;

            return result;
        }

        public bool ReturnHasExtendedThreshold(string identifier)
        {
            // The identifiers are compared against the details directly, and an unknown identifier
            // yields false.
            if (identifier == RunwayDetailsStart.runwayIdentifier)
            {
                return RunwayDetailsStart.HasExtendedThreshold;
            }
            
            if (identifier == RunwayDetailsEnd.runwayIdentifier)
            {
                return RunwayDetailsEnd.HasExtendedThreshold;
            }
            return false;
        }

        //Returns 0, 0, 0 if runwaypath does not contain identifier
        public Vector3 ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(string identifier, Vector3 origin)
        {
            if (!RunwayPathContainsIdentifier(identifier))
            {
                // Vector3.zero is returned as a sentinel here, so callers must handle it.
                Debug.LogError("AIRCRAFT TRYING TO TAXI TO RUNWAY THAT DOES NOT EXIST! " + identifier);
                return Vector3.zero;
            }

            string desiredStartIdentifier = identifier == IdentifierStart ? IdentifierStart : IdentifierEnd;
            // The extended list that belongs to the requested end is used.
            List<TaxiPoint> targetList = identifier == IdentifierStart ? AllPointsInRunwayExtendedStart : AllPointsInRunwayExtendedEnd;
            Vector3 runwayStart = ReturnStartEndPoints(desiredStartIdentifier, true)[0];
            Vector3 runwayEnd = ReturnStartEndPoints(desiredStartIdentifier, true)[1];
            
            // Points farther than 3 units from the centerline are dropped, and the rest are
            // ordered by distance to origin. For example, points at 1 and 5 units off the
            // centerline leave only the first as a candidate.
            List<TaxiPoint> orderedByDistance = targetList
                .Where(tp => DistanceToRunwayCenterline(tp.Position, runwayStart, runwayEnd) < 3f)
                .OrderBy(tp => Vector3.Distance(tp.Position, origin)).ToList();

            if (orderedByDistance.Count == 0)
            {
                // With no candidate point, the requested end's extended start position is returned
                // instead.
                if (identifier == IdentifierStart)
                {
                    return RunwayDetailsStart.ReturnStartPos(PlayerData, true);
                }

                return RunwayDetailsEnd.ReturnStartPos(PlayerData, true);
            }

            return orderedByDistance[0].Position;
        }

        /// <summary>
        /// This is the distance from pos to the point that TransformUtilities.PointAlongPath
        /// returns for the start–end segment.
        /// </summary>
        private float DistanceToRunwayCenterline(Vector3 pos, Vector3 startPos, Vector3 endPos)
        {
            var linePos = TransformUtilities.PointAlongPath(startPos, endPos, pos);
            return Vector3.Distance(pos, linePos);
        }
    }
}
