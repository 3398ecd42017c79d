/*
 * Collects the title and value pairs an ATC communication shows in the info box, with the title
 * strings kept as constants so every script labels the same fact the same way. Callers append
 * entries in the order they should appear. ClearInfoBoxes also sets the clearItems flag and
 * appends a placeholder entry. The taxi scripts, for example, build titles such as "Taxi Via 1"
 * from the taxiVia constant plus a running index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
    public class InfoBoxItemData
    {
        /// <summary>
        /// Each value is the visible title of an entry, so changing one renames that entry wherever
        /// the constant is used.
        /// </summary>
        public const string groundFreq = "Ground Frequency";
        public const string towerFreq = "Tower Frequency";
        public const string departFreq = "Departure Frequency";
        public const string centerFreq = "Center Frequency";
        public const string approachFreq = "Approach Frequency";
        public const string squawk = "Squawk";
        public const string altClearance = "Altitude Clearance";

        public const string radarVectors = "Radar Vectors";
        public const string sid = "SID";
        public const string star = "STAR";
        public const string transition = "Transition";
        public const string pushbackDir = "Pushback Direction";
        public const string taxiVia = "Taxi Via";
        public const string holdShort = "Hold Short";
        public const string holdPosition = "Hold Position";
        public const string taxiRunway = "Taxi to Runway";
        public const string taxiGate = "Taxi to Gate";
        public const string taxiRamp = "Taxi to Ramp";
        public const string taxiCargo = "Taxi to Cargo";

        public const string provisionalGate = "Expect Gate";
        public const string provisionalRamp = "Expect Ramp";
        public const string provisionalCargo = "Expect Cargo";

        public const string backtrackRunway = "Backtrack Runway";
        public const string landingRunway = "Landing Runway";
        public const string clearedForTakeoffRunway = "Cleared for Takeoff";
        public const string clearedForLandingRunway = "Cleared for Landing";
        public const string clearedDirect = "Cleared Direct";
        public const string descendVia = "Descend Via";
        public const string altimeter = "Altimeter";
        public const string cross = "Cross Waypoint";
        public const string approachType = "Approach Type";
        public const string atOrAbove = "At or Above";
        public const string maintain = "Maintain";
        public const string startup = "Startup";

        public const string leaveStar = "Leave STAR Heading";
        public const string releaseStatus = "Release Status";

        public bool additive;
        public bool clearItems;

        /// <summary>
        /// The appended entry comes from the parameterless struct constructor, so its title and
        /// info are both null; anything reading infoBoxItems must allow for that entry alongside
        /// the flag.
        /// </summary>
        public void ClearInfoBoxes()
        {
            clearItems = true;
            InfoBoxData infoBoxData = new InfoBoxData();
            infoBoxItems.Add(infoBoxData);
        }

        /// <summary>
        /// Entries are never merged, so adding the same title twice yields two entries in the list.
        /// </summary>
        public void NewInfoBoxItem(string title, string info)
        {
            var infoBoxItemData = new InfoBoxData(title, info);
            infoBoxItems.Add(infoBoxItemData);
        }

        public List<InfoBoxData> infoBoxItems = new List<InfoBoxData>();

        /// <summary>
        /// This is a value type, so entries copied out of the list are independent of the stored
        /// ones.
        /// </summary>
        public struct InfoBoxData
        {
            public string title;
            public string info;

            public InfoBoxData(string title, string info)
            {
                this.title = title;
                this.info = info;
            }
        }
    }
}
